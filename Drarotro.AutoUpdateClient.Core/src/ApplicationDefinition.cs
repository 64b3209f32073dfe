/*
 * Describes one installed application and decides whether it needs an update. It holds the local
 * version (Major, Minor, Revision), the server version (ServerMajor, ServerMinor, ServerRevision),
 * the update flags and the package paths. The Set methods fill these from an INI configuration
 * file (section "Servidor") and from keys under HKEY_LOCAL_MACHINE. Call order matters:
 * SetServerVersion must run before SetUpdateRequired, which compares against the server fields,
 * and those stay zero until then. RelativePackagePath must be set before SetUpdatePath builds
 * ISSFile. Version strings in both directions are three dot-separated integers.
 */
using Drarotro.AutoUpdate.Core.ServiceContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using Drarotro.Hesiod.Core.Utils;

namespace Drarotro.AutoUpdateClient.Core
{
    /// <summary>
    /// Defines an application already installed on the host Windows operative system.
    /// </summary>
    [Serializable()]
    public class ApplicationDefinition
    {

        /// <summary>
        /// Only ModulesInUse is created, so every dictionary property stays null and all version
        /// numbers are zero.
        /// </summary>
        public ApplicationDefinition()
        {
            this.ModulesInUse = new ModulesInUseList();
        }

        /// <summary>
        /// Assigning Version parses the string, so sVersion needs three dot-separated integers,
        /// e.g. "3.12.7" gives Major 3, Minor 12, Revision 7; anything shorter or non-numeric
        /// throws.
        /// </summary>
        public ApplicationDefinition(string sFamily,string sApplication,string sLine,string sProductID,string sVersion)
        {
            this.Family = sFamily;
            this.Application = sApplication;
            this.Line = sLine;
            this.ProductID = sProductID;
            this.Version = sVersion;
            this.ModulesInUse = new ModulesInUseList();
        }

        /// <summary>
        /// Sets the version numbers directly without a string parse; the server version fields stay
        /// zero until SetServerVersion runs.
        /// </summary>
        public ApplicationDefinition(string sFamily, string sApplication, string sLine, string sProductID, int iMajor, int iMinor, int iRevision)
        {
            this.Family = sFamily;
            this.Application = sApplication;
            this.Line = sLine;
            this.ProductID = sProductID;
            this.Major = iMajor;
            this.Minor = iMinor;
            this.Revision = iRevision;
            this.ModulesInUse = new ModulesInUseList();
        }

        /// <summary>
        /// SetModulesInUse casts this to List&lt;string&gt;, so any value assigned here must be
        /// such a list.
        /// </summary>
        public ModulesInUseList ModulesInUse { get; set; }


        public string SilentModeArguments
        {
            get;
            set;
        }

        public int InstallationOrder
        {
            get;
            set;
        }
        public bool UpdateAvailable
        {
            get;
            set;
        }
        public bool FullUpdateAvailable
        {
            get;
            set;
        }
        public bool InstallationInProgress
        {
            get;
            set;
        }
        public bool WorkstationInstallationLocked
        {
            get;
            set;
        }
        public string FullUpdatePath
        {
            get;
            set;
        }
        public string UpdatePath
        {
            get;
            set;
        }
        public string ISSFile
        {
            get;
            set;
        }
        public string KeyReg
        {
            get;
            set;
        }
        public string KeyDisk
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the Product Family Identification
        /// </summary>
        public string Family
        {
            get; 
            set;

        }
        
        /// <summary>
        /// Gets the Product Line Identification
        /// </summary>
        public string Line
        {
            get;
            set;

        }

        /// <summary>
        /// Gets the Product Application Identification
        /// </summary>
        public string Application
        {  
            get; 
            set;

        }


        /// <summary>
        /// Gets the Product Description
        /// </summary>
        public Dictionary<string,string> Description
        {
            get;
            set;
        }

        public string RelativePackagePath { get; set; }

        public string RelativeDayReleasePackagePath { get; set; }

        public InstallTypeEnum InstallType
        {
            get;
            set;
        }
        public string Connector
        {
            get;
            set;
        }

        public string ProductID { get; set; }
        public Int32 Major { get; set; }
        public Int32 Minor { get; set; }
        public Int32 ServerMajor { get; set; }
        public Int32 ServerMinor { get; set; }

        public string ServerPath { get; set; }

