namespace PowerShellRunner
{
    using System.Configuration;

    /// <summary>
    /// Procedures for loading/saving key-value pairs for application configuration files.
    /// </summary>
    internal class AppConfig
    {
        /// <summary>
        /// The configuration used by class.
        /// </summary>
        private Configuration configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="AppConfig"/> class.
        /// </summary>
        internal AppConfig()
        {
            // Opens the config file of the running executable, so settings are read from the
            // host's exe.config.
            this.configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppConfig"/> class.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        internal AppConfig(string fileName)
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = fileName;
            this.configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Gets Execution Type
        /// 0 - RunSpace. 1 - Process.
        /// </summary>
        /// <returns> PS Script execution type</returns>
        internal int RunPsScriptOption
        {
            get
            {
                int option;
                // A missing key gives an empty string, which fails to parse, so both missing and
                // non-numeric values give 0 (RunSpace). Any other number selects the process mode
                // in RunLoop.
                if (!int.TryParse(this.ReadSetting("RunPsScriptOption"), out option))
                {
                    option = 0;
                }

                return option;
            }
        }

        /// <summary>
        /// Reads the key from the app.config.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns> The value</returns>
        private string ReadSetting(string key)
        {
            if (this.configuration.AppSettings.Settings[key] != null)
            {
                return this.configuration.AppSettings.Settings[key].Value;
            }

            // Missing keys come back as an empty string, never null.
            return string.Empty;
        }

        /// <summary>
        /// Modifies the key in the app.config.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value that needs to be updated.</param>
        private void UpdateSetting(string key, string value)
        {
            // Throws NullReferenceException when the key does not already exist; this method only
            // changes existing keys.
            this.configuration.AppSettings.Settings[key].Value = value;
            this.configuration.Save(ConfigurationSaveMode.Modified);
        }
    }
}
