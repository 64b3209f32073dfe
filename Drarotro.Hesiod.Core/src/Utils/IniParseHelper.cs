using System;
using System.Collections.Generic;
using System.IO;

namespace Drarotro.Hesiod.Core.Utils
{
    /// <summary>
    /// Reads an INI file: [section] lines, key=value lines, ';' comments. Section and key names
    /// are matched without regard to case, as Windows does.
    /// </summary>
    public class IniParseHelper
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniParseHelper(string iniPath)
        {
            Dictionary<string, string> current = null;
            foreach (string rawLine in File.ReadAllLines(iniPath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out current))
                        sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (current != null && !line.StartsWith(";") && line.IndexOf('=') > 0)
                {
                    int pos = line.IndexOf('=');
                    string key = line.Substring(0, pos).Trim();
                    if (!current.ContainsKey(key))
                        current[key] = line.Substring(pos + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The keys and values of a section; empty when the section is missing.
        /// </summary>
        public Dictionary<string, string> EnumSection(string section)
        {
            Dictionary<string, string> values;
            return sections.TryGetValue(section, out values) ? values : new Dictionary<string, string>();
        }
    }
}
