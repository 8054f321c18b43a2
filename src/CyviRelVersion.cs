/*
 * Version strings kept as consts, so each caller compiles in the value and must be rebuilt after a
 * version bump.
 */
namespace PelsaRel
{
    public static class CyviRelVersion
    {
        public const string DLL_CURRENT_VERSION = "1.16.3";
        public const string ATUALIZADOR_SERVICE_CURRENT_VERSION = "1.1";
        public const string ATUALIZADOR_GUARDIAN_CURRENT_VERSION = "1.1";
    }
}