        public string Version 
        {
            get
            {
                // Pads to 2, 4 and 4 digits: Major 3, Minor 12, Revision 7 yields "03.0012.0007";
                // larger numbers are not cut, so Major 1023 prints in full.
                return Major.ToString("00") + "." + Minor.ToString("0000") + "." + Revision.ToString("0000");
            }
            set
            {
                // Round-trips with the getter because int.Parse accepts the leading zeros.
                ParseVersion(value);
            }
        }

        public string ServerVersion
        {
            get
            {
                // Same format as Version, built from the server-side numbers.
                return ServerMajor.ToString("00") + "." + ServerMinor.ToString("0000") + "." + ServerRevision.ToString("0000");
            }
            set
            {
                ParseServerVersion(value);
            }
        }

        public Int32 Revision { get; set; }
        public Int32 ServerRevision { get; set; }
        public string CommonFiles { get; set; }
        public string InstallDir { get; set; }
  

        /// <summary>
        /// Content visibility makes designer serialization write the dictionary's entries; no
        /// constructor creates this or the two dictionaries below, so they start null.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public Dictionary<string, string> ExtendedProperties { get; set; }

        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public Dictionary<string, string> FamilyDescription { get; set; }

        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public Dictionary<string, string> LineDescription { get; set; }

        public void SetServerVersion(string configurationFile)
        {
            // Resetting first means an empty file name leaves the server version at 00.0000.0000,
            // so SetUpdateRequired then finds no update.
            this.ServerVersion = "0.0.0";
            Hesiod.Core.Log.LogHandler.Trace(string.Empty, string.Empty, string.Format(Properties.Resources.RES_ReadingFile, configurationFile), 0, 0, TraceEventType.Information);

            try
            {
                if (string.IsNullOrEmpty(configurationFile) == false)
                {
                    Hesiod.Core.Log.LogHandler.Trace(string.Empty,
                                                     string.Empty,
                                                     string.Format(Properties.Resources.RES_ReadingFile,
                                                     this.Application),
                                                     0,
                                                     0,
                                                     TraceEventType.Information);

                        // The key is "Versao_" plus the application id; the value goes through
                        // ParseServerVersion, so one without three numeric parts throws inside the
                        // try.
                        this.ServerVersion = Hesiod.Core.Utils.IniFileAccessHelper.IniReadValue(configurationFile,
                                                                                                    "Servidor",
                                                                                                    "Versao_" + this.Application);

                }
            }
            catch (Exception ex)
            {
                Hesiod.Core.Log.LogHandler.Trace(GlobalConsts.LogSource,
                    Properties.Resources.RES_ServerVersionLoadError,
                    Properties.Resources.RES_SetupNAccessError+" "+ex.Message+" "+ex.StackTrace,
                    0,
                    0,
                    TraceEventType.Warning);
                    // Callers receive only the resource message; the original exception's message
                    // and stack trace reach only the log above.
                    throw new Exception(Properties.Resources.RES_SetupNAccessError);
            }
        }
        public void SetUpdatePath(string originalConfigFile,string configurationFile)
        {
            // With the original config file in folder <dir> and Application "ABC", this gives
            // <dir>\ABC\Disk1\ with a trailing separator.
            this.FullUpdatePath = System.IO.Path.GetDirectoryName(originalConfigFile) + Path.DirectorySeparatorChar +this.Application + Path.DirectorySeparatorChar + @"Disk1" + Path.DirectorySeparatorChar;
            this.UpdatePath = this.FullUpdatePath;

            //Denpendencia de ficheiro ini
            if (Hesiod.Core.Utils.IniFileAccessHelper.IniReadValue(configurationFile, "Servidor", 
                "UltAct_" + this.Application) == "DR")
            {
                // When the INI marks the last update as "DR", UpdatePath moves to
                // <dir>\ABCDayRelease\Disk1\ while FullUpdatePath keeps the normal folder.
                this.UpdatePath = System.IO.Path.GetDirectoryName(originalConfigFile) + Path.DirectorySeparatorChar + this.Application + "DayRelease" + Path.DirectorySeparatorChar + @"Disk1" + Path.DirectorySeparatorChar;
            }

            // RelativePackagePath is appended straight to the application id, e.g. "ABC" and "_X"
            // give <dir>\ISS\ABC_X.iss; a null path adds nothing.
            ISSFile = System.IO.Path.GetDirectoryName(originalConfigFile) + Path.DirectorySeparatorChar + "ISS" + Path.DirectorySeparatorChar + this.Application + RelativePackagePath + @".iss";
        }

