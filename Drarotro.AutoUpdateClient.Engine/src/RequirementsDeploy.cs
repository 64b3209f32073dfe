/*
 * Checks for and silently installs the ERP's third-party runtimes and drivers on the local
 * machine. Each check reads HKEY_LOCAL_MACHINE through KeyExists or ReadValue, optionally
 * comparing with VersionAtLeast, and never throws for a missing key or value. Each install goes
 * through RunRedist, which first calls CopyRedistToLocalPath to stage the file under a
 * per-instance temp folder, then runs it and maps its exit code. Reboot and LastError describe
 * only the most recent install call, so a caller reads them right after each call.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Drarotro.AutoUpdateClient.Core;
using Drarotro.Hesiod.Core.ProcessHelper;
using PRSN = Drarotro.AutoUpdateClient.Engine.Properties.Resources;

namespace Drarotro.AutoUpdateClient.Engine
{
    /// <summary>
    /// Checks and installs the ERP's third-party requirements. Each check reads the registry value
    /// the redistributable writes; each install copies the redistributable from the instance's
    /// ThirdParty folder on the server share to a local folder and runs it silently.
    /// </summary>
    public class RequirementsDeploy
    {
        /// <summary>
        /// Set only by RunRedist: true when the installer exited with 3010.
        /// </summary>
        public bool Reboot { get; set; }

        /// <summary>
        /// Reset to empty at the start of each install; filled with a resource message when the
        /// file is missing or the installer's exit code is a failure.
        /// </summary>
        public string LastError { get; set; }

        public RequirementsDeploy()
        {
            LastError = string.Empty;
        }

        #region Checks

        public bool AccessDatabaseEnginex86Installed()
        {
            // The Wow6432Node path is the 32-bit registry view on 64-bit Windows; only the key's
            // presence is tested, not any value under it.
            return KeyExists(@"SOFTWARE\Wow6432Node\Microsoft\Office\14.0\Access Connectivity Engine\Engines\ACE");
        }

        public bool AccessDatabaseEnginex64Installed()
        {
            return KeyExists(@"SOFTWARE\Microsoft\Office\14.0\Access Connectivity Engine\Engines\ACE");
        }

        public bool VCPlusPlus2013Redistributable()
        {
            // ReadValue turns a DWORD 1 into "1"; a missing key or value gives an empty string, so
            // the check is false.
            return "1".Equals(ReadValue(@"SOFTWARE\Microsoft\VisualStudio\12.0\VC\Runtimes\x64", "Installed"));
        }

        public bool VCPlusPlus2017Redistributable()
        {
            return "1".Equals(ReadValue(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", "Installed"));
        }

        /// <summary>
        /// .NET Framework 4.7.1 is release 461308 or higher.
        /// </summary>
        public bool FrameworkDotNet471Installed()
        {
            int release;
            // A missing key or value gives an empty string, so TryParse fails and the result is
            // false rather than an exception.
            return int.TryParse(ReadValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release"), out release) && release >= 461308;
        }

        public bool CR1326x86Installed()
        {
            // For example, a stored "13.0.27.3466" parses and compares as at least 13.0.26, so the
            // result is true; an absent value is false.
            return VersionAtLeast(ReadValue(@"SOFTWARE\Wow6432Node\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Crystal Reports", "CRRuntime32Version"), "13.0.26");
        }

        public bool CR1326x64Installed()
        {
            return VersionAtLeast(ReadValue(@"SOFTWARE\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Crystal Reports", "CRRuntime64Version"), "13.0.26");
        }

        public bool MicrosoftOLEDBDriverForSQLServer1860x86Installed()
        {
            return VersionAtLeast(ReadValue(@"SOFTWARE\Wow6432Node\Microsoft\MSOLEDBSQL", "InstalledVersion"), "18.6.0");
        }

        public bool MicrosoftOLEDBDriverForSQLServer1860x64Installed()
        {
            return VersionAtLeast(ReadValue(@"SOFTWARE\Microsoft\MSOLEDBSQL", "InstalledVersion"), "18.6.0");
        }

        #endregion

        #region Installs

        public bool InstallAccessDatabaseEnginex86(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "AccessDatabaseEngine.x86.exe", "/quiet", PRSN.RES_ERROR_DEPLOY_AccessDatabaseEngine_x86);
        }

        public bool InstallAccessDatabaseEnginex64(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "AccessDatabaseEngine.x64.exe", "/quiet", PRSN.RES_ERROR_DEPLOY_AccessDatabaseEngine_x64);
        }

        public bool InstallFrameworkDotNet471(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "NDP471-KB4033342-x86-x64-AllOS-ENU.exe", "/q /norestart", PRSN.RES_ERROR_DEPLOY_FX471);
        }

        public bool InstallCR1326NETx86(string Family, string Line, string KeyDisk)
        {
            // An empty argument string still gets "/qn /norestart" from RunRedist because the file
            // ends in .msi.
            return RunRedist(Family, Line, KeyDisk, "CRRuntime.NET.13.26.x86.msi", string.Empty, PRSN.RES_ERROR_DEPLOY_CR1326x86);
        }

        public bool InstallCR1326NETx64(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "CRRuntime.NET.13.26.x64.msi", string.Empty, PRSN.RES_ERROR_DEPLOY_CR1326x64);
        }

        public bool InstallCR13NET(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "CRRuntime.NET.13.msi", string.Empty, PRSN.RES_ERROR_DEPLOY_CR13);
        }

        public bool InstallVCPlusPlus2013Redistributable(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "VC_redist.x64.exe", "/install /quiet /norestart", PRSN.RES_ERROR_DEPLOY_VCPLUSPLUS2013);
        }

        public bool InstallVCPlusPlus2017Redistributable(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "VC_redist.x64.exe", "/install /quiet /norestart", PRSN.RES_ERROR_DEPLOY_VCPLUSPLUS2017);
        }

        public bool InstallMicrosoftOLEDBDriverForSQLServer1860x86(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "MicrosoftOLEDBDriverForSQLServer.18.6.0.x86.msi", "IACCEPTMSOLEDBSQLLICENSETERMS=YES", PRSN.RES_ERROR_DEPLOY_MicrosoftOLEDBDriverForSQLServer1860x86);
        }

        public bool InstallMicrosoftOLEDBDriverForSQLServer1860x64(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "MicrosoftOLEDBDriverForSQLServer.18.6.0.x64.msi", "IACCEPTMSOLEDBSQLLICENSETERMS=YES", PRSN.RES_ERROR_DEPLOY_MicrosoftOLEDBDriverForSQLServer1860x64);
        }

        public bool InstallSQLExpress2019(string Family, string Line, string KeyDisk)
        {
            return RunRedist(Family, Line, KeyDisk, "SQLEXPR_x64_ENU.exe", "/Q /ACTION=Install /FEATURES=SQLEngine /INSTANCENAME=SQLEXPRESS /IACCEPTSQLSERVERLICENSETERMS", PRSN.RES_Install_SQLExpress_Error);
        }

        #endregion

        /// <summary>
        /// Copies ThirdParty\fileName from the instance's folder on the server share (or from the
        /// global ThirdParty repository) to a local folder and returns that folder; the copy is at
        /// &lt;returned folder&gt;\ThirdParty\fileName when the share has it.
        /// </summary>
        public string CopyRedistToLocalPath(string Family, string Line, string KeyDisk, string fileName)
        {
            // For example, Family "ERP" and Line "Main" give %TEMP%\AutoUpdateClient\ERP_Main, so
            // each instance stages its files separately.
            string localPath = Path.Combine(Path.GetTempPath(), "AutoUpdateClient", Family + "_" + Line);
            string target = localPath + @"\ThirdParty\" + fileName;

            // The source is on the server share, so the lookup and copy run as the stored user;
            // the finally block ends impersonation even if File.Copy throws.
            ImpersonationProxy.BeginImpersonateStoredUser();
            try
            {
                string source = Path.GetDirectoryName(PersistenceHelper.GetInstanceConfigurationFile(Family, Line, KeyDisk)) + @"\ThirdParty\" + fileName;
                // The fallback is joined by plain concatenation, so GetGlobalThirdPartyRepository
                // must return a path ending in a separator.
                if (!File.Exists(source))
                    source = PersistenceHelper.GetGlobalThirdPartyRepository() + fileName;

                // An existing local copy is kept and not overwritten. When neither source exists,
                // nothing is copied and the caller finds the file missing.
                if (File.Exists(source) && !File.Exists(target))
                {
                    Directory.CreateDirectory(localPath + @"\ThirdParty");
                    File.Copy(source, target);
                }
            }
            finally
            {
                ImpersonationProxy.EndImpersonateStoredUser();
            }

            // The folder is returned whether or not the copy happened; callers append
            // ThirdParty\fileName themselves.
            return localPath;
        }

        /// <summary>
        /// Runs the redistributable silently (an .msi through msiexec); exit code 0 is success and
        /// 3010 is success with a reboot.
        /// </summary>
        private bool RunRedist(string Family, string Line, string KeyDisk, string fileName, string arguments, string error)
        {
            Reboot = false;
            LastError = string.Empty;

            // Any exception from the copy is not caught here and reaches the install method's
            // caller.
            string file = CopyRedistToLocalPath(Family, Line, KeyDisk, fileName) + @"\ThirdParty\" + fileName;
            if (!File.Exists(file))
            {
                LastError = string.Format(PRSN.RES_DEPLOY_FileNotFound, file);
                return false;
            }

            // For an .msi, msiexec gets, for example, /i "C:\...\x.msi" /qn /norestart
            // IACCEPTMSOLEDBSQLLICENSETERMS=YES; Trim drops the trailing space when the arguments
            // are empty. Other files run directly with their own switches.
            int exitCode = fileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                ? ProcessHelper.ExecuteSyncCommand("msiexec", ("/i \"" + file + "\" /qn /norestart " + arguments).Trim())
                : ProcessHelper.ExecuteSyncCommand(file, arguments);

            // Reboot is set before the failure test, so any failing exit code leaves it false.
            Reboot = exitCode == 3010;
            // Every exit code other than 0 and 3010 counts as failure and reports the
            // caller-supplied message, not the code itself.
            if (exitCode != 0 && exitCode != 3010)
            {
                LastError = error;
                return false;
            }

            return true;
        }

        private static bool KeyExists(string path)
        {
            // Opened read-only; the using block disposes the key, and a missing key gives null, so
            // the result is false.
            using (var key = Registry.LocalMachine.OpenSubKey(path, false))
                return key != null;
        }

        private static string ReadValue(string path, string name)
        {
            // GetValue falls back to the empty string when the name is absent. Convert.ToString
            // renders a DWORD as decimal text, so the checks compare strings.
            using (var key = Registry.LocalMachine.OpenSubKey(path, false))
                return key == null ? string.Empty : Convert.ToString(key.GetValue(name, string.Empty));
        }

        private static bool VersionAtLeast(string installed, string required)
        {
            Version version;
            return Version.TryParse(installed, out version) && version >= new Version(required);
        }
    }
}
