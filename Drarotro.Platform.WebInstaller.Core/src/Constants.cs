namespace Drarotro.Platform.WebInstaller.Core
{
    /// <summary>
    /// Constants definitions for the Web Installer.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// AUC product code.
        /// </summary>
        public const string ApplicationAuc = "AUC";
        
        /// <summary>
        /// WindowsService Product name
        /// </summary>
        public const string WindowsServiceName = "DRAROTROWindowsService";
        /// <summary>
        /// WindowsService Product registration key
        /// </summary>
        public const string WindowsServiceRegKey = "WindowsService100";

        #region Products and Versions Naming Convention
        /// <summary>
        ///     Product Family Level
        /// </summary>
        public const string Family = "family";
        /// <summary>
        ///     Product Line Level
        /// </summary>
        public const string Line = "line";
        /// <summary>
        ///     Product Application Level
        /// </summary>
        public const string Application = "application";
        /// <summary>
        ///     Product Module Level
        /// </summary>
        public const string Module = "module";
        #endregion

        #region Installation Types Naming Convention
        /// <summary>
        ///     Installation Type Local
        /// </summary>
        public const string Local = "Local";
        /// <summary>
        ///     Installation Type Unico
        /// </summary>
        public const string Unico = "Unico";
        /// <summary>
        ///     Installation Type Rede
        /// </summary>
        public const string Rede = "Rede";
        /// <summary>
        ///     Installation Type Update
        /// </summary>
        public const string Upgrade = "Upgrade";
        #endregion

        /// <summary>
        ///     Default first version number
        /// </summary>
        public const string EmptyVersion = "0.0.0";

        #region Installation types
        /// <summary>
        ///     Installation in network computer
        /// </summary>
        public const int InstallRede = 0;
        /// <summary>
        ///     Installation in a single computer
        /// </summary>
        public const int InstallMonoposto = 1;
        /// <summary>
        ///     Update computer
        /// </summary>
        public const int InstallPosto = 2;
        #endregion

        #region Windows Services Naming Convention
        /// <summary>
        ///     Product Family Windows Services ID
        /// </summary>
        public const string FamilyWindowsServices = "AWS100";
        /// <summary>
        ///     Product Line Windows Services ID
        /// </summary>
        public const string LineWindowsServices = "LE";
        /// <summary>
        ///     Product Application Windows Services ID
        /// </summary>
        public const string ApplicationWindowsServices = "AWS";
        /// <summary>
        /// Product Application Deployment Center ID
        /// </summary>
        public const string ApplicationDeploymentCenter = "AUP";
	    #endregion

        #region Parameter Names
        /// <summary>
        ///     String with product ids splited by comma whose setups will be automatically downloaded.
        /// </summary>
        public const string AvoidProductsToDownload = "AvoidProductsToDownload";
        #endregion
    }
}