        public void SetInstallationOrder(string configurationFile, string serverApps)
        {
            int val = 0;
            // -1 remains when the list has several entries and none matches Application.
            this.InstallationOrder = -1;
            if (serverApps.Contains(';') == false)
            {
                // A list without ';' gives order 1 even if its single entry names another
                // application.
                this.InstallationOrder = 1;
            }
            else
            {
                string[] apps = serverApps.Split(';');

                for (val = 0; val < apps.Length; val++)
                {
                    if (apps[val].Equals(this.Application, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Order is 1-based and case-insensitive: with "ABC;XYZ" and Application
                        // "xyz", the match at index 1 gives 2; the break makes the first of
                        // duplicate entries win.
                        this.InstallationOrder = val + 1;
                        break;
                    }
                }
            }
        }

        public void SetModulesInUse(string AutoUpdateKeyPath)
        {
            Microsoft.Win32.RegistryKey keyLocalApp;
            // Opened read-only; if the key is missing, OpenSubKey returns null and nothing is
            // added.
            keyLocalApp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(AutoUpdateKeyPath + @"\" + GlobalConsts.cAutoUpdateApplicationsRoot + @"\" + this.Family + @"\" + this.Line + @"\" + this.Application, false);
            if (keyLocalApp != null)
            {
                string[] modulosInUse;
                string strModulosInUse = (String)keyLocalApp.GetValue("ModulesInUse", string.Empty);
                // The value is read before closing, so the key is released before parsing.
                keyLocalApp.Close();

                if ((strModulosInUse != null) && (strModulosInUse.Length > 0))
                {
                 // Entries are separated by '|'; "A||B" yields three entries, one of them empty.
                 modulosInUse = strModulosInUse.Split(new char[] { '|' }).ToList().ToArray();
                
                 // Appends without clearing, so a second call adds every entry again.
                 foreach (string modulo in modulosInUse.ToList())
                     ((List<string>)this.ModulesInUse).Add(modulo);
                }
            }

        }

        public void SetUpdateRequired(string configurationFile, bool installationInProgress)
        {
            // Reset here and reassigned at the end, so the lock reflects only PersistenceHelper.
            WorkstationInstallationLocked = false;
            // With an empty file name, UpdateAvailable and InstallationInProgress keep their
            // previous values.
            if (string.IsNullOrEmpty(configurationFile) == false)
            {


                // The checks below compare the most significant component first. Local
                // 03.0012.0007 against server 03.0012.0010 sets the flag at the revision check.
                // Local 04.0000.0000 against server 03.0099.0000 sets nothing, since the later
                // checks need the higher components equal.
                UpdateAvailable = false;
                InstallationInProgress= false;

                //Avaliar versões
                if (this.Major < this.ServerMajor)
                {
                    UpdateAvailable = true;
                }

                if (this.Minor < this.ServerMinor && this.Major == this.ServerMajor)
                {
                    UpdateAvailable = true;
                }

                if (this.Revision < this.ServerRevision && this.Minor == this.ServerMinor && this.Major == this.ServerMajor)
                {
                    UpdateAvailable = true;
                }
                InstallationInProgress = installationInProgress;
            }

            if (!InstallationInProgress)
            {
               // Consulted only when InstallationInProgress is still false at this point.
               InstallationInProgress = PersistenceHelper.InstallationInProgress();
            }

            WorkstationInstallationLocked = PersistenceHelper.InstallationLockedByAdmin();
        }


        public void SetFullUpdateRequired(string configurationFile, bool installationInProgress)
        {
            if (string.IsNullOrEmpty(configurationFile) == false)
            {
                string application = this.Application;
                // PLT is looked up under the ADM name, both in the INI key and in the registry
                // path.
                if (application == "PLT")
                {
                    application = "ADM";
                }

                string ApplicationServerVersion = Hesiod.Core.Utils.IniFileAccessHelper.IniReadValue(configurationFile, "Servidor", "Versao_SC_" + application);

                // If this key is absent, the client full version stays "0.0.0", so any server full
                // version above zero counts as newer.
                Microsoft.Win32.RegistryKey keyLocalApp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ixriren\" + this.KeyReg + @"\Default\" + application);

                string ApplicationClientFullVersion = "0.0.0";
                if (keyLocalApp != null)
                {
                    if(keyLocalApp.GetValue("VERSAO_SC") == null)
                    {
                        // A key without VERSAO_SC ends the method with FullUpdateAvailable and
                        // InstallationInProgress unchanged.
                        return;
                    }
                    ApplicationClientFullVersion = keyLocalApp.GetValue("VERSAO_SC").ToString();
                    if (ApplicationClientFullVersion.Length == 0)
                    {
                        // An empty VERSAO_SC falls back to the VERSION_SC value.
                        ApplicationClientFullVersion = keyLocalApp.GetValue(GlobalConsts.cFullInstallVersionKey).ToString();
                    }
                }

                if(ApplicationServerVersion.Length == 0)
                {
                    // With no server full version there is nothing to compare, and the flags stay
                    // unchanged.
                    return;
                }

                this.FullUpdateAvailable = false;
                // localVersions holds the server full version read from the INI, and
                // remoteVersions holds the client's from the registry; each needs three numeric
                // parts or the parsing below throws.
                string[] localVersions = ApplicationServerVersion.Split('.');
                string[] remoteVersions = ApplicationClientFullVersion.Split('.');

                //Assumindo versões que sigam a sequencia xxX.0000.0000 ( 1023.0000.1564 )
                int LocalIntMajor = Int32.Parse(localVersions[0].ToString());
                int LocalIntMinor = Int32.Parse(localVersions[1].ToString());
                int LocalIntRevision = Int32.Parse(localVersions[2].ToString());

                int RemoteIntMajor = Int32.Parse(remoteVersions[0].ToString());
                int RemoteIntMinor = Int32.Parse(remoteVersions[1].ToString());
                int RemoteIntRevision = Int32.Parse(remoteVersions[2].ToString());

                InstallationInProgress = false;
                //Avaliar versões
                if (RemoteIntMajor < LocalIntMajor)
                {
                    // A full update is flagged when the client full version is lower than the
                    // server's, by the same most-significant-first rule as SetUpdateRequired.
                    FullUpdateAvailable = true;
                }

                if (RemoteIntMinor < LocalIntMinor && RemoteIntMajor == LocalIntMajor)
                {
                    FullUpdateAvailable = true;
                }

                if (RemoteIntRevision < LocalIntRevision && RemoteIntMinor == LocalIntMinor && RemoteIntMajor == LocalIntMajor)
                {
                    FullUpdateAvailable = true;
                }

                //Se existir atualização de Build
                if (FullUpdateAvailable)
                {
                    // The flag is withdrawn when the server full version is lower than the
                    // installed Version. For example, server full 03.0010.0000 and client full
                    // 03.0005.0000 give true above, but with Version 03.0011.0000 the minor check
                    // clears it, since 10 < 11 with equal majors.
                    if (LocalIntMajor < this.Major)
                    {
                        FullUpdateAvailable = false;
                    }

                    if (LocalIntMinor < this.Minor && LocalIntMajor == this.Major)
                    {
                        FullUpdateAvailable = false;
                    }

                    if (LocalIntRevision < this.Revision && LocalIntMinor == this.Minor && LocalIntMajor == this.Major)
                    {
                        FullUpdateAvailable = false;
                    }
                }

                InstallationInProgress = installationInProgress;
            }
        }
        /// <summary>
        /// Returns a  LineDescription in the current Language
        /// </summary>
        /// <returns></returns>
        public string GetLineDescription()
        {
            if (LineDescription != null)
            {
                // The key is the current culture's LCID as a decimal string; if that is missing,
                // the "2070" entry is tried next.
                if (LineDescription.ContainsKey(Hesiod.Core.Globalization.GlobalizationHelper.GetCurrentCultureLcid(true).ToString()))
                {
                    return LineDescription[Hesiod.Core.Globalization.GlobalizationHelper.GetCurrentCultureLcid(true).ToString()];
                }
                else if (LineDescription.ContainsKey("2070"))
                {
                    return LineDescription["2070"];
                }
            }

            // Reached when LineDescription is null or holds neither key; the comparison is ordinal
            // and case-sensitive, and Family must not be null here.
            if (this.Family.Equals("AWS"))
            {
                return "EXECUTIVE";
            }
            return string.Empty;
        }


        void ParseVersion(string sVersion)
        {
            // Expects "major.minor.revision": extra parts are ignored, fewer parts throw
            // IndexOutOfRangeException, and non-numeric parts throw FormatException.
            string[] Values = sVersion.Split('.');

            Major = int.Parse(Values[0]);
            Minor = int.Parse(Values[1]);
            Revision = int.Parse(Values[2]);
        }

        void ParseServerVersion(string sVersion)
        {
            // Same rules as ParseVersion, writing the server fields instead.
            string[] Values = sVersion.Split('.');

            ServerMajor = int.Parse(Values[0]);
            ServerMinor = int.Parse(Values[1]);
            ServerRevision = int.Parse(Values[2]);
        }
    }
}
