/*
 * Reads one value from an INI file such as desktop.ini. The file is read in the encoding that its
 * byte order mark names, since desktop.ini is often UTF-16. Section and key names compare without
 * regard to case, and lines starting with ';' are comments. A missing file throws.
 */
using System;
using System.IO;

namespace Diagnostics.Reporters.Helpers
{
    internal static class IniFile
    {
        /// <summary>
        /// Returns the trimmed value of key in [section], or null where either is not there.
        /// </summary>
        public static string GetString(string section, string key, string filePath)
        {
            string currentSection = null;
            foreach (var rawLine in File.ReadAllLines(filePath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith(";"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var separator = line.IndexOf('=');
                if (separator > 0
                    && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(separator + 1).Trim();
                }
            }
            return null;
        }
    }
}
