/*
 * Extension methods that turn strings into Base64 and back. Crypt and Decrypt use UTF-16
 * little-endian bytes, so "A" becomes "QQA=". AppSettingsCrypt uses ASCII bytes, so "A" becomes
 * "QQ==", and non-ASCII characters become '?'.
 */
using System;
using System.Text;

namespace PelsaRel.Functions
{
    public static class Encryption
    {
        public static string Crypt(this string text)
        {
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(text));
        }

        public static string Decrypt(this string text)
        {
            return Encoding.Unicode.GetString(Convert.FromBase64String(text));
        }

        public static string AppSettingsCrypt(this string text)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
        }
    }
}
