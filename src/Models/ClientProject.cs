/*
 * Describes one installed client project through chainable setters and answers type questions by
 * looking up its ProjectID in ClientProjectsTypes. SaveState snapshots the current values into
 * OriginalState so that later edits can be compared with it.
 */
using PelsaRel.Constantes;
using PelsaRel.Enums;
using PelsaRel.Models.ClientProjects;
using System;

namespace PelsaRel.Models
{
    public class ClientProject
    {
        public string ClientProjectID { get; private set; }
        public string ProjectID { get; private set; }
        public string DirectoryPath { get; private set; }
        public string DataBase { get; private set; }
        public string CurrentVersion { get; private set; }
        public DateTime LastUpdate { get; private set; }
        public ClientProject OriginalState { get; protected set; }
        public Boolean Status { get; set; }

        public Int32 Priority => ClientProjectsTypes.GetType( ProjectID ).Priority;

        /// <summary>
        /// The snapshot copies six fields; Status is not copied, and the snapshot's own
        /// OriginalState stays null.
        /// </summary>
        public virtual void SaveState()
        {
            OriginalState = new ClientProject();

            OriginalState.SetClientProjectID( ClientProjectID );
            OriginalState.SetProjectID( ProjectID );
            OriginalState.SetDirectoryPath( DirectoryPath );
            OriginalState.SetDataBase( DataBase );
            OriginalState.SetCurrentVersion( CurrentVersion );
            OriginalState.SetLastUpdate( LastUpdate );
        }

        public ClientProject SetClientProjectID( String value )
        {
            ClientProjectID = value;
            return this;
        }

        public ClientProject SetProjectID( String value )
        {
            ProjectID = value;
            return this;
        }

        public ClientProject SetDirectoryPath( String value )
        {
            DirectoryPath = value;
            return this;
        }

        public ClientProject SetDataBase( String value )
        {
            DataBase = value;
            return this;
        }

        public ClientProject SetCurrentVersion( String value )
        {
            CurrentVersion = value;
            return this;
        }

        public ClientProject SetLastUpdate( DateTime value )
        {
            LastUpdate = value;
            return this;
        }

        public ClientProject SetStatus( Boolean value )
        {
            Status = value;
            return this;
        }

        /// <summary>
        /// Compares the type registered for this ProjectID with the given one.
        /// </summary>
        public Boolean IsProjectType( ProjectTypes type )
            => ClientProjectsTypes.GetType( ProjectID ).Type.Equals( type );

        /// <summary>
        /// True only for an object whose runtime type is exactly APIClientProject and whose
        /// SubdomainPort is not up to date according to CertificateController; every other project
        /// type gives false.
        /// </summary>
        public Boolean IsCertificateExpired()
            => (GetType().Name == nameof( APIClientProject )) && !CertificateController.IsUpdated( (this as APIClientProject).SubdomainPort );

        /// <summary>
        /// An unknown ProjectID, for which the lookup gives null, counts as not deprecated.
        /// </summary>
        public Boolean IsDepracated()
            => ClientProjectsTypes.GetType( ProjectID )?.Deprecated ?? false;
    }
}
