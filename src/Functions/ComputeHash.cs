/*
 * Computes the SHA-1 hash of a byte array and returns it as 40 lowercase hexadecimal characters.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PelsaRel.Functions
{
    public static class ComputeHash
    {
        public static string GetSHA1Hash(byte[] fileData)
        {
            using (SHA1 mySHA1 = SHA1.Create())
            {
                return HexStringFromBytes(mySHA1.ComputeHash(fileData));
            }
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, keeping leading zeros, e.g. 0x0A becomes "0a".
        /// </summary>
        static string HexStringFromBytes(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                var hex = b.ToString("x2");
                sb.Append(hex);
            }
            return sb.ToString();
        }
    }
}
