/*
 * Encrypts and decrypts strings with AES, using one static Key and IV shared by both methods, so
 * DecryptString restores text only from output that EncryptString made with the same Key and IV.
 * The plain side is text and the cipher side is Base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GitHammer.Helpers
{
    public class CryptoHelper
    {
        // Use fixed key/IV or generate ones if you want more security.
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER1");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("IV_PLACEHOLDER01");

        /// <summary>
        /// Text goes through a StreamWriter into a CryptoStream that writes the encrypted bytes
        /// into msEncrypt, and the Base64 of that buffer is the result.
        /// </summary>
        public static string EncryptString(string plainText)
        {
            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }

                    // The buffer is read only after the writer and CryptoStream are disposed,
                    // because closing the CryptoStream flushes the final padded block; reading it
                    // inside those blocks would miss that block.
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverses EncryptString: it decodes the Base64, streams the bytes through the decryptor
        /// and reads all the text. Input that is not valid Base64 throws FormatException before any
        /// decryption starts.
        /// </summary>
        public static string DecryptString(string cipherText)
        {
            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
