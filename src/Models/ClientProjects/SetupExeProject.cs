using PelsaRel.Functions;

namespace PelsaRel.Models.ClientProjects
{
    /// <summary>
    /// Representa um projeto do tipo SetupExe
    /// </summary>
    public class SetupExeProject : ClientProject
    {
        public string InstanceName { get; private set; }

        protected SetupExeProject() { }
        public SetupExeProject(string projectId, string directoryPath) : base()
        {
            SetProjectID(projectId);
            SetDirectoryPath(directoryPath);
        }

        /// <summary>
        /// Define instancia do serviço
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public SetupExeProject SetInstanceName(string? value)
        {
            // Null becomes empty. The value is lowercased and then passed through
            // RemoveDiacritics, so two names that differ only in case or accents give the same
            // InstanceName.
            InstanceName = Helpers.RemoveDiacritics((value ?? string.Empty).ToLower());
            return this;
        }
    }
}
