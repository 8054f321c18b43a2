/*
 * Kinds of project. DLL is 0, so an unset field of this type reads as DLL.
 */
namespace PelsaRel.Enums
{
    public enum ProjectTypes
    {
        DLL, SERVICE, API, DEFAULT, INTEGRA_CHILD, SETUPEXE, DESKTOP_APPLICATION, SERVICEUPDATER

    }
}
