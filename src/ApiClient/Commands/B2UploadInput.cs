/*
 * Holds the local directory and name of a file to upload, set by chained setters; unlike the other
 * B2 types here, it has no JSON attributes.
 */
namespace PelsaRel.ApiClient.Commands
{
    public class B2UploadInput
    {
        public string FileDirectory { get; private set; }
        public string FileName { get; private set; }

        public B2UploadInput SetFileDirectory(string fileDirectory)
        {
            FileDirectory = fileDirectory;
            return this;
        }

        public B2UploadInput SetFileName(string fileName)
        {
            FileName = fileName;
            return this;
        }
    }
}
