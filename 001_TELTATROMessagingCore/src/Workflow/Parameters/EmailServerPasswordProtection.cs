/*
 * Encrypts and decrypts an email server password with AES, using a caller-supplied 32-character
 * key and a random IV. Encryption returns the ciphertext and the IV separately as Base64.
 * Decryption must receive that same IV together with the same key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    internal static class EmailServerPasswordProtection
    {
        /// <summary>
        /// The length is counted in characters. A 32-character ASCII key encodes to 32 UTF-8 bytes,
        /// which is an AES-256 key.
        /// </summary>
        const int RequiredKeyLength = 32;
        internal static string EncryptPassword(string password, string key, out string vectorBase64)
        {
            if (string.IsNullOrEmpty(key) || key.Length != RequiredKeyLength)
            {
                throw new ArgumentException($"{nameof(key)} should be {RequiredKeyLength} characters long", nameof(key));
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                // A new random IV is generated on every call, so encrypting the same password
                // twice gives different ciphertexts. This is why the IV has to be stored next to
                // the ciphertext.
                aes.GenerateIV();
                vectorBase64 = Convert.ToBase64String(aes.IV);

                using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter sw = new StreamWriter(cs))
                            {
                                sw.Write(password);
                            }
                        }
                        // The array is read only after the StreamWriter and CryptoStream have been
                        // disposed, because disposing flushes the final padded block. Reading
                        // earlier would return truncated ciphertext.
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Unlike encryption, this method does not check the key length before use. Wrong key or IV
        /// bytes make AES reject the input or the padding.
        /// </summary>
        internal static string DecryptPassword(string encryptedPassword, string key, string vectorBase64)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Convert.FromBase64String(vectorBase64);

                using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                {
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(encryptedPassword)))
                    {
                        using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader sr = new StreamReader(cs))
                            {
                                // Reading to the end through the CryptoStream strips the padding
                                // and decodes the result back to text.
                                return sr.ReadToEnd();
                            }
                        }
                    }
                }
            }
        }
    }
}
