namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.IO;
    using Drarotro.Hesiod.Core.Cryptography;
    using Drarotro.Hesiod.Core.Utils;

    /// <summary>
    /// File helpers: INI values and package checksums.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// Reads a value of an INI file; the default when the file, section or key is missing or
        /// the value is empty.
        /// </summary>
        public static string ReadIniFileString(string file, string section, string key, string defaultValue)
        {
            string value = IniFileAccessHelper.IniReadValue(file, section, key);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// True when the file exists and its MD5 checksum (Base64) is the given one, compared as
        /// the engine compares them (ignoring case).
        /// </summary>
        public static bool FileCheckSumIsOk(string file, string checkSum)
        {
            return File.Exists(file)
                && new Md5FileChecksumGenerator().Generate(file).Equals(checkSum, StringComparison.OrdinalIgnoreCase);
        }
    }
}
