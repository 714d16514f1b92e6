namespace PowerShellRunner
{
    using System;
    using System.IO;

    /// <summary>
    /// Reads values from an INI file.
    /// </summary>
    internal class IniFile
    {
        /// <summary>
        /// The INI file path.
        /// </summary>
        private readonly string path;

        /// <summary>
        /// Initializes a new instance of the <see cref="IniFile"/> class.
        /// </summary>
        /// <param name="path">The INI file path.</param>
        internal IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Reads the value of a key in a section.
        /// </summary>
        /// <param name="section">The section name, matched case-insensitively.</param>
        /// <param name="key">The key name, matched case-insensitively.</param>
        /// <returns>The trimmed value, or an empty string when the file, section or key is missing.</returns>
        internal string ReadValue(string section, string key)
        {
            if (!File.Exists(this.path))
            {
                return string.Empty;
            }

            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(this.path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator > 0
                    && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(separator + 1).Trim();
                }
            }

            return string.Empty;
        }
    }
}
