/*
 * Encrypts and decrypts strings with one shared symmetric key and IV, exchanging ciphertext as
 * Base64 text. The singleton instance builds the algorithm and its encryptor and decryptor once,
 * and the static Encrypt and Decrypt methods both use that instance's transforms. So a string
 * passed through Encrypt and then Decrypt comes back unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    internal sealed class IxtelinCrypto : Singleton<IxtelinCrypto>
    {
        private SymmetricAlgorithm __algorithm;
        private ICryptoTransform encryptor, decryptor;

        private byte[] rgbIV = ASCIIEncoding.ASCII.GetBytes("IV_PLACEHOLDER__");
        private byte[] key = ASCIIEncoding.ASCII.GetBytes("KEY_PLACEHOLDER_KEY_PLACEHOLDER_");

        internal IxtelinCrypto()
        {
            this.__algorithm = SymmetricAlgorithm.Create();
            // Both transforms are built from the same key and IV, so Decrypt inverts whatever
            // Encrypt produced.
            this.encryptor = this.__algorithm.CreateEncryptor(this.key, this.rgbIV);
            this.decryptor = this.__algorithm.CreateDecryptor(this.key, this.rgbIV);
        }

        public static string Encrypt(string input)
        {
            string result = string.Empty;
            // Null or empty input skips encryption and returns an empty string.
            if (!string.IsNullOrEmpty(input))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);

                using (MemoryStream mem = new MemoryStream())
                {
                    CryptoStream cryptoStream = new CryptoStream(mem, Singleton<IxtelinCrypto>.Instance.encryptor, CryptoStreamMode.Write);
                    cryptoStream.Write(bytes, 0, bytes.Length);
                    // Closing the stream flushes the final padded block into mem, so it must
                    // happen before ToArray.
                    cryptoStream.Close();

                    result = Convert.ToBase64String(mem.ToArray());
                }
            }

            return result;
        }

        public static string Decrypt(string input)
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(input))
            {
                // Input that is not valid Base64 throws here; it is not caught.
                byte[] bytes = Convert.FromBase64String(input);

                using (MemoryStream mem = new MemoryStream())
                {
                    CryptoStream cryptoStream = new CryptoStream(mem, Singleton<IxtelinCrypto>.Instance.decryptor, CryptoStreamMode.Write);
                    cryptoStream.Write(bytes, 0, bytes.Length);
                    // Closing writes the last decrypted block and strips the padding before the
                    // bytes are decoded as UTF-8.
                    cryptoStream.Close();

                    result = Encoding.UTF8.GetString(mem.ToArray());
                }
            }

            return result;
        }
    }
}
