/*
 * Encrypts and decrypts strings and byte arrays with TripleDES in ECB mode, using a key made by
 * hashing a key string with MD5. The string overloads turn text into bytes with Encoding.Default
 * and produce or accept Base64. Overloads without a key use the class's built-in key string.
 * Decrypting needs the same key and the same text encoding that was used to encrypt.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TACLibrary.Config
{
    internal class Encryption
    {
        /// <summary>
        /// Key string used by every overload that takes no key.
        /// </summary>
        private static string enkey = "ENCRYPTION_KEY_PLACEHOLDER";

        public static string Encrypt(string original)
        {
            return Encryption.Encrypt(original, Encryption.enkey);
        }

        public static string Decrypt(string original)
        {
            // Encoding.Default depends on the machine's settings, so text encrypted under one
            // default encoding may decode differently under another.
            return Encryption.Decrypt(original, Encryption.enkey, Encoding.Default);
        }

        public static string Decrypt(string original, string key)
        {
            return Encryption.Decrypt(original, key, Encoding.Default);
        }

        /// <summary>
        /// The encoding affects only how the decrypted bytes become text. The key bytes always use
        /// Encoding.Default.
        /// </summary>
        public static string Decrypt(string original, Encoding encoding)
        {
            return Encryption.Decrypt(original, Encryption.enkey, encoding);
        }

        public static string Encrypt(string original, string key)
        {
            byte[] originalBytes = Encoding.Default.GetBytes(original);
            byte[] keyBytes = Encoding.Default.GetBytes(key);

            // Base64 makes the ciphertext storable as plain text, such as a config value.
            return Convert.ToBase64String(Encryption.Encrypt(originalBytes, keyBytes));
        }


        public static string Decrypt(string encrypted, string key, Encoding encoding)
        {
            // Convert.FromBase64String throws FormatException on text that isn't Base64.
            byte[] encryptedBytes = Convert.FromBase64String(encrypted); ;
            byte[] keyBytes = Encoding.Default.GetBytes(key);

            return encoding.GetString(Encryption.Decrypt(encryptedBytes, keyBytes));
        }

        /// <summary>
        /// MD5 yields 16 bytes, a valid TripleDES key length.
        /// </summary>
        public static byte[] MakeMD5(byte[] original)
        {
            using (MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider())
            {
                return (hashmd5.ComputeHash(original));
            }
        }

        public static byte[] Encrypt(byte[] original, byte[] key)
        {
            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                tdes.Key = Encryption.MakeMD5(key);
                // ECB uses no IV, so the same input and key always give the same output. With the
                // default PKCS7 padding, a 5-byte input becomes 8 bytes.
                tdes.Mode = CipherMode.ECB;

                using (ICryptoTransform crypt = tdes.CreateEncryptor())
                {
                    return (crypt.TransformFinalBlock(original, 0, original.Length));
                }
            }
        }

        public static byte[] Decrypt(byte[] encrypted, byte[] key)
        {
            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                // The key derivation and mode must match Encrypt exactly for the bytes to come
                // back.
                tdes.Key = Encryption.MakeMD5(key);
                tdes.Mode = CipherMode.ECB;

                using (ICryptoTransform cTransform = tdes.CreateDecryptor())
                {
                    return (cTransform.TransformFinalBlock(encrypted, 0, encrypted.Length));
                }
            }
        }

        public static byte[] Encrypt(byte[] original)
        {
            // Uses the built-in key, turned into bytes the same way as in the string overloads.
            byte[] keyBytes = Encoding.Default.GetBytes(Encryption.enkey);
            return Encryption.Encrypt(original, keyBytes);
        }

        public static byte[] Decrypt(byte[] encrypted)
        {
            byte[] keyBytes = Encoding.Default.GetBytes(Encryption.enkey);
            return Encryption.Decrypt(encrypted, keyBytes);
        }
    }
}
