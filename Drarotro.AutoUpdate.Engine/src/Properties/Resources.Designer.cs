namespace Drarotro.AutoUpdate.Engine.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Drarotro.AutoUpdate.Engine.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string RES_AllowedUpdates {
            get {
                return ResourceManager.GetString("RES_AllowedUpdates", resourceCulture);
            }
        }
        
        internal static string RES_Also {
            get {
                return ResourceManager.GetString("RES_Also", resourceCulture);
            }
        }
        
        internal static string RES_ApplicationsConfigError {
            get {
                return ResourceManager.GetString("RES_ApplicationsConfigError", resourceCulture);
            }
        }
        
        internal static string RES_ApplicationsConfigError2 {
            get {
                return ResourceManager.GetString("RES_ApplicationsConfigError2", resourceCulture);
            }
        }
        
        internal static string RES_ApplicationsToValidate {
            get {
                return ResourceManager.GetString("RES_ApplicationsToValidate", resourceCulture);
            }
        }
        
        internal static string RES_AUTOUPDATE_ERROR2 {
            get {
                return ResourceManager.GetString("RES_AUTOUPDATE_ERROR2", resourceCulture);
            }
        }
        
        internal static string RES_CancelledRelease {
            get {
                return ResourceManager.GetString("RES_CancelledRelease", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_CouldntCreateDirectory {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_CouldntCreateDirectory", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_DialogBoxOutOfOrder {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_DialogBoxOutOfOrder", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_ErrorInstallingApplication {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_ErrorInstallingApplication", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_FileNotFound {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_FileNotFound", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_ImpossibleToAccessDirectory {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_ImpossibleToAccessDirectory", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_ImpossibleToWriteFile {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_ImpossibleToWriteFile", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_ImpossibleToWriteLog {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_ImpossibleToWriteLog", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_InfoNotFoundInISSFile {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InfoNotFoundInISSFile", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_InvalidMode {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InvalidMode", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_InvalidResponseFilePath {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InvalidResponseFilePath", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_InvalidTypeData {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InvalidTypeData", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_InvalidTypeList {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InvalidTypeList", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_OutOfMemoryToInstall {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_OutOfMemoryToInstall", resourceCulture);
            }
        }
        
        internal static string RES_CheckForSetupErrors_UnknowErrorDuringInstall {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_UnknowErrorDuringInstall", resourceCulture);
            }
        }
        
        internal static string RES_Dependency_Cancelled_By_Dependency {
            get {
                return ResourceManager.GetString("RES_Dependency_Cancelled_By_Dependency", resourceCulture);
            }
        }
        
        internal static string RES_DEPLOY_ErrorDuringInstall {
            get {
                return ResourceManager.GetString("RES_DEPLOY_ErrorDuringInstall", resourceCulture);
            }
        }
        
        internal static string RES_DEPLOY_FaltaErrorDuringInstall {
            get {
                return ResourceManager.GetString("RES_DEPLOY_FaltaErrorDuringInstall", resourceCulture);
            }
        }
        
        internal static string RES_DEPLOY_FileNotFound {
            get {
                return ResourceManager.GetString("RES_DEPLOY_FileNotFound", resourceCulture);
            }
        }
        
        internal static string RES_DEPLOY_ISS_Error {
            get {
                return ResourceManager.GetString("RES_DEPLOY_ISS_Error", resourceCulture);
            }
        }
        
        internal static string RES_DEPLOY_UserCancelledDeploy {
            get {
                return ResourceManager.GetString("RES_DEPLOY_UserCancelledDeploy", resourceCulture);
            }
        }
        
        internal static string RES_DeployError {
            get {
                return ResourceManager.GetString("RES_DeployError", resourceCulture);
            }
        }
        
        internal static string RES_DownlloadTryAgain {
            get {
                return ResourceManager.GetString("RES_DownlloadTryAgain", resourceCulture);
            }
        }
        
        internal static string RES_DOWNLOAD_ERROR {
            get {
                return ResourceManager.GetString("RES_DOWNLOAD_ERROR", resourceCulture);
            }
        }
        
        internal static string RES_DownloadCompleted {
            get {
                return ResourceManager.GetString("RES_DownloadCompleted", resourceCulture);
            }
        }
        
        internal static string RES_DownloadErrorExceptionNull {
            get {
                return ResourceManager.GetString("RES_DownloadErrorExceptionNull", resourceCulture);
            }
        }
        
        internal static string RES_DownloadErrors {
            get {
                return ResourceManager.GetString("RES_DownloadErrors", resourceCulture);
            }
        }
        
        internal static string RES_ENGINE_NOT_INIT2 {
            get {
                return ResourceManager.GetString("RES_ENGINE_NOT_INIT2", resourceCulture);
            }
        }
        
        internal static string RES_EngineInit {
            get {
                return ResourceManager.GetString("RES_EngineInit", resourceCulture);
            }
        }
        
        internal static string RES_EngineInitialized {
            get {
                return ResourceManager.GetString("RES_EngineInitialized", resourceCulture);
            }
        }
        
        internal static string RES_ERROR_CLEANING_CACHE {
            get {
                return ResourceManager.GetString("RES_ERROR_CLEANING_CACHE", resourceCulture);
            }
        }
        
        internal static string RES_ERROR_CLEANING_DOWNLOADS {
            get {
                return ResourceManager.GetString("RES_ERROR_CLEANING_DOWNLOADS", resourceCulture);
            }
        }
        
        internal static string RES_Error_Deploying_Update {
            get {
                return ResourceManager.GetString("RES_Error_Deploying_Update", resourceCulture);
            }
        }
        
        internal static string RES_ERROR_SEARCHING_UPDATES {
            get {
                return ResourceManager.GetString("RES_ERROR_SEARCHING_UPDATES", resourceCulture);
            }
        }
        
        internal static string RES_ERROR_STARTING_AUTOUPDATESERVICE2 {
            get {
                return ResourceManager.GetString("RES_ERROR_STARTING_AUTOUPDATESERVICE2", resourceCulture);
            }
        }
        
        internal static string RES_ERROR_STARTING_SERVICE {
            get {
                return ResourceManager.GetString("RES_ERROR_STARTING_SERVICE", resourceCulture);
            }
        }
        
        internal static string RES_ErrorStartingDownload {
            get {
                return ResourceManager.GetString("RES_ErrorStartingDownload", resourceCulture);
            }
        }
        
        internal static string RES_EXCEPTION_Error_Deploying_Requisit {
            get {
                return ResourceManager.GetString("RES_EXCEPTION_Error_Deploying_Requisit", resourceCulture);
            }
        }
        
        internal static string RES_EXCEPTION_Error_Installing_CustomPackage {
            get {
                return ResourceManager.GetString("RES_EXCEPTION_Error_Installing_CustomPackage", resourceCulture);
            }
        }
        
        internal static string RES_EXCEPTION_Error_Installing_Requisit {
            get {
                return ResourceManager.GetString("RES_EXCEPTION_Error_Installing_Requisit", resourceCulture);
            }
        }
        
        internal static string RES_EXCEPTION_Error_Loading_Metadata_File_Requisits {
            get {
                return ResourceManager.GetString("RES_EXCEPTION_Error_Loading_Metadata_File_Requisits", resourceCulture);
            }
        }
        
        internal static string RES_EXCEPTION_Error_Validating_AutoUpdate_Version2 {
            get {
                return ResourceManager.GetString("RES_EXCEPTION_Error_Validating_AutoUpdate_Version2", resourceCulture);
            }
        }
        
        internal static string RES_EXCEPTION_Failed_To_Close_WebService_Connection {
            get {
                return ResourceManager.GetString("RES_EXCEPTION_Failed_To_Close_WebService_Connection", resourceCulture);
            }
        }
        
        internal static string RES_EXCEPTION_Failed_To_Open_WebService_Connection {
            get {
                return ResourceManager.GetString("RES_EXCEPTION_Failed_To_Open_WebService_Connection", resourceCulture);
            }
        }
        
        internal static string RES_EXCEPTION_File_Doesnt_Exist {
            get {
                return ResourceManager.GetString("RES_EXCEPTION_File_Doesnt_Exist", resourceCulture);
            }
        }
        
        internal static string RES_Exception_ManualInstall2 {
            get {
                return ResourceManager.GetString("RES_Exception_ManualInstall2", resourceCulture);
            }
        }
        
        internal static string RES_EXCEPTION_Unknow_SetupType {
            get {
                return ResourceManager.GetString("RES_EXCEPTION_Unknow_SetupType", resourceCulture);
            }
        }
        
        internal static string RES_GettingProdutctsToUpdateOfTheApplication {
            get {
                return ResourceManager.GetString("RES_GettingProdutctsToUpdateOfTheApplication", resourceCulture);
            }
        }
        
        internal static string RES_InitHistoryDB {
            get {
                return ResourceManager.GetString("RES_InitHistoryDB", resourceCulture);
            }
        }
        
        internal static string RES_InitIgnoredDB {
            get {
                return ResourceManager.GetString("RES_InitIgnoredDB", resourceCulture);
            }
        }
        
        internal static string RES_InitLicensingManager {
            get {
                return ResourceManager.GetString("RES_InitLicensingManager", resourceCulture);
            }
        }
        
        internal static string RES_InitUpdatesDB {
            get {
                return ResourceManager.GetString("RES_InitUpdatesDB", resourceCulture);
            }
        }
        
        internal static string RES_InitWebServiceCommunication {
            get {
                return ResourceManager.GetString("RES_InitWebServiceCommunication", resourceCulture);
            }
        }
        
        internal static string RES_InstallationComplete {
            get {
                return ResourceManager.GetString("RES_InstallationComplete", resourceCulture);
            }
        }
        
        internal static string RES_InstallationNotValidated {
            get {
                return ResourceManager.GetString("RES_InstallationNotValidated", resourceCulture);
            }
        }
        
        internal static string RES_INSTALLED_UPDATE {
            get {
                return ResourceManager.GetString("RES_INSTALLED_UPDATE", resourceCulture);
            }
        }
        
        internal static string RES_InstallerNotFound {
            get {
                return ResourceManager.GetString("RES_InstallerNotFound", resourceCulture);
            }
        }
        
        internal static string RES_Installing {
            get {
                return ResourceManager.GetString("RES_Installing", resourceCulture);
            }
        }
        
        internal static string RES_INSTALLING_UPDATES {
            get {
                return ResourceManager.GetString("RES_INSTALLING_UPDATES", resourceCulture);
            }
        }
        
        internal static string RES_InstallSuccessServiceStopped {
            get {
                return ResourceManager.GetString("RES_InstallSuccessServiceStopped", resourceCulture);
            }
        }
        
        internal static string RES_InstallTryAgain {
            get {
                return ResourceManager.GetString("RES_InstallTryAgain", resourceCulture);
            }
        }
        
        internal static string RES_LOG_AutoUpdate_Error2 {
            get {
                return ResourceManager.GetString("RES_LOG_AutoUpdate_Error2", resourceCulture);
            }
        }
        
        internal static string RES_LOG_CheckingForUpdatesToDeploy {
            get {
                return ResourceManager.GetString("RES_LOG_CheckingForUpdatesToDeploy", resourceCulture);
            }
        }
        
        internal static string RES_LOG_CheckingForUpdatesToDownload {
            get {
                return ResourceManager.GetString("RES_LOG_CheckingForUpdatesToDownload", resourceCulture);
            }
        }
        
        internal static string RES_LOG_CheckingUserAprovedUpdates {
            get {
                return ResourceManager.GetString("RES_LOG_CheckingUserAprovedUpdates", resourceCulture);
            }
        }
        
        internal static string RES_LOG_ClientIsUpdated {
            get {
                return ResourceManager.GetString("RES_LOG_ClientIsUpdated", resourceCulture);
            }
        }
        
        internal static string RES_LOG_CONFIG_ERROR {
            get {
                return ResourceManager.GetString("RES_LOG_CONFIG_ERROR", resourceCulture);
            }
        }
        
        internal static string RES_LOG_ConnectingToWebService {
            get {
                return ResourceManager.GetString("RES_LOG_ConnectingToWebService", resourceCulture);
            }
        }
        
        internal static string RES_LOG_DOWNLOAD_COMPLETED {
            get {
                return ResourceManager.GetString("RES_LOG_DOWNLOAD_COMPLETED", resourceCulture);
            }
        }
        
        internal static string RES_LOG_DOWNLOAD_COMPLETED_MESSAGE {
            get {
                return ResourceManager.GetString("RES_LOG_DOWNLOAD_COMPLETED_MESSAGE", resourceCulture);
            }
        }
        
        internal static string RES_LOG_DownloadingUpdate {
            get {
                return ResourceManager.GetString("RES_LOG_DownloadingUpdate", resourceCulture);
            }
        }
        
        internal static string RES_LOG_ErrorDeletingFolder {
            get {
                return ResourceManager.GetString("RES_LOG_ErrorDeletingFolder", resourceCulture);
            }
        }
        
        internal static string RES_LOG_ErrorStartingDownload {
            get {
                return ResourceManager.GetString("RES_LOG_ErrorStartingDownload", resourceCulture);
            }
        }
        
        internal static string RES_LOG_FILECHECKSUM_FAILED {
            get {
                return ResourceManager.GetString("RES_LOG_FILECHECKSUM_FAILED", resourceCulture);
            }
        }
        
        internal static string RES_LOG_FILECHECKSUM_FAILED_MESSAGE {
            get {
                return ResourceManager.GetString("RES_LOG_FILECHECKSUM_FAILED_MESSAGE", resourceCulture);
            }
        }
        
        internal static string RES_LOG_GettingUpdatesFromWebService {
            get {
                return ResourceManager.GetString("RES_LOG_GettingUpdatesFromWebService", resourceCulture);
            }
        }
        
        internal static string RES_LOG_GettingUpdatesFromWebServiceDetails {
            get {
                return ResourceManager.GetString("RES_LOG_GettingUpdatesFromWebServiceDetails", resourceCulture);
            }
        }
        
        internal static string RES_LOG_InstallingTheFollowingUpdate {
            get {
                return ResourceManager.GetString("RES_LOG_InstallingTheFollowingUpdate", resourceCulture);
            }
        }
        
        internal static string RES_LOG_IsClientUpdated2 {
            get {
                return ResourceManager.GetString("RES_LOG_IsClientUpdated2", resourceCulture);
            }
        }
        
        internal static string RES_LOG_LoadingApplicationsToUpdate {
            get {
                return ResourceManager.GetString("RES_LOG_LoadingApplicationsToUpdate", resourceCulture);
            }
        }
        
        internal static string RES_LOG_LowDiskSpace {
            get {
                return ResourceManager.GetString("RES_LOG_LowDiskSpace", resourceCulture);
            }
        }
        
        internal static string RES_LOG_Message_ClearDiskSpace {
            get {
                return ResourceManager.GetString("RES_LOG_Message_ClearDiskSpace", resourceCulture);
            }
        }
        
        internal static string RES_LOG_MESSAGE_Error_Deploying_Update {
            get {
                return ResourceManager.GetString("RES_LOG_MESSAGE_Error_Deploying_Update", resourceCulture);
            }
        }
        
        internal static string RES_LOG_MESSAGE_Low_Disk_Space {
            get {
                return ResourceManager.GetString("RES_LOG_MESSAGE_Low_Disk_Space", resourceCulture);
            }
        }
        
        internal static string RES_LOG_NEW_AUP_VERSION_AVAILABLE2 {
            get {
                return ResourceManager.GetString("RES_LOG_NEW_AUP_VERSION_AVAILABLE2", resourceCulture);
            }
        }
        
        internal static string RES_LOG_NoUpdatesReturnedFromWebService {
            get {
                return ResourceManager.GetString("RES_LOG_NoUpdatesReturnedFromWebService", resourceCulture);
            }
        }
        
        internal static string RES_LOG_PACKAGENOTE_DOWNLOAD_COMPLETE {
            get {
                return ResourceManager.GetString("RES_LOG_PACKAGENOTE_DOWNLOAD_COMPLETE", resourceCulture);
            }
        }
        
        internal static string RES_LOG_PACKAGENOTE_DOWNLOAD_COMPLETE_MESSAGE {
            get {
                return ResourceManager.GetString("RES_LOG_PACKAGENOTE_DOWNLOAD_COMPLETE_MESSAGE", resourceCulture);
            }
        }
        
        internal static string RES_LOG_ResetingUpdatesDB {
            get {
                return ResourceManager.GetString("RES_LOG_ResetingUpdatesDB", resourceCulture);
            }
        }
        
        internal static string RES_LOG_SendingMailNotification {
            get {
                return ResourceManager.GetString("RES_LOG_SendingMailNotification", resourceCulture);
            }
        }
        
        internal static string RES_LOG_TITLE_Disk_Full {
            get {
                return ResourceManager.GetString("RES_LOG_TITLE_Disk_Full", resourceCulture);
            }
        }
        
        internal static string RES_LOG_TITLE_Error_Deplying {
            get {
                return ResourceManager.GetString("RES_LOG_TITLE_Error_Deplying", resourceCulture);
            }
        }
        
        internal static string RES_LOG_UpdatesReceivedFromWebServiceDetails {
            get {
                return ResourceManager.GetString("RES_LOG_UpdatesReceivedFromWebServiceDetails", resourceCulture);
            }
        }
        
        internal static string RES_LOG_UpdatingAutoUpdateClient2 {
            get {
                return ResourceManager.GetString("RES_LOG_UpdatingAutoUpdateClient2", resourceCulture);
            }
        }
        
        internal static string RES_LOG_UpdatingServiceStatus2 {
            get {
                return ResourceManager.GetString("RES_LOG_UpdatingServiceStatus2", resourceCulture);
            }
        }
        
        internal static string RES_MAIL_ERROR_DEPLOYING {
            get {
                return ResourceManager.GetString("RES_MAIL_ERROR_DEPLOYING", resourceCulture);
            }
        }
        
        internal static string RES_MAIL_ERROR_DEPLOYING_UPDATE {
            get {
                return ResourceManager.GetString("RES_MAIL_ERROR_DEPLOYING_UPDATE", resourceCulture);
            }
        }
        
        internal static string RES_MAIL_FileLocation {
            get {
                return ResourceManager.GetString("RES_MAIL_FileLocation", resourceCulture);
            }
        }
        
        internal static string RES_MAIL_New_Updates_Ready_To_Install {
            get {
                return ResourceManager.GetString("RES_MAIL_New_Updates_Ready_To_Install", resourceCulture);
            }
        }
        
        internal static string RES_MAIL_WARNING_DEPLOYING {
            get {
                return ResourceManager.GetString("RES_MAIL_WARNING_DEPLOYING", resourceCulture);
            }
        }
        
        internal static string RES_MAIL_WARNING_DEPLOYING_UPDATE {
            get {
                return ResourceManager.GetString("RES_MAIL_WARNING_DEPLOYING_UPDATE", resourceCulture);
            }
        }
        
        internal static string RES_ManualUpdates {
            get {
                return ResourceManager.GetString("RES_ManualUpdates", resourceCulture);
            }
        }
        
        internal static string RES_Missing_Product_Registry {
            get {
                return ResourceManager.GetString("RES_Missing_Product_Registry", resourceCulture);
            }
        }
        
        internal static string RES_NEEDTOREBOOT_MESSAGE {
            get {
                return ResourceManager.GetString("RES_NEEDTOREBOOT_MESSAGE", resourceCulture);
            }
        }
        
        internal static string RES_NEEDTOREBOOT_TITLE {
            get {
                return ResourceManager.GetString("RES_NEEDTOREBOOT_TITLE", resourceCulture);
            }
        }
        
        internal static string RES_NEW_UPDATE_INSTALLED {
            get {
                return ResourceManager.GetString("RES_NEW_UPDATE_INSTALLED", resourceCulture);
            }
        }
        
        internal static string RES_NEW_UPDATES_AVAILABLE {
            get {
                return ResourceManager.GetString("RES_NEW_UPDATES_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string RES_NEW_UPDATES_INSTALLED {
            get {
                return ResourceManager.GetString("RES_NEW_UPDATES_INSTALLED", resourceCulture);
            }
        }
        
        internal static string RES_New_Updates_Ready_To_Deploy {
            get {
                return ResourceManager.GetString("RES_New_Updates_Ready_To_Deploy", resourceCulture);
            }
        }
        
        internal static string RES_NewApps11 {
            get {
                return ResourceManager.GetString("RES_NewApps11", resourceCulture);
            }
        }
        
        internal static string RES_NewApps22 {
            get {
                return ResourceManager.GetString("RES_NewApps22", resourceCulture);
            }
        }
        
        internal static string RES_NewApps3 {
            get {
                return ResourceManager.GetString("RES_NewApps3", resourceCulture);
            }
        }
        
        internal static string RES_NewApps4 {
            get {
                return ResourceManager.GetString("RES_NewApps4", resourceCulture);
            }
        }
        
        internal static string RES_NextExecutionDate {
            get {
                return ResourceManager.GetString("RES_NextExecutionDate", resourceCulture);
            }
        }
        
        internal static string RES_NO_UPDATES_AVAILABLE {
            get {
                return ResourceManager.GetString("RES_NO_UPDATES_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string RES_NoInternet {
            get {
                return ResourceManager.GetString("RES_NoInternet", resourceCulture);
            }
        }
        
        internal static string RES_NoNewUpdates {
            get {
                return ResourceManager.GetString("RES_NoNewUpdates", resourceCulture);
            }
        }
        
        internal static string RES_NOTIFY_RebootNeededMailMessage2 {
            get {
                return ResourceManager.GetString("RES_NOTIFY_RebootNeededMailMessage2", resourceCulture);
            }
        }
        
        internal static string RES_NOTIFY_RebootNeededMailMessageUpdate {
            get {
                return ResourceManager.GetString("RES_NOTIFY_RebootNeededMailMessageUpdate", resourceCulture);
            }
        }
        
        internal static string RES_NOTIFY_RebootNeededTitle {
            get {
                return ResourceManager.GetString("RES_NOTIFY_RebootNeededTitle", resourceCulture);
            }
        }
        
        internal static string RES_OPTIONALUPDATE_RESUME {
            get {
                return ResourceManager.GetString("RES_OPTIONALUPDATE_RESUME", resourceCulture);
            }
        }
        
        internal static string RES_OPTIONALUPDATE_RESUME_OneUpdate {
            get {
                return ResourceManager.GetString("RES_OPTIONALUPDATE_RESUME_OneUpdate", resourceCulture);
            }
        }
        
        internal static string RES_Product_Cancelled_By_Dependency {
            get {
                return ResourceManager.GetString("RES_Product_Cancelled_By_Dependency", resourceCulture);
            }
        }
        
        internal static string RES_REBOOTNEEDED {
            get {
                return ResourceManager.GetString("RES_REBOOTNEEDED", resourceCulture);
            }
        }
        
        internal static string RES_REBOOTNEEDED_AFTER_INSTALL {
            get {
                return ResourceManager.GetString("RES_REBOOTNEEDED_AFTER_INSTALL", resourceCulture);
            }
        }
        
        internal static string RES_REGISTRY_UnknowRegistryRoot {
            get {
                return ResourceManager.GetString("RES_REGISTRY_UnknowRegistryRoot", resourceCulture);
            }
        }
        
        internal static string RES_ReleaseCancelada {
            get {
                return ResourceManager.GetString("RES_ReleaseCancelada", resourceCulture);
            }
        }
        
        internal static string RES_ReportError {
            get {
                return ResourceManager.GetString("RES_ReportError", resourceCulture);
            }
        }
        
        internal static string RES_ReportWarning {
            get {
                return ResourceManager.GetString("RES_ReportWarning", resourceCulture);
            }
        }
        
        internal static string RES_Required {
            get {
                return ResourceManager.GetString("RES_Required", resourceCulture);
            }
        }
        
        internal static string RES_Requisit_ErrorLoadingMetadataFile {
            get {
                return ResourceManager.GetString("RES_Requisit_ErrorLoadingMetadataFile", resourceCulture);
            }
        }
        
        internal static string RES_Requisit_ErrorTestingMetadataFile {
            get {
                return ResourceManager.GetString("RES_Requisit_ErrorTestingMetadataFile", resourceCulture);
            }
        }
        
        internal static string RES_Requisit_ErrorValidatingRequisitFile {
            get {
                return ResourceManager.GetString("RES_Requisit_ErrorValidatingRequisitFile", resourceCulture);
            }
        }
        
        internal static string RES_Requisit_ValidationFileNotExists {
            get {
                return ResourceManager.GetString("RES_Requisit_ValidationFileNotExists", resourceCulture);
            }
        }
        
        internal static string RES_Requisit_ValidationFileNotFound {
            get {
                return ResourceManager.GetString("RES_Requisit_ValidationFileNotFound", resourceCulture);
            }
        }
        
        internal static string RES_ScheduleIsConfiguredToNeverCheckForUpdates {
            get {
                return ResourceManager.GetString("RES_ScheduleIsConfiguredToNeverCheckForUpdates", resourceCulture);
            }
        }
        
        internal static string RES_SEARCHING_FOR_NEW_UPDATES {
            get {
                return ResourceManager.GetString("RES_SEARCHING_FOR_NEW_UPDATES", resourceCulture);
            }
        }
        
        internal static string RES_SearchingForUpdates {
            get {
                return ResourceManager.GetString("RES_SearchingForUpdates", resourceCulture);
            }
        }
        
        internal static string RES_ServerShare {
            get {
                return ResourceManager.GetString("RES_ServerShare", resourceCulture);
            }
        }
        
        internal static string RES_SMTPMailSendError {
            get {
                return ResourceManager.GetString("RES_SMTPMailSendError", resourceCulture);
            }
        }
        
        internal static string RES_STATUS_Copying {
            get {
                return ResourceManager.GetString("RES_STATUS_Copying", resourceCulture);
            }
        }
        
        internal static string RES_STATUS_Downloading {
            get {
                return ResourceManager.GetString("RES_STATUS_Downloading", resourceCulture);
            }
        }
        
        internal static string RES_STATUS_DownloadingUpdate {
            get {
                return ResourceManager.GetString("RES_STATUS_DownloadingUpdate", resourceCulture);
            }
        }
        
        internal static string RES_STATUS_Error_Executing_Service {
            get {
                return ResourceManager.GetString("RES_STATUS_Error_Executing_Service", resourceCulture);
            }
        }
        
        internal static string RES_STATUS_InstallBegin {
            get {
                return ResourceManager.GetString("RES_STATUS_InstallBegin", resourceCulture);
            }
        }
        
        internal static string RES_STATUS_Installing {
            get {
                return ResourceManager.GetString("RES_STATUS_Installing", resourceCulture);
            }
        }
        
        internal static string RES_STATUS_Service_Init {
            get {
                return ResourceManager.GetString("RES_STATUS_Service_Init", resourceCulture);
            }
        }
        
        internal static string RES_Uninstall_ISS_Template {
            get {
                return ResourceManager.GetString("RES_Uninstall_ISS_Template", resourceCulture);
            }
        }
        
        internal static string RES_UninstallError {
            get {
                return ResourceManager.GetString("RES_UninstallError", resourceCulture);
            }
        }
        
        internal static string RES_UninstallUnknownError {
            get {
                return ResourceManager.GetString("RES_UninstallUnknownError", resourceCulture);
            }
        }
        
        internal static string RES_UPDATE_RESUME_NewProduct {
            get {
                return ResourceManager.GetString("RES_UPDATE_RESUME_NewProduct", resourceCulture);
            }
        }
        
        internal static string RES_UPDATE_RESUME_NewProducts {
            get {
                return ResourceManager.GetString("RES_UPDATE_RESUME_NewProducts", resourceCulture);
            }
        }
        
        internal static string RES_UPDATE_RESUME_NewUpdate {
            get {
                return ResourceManager.GetString("RES_UPDATE_RESUME_NewUpdate", resourceCulture);
            }
        }
        
        internal static string RES_UPDATE_RESUME_NewUpdates {
            get {
                return ResourceManager.GetString("RES_UPDATE_RESUME_NewUpdates", resourceCulture);
            }
        }
        
        internal static string RES_UpdateSeverity {
            get {
                return ResourceManager.GetString("RES_UpdateSeverity", resourceCulture);
            }
        }
        
        internal static string RES_UpdatesReceived {
            get {
                return ResourceManager.GetString("RES_UpdatesReceived", resourceCulture);
            }
        }
        
        internal static string RES_User_Cancelled {
            get {
                return ResourceManager.GetString("RES_User_Cancelled", resourceCulture);
            }
        }
        
        internal static string RES_ValidationConcluded {
            get {
                return ResourceManager.GetString("RES_ValidationConcluded", resourceCulture);
            }
        }
        
        internal static string RES_VerifyChecksumTrace {
            get {
                return ResourceManager.GetString("RES_VerifyChecksumTrace", resourceCulture);
            }
        }
        
        internal static string RES_WaitInstallationEnd {
            get {
                return ResourceManager.GetString("RES_WaitInstallationEnd", resourceCulture);
            }
        }
        
        internal static string RES_WaitPreviousInstallation {
            get {
                return ResourceManager.GetString("RES_WaitPreviousInstallation", resourceCulture);
            }
        }
        
        internal static string RES_WarningEvent {
            get {
                return ResourceManager.GetString("RES_WarningEvent", resourceCulture);
            }
        }
        
        internal static string RES_WarningEvent2 {
            get {
                return ResourceManager.GetString("RES_WarningEvent2", resourceCulture);
            }
        }
        
        internal static string RES_WarningTaskBar {
            get {
                return ResourceManager.GetString("RES_WarningTaskBar", resourceCulture);
            }
        }
    }
}
