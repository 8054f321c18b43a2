/*
 * Holds five service name constants, two of them marked _NEW. Because they are consts, any
 * assembly that uses them keeps the old value until it is rebuilt.
 */
namespace PelsaRel.Constantes
{
    public static class ServiceNames
    {
        public const string CYVIREL_SERVICE = "CyviRelService";
        public const string CYVIREL_GUARDIAN = "CyviRelGuardian";
        public const string CYVIREL_SERVICE_NEW = "CyviRel_Service";
        public const string CYVIREL_GUARDIAN_NEW = "CyviRel_Guardian";
        public const string ONPREMISES_INSIDE_WORKER = "OnPremisesInsideWorkerService";
    }
}
