using System;

namespace Drarotro.AutoUpdateClient.Core.Statusing
{
    /// <summary>
    /// Install status holds an indication on current status for
    /// an application instance.
    /// </summary>
    [Serializable]
    public class InstallStatus
    {
        /// <summary>
        /// Lists start empty rather than null, so callers can add entries without checking first.
        /// </summary>
        public InstallStatus()
        {
            ApplicationStatus = new ApplicationStatusList();
            ModulesInUseList = new ModulesInUseList();
            IsLastInstance = false;
        }

        /// <summary>
        /// Set to true, if the install status reflects the last install update.
        /// </summary>
        public bool IsLastInstance { get; set; }

        /// <summary>
        /// Installation state
        /// </summary>
        public InstallationState InstallState { get; set; }

        /// <summary>
        /// Install request begin timestamp
        /// </summary>
        public DateTime InstallBegin { get; set; }

        /// <summary>
        /// Install request termination timestamp
        /// </summary>
        public DateTime InstallEnd { get; set; }


        public string InstallCode { get; set; }

        public string InstallIntance { get; set; }

        /// <summary>
        /// Installation order
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Status affecting all applications
        /// </summary>
        public ApplicationStatusList ApplicationStatus { get; set; }

        public ModulesInUseList ModulesInUseList { get; set; }

        public string FamilyDescription { get; set; }

        public string LineDescription { get; set; }
    }

    /// <summary>
    /// List of modules that are in use.
    /// </summary>
    [Serializable]
    public class ModulesInUseList : System.Collections.Generic.List<string> { }

    /// <summary>
    /// Application status holds, for each application and custom file folder, 
    /// an indication regarding status.
    /// </summary>
    [Serializable]
    public class ApplicationStatusList : System.Collections.Generic.List<ApplicationStatus> { }

    /// <summary>
    /// One entry per application or custom file folder; InstallError starts empty so reports never
    /// show null.
    /// </summary>
    [Serializable]
    public class ApplicationStatus
    {
        /// <summary>
        /// Short version
        /// </summary>
        public string Version { get; set; }

        public ApplicationStatus()
        {
            InstallError = String.Empty;
        }

        /// <summary>
        /// Installation state
        /// </summary>
        public InstallationState InstallState { get; set; }

        /// <summary>
        /// Installation state description
        /// </summary>
        public string InstallStateDescription { get; set; }

        /// <summary>
        ///  Formated date so it can be easily presented in a xslt
        /// </summary>
        public string FormattedDate { get; set; }

        /// <summary>
        /// Install request begin timestamp
        /// </summary>
        public DateTime InstallBegin { get; set; }

        /// <summary>
        /// Install request termination timestamp
        /// </summary>
        public DateTime InstallEnd { get; set; }

        /// <summary>
        /// Family name
        /// </summary>
        public string Family { get; set; }

        /// <summary>
        /// Application id
        /// </summary>
        public string Application { get; set; }

        /// <summary>
        /// Line name
        /// </summary>
        public string Line { get; set; }

        /// <summary>
        /// Application description
        /// </summary>
        public string ApplicationDescription { get; set; }

        /// <summary>
        /// Show Windows Installer error messages.
        /// </summary>
        public string InstallError { get; set; }

        /// <summary>
        /// Installation order
        /// </summary>
        public int Order { get; set; }
    }
}
