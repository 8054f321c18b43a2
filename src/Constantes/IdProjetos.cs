/*
 * Two project id strings kept as consts, so their values are copied into each assembly that uses
 * them.
 */
namespace PelsaRel.Constantes
{
    public static class IdProjetos
    {
        public const string Guardian = "CyviRelGuardianNew";
        public const string Service = "CyviRelServiceNew";
    }
}
