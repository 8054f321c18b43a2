using System.IO;

namespace PelsaRel.Models.ClientProjects
{
    /// <summary>
    /// Representa um projeto do tipo DesktopApplication
    /// </summary>
    public class DesktopApplicationProject : ClientProject
    {
        protected DesktopApplicationProject() { }
        public DesktopApplicationProject(string projectID) : base()
        {
            SetProjectID(projectID);
            // The "%TEMP%" text is combined as a literal folder name and is not expanded to the
            // temp path, so the directory is created relative to the current working directory.
            SetDirectoryPath("%TEMP%\\" + projectID);

            if (!Directory.Exists(DirectoryPath))
            {
                Directory.CreateDirectory(DirectoryPath);
            }
        }
    }
}
