/*
 * Encrypts and decrypts strings with AES under one fixed key and IV, exchanging the ciphertext as
 * Base64 text. EncryptString writes the text through a CryptoStream into memory and Base64-encodes
 * the resulting bytes. DecryptString undoes each of those steps in reverse order, so it only
 * accepts strings made with the same Key and IV.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace XLRater.Lock
{
    public class AesOperation
    {
        /// <summary>
        /// Encryption Key
        /// </summary>
        const string Key = "REPLACE_WITH_32_CHARACTER_KEY___";

        /// <summary>
        /// Encrypt string with key
        /// </summary>
        public static string EncryptString(string plainText)
        {
            byte[] iv = new byte[16];
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                // Setting Key throws unless the UTF-8 encoding of the constant is 16, 24 or 32
                // bytes long.
                aes.Key = Encoding.UTF8.GetBytes(Key);
                aes.IV = iv;


                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {

                            streamWriter.Write(plainText);
                        }

                        // This read has to come after the writer's using block, because disposing
                        // the writer flushes the CryptoStream's final padded block. With the
                        // default PKCS7 padding, a 3-byte input becomes 16 bytes, which encode to
                        // 24 Base64 characters.
                        array = memoryStream.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(array);
        }

        /// <summary>
        /// Decrypt string with key
        /// </summary>
        public static string DecryptString(string cipherText)
        {

            byte[] iv = new byte[16];
            byte[] buffer = Convert.FromBase64String(cipherText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(Key);
                // This IV has to equal the one EncryptString used, or the first decrypted block
                // comes out wrong.
                aes.IV = iv;
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream(buffer))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            // A wrong key or altered ciphertext usually fails the padding check
                            // here with a CryptographicException. Malformed Base64 has already
                            // thrown a FormatException at FromBase64String.
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
