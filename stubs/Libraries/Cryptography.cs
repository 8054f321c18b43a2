// Stand-in for the outside Inside.Cryptography library (not served by any registry): the members
// that APIClientProjectHandler.EncryptConnection calls. AES-256 (CBC, PKCS7) with a random IV
// written before the cipher text, Base64 out. The key is this stand-in's own, derived from the
// passphrase below; the real library's key is not known here.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Inside.Cryptography
{
    public enum CryptProvider { Aes256 }

    public class Security
    {
        private const string Passphrase = "PelsaRel stand-in key";
        private readonly CryptProvider provider;

        public Security(CryptProvider provider)
        {
            this.provider = provider;
        }

        public string Encrypt(string text)
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;
            using (var sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(Passphrase + provider));
            aes.GenerateIV();
            using var output = new MemoryStream();
            output.Write(aes.IV, 0, aes.IV.Length);
            using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                var bytes = Encoding.UTF8.GetBytes(text ?? "");
                crypto.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }
    }
}
