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
            // The path keeps the "%TEMP%" text; the folder is created in the temp path it stands for.
            SetDirectoryPath("%TEMP%\\" + projectID);

            if (!Directory.Exists(DirectoryPath.Replace("%TEMP%\\", Path.GetTempPath())))
            {
                Directory.CreateDirectory(DirectoryPath.Replace("%TEMP%\\", Path.GetTempPath()));
            }
        }
    }
}
