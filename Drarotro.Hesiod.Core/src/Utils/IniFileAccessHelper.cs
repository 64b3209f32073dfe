using System;
using System.Collections.Generic;
using System.IO;

namespace Drarotro.Hesiod.Core.Utils
{
    /// <summary>
    /// Reads and writes single INI values the way GetPrivateProfileString and
    /// WritePrivateProfileString do.
    /// </summary>
    public static class IniFileAccessHelper
    {
        /// <summary>
        /// The key's value; "" when the file, the section or the key is missing.
        /// </summary>
        public static string IniReadValue(string file, string section, string key)
        {
            if (!File.Exists(file))
                return string.Empty;
            string value;
            return new IniParseHelper(file).EnumSection(section).TryGetValue(key, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Sets the key's value, adding the key at the end of its section and the section at the
        /// end of the file when missing; creates the file when missing.
        /// </summary>
        public static void IniWriteValue(string file, string section, string key, string value)
        {
            List<string> lines = File.Exists(file) ? new List<string>(File.ReadAllLines(file)) : new List<string>();
            int sectionLine = -1, end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (sectionLine >= 0) { end = i; break; }
                    if (string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase))
                        sectionLine = i;
                }
                else if (sectionLine >= 0 && line.IndexOf('=') > 0
                    && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = key + "=" + value;
                    File.WriteAllLines(file, lines);
                    return;
                }
            }

            if (sectionLine < 0)
            {
                lines.Add("[" + section + "]");
                end = lines.Count;
            }
            else
            {
                // New keys go after the section's last non-blank line.
                while (end > sectionLine + 1 && lines[end - 1].Trim().Length == 0)
                    end--;
            }
            lines.Insert(end, key + "=" + value);
            File.WriteAllLines(file, lines);
        }
    }
}
