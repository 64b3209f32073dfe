using System;
using System.IO;
using System.Security.Cryptography;
using Drarotro.Hesiod.Core.Exceptions;
using Drarotro.Hesiod.Core.Log;

namespace Drarotro.Hesiod.Core.Cryptography
{
    public class Md5FileChecksumGenerator
    {
        /// <summary>
        /// Generates a MD5 checksum for the specified file and returns it as a Base64 string.
        /// </summary> 
        /// <param name="fileName">Complete name of the file to generate the checksum for.</param>
        /// <returns>A string containing the checksum.</returns>
        /// <exception cref="HesiodCoreException">When the input file doesn't exist.</exception>
        public string Generate(string fileName)
        {
            // The file can still be removed between this check and the open, in which case
            // OpenRead throws FileNotFoundException.
            if (!File.Exists(fileName))
            {
                throw new HesiodCoreException(String.Format(Properties.Resources.RES_FileDoesntExists, fileName));
            }

            using (FileStream stream = File.OpenRead(fileName))
            {
                MD5 md5;
                string result;
                {
                    md5 = MD5.Create();

                    var hash = md5.ComputeHash(stream);

                    // An MD5 hash is 16 bytes, which makes a 24-character Base64 string ending in
                    // "==".
                    result = Convert.ToBase64String(hash);
                }

                return result;
            }
        }
    }
}
