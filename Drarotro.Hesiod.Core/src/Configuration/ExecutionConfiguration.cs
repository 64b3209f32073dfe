using System.Configuration;

namespace Drarotro.Hesiod.Core.Configuration
{
    /// <summary>
    /// Settings of the running program, from its .config file's appSettings.
    /// </summary>
    public class ExecutionConfiguration
    {
        public string Language { get; set; }

        /// <summary>
        /// The program's settings; null when its appSettings set no "Language".
        /// </summary>
        public static ExecutionConfiguration Settings()
        {
            string language = ConfigurationManager.AppSettings["Language"];
            return language == null ? null : new ExecutionConfiguration { Language = language };
        }
    }
}
