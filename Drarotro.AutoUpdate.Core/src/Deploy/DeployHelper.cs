using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Drarotro.AutoUpdate.Core.Configuration;

namespace Drarotro.AutoUpdate.Core.Deploy
{
    /// <summary>
    /// Path and variable helpers shared by the deploy code of the engine and the web installer.
    /// </summary>
    public static class DeployHelper
    {
        /// <summary>
        /// Temporary folder of the running account, ending with a separator (installers write
        /// their logs there).
        /// </summary>
        public static string WindowsTempFolder
        {
            get { return Path.GetTempPath(); }
        }

        public static string ExpandEnvironmentVariables(string text)
        {
            return Environment.ExpandEnvironmentVariables(text);
        }

        /// <summary>
        /// Replaces %NAME% with the application's extended property NAME (its registry values),
        /// then expands environment variables.
        /// </summary>
        public static string ExpandAllVariables(string text, ApplicationDefinition appDefinition)
        {
            if (appDefinition != null && appDefinition.ExtendedProperties != null)
            {
                foreach (var property in appDefinition.ExtendedProperties)
                    text = text.Replace("%" + property.Key + "%", property.Value);
            }
            return ExpandEnvironmentVariables(text);
        }

        /// <summary>
        /// True when the running OS version starts with one of the include list's values (or there
        /// is no include list) and with none of the ignore list's values.
        /// </summary>
        public static bool EvaluateOSList(XElement includeList, XElement ignoreList)
        {
            string osVersion = Environment.OSVersion.Version.ToString();
            Func<XElement, bool> listed = list => list.Elements().Any(os => osVersion.StartsWith(os.Value.Trim(), StringComparison.OrdinalIgnoreCase));

            return (includeList == null || listed(includeList)) && (ignoreList == null || !listed(ignoreList));
        }
    }

    /// <summary>
    /// An installer exit code named in a prerequisite's installation procedure.
    /// </summary>
    public class ExitCode
    {
    }
}
