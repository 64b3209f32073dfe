using Drarotro.Cloud.Security;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

namespace Drarotro.SqlRepair.Engine
{
    /// <summary>
    /// Responsible for identifying erp instances.
    /// </summary>
    public class PlatformEngine
    {
        /// <summary>
        /// Collection of identified instances
        /// </summary>
        private static List<PlatformInfo> erpInstances;

        /// <summary>
        /// Getter method for the instances collection.
        /// </summary>
        public static List<PlatformInfo> ErpInstances
        {
            // Stays null until LoadErpInstances has run at least once, so callers must load before
            // reading.
            get { return PlatformEngine.erpInstances; }
        }

        /// <summary>
        /// Internal method that identifies the platform (Executive , Professional)
        /// </summary>
        /// <param name="platformKey"></param>
        /// <returns></returns>
        private static string GetErpPlatform(string platformKey)
        {
            // Reads the third character of the key, as in "SGE900" giving 'E'. A key shorter than
            // three characters throws IndexOutOfRangeException.
            switch (platformKey.ToUpper(CultureInfo.InvariantCulture)[2])
            {
                case 'E':
                    return "Executive";
                case 'P':
                    return "Professional";
                default:
                    // An empty result makes LoadErpInstances skip the key.
                    return string.Empty;
            }
        }

        /// <summary>
        /// Internal method that identifies the ERP version (V800, V900)
        /// </summary>
        /// <param name="platformKey"></param>
        /// <returns></returns>
        private static string GetErpVersion(string platformKey)
        {
            // Everything from the fourth character on must match exactly, so "SGE900" maps to
            // "V900" but "SGE9001" maps to nothing. A key shorter than three characters throws
            // ArgumentOutOfRangeException.
            switch (platformKey.ToUpper(CultureInfo.InvariantCulture).Substring(3))
            {
                case "800":
                    return "V800";
                case "900":
                    return "V900";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Looks up the registry and file system for SG instances 
        /// </summary>
        public static void LoadErpInstances()
        {
            // Create new instances list if does not already exist
            if (erpInstances == null)
            {
                // The list object is reused across reloads, so anyone holding the ErpInstances
                // reference sees the refreshed contents.
                erpInstances = new List<PlatformInfo>();
            }
            else
            {
                // Or clear the already existing list
                erpInstances.Clear();
            }

            // list the platform keys starting with SG
            IEnumerable<string> platformKeys = RegistryHelper.ListKeys(@"Drarotro", subKey => subKey.StartsWith("SG", System.StringComparison.CurrentCultureIgnoreCase));

            // Both values must be non-empty before a key's instances are looked up.
            string erpPlatform;
            string erpVersion;

            // list each of the subkeys found
            foreach (string platformKeyName in platformKeys)
            {
                // identify the erp platform
                erpPlatform = GetErpPlatform(platformKeyName);
                // identify the erp version
                erpVersion = GetErpVersion(platformKeyName);
                // if this key is not an SG instance, then no further investigation is needed
                if (string.IsNullOrEmpty(erpPlatform) || string.IsNullOrEmpty(erpVersion))
                {
                    // Skipped keys add no instances.
                    continue;
                }

                // list the available instances
                IEnumerable<string> erpInstanceKeys = RegistryHelper.ListKeys(Path.Combine(@"Drarotro", platformKeyName), subKey => !subKey.Equals("SetupRede", System.StringComparison.CurrentCultureIgnoreCase));

                // list each of the erpInstances found
                foreach (string erpInstanceKey in erpInstanceKeys)
                {
                    // verify that is has a prisecle file
                    if (PrisecleHelper.ExistsPrisecleFile(erpVersion, erpPlatform, erpInstanceKey))
                    {
                        // Only instances whose configuration file exists are added. Each one
                        // connects to the master database with a 5 second timeout, and a null
                        // server, user or password becomes empty so the builder does not reject
                        // it.
                        Prisecle pse = PrisecleHelper.ReadPrisecleFile(erpVersion, erpPlatform, erpInstanceKey);

                        // Create the new instance information
                        erpInstances.Add( new PlatformInfo
                        {
                            ErpInstance = erpInstanceKey,
                            ErpPlatform = erpPlatform,
                            ErpVersion = erpVersion,
                            ConnectionString = new SqlConnectionStringBuilder
                            {
                                DataSource = pse.Server ?? string.Empty,
                                InitialCatalog = "master",
                                UserID = pse.User ?? string.Empty,
                                Password = pse.Password ?? string.Empty,
                                ConnectTimeout = 5
                            }.ConnectionString
                        } );

                        // Release the reference to the decrypted contents
                        pse = null;
                    }
                }
            }
        }
    }
}
