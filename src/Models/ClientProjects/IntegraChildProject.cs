/*
 * ClientProject variant that sets only its project id and directory path and adds no members of
 * its own.
 */
namespace PelsaRel.Models.ClientProjects
{
    public class IntegraChildProject : ClientProject
    {
        protected IntegraChildProject() { }
        public IntegraChildProject(string projectId, string directoryPath) : base()
        {
            SetProjectID(projectId);
            SetDirectoryPath(directoryPath);
        }
    }
}
