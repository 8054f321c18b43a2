/*
 * Two status strings, Online and Offline, exposed as static read-only properties.
 */
namespace PelsaRel.Constantes
{
    public class ApiStatus
    {
        public static string Online => "Online";
        public static string Offline => "Offline";
    }
}
