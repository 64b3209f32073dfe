/*
 * Defines serializable records for reporting an installation. InstallStatus describes one install
 * run with its state, begin and end times, code, order, family and line, and holds an
 * ApplicationStatusList of ApplicationStatus entries plus a ModulesInUseList of module names.
 * ApplicationStatus carries the same kind of per-application details, including an error text and
 * a requirement flag.
 */
using System;
using System.Collections.Generic;

namespace Drarotro.AutoUpdate.Core.ServiceContracts
{
    [System.Serializable]
    public class InstallStatus
    {
        /// <summary>
        /// Both lists start empty and IsLastInstance starts false, so a fresh status can be filled
        /// in without null checks.
        /// </summary>
        public InstallStatus()
        {
            this.ApplicationStatus = new ApplicationStatusList();
            this.ModulesInUseList = new ModulesInUseList();
            this.IsLastInstance = false;
        }

        public bool IsLastInstance { get; set; }

        public InstallationState InstallState { get; set; }

        public DateTime InstallBegin { get; set; }

        public DateTime InstallEnd { get; set; }

        public string InstallCode { get; set; }

        public string InstallIntance { get; set; }

        public int Order { get; set; }

        public ApplicationStatusList ApplicationStatus { get; set; }

        public ModulesInUseList ModulesInUseList { get; set; }

        public string FamilyDescription { get; set; }

        public string LineDescription { get; set; }

        public string Family { get; set; }

        public string Line { get; set; }

    }

    /// <summary>
    /// A subclass of List&lt;string&gt; with no added members, giving the list its own serializable
    /// type name.
    /// </summary>
    [System.Serializable]
    public class ModulesInUseList : List<string>
    {
        public ModulesInUseList()
        {
        }
    }

    [System.Serializable]
    public class ApplicationStatusList : List<ApplicationStatus>
    {
        public ApplicationStatusList()
        {
        }
    }

    [System.Serializable]
    public class ApplicationStatus
    {
        public string Version { get; set; }

        /// <summary>
        /// InstallError starts as an empty string rather than null, so an application without an
        /// error reports empty text.
        /// </summary>
        public ApplicationStatus()
        {
            InstallError = string.Empty;
        }

        public InstallationState InstallState { get; set; }

        public string InstallStateDescription { get; set; }

        public string FormattedDate { get; set; }

        public DateTime InstallBegin { get; set; }

        public DateTime InstallEnd { get; set; }

        public string Family { get; set; }

        public string Application { get; set; }

        public string Line { get; set; }

        public string ApplicationDescription { get; set; }

        public string InstallError { get; set; }

        public int Order { get; set; }

        public string KeyDisk { get; set; }

        public bool isRequirement { get; set; }
    }
}
