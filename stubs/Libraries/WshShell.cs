// Stand-in for the Windows Script Host's WshShell COM server (IWshRuntimeLibrary), which Mono
// lacks: CreateShortcut returns a managed IWshShortcut whose Save writes the shortcut file at its
// path, one "Key=Value" line each for target, arguments, working folder, icon and description.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    public class WshShortcut : IWshShortcut
    {
        private string workingFolder;

        public WshShortcut(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }
        public string RelativePath { set => workingFolder = value; }
        public string TargetPath { get; set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FullName));
            File.WriteAllLines(FullName, new[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + workingFolder,
                "IconLocation=" + IconLocation,
                "Description=" + Description
            });
        }
    }
}
