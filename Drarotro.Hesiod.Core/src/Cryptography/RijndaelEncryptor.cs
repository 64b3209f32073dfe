/*
 * Encrypts and decrypts text with Rijndael, using a key and IV kept on the instance as Base64
 * strings. GenerateKeys, or the Key and IV setters, must run before EncryptText or DecryptText,
 * because both throw ArgumentNullException while either value is null. EncryptText turns the text
 * into bytes through ConvertHelper, encrypts them and returns Base64. DecryptText takes that path
 * in reverse and turns the bytes back into text through ConvertHelper, so both sides must use the
 * same key and IV.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using Drarotro.Hesiod.Core.Utils;

namespace Drarotro.Hesiod.Core.Cryptography
{
    /// <summary>
    /// A simple Rijndael Encryptor for local |and security sensitive| communication
    /// </summary>
    public class RijndaelEncryptor
    {
        /// <summary>
        /// Both values are decoded from Base64 on every encrypt or decrypt call, so a setter
        /// accepts any string, and one that is not valid Base64 fails later with FormatException.
        /// </summary>
        private string _iv = null;
        private string _key = null;

        #region "Properties"
        public string IV
        {
            get
            {
                return this._iv;
            }
            set
            {
                this._iv = value;
            }
        }
        public string Key
        {
            get
            {
                return this._key;
            }
            set
            {
                this._key = value;
            }
        }
        #endregion

        #region "Methods"

        /// <summary>
        /// Decryptes the given text
        /// </summary>
        /// <param name="text">Text to decrypt</param>
        /// <returns>Decrypted text</returns>
        public string DecryptText(string text)
        {
            if (_key == null) { throw new ArgumentNullException("Key"); }
            if (_iv == null) { throw new ArgumentNullException("IV"); }

            byte[] rgbKey = Convert.FromBase64String(this._key);
            byte[] rgbIV = Convert.FromBase64String(this._iv);
            Rijndael rijndael = Rijndael.Create();
            byte[] bTemp = Convert.FromBase64String(text);

            ICryptoTransform desdecrypt = rijndael.CreateDecryptor(rgbKey, rgbIV);
            MemoryStream msDecrypt = new MemoryStream(bTemp);
            CryptoStream csDecrypt = new CryptoStream(msDecrypt, desdecrypt, CryptoStreamMode.Read);
            // The buffer is sized to the ciphertext length, which the decrypted plaintext can
            // never exceed, since decryption only removes padding.
            byte[] fromEncrypt = new byte[bTemp.Length];
            csDecrypt.Read(fromEncrypt, 0, fromEncrypt.Length);

            csDecrypt.Close();
            msDecrypt.Close();

            return ConvertHelper.ByteArrayToString(fromEncrypt);
        }

        /// <summary>
        /// Encrypts the given text
        /// </summary>
        /// <param name="text">Text to encrypt</param>
        /// <returns>Encrypted text</returns>
        public string EncryptText(string text)
        {
            if (_key == null) { throw new ArgumentNullException("Key"); }
            if (_iv == null) { throw new ArgumentNullException("IV"); }

            byte[] rgbKey = Convert.FromBase64String(this._key);
            byte[] rgbIV = Convert.FromBase64String(this._iv);
            ICryptoTransform desencrypt = Rijndael.Create().CreateEncryptor(rgbKey, rgbIV);
            byte[] buffer = ConvertHelper.StringToByteArray(text);

            MemoryStream ms = new MemoryStream();
            CryptoStream encStream = new CryptoStream(ms, desencrypt, CryptoStreamMode.Write);
            encStream.Write(buffer, 0, buffer.Length);

            // FlushFinalBlock pads and writes the last partial block; without it the final bytes
            // of the plaintext would be missing from ms.
            encStream.FlushFinalBlock();
            encStream.Close();
            ms.Close();

            // MemoryStream.ToArray still returns the written bytes after Close, which is why the
            // result can be read after both streams are closed.
            return System.Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Generates a Rijndael key and an Inicialization Vector
        /// </summary>
        /// <returns>True if the generation went well</returns>
        public bool GenerateKeys()
        {
            // Rijndael.Create fills Key and IV with fresh random values, which replace any stored
            // ones. The method has no failure path that returns false.
            Rijndael aes = Rijndael.Create();

            byte[] bKey = aes.Key;
            byte[] bIV = aes.IV;

            this._key = Convert.ToBase64String(bKey);
            this._iv = Convert.ToBase64String(bIV);

            return true;
        }

        #endregion
    }
}
