/*
 * Kinds of path. LOCAL is 0, so it is the default value of this enum.
 */
namespace PelsaRel.Enums
{
    public enum PathTypes
    {
        LOCAL, BACKUP, DOWNLOAD, UPDATE
    }
}
