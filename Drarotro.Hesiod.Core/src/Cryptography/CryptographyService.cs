/*
 * Encrypts and decrypts strings with DES and carries the ciphertext as Base64 text. The shared
 * static byte array serves as both key and initialization vector. Encrypt writes the text through
 * an encrypting CryptoStream into memory and Base64-encodes the result. Decrypt reverses this: it
 * Base64-decodes into a MemoryStream and reads the plaintext back through a decrypting
 * CryptoStream. Only ciphertext made with the same key bytes decodes.
 */
namespace Drarotro.Hesiod.Core.Cryptography
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Cryptography service which handles symetric encryption.
    /// </summary>
    public sealed class CryptographyService
    {
        #region MÉTODOS E FUNÇÕES PRIVADAS DA CLASSE CryptographyService

        /// <summary>
        /// Used as both DES key and IV, so it must stay 8 bytes long or CreateEncryptor and
        /// CreateDecryptor throw; changing it makes earlier ciphertext undecryptable.
        /// </summary>
        static byte[] bytes = Encoding.ASCII.GetBytes("CHANGEME");

        #endregion

        #region MÉTODOS E FUNÇÕES PÚBLICAS DA CLASSE CryptographyService

        /// <summary>
        /// Method to symetric encrypt a string.
        /// </summary>
        /// <param name="originalString">String to be encrypted.</param>
        /// <returns>Encrypted string.</returns>
        public static string Encrypt(string originalString)
        {
            // Empty input is rejected along with null, so an empty string can never be encrypted.
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            }

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();

            MemoryStream memoryStream = new MemoryStream();

            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(bytes, bytes),
                CryptoStreamMode.Write);

            // StreamWriter writes UTF-8 by default, which matches the default decoding of the
            // StreamReader in Decrypt.
            StreamWriter writer = new StreamWriter(cryptoStream);

            writer.Write(originalString);

            writer.Flush();

            // The writer is flushed first so every character reaches the CryptoStream before the
            // padded last block is written; a 5-byte string yields 8 bytes of ciphertext, an
            // 8-byte one 16.
            cryptoStream.FlushFinalBlock();

            writer.Flush();

            // GetBuffer returns the whole internal array, which can be longer than the data, so
            // only Length bytes are encoded.
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int) memoryStream.Length);
        }

        /// <summary>
        /// Method to symetric decrypt a string.
        /// </summary>
        /// <param name="cryptedString">String to be decrypted.</param>
        /// <returns>Symetric decrypted string.</returns>
        public static string Decrypt(string cryptedString)
        {
            if (String.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
            }

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();

            // Text that is not valid Base64 throws FormatException here; a wrong key or damaged
            // data fails later, while reading, as a CryptographicException.
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));

            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(bytes, bytes),
                CryptoStreamMode.Read);

            StreamReader reader = new StreamReader(cryptoStream);

            return reader.ReadToEnd();
        }

        #endregion
    }
}
