/*
 * Server aggregate holding an id, databases, projects, unit numbers, service statuses and version
 * strings. Setters and Add methods return the same instance so calls can chain. The constructor
 * creates the lists empty, so they are never null, and starts both statuses at
 * SERVICE_STATUS_CHANGING until they are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelsaRel.Constantes;
using PelsaRel.Enums;

namespace PelsaRel.Models
{
    public class Server
    {
        public string Id { get; private set; }
        public List<DataBase> DataBases { get; private set; }
        public List<ClientProject> Projects { get; private set; }
        public List<int> Unidades { get; private set; }
        public DateTime LastCheck { get; private set; }
        public ServiceStates UpdaterStatus { get; private set; }
        public ServiceStates GuardianStatus { get; private set; }
        public bool Internal { get; private set; }
        public string User { get; private set; }
        public string DllVersion { get; private set; }
        public string FormVersion { get; private set; }
        public string ServerNickname { get; private set; }

        public Server()
        {
            DataBases = new List<DataBase>();
            Projects = new List<ClientProject>();
            Unidades = new List<int>();
            UpdaterStatus = ServiceStates.SERVICE_STATUS_CHANGING;
            GuardianStatus = ServiceStates.SERVICE_STATUS_CHANGING;
        }

        public Server SetId(string value)
        {
            Id = value;
            return this;
        }

        public Server SetUser(string value)
        {
            User = value;
            return this;
        }

        public Server SetInternal(bool value)
        {
            Internal = value;
            return this;
        }

        /// <summary>
        /// Appends to the existing list without checking for duplicates, so adding [1, 2] twice
        /// gives [1, 2, 1, 2].
        /// </summary>
        public Server AddUnidades(IEnumerable<int> collection)
        {
            Unidades.AddRange(collection);
            return this;
        }

        public Server AddDataBases(DataBase item)
        {
            DataBases.Add(item);
            return this;
        }

        public Server AddProject(ClientProject item)
        {
            Projects.Add(item);
            return this;
        }

        public Server SetLastCheck(DateTime value)
        {
            LastCheck = value;
            return this;
        }

        public Server SetUpdaterStatus(ServiceStates value)
        {
            UpdaterStatus = value;
            return this;
        }

        public Server SetGuardianStatus(ServiceStates value)
        {
            GuardianStatus = value;
            return this;
        }

        public Server SetDllVersion(string value)
        {
            DllVersion = value;
            return this;
        }

        public Server SetFormVersion(string value)
        {
            FormVersion = value;
            return this;
        }

        public Server SetServerNickname(string value)
        {
            ServerNickname = value;
            return this;
        }

        public ClientProject? GetProjectByClientProjectId(string clientProjectId)
        {
            // Returns the first project whose ClientProjectID matches exactly, or null if none
            // does.
            return Projects.FirstOrDefault(x => x.ClientProjectID == clientProjectId);
        }

        public IEnumerable<ClientProject> GetProjectsWithExpiredCertificate()
        {
            // The Where is deferred, so it reads Projects and calls IsCertificateExpired each time
            // the result is enumerated, not when this method returns.
            return Projects
                .Where(project => project.IsCertificateExpired());
        }
    }
}
