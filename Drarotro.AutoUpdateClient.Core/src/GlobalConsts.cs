/*
 * Gathers the shared names of the update client: INI and registry value names, registry roots and
 * prefixes, product identifiers and the log source text.
 */
namespace Drarotro.AutoUpdateClient.Core
{
    /// <summary>
    /// Holds only const members, which are read through the type name, e.g. GlobalConsts.LogSource.
    /// </summary>
    public sealed class GlobalConsts
    {

        // Fiche info names
        public const string cCostumerId = "CUSTOMERID";

        // Registry roots
        public const string cAutoUpdateApplicationsRoot = "Applications";

        //Connector
        public const string cConnector = "CONNECTOR";

        public const int cKnownKeysNumbers = 5;
        // Setup registry Values
        public const string cVersionKey = "VERSION";
        /// <summary>
        /// ApplicationDefinition.SetFullUpdateRequired reads this registry value when VERSAO_SC is
        /// present but empty.
        /// </summary>
        public const string cFullInstallVersionKey = "VERSION_SC";
        public const string cInstallDirKey = "PRODUCTINSTALLDIR";
        public const string cCommonFileSKey = "PRODUCTCOMMONFILES";
        public const string cRelativePackagePathKey = "RELATIVEPACKAGEPATH";
        public const string cRelativeDayReleasePackagePathKey = "RELATIVEDRPATH";
        public const string cInstallTypeKey = "INSTALLTYPE";

        public const string cKeyReg = "KEYREG";
        public const string cKeyDisk = "KEYDISK";

        public const string cSilentModeParameters = "SILENTMODEPARAMETERS";

        public const string cServiceKey = "WindowsService300";

        public const string cAutoUpdateClientKey = "Ixriren AutoUpdateClient";

        #region AWS: Metadata
        /// <summary>
        /// Product Family Identification (HOST)
        /// </summary>
        public const string C_FAMILY = "AWS300";   

        /// <summary>
        /// Product Line Identification (Category Host)  
        /// </summary>
        public const string C_LINE = "LE"; 

        /// <summary>
        /// AWS Executive Application Identification 
        /// </summary>
        public const string C_APPLICATION_AUP = "AUP";

        /// <summary>
        /// AWS Server Application Identification 
        /// </summary>
        public const string C_APPLICATION_AWS = "AWS";
        #endregion

        // Log Info 
        public const string LogSource = "Ixriren Deployment Center Client v3.0";

        /// <summary>
        /// The same prefix that SetFullUpdateRequired writes as a literal before KeyReg; the
        /// trailing backslash lets a subkey name be appended directly.
        /// </summary>
        public const string cDrarotroKey = @"SOFTWARE\Ixriren\";
    }
}
