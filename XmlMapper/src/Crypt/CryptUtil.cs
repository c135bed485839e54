/*
 * Encrypts and decrypts strings with Rijndael. The key is derived through Rfc2898DeriveBytes
 * (PBKDF2) from a passphrase and a fixed class-wide salt. Encrypt outputs base64 of a 4-byte IV
 * length, the IV, then the ciphertext of the text written through a StreamWriter. Decrypt reads
 * the same layout back, so both must use the same passphrase to round-trip. Each Encrypt uses a
 * fresh random IV, so the same text encrypts differently every time.
 */
namespace XmlMapper.Crypt
{

    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Linq;

    public class CryptUtil
    {
        /// <summary>
        /// Encryption secret. Usually loug in the app domain.
        /// </summary>
        private static byte[] _salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        /// <summary>
        /// Encrypts specified plaintext using Rijndael symmetric key algorithm
        /// and returns a base64-encoded result.
        /// </summary>
        /// <param name="plainText">
        /// Plaintext value to be encrypted.
        /// </param>
        /// <param name="sharedSecret">
        /// Passphrase from which a pseudo-random password will be derived. The
        /// derived password will be used to generate the encryption key.
        /// </param>
        /// <returns>
        /// Encrypted value formatted as a base64-encoded string.
        /// </returns>
        public static string Encrypt(string plainText, string sharedSecret)
        {
            // Empty text is rejected along with null, both with ArgumentNullException, so an empty
            // string cannot be encrypted.
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentNullException("plainText");
            }

            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }

            string outStr = null;                       // Encrypted string to return
            RijndaelManaged aesAlg = null;              // RijndaelManaged object used to encrypt the data.

            try
            {
                // generate the key from the shared secret and the salt
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

                // Create a RijndaelManaged object
                aesAlg = new RijndaelManaged();
                // RijndaelManaged defaults to a 256-bit key, so 256 / 8 = 32 derived bytes fill
                // it. A new derivation object is created on every call, so the same passphrase
                // always yields the same first 32 bytes, and Encrypt and Decrypt get the same key.
                aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // prepend the IV       
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The IV length goes first, as 4 bytes in the machine byte order that
                    // BitConverter uses, then the IV itself, so ReadByteArray can recover the IV.
                    // With the default 16-byte IV, 20 bytes come before the ciphertext.
                    msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, sizeof(int));
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);

                    // Create the streams used for encryption.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer and then the crypto stream flushes the final padded
                        // block into the memory stream before its bytes are taken.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                    }

                    // ToArray still returns the bytes after the memory stream has been closed by
                    // the disposed writer chain.
                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null) aesAlg.Clear();
            }

            // Return the encrypted bytes from the memory stream.
            return outStr;
        }

        /// <summary>
        /// Decrypts specified ciphertext using Rijndael symmetric key algorithm.
        /// </summary>
        /// <param name="cipherText">
        /// Base64-formatted ciphertext value.
        /// </param>
        /// <param name="sharedSecret">
        /// Passphrase from which a pseudo-random password will be derived. The
        /// derived password will be used to generate the encryption key.
        /// </param>
        /// <returns>
        /// Decrypted string value.
        /// </returns>
        /// <remarks>
        /// Most of the logic in this function is similar to the Encrypt
        /// logic. In order for decryption to work, all parameters of this function
        /// - except cipherText value - must match the corresponding parameters of
        /// the Encrypt function which was called to generate the
        /// ciphertext.
        /// </remarks>
        public static string Decrypt(string cipherText, string sharedSecret)
        {
            // Declare the RijndaelManaged object
            // used to decrypt the data.
            RijndaelManaged aesAlg = null;

            // Collects the argument checks. An empty text or passphrase skips decryption and
            // returns the marker string below instead of throwing.
            bool fTest = true;

            // Check arguments.
            if (string.IsNullOrEmpty(cipherText))
            {
                fTest = false;
            }
            if (string.IsNullOrEmpty(sharedSecret))
            {
                fTest = false;
            }

            // Returned unchanged only when the arguments fail the checks. Errors during decryption
            // are not caught: they reach the caller after the finally block clears the algorithm.
            string plaintext = "∼ERROR DURING DECRYPT∼";

            if (fTest)
            { // okay, args seem ok, proceed with decryption....


                try
                {
                    // generate the key from the shared secret and the salt
                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

                    // Create the streams used for decryption.                
                    byte[] bytes = Convert.FromBase64String(cipherText);
                    // The bytes come from Convert, which throws FormatException on invalid base64,
                    // and are read in the layout Encrypt wrote.
                    using (MemoryStream msDecrypt = new MemoryStream(bytes))
                    {
                        // Create a RijndaelManaged object
                        // with the specified key and IV.
                        aesAlg = new RijndaelManaged();
                        // Same derivation as in Encrypt, so the same passphrase gives the same
                        // 32-byte key.
                        aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                        // Get the initialization vector from the encrypted stream

                        aesAlg.IV = ReadByteArray(msDecrypt);

                        // Create a decrytor to perform the stream transform.
                        ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                        // Reads from msDecrypt after ReadByteArray has moved it past the length
                        // and the IV, so only ciphertext goes through the decryptor.
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream
                                // and place them in a string.
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }

                    }
                }
                finally
                {
                    // Clear the RijndaelManaged object.
                    if (aesAlg != null) aesAlg.Clear();
                }
            }

            return plaintext;
        }

        private static byte[] ReadByteArray(Stream s)
        {
            // Reads the 4-byte length that BitConverter wrote. A stream shorter than that throws
            // SystemException.
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            // Allocates exactly the stored length and requires the stream to fill it: a stored 16
            // returns 16 bytes and leaves the stream at the ciphertext.
            byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }
    }
}
