/*
 * Replaces accented Latin letters with their plain counterparts by position in two parallel
 * strings, e.g. "Ação" becomes "Acao".
 */
using System;

namespace PelsaRel.Functions
{
    public class Helpers
    {
        public static string RemoveDiacritics(string text)
        {
            string WITH_DIACRITICS    = "ÄÅÁÂÀÃäáâàãÉÊËÈéêëèÍÎÏÌíîïìÖÓÔÒÕöóôòõÜÚÛüúûùÇç";
            string WITHOUT_DIACRITICS = "AAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUuuuuCc";

            // Both strings hold 46 characters in matching order; any character not listed is left
            // unchanged.
            for (int i = 0; i < WITH_DIACRITICS.Length; i++)
            {
                text = text.Replace(WITH_DIACRITICS[i].ToString(), WITHOUT_DIACRITICS[i].ToString());
            }
            return text;
        }
    }
}
