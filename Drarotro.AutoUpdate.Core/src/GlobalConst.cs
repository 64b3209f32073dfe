namespace Drarotro.AutoUpdate.Core
{
    /// <summary>
    /// Shared names, registry values and relative file paths used across the update service.
    /// </summary>
    public sealed class GlobalConst
    {
        #region << AutoUpdate >>

        #region GENERAL PRODUCT CONSTANTS

        /// <summary>
        /// Constant for the Deployment Center product's name.
        /// </summary>
        public const string C_PRODUCT_NAME = "Ixriren Deployment Center v3.0";

        /// <summary>
        /// Constant for the Deployment Center product's family.
        /// </summary>
        public const string C_FAMILY = "AWS300";

        /// <summary>
        /// Constant for the LE line.
        /// </summary>
        public const string C_LINE = "LE";

        /// <summary>
        /// Constant for AutoUpdate Producer's application name.
        /// </summary>
        public const string C_APPLICATION_AUP = "AUP";

        /// <summary>
        /// Constant for Auto UpdateService's application name.
        /// </summary>
        public const string C_APPLICATION_AWS = "AWS";

        /// <summary>
        /// Constant for the Auto Update Provider product key
        /// </summary>
        public const string C_AUPPRODUCTKEY = "AWS300_LE_AUP";

        /// <summary>
        /// Constant for the Auto Update Service product key
        /// </summary>
        public const string C_AWSPRODUCTKEY = "AWS300_LE_AWS";

        /// <summary>
        /// Left empty here.
        /// </summary>
        public const string C_AUP_LICENSEID = "";

        /// <summary>
        /// Constant for the KPI Him product family
        /// </summary>
        public const string C_KPI_FAMILY = "KPI100";

        #endregion PRODUCT CONSTANTS

        /// <summary>
        /// Log events are written under the product name.
        /// </summary>
        public const string LogSource = GlobalConst.C_PRODUCT_NAME;
        public const string cAutoUpdateRegKeyName = "Ixriren AutoUpdate";
        public const string cWebServiceRegValue = "AUTOUPDATEURL";
        public const string cPathRegValue = "PATH";
        public const string cVersionRegValue = "VERSION";
        public const string cProductIDRegValue = "PRODUCTID";

        public const string cCONFIGURATIONDIR       = "Configuration";
        public const string cCONFIGURATIONFILE      = "AutoUpdateConfiguration.xml";
        public const string cNEWAPPSFILE            = "NewApplicationsList.xml";
        public const string cNEWAPPSPRIVATEFILE     = "NewApplicationsListPrivate.xml";
        public const string cSERVERAPPSFILE         = "ServerApps.xml";
        /// <summary>
        /// Paths with the Configuration prefix are relative to the install folder; the bare file
        /// names above are combined with the configuration folder by the caller.
        /// </summary>
        public const string cUPDATESLISTFILE        = @"Configuration\UpdatesList.xml";
        public const string cHistoryFile            = @"Configuration\UpdateHistory.xml";
        public const string C_HISTORY_DIR           = @"Configuration\History";
        public const string cUpdatesToAproveFile    = @"Configuration\UpdateOUT.xml";
        public const string cUpdatesAprovedFile     = @"Configuration\UpdateIN.xml";
        public const string cUpdatesOfflineFile     = @"Configuration\UpdateOFF.xml";
        public const string cIGNOREDUPDATESFILE     = @"Configuration\IgnoredUpdates.xml";
        public const string cUpdateApprovalList     = @"Configuration\UpdateApprovals.xml";
        public const string cUPDATES_STATUS_FILE    = @"Configuration\status.xml";


        /// <summary>
        /// Machine-wide RunOnce key read by RunOnceHelper; registry paths are case-insensitive, so
        /// the capital S in the middle does not matter.
        /// </summary>
        public const string cRUNONCEKEY             = @"SOFTWARE\Microsoft\WindowS\CurrentVersion\RunOnce";

        /// <summary>
        /// Eden paths are relative to the install folder.
        /// </summary>
        public const string cEDENDIR                = "Eden";
        public const string EdenExeFile             = @"Eden\Drarotro.Eden.Broker.Login.exe";
        public const string EdenDataFile            = @"Eden\data.dat";
        public const string EdenAssemblyFile        = @"Eden\Drarotro.Eden.Broker.BrokeredService.dll";

        #endregion
    }
}
