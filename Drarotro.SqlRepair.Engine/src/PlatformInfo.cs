using System;

namespace Drarotro.SqlRepair.Engine
{
    /// <summary>
    /// Class describing a ERP instance
    /// </summary>
    public class PlatformInfo
    {
        /// <summary>
        /// ERP Instance name
        /// </summary>
        public string ErpInstance { get; set; }
        /// <summary>
        /// ERP Version
        /// </summary>
        public string ErpVersion { get; set; }
        /// <summary>
        /// ERP Platform
        /// </summary>
        public string ErpPlatform { get; set; }
        /// <summary>
        /// Connection string to the instance's SQL server
        /// </summary>
        public string ConnectionString { get; set; }
        /// <summary>
        /// Display name of the instance
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Produces the display label in the order platform, version, instance, so "Executive",
            // "V900" and "PROD" give "DRAROTRO Executive V900 - PROD". Empty parts still leave
            // their spaces and dash.
            return string.Format("DRAROTRO {0} {1} - {2}", ErpPlatform, ErpVersion, ErpInstance);
        }
    }
}
