/*
 * Builds an in-memory catalogue of products, keyed by upper-case FAMILY_LINE_APPLICATION, from the
 * local registry and the update configuration files. The constructor uses the AutoUpdate registry
 * key to decide whether the machine is a client. Only on a server does it fill the dictionary: it
 * walks the Family, Line and Application subkeys, adds two entries built from the service and
 * AutoUpdate keys, and then appends placeholders for configured products that are not yet present.
 * The lookup and version methods query the loaded values. DumpServerAppsList builds a fresh
 * instance and writes ServerApps.xml with family and application install orders.
 */
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Hesiod.Core.Xaml;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using MY_SP = Drarotro.AutoUpdate.Core.Properties.Resources;
using Drarotro.Hesiod.Core.Globalization;

namespace Drarotro.AutoUpdate.Core.Products
{
    /// <summary>
    /// This class provides setup information about all Drarotro applications found on server side.
    /// </summary>
    /// <remarks>
    /// At this present time the information is retrived from registry.
    /// </remarks>
    public class ProductManager : Dictionary<string, ApplicationDefinition>
    {
        //############################################################################################################
        #region Private members

        /// <summary>
        /// Customer ID key name.
        /// </summary>
        private const string cCostumerId    = "CUSTOMERID";
        
        /// <summary>
        /// Subkey name containing all info about installed applications.
        /// </summary>
        private const string cAutoUpdateApplicationsRoot = "Applications";
        
        /// <summary>
        /// Connector library name key
        /// </summary>
        private const string cConnector = "CONNECTOR";

        /// <summary>
        /// Constant value representing the number of "known application keys"
        /// </summary>
        private const int   cKnownKeysNumbers = 5;

        /// <summary>
        /// Application version key
        /// </summary>
        private const string cVersionKey    = "VERSION";
       
        /// <summary>
        /// Application install directory key
        /// </summary>
        private const string cInstallDirKey = "PRODUCTINSTALLDIR";

        /// <summary>
        /// Application common files key
        /// </summary>
        private const string cCommonFileSKey = "PRODUCTCOMMONFILES";

        /// <summary>
        /// Application relative pending package path key
        /// </summary>
        private const string cRelativePackagePathKey = "RELATIVEPACKAGEPATH";

        /// <summary>
        /// Application release day relative pending path key
        /// </summary>
        private const string cRelativeDayReleasePackagePathKey = "RELATIVEDRPATH";

        /// <summary>
        /// Application setup install style key
        /// </summary>
        private const string cInstallTypeKey = "INSTALLTYPE";
        /// <summary>
        /// Auto update applications registry key
        /// </summary>
        private string mAutoUpdateKeyPath = RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate";
        #endregion

        /// <summary>
        /// Returns true if local machine is a client workstation 
        /// </summary>
        public bool ClientContext { get; set; }
       
        /// <summary>
        /// Creates a new instance of ServerSideAplications
        /// </summary>
        public ProductManager()
            : base()

        {
            try
            {
                // Let's determine if local machine is server or client
                RegistryKey rkAutoUpdate = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath, false);
                // ClientContext starts false, so the machine counts as a server only when the
                // AutoUpdate key exists and has a VERSION value. If either is missing, client mode
                // is set and the dictionary stays empty.
                if (rkAutoUpdate == null)
                {
                    ClientContext = true;
                }
                else
                {
                    if (rkAutoUpdate.GetValue(cVersionKey) == null)
                    {
                        ClientContext = true;
                    }
                    rkAutoUpdate.Close();
                }
                
                // As we are a server we'll load all applications available on our registry
                if (!ClientContext)

                    LoadApplicationsFromRegistry();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Verify if exists family and line in the current applications.
        /// </summary>
        /// <param name="family">Family used to check existence.</param>
        /// <param name="line">Line used to check existence.</param>
        /// <returns>True if the family and line exist in the current applications; otherwise, False</returns>
        public bool ApplicationExists(string family, string line)
        {
            foreach (ApplicationDefinition appDef in this.Values)
            {
                // Family and line are compared case-sensitively here, unlike in GetFamilyPhaseID
                // and GetFamilyMajorID, which ignore case; the first match ends the scan.
                if (appDef.Family.Equals(family) && appDef.Line.Equals(line))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the largest Minor among entries of the given family and line, matched without
        /// regard to case, or -1 when none match. Major plays no part, so with entries 9.20 and
        /// 10.5 the result is 20.
        /// </summary>
        public int GetFamilyPhaseID(string Family, string Line)
        {
            var temp =
                               from y in this.Values
                               where y.Family.Equals(Family, StringComparison.OrdinalIgnoreCase) && y.Line.Equals(Line, StringComparison.OrdinalIgnoreCase)
                               orderby y.Minor descending
                               select y;

            int iMinor = -1;
            if (temp.Count() > 0)
            {
                // Formatting with 0000 and parsing back yields the same number, e.g. Minor 7
                // becomes 0007 and then 7.
                iMinor = int.Parse((temp.ToList()[0].Minor).ToString("0000"));
            }

            return iMinor;
        }


        /// <summary>
        /// Works like GetFamilyPhaseID but on Major: it returns the largest Major among matching
        /// entries, or -1 when the family and line are not loaded.
        /// </summary>
        public int GetFamilyMajorID(string Family, string Line)
        {
            var temp =
                               from y in this.Values
                               where y.Family.Equals(Family, StringComparison.OrdinalIgnoreCase) && y.Line.Equals(Line, StringComparison.OrdinalIgnoreCase)
                               orderby y.Major descending
                               select y;

            int iMajor = -1;
            if (temp.Count() > 0)
            {
                iMajor = int.Parse((temp.ToList()[0].Major).ToString("0000"));
            }

            return iMajor;
        }


        /// <summary>
        /// Reloads the server apps in the current instance
        /// </summary>
        public void RefreshProducts()
        {
            try
            {
                // Clear must come first because the loader uses Add, which throws on a key that is
                // already present. The reload runs even when ClientContext is true.
                Clear();
                LoadApplicationsFromRegistry();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public string GetApplicationConnector(string family)
        {
            foreach (ApplicationDefinition appDef in this.Values)
            {
                // The match is case-sensitive and takes the first hit in dictionary enumeration
                // order; an empty string means no entry has this family.
                if (appDef.Family.Equals(family))
                {
                    return appDef.Connector;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Creates an auxiliar xml file that can be used to list all server products available
        /// </summary>
        public void DumpServerAppsList()
        {
            // Combines registry data with NewApplicationsList.xml into a ServerAppsList and
            // serializes it to ServerApps.xml in the configuration folder. The file is written
            // even when the Applications key is missing, and it then holds an empty list.
            AutoUpdateConfiguration updateConfig = new AutoUpdateConfiguration();
            int index = 0;
            FamiliesList updateList = null;

            string newApplicationsListFile = updateConfig.Path + @"Configuration\NewApplicationsList.xml";
            // updateList stays null when NewApplicationsList.xml is absent, and the steps below
            // then skip sorting and the descriptions for non-automatic applications.
            if (File.Exists(newApplicationsListFile))
            {
                updateList = new FamiliesList();
                updateList.ReadXml(newApplicationsListFile);
            }

            string appsListFile = updateConfig.Path + @"Configuration\ServerApps.xml";
            ServerAppsList appList = new ServerAppsList();

            // A separate instance reads the registry afresh instead of using this instance's
            // entries; on a client machine it stays empty and no applications are written.
            ProductManager servers = new ProductManager();


            RegistryKey rkPWS = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);
            rkPWS.Close();

            RegistryKey rkFamilies = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate\Applications", false);
            if (rkFamilies != null)
            {
                // Family names come from the registry subkeys and are extended with any family in
                // NewApplicationsList.xml that is not yet listed, so announced families also get a
                // position.
                var families = rkFamilies.GetSubKeyNames().ToList<string>();
                if (updateList != null)
                {
                    foreach (DataRow rowFam in updateList.Families.Rows)
                    {
                        if (!families.Contains(rowFam["Family"].ToString()))
                        {
                            families.Add(rowFam["Family"].ToString());
                        }
                    }
                }

                // fams is a copy, so removing from families inside the loop below does not disturb
                // the iteration.
                var fams = families.ToList<string>();
                List<string> SortedFamilies = new List<string>();
                // Sorting only runs when ServerApps.xml already exists and updateList has loaded,
                // since it reads that list.
                if (File.Exists(appsListFile) && updateList != null)
                {
                    foreach (string fam in fams)
                    {
                        // Families that depend on no other family go first, in listed order, and
                        // SortFamilies orders the rest; the filter ignores rows where a family
                        // depends on itself.
                        DataRow[] dependency = updateList.ApplicationDependencies.Select(string.Format("Family = '{0}' AND DependentFamily <> Family", fam));
                        if (dependency.Length == 0)
                        {
                            families.Remove(fam);
                            SortedFamilies.Add(fam);
                        }
                    }

                    SortFamilies(updateList, SortedFamilies, families);
                }

                foreach (var pair in servers)
                {
                    // Only entries read from the registry are written. Entries with install type
                    // Ignore, or with the package path Unico in any case, are skipped, and
                    // configuration placeholders never appear.
                    if (pair.Value.LoadedFromRegistry && pair.Value.InstallType != InstallTypeEnum.Ignore && !pair.Value.RelativePackagePath.Equals("Unico", StringComparison.OrdinalIgnoreCase))
                    {
                        // Entries of family KPI100 at version 10.10 with a revision below 2000 are
                        // left out of the list.
                        if (pair.Value.Family.Equals("KPI100", StringComparison.OrdinalIgnoreCase) && pair.Value.Major == 10 && pair.Value.Minor == 10 && pair.Value.Revision < 2000)
                            continue;
                        ServerApp server = new ServerApp();

                        server.Key = pair.Key;
                        server.Family = pair.Value.Family;
                        server.Line = pair.Value.Line;
                        server.App = pair.Value.Application;
                        server.FamilyDescriptions = pair.Value.FamilyDescription;
                        server.LineDescriptions = pair.Value.LineDescription;
                        server.Version = pair.Value.Version;
                        // KeyDisk is the last segment of the install directory with any backslash
                        // removed, e.g. C:\Apps\KPI gives KPI.
                        server.KeyDisk = Path.GetFileName(pair.Value.InstallDir);
                        server.KeyDisk = server.KeyDisk.Replace("\\", "");
                        server.AppDescription = server.App;
                        server.InstallOrder = 0;
                        server.FamilyInstallOrder = 0;
                        server.Automatic = false;
                        if (pair.Value.InstallType == InstallTypeEnum.Automatic)
                        {
                            server.Automatic = true;
                        }

                        if (File.Exists(appsListFile))
                        {
                            // FamilyInstallOrder is the zero-based position in SortedFamilies. It
                            // is -1 for a family not in that list, as happens for every family
                            // when NewApplicationsList.xml is missing and nothing was sorted;
                            // without ServerApps.xml it stays 0.
                            server.FamilyInstallOrder = SortedFamilies.IndexOf(server.Family);
                        }

                        // The per-line SetupN.ini lists the server applications in the Apls value
                        // of its Servidor section; without that file, InstallOrder stays 0.
                        string setupNfile = pair.Value.InstallDir + @"\SetupRede\" + server.Line + @"\SetupN.ini";
                        if (File.Exists(setupNfile))
                        {
                            string applications = IniFileAccessHelper.IniReadValue(setupNfile, "Servidor", "Apls");
                            // A value without a semicolon gives order 1 whatever it holds.
                            // Otherwise the order is the 1-based position of this application,
                            // with ADM read as PLT: for ADM;FIN;RH, PLT gets 1 and RH gets 3, and
                            // an application not listed keeps 0.
                            if (!applications.Contains(";"))
                            {
                                server.InstallOrder = 1;
                            }
                            else
                            {
                                var apps = applications.Split(';');
                                for (index = 0; index < apps.Length; index++)
                                {
                                    if (apps[index].Equals("ADM"))
                                    {
                                        apps[index] = "PLT";
                                    }
                                    if (apps[index].Equals(server.App, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        server.InstallOrder = index + 1;
                                        break;
                                    }
                                }
                            }
                        }

                        // The application's own subkey supplies the localized descriptions for
                        // automatic installs and the UNIQUEINSTALLER flag for all of them.
                        RegistryKey rkAppDesc = rkFamilies.OpenSubKey(server.Family + "\\" + server.Line + "\\" + server.App, false);
                        if (server.Automatic)
                        {
                            server.ApplicationDescriptions = GetDescriptions(rkAppDesc, "Application");
                        }
                        else
                        {
                            // Non-automatic applications take their names from the Applications
                            // table of the list file, keeping the first name for each CultureID;
                            // with no list, nothing is added here.
                            if (updateList != null)
                            {
                                foreach (DataRow rowApp in updateList.Applications.Select(string.Format("Family = '{0}' AND Line = '{1}' AND Application = '{2}'", server.Family, server.Line, server.App)))
                                {
                                    if (!server.ApplicationDescriptions.Keys.Contains(rowApp["CultureID"].ToString()))
                                    {
                                        server.ApplicationDescriptions.Add(rowApp["CultureID"].ToString(), rowApp["Name"].ToString());
                                    }
                                }
                            }
                        }

                        server.UniqueInstaller = false;
                        // The flag is set only for the exact string 1; a missing value defaults to
                        // 0.
                        if (rkAppDesc.GetValue("UNIQUEINSTALLER", "0").ToString().Equals("1"))
                        {
                            server.UniqueInstaller = true;
                        }

                        appList.Add(server);

                        rkAppDesc.Close();
                        rkAppDesc = null;
                    }
                }
                 rkFamilies.Close();
            }


            // Once ServerApps.xml has been written, later calls find it and compute family install
            // orders; on the first run every FamilyInstallOrder is 0.
            XamlLoader<ServerAppsList>.Serialize(appsListFile, appList);
        }
        /// <summary>
        /// Generates an applicationdefinition
        /// </summary>
        /// <param name="family">application family</param>
        /// <param name="line">application line</param>
        /// <param name="product">application product</param>
        /// <returns>product string key</returns>
        public string GenerateKey(string family, string line, string product)
        {
            // Joins family, line and product, upper-cased, with underscores, e.g. kpi100, le and
            // aws give KPI100_LE_AWS; a null argument throws.
            return string.Format("{0}_{1}_{2}", family.ToUpper(), line.ToUpper(), product.ToUpper());
        }
        public bool CheckInstalledProductVersion(string productKey, string major, string minor, string revision)
        {
            // Returns true when the product is not loaded or when major.minor.revision is strictly
            // newer than the stored Version, and false when it is equal or older. The error result
            // 2 also satisfies res >= 1, so a version that cannot be compared returns true.
            if (ContainsKey(productKey))
            {
                string newVersion = major + "." + minor + "." + revision;
                string oldVersoin = this[productKey].Version;
                int res = VersionCompare(newVersion, oldVersoin);
                if (res >= 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
        public int VersionCompare(string newVersion, string oldVersion)
        {
            try
            {
                string[] newVersionArray = newVersion.Split('.');
                string[] oldVersionArray = oldVersion.Split('.');

                if (Convert.ToInt32(newVersionArray[0]) > Convert.ToInt32(oldVersionArray[0]) ||
                    (Convert.ToInt32(newVersionArray[0]) == Convert.ToInt32(oldVersionArray[0]) &&
                    (Convert.ToInt32(newVersionArray[1]) > Convert.ToInt32(oldVersionArray[1]) ||
                    (Convert.ToInt32(newVersionArray[0]) == Convert.ToInt32(oldVersionArray[0]) &&
                    Convert.ToInt32(newVersionArray[1]) == Convert.ToInt32(oldVersionArray[1]) &&
                    Convert.ToInt32(newVersionArray[2]) > Convert.ToInt32(oldVersionArray[2])))))
                {
                    return 1;
                }
                else if (Convert.ToInt32(oldVersionArray[0]) > Convert.ToInt32(newVersionArray[0]) ||
                    (Convert.ToInt32(oldVersionArray[0]) == Convert.ToInt32(newVersionArray[0]) &&
                    (Convert.ToInt32(oldVersionArray[1]) > Convert.ToInt32(newVersionArray[1]) ||
                    (Convert.ToInt32(oldVersionArray[0]) == Convert.ToInt32(newVersionArray[0]) &&
                    Convert.ToInt32(oldVersionArray[1]) == Convert.ToInt32(newVersionArray[1]) &&
                    Convert.ToInt32(oldVersionArray[2]) > Convert.ToInt32(newVersionArray[2])))))
                {
                    return -1;
                }

                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }

        /// <summary>
        /// Each pass moves families whose dependencies are already sorted or absent from the
        /// pending set. Recursion ends when the pending list empties or a pass moves nothing; the
        /// families left, such as a dependency cycle, are then appended in their current order.
        /// </summary>
        private void SortFamilies(FamiliesList familiesList, List<string> sortedFamilies, List<string> families)
        {
            // An empty pending list ends the recursion without touching sortedFamilies.
            if (families.Count == 0)
            {
                return;
            }

            int pendingCount = families.Count;

            // The loop walks a copy because moved families are removed from the live list at once.
            // As a result, a family later in the same pass already sees them as satisfied: with
            // pending A, B where A depends on B, the first pass moves only B and the second moves
            // A, whereas pending B, A moves both in one pass.
            foreach (string fam in families.ToList<string>())
            {
                DataRow[] dependencies = familiesList.ApplicationDependencies.Select(string.Format("Family = '{0}' And DependentFamily <> Family", fam));
                bool waiting = false;
                foreach (DataRow rowDep in dependencies)
                {
                    // A dependency outside the pending set is treated as satisfied.
                    if (!families.Contains(rowDep["DependentFamily"].ToString()))
                    {
                        continue;
                    }

                    if (sortedFamilies.Contains(rowDep["DependentFamily"].ToString()))
                    {
                        continue;
                    }

                    waiting = true;
                }

                // The sortedFamilies check keeps a family from being added twice.
                if (!waiting && !sortedFamilies.Contains(fam))
                {
                    families.Remove(fam);
                    sortedFamilies.Add(fam);
                }
            }

            // When a pass moves nothing, the remaining families, such as two that depend on each
            // other, are appended in their current order. This also ends the recursion, since
            // every further call gets a shorter pending list.
            if (families.Count == pendingCount)
            {
                sortedFamilies.AddRange(families);
                return;
            }

            SortFamilies(familiesList, sortedFamilies, families);
        }

        /// <summary>
        /// Looks for a client-side registration. Client is appended directly to mAutoUpdateKeyPath,
        /// so the lookup goes to a sibling key whose name ends in Client, then under
        /// Applications\Family\Line\Application. PLT is looked up under ADM, and for DFP the text
        /// DFP is removed from the family name, e.g. KPI100DFP becomes KPI100. A missing key or any
        /// exception gives false.
        /// </summary>
        private bool ExistsWorkstation(string Family, string Line, string Application)
        {
            try
            {
                RegistryKey rkAutoUpdate = null;
                if (Application.Equals("PLT"))
                {
                    rkAutoUpdate = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath + @"Client\Applications\" + Family + @"\" + Line + @"\ADM", false);
                }
                else
                {
                    string Fam = Family;
                    if (Application.Equals("DFP"))
                    {
                        Fam = Fam.Replace("DFP", "");
                    }
                    rkAutoUpdate = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath + @"Client\Applications\" + Fam + @"\" + Line + @"\" + Application, false);
                }
                if (rkAutoUpdate == null)
                {
                    return false;
                }
                else
                {
                    rkAutoUpdate.Close();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads application definitions from AutoUpdateConfiguration file
        /// </summary>
        private void AppendApplicationsFromConfiguration()
        {
            // The culture id here is taken with the argument false, while the registry loaders
            // pass true; it keys both descriptions of every placeholder added below.
            string LCID = GlobalizationHelper.GetCurrentCultureLcid(false).ToString(System.Globalization.CultureInfo.InvariantCulture);

            // This first instance only supplies the folder. The settings come from
            // AutoUpdateConfiguration.xml in its Configuration subfolder, and without that file
            // nothing is appended.
            AutoUpdateConfiguration updateConfiguration = new AutoUpdateConfiguration();
            string configurationFile = updateConfiguration.Path + @"Configuration\AutoUpdateConfiguration.xml";
            
            if (File.Exists(configurationFile))
            {

                updateConfiguration = AutoUpdateConfiguration.Load(configurationFile);

                string updateListFile = updateConfiguration.Path + @"Configuration\NewApplicationsList.xml";

                FamiliesList updateList = new FamiliesList();
                // Entries flagged LoadedWithError are repaired only when NewApplicationsList.xml
                // exists. Without it, the empty table matches no family, so no placeholders are
                // added either.
                if (File.Exists(updateListFile))
                {
                    updateList.ReadXml(updateListFile);

                    FixDescriptions(updateConfiguration, updateList, LCID);
                }

                foreach (ApplicationSetting appSetting in updateConfiguration.UpdateConfig.Applications)
                {
                    foreach (ProductSetting prodSetting in appSetting.Products)
                    {
                        string keyName = prodSetting.ProductID.ToUpper();
                        // Presence is tested with the upper-cased ProductID from the
                        // configuration, but the new entry is stored under the key generated from
                        // family, line and product.
                        if (!this.ContainsKey(keyName))
                        {
                            // Se não existe instância para este produto então temos de o inserir

                            ApplicationDefinition appDef = new ApplicationDefinition();
                            DataRow[] rows = updateList.Families.Select(string.Format("Family = '{0}' AND Line = '{1}'", appSetting.Family, appSetting.Line));
                            // A placeholder is created only when its family and line appear in the
                            // Families table. Its descriptions fall back to the Family and Line
                            // codes when the description columns are absent.
                            if (rows.Length != 0)
                            {
                                appDef.Family = appSetting.Family;
                                appDef.Line = appSetting.Line;
                                appDef.Application = prodSetting.Product;
                                appDef.FamilyDescription = new Dictionary<string, string>();
                                appDef.LineDescription = new Dictionary<string, string>();
                                if (rows[0].Table.Columns.Contains("LineDescription") && rows[0].Table.Columns.Contains("FamilyDescription"))
                                {
                                    appDef.FamilyDescription.Add(LCID, rows[0]["FamilyDescription"].ToString());
                                    appDef.LineDescription.Add(LCID, rows[0]["LineDescription"].ToString());
                                }
                                else
                                {
                                    appDef.FamilyDescription.Add(LCID, rows[0]["Family"].ToString());
                                    appDef.LineDescription.Add(LCID, rows[0]["Line"].ToString());
                                }
                                // With version 0.0.0, CheckInstalledProductVersion finds any
                                // higher version newer. LoadedFromRegistry false keeps the entry
                                // out of DumpServerAppsList.
                                appDef.Version = "0.0.0";
                                appDef.ProductID = GenerateKey(appSetting.Family, appSetting.Line, appDef.Application);
                                appDef.LoadedFromRegistry = false;

                                this.Add(appDef.ProductID.ToUpper(), appDef);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads server side applications from registry on our same machine
        /// </summary>
        private void LoadApplicationsFromRegistry()
        {
            try
            {
                // Each application subkey with a VERSION value becomes one definition; subkeys
                // without it are logged and skipped.
                RegistryKey rkAutoUpdate = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath + @"\" + cAutoUpdateApplicationsRoot, false);
                if (rkAutoUpdate != null)
                {
                    LogHandler.Trace("Ixriren Deployment Center v3.0", "ProductManager", MY_SP.RES_LOG_LoadingRegistryProductsInfo + "[Key= " + rkAutoUpdate.Name + "]");
                    foreach (string strFamily in rkAutoUpdate.GetSubKeyNames())
                    {
                        RegistryKey lFamilySubKey = rkAutoUpdate.OpenSubKey(strFamily);
                        // The family dictionary is read once per family and the line dictionary
                        // once per line. The same instances are shared by every application
                        // beneath them, so changing the contents for one entry changes them for
                        // its siblings.
                        Dictionary<string, string> familyDescriptions = GetDescriptions(lFamilySubKey, "Family");
                        foreach (string strLine in lFamilySubKey.GetSubKeyNames())
                        {
                            // CONNECTOR is a value on the family key, so all lines and
                            // applications of a family share it, and a missing value gives null.
                            string connector = (string)lFamilySubKey.GetValue(cConnector);
                            RegistryKey lLinenSubKey = lFamilySubKey.OpenSubKey(strLine);

                            Dictionary<string, string> lineDescriptions = GetDescriptions(lLinenSubKey, "Line");
                            
                            foreach (string strApp in lLinenSubKey.GetSubKeyNames())
                            {
                                RegistryKey lAppSubKey = lLinenSubKey.OpenSubKey(strApp);

                                if (lAppSubKey.GetValue(cVersionKey) == null)
                                {
                                    LogHandler.Trace("Ixriren Deployment Center v3.0", "", string.Format(MY_SP.RES_RegistryIgnore, strApp));
                                    continue;
                                }

                                ApplicationDefinition appDef = new ApplicationDefinition();

                                appDef.Family = strFamily;
                                appDef.Connector = connector;
                                appDef.Line = strLine;
                                appDef.Application = strApp;
                                appDef.FamilyDescription = familyDescriptions;
                                appDef.LineDescription = lineDescriptions;
                                appDef.Version = (string)lAppSubKey.GetValue(cVersionKey);
                                appDef.CommonFiles = (string)lAppSubKey.GetValue(cCommonFileSKey);
                                appDef.InstallDir = (string)lAppSubKey.GetValue(cInstallDirKey);
                                appDef.ProductID = GenerateKey(appDef.Family, appDef.Line, appDef.Application);
                                appDef.RelativePackagePath = (string)lAppSubKey.GetValue(cRelativePackagePathKey, string.Empty);
                                // A package path of Local becomes Rede when ExistsWorkstation
                                // finds a client-side registration for the application.
                                if (appDef.RelativePackagePath.Equals("Local"))
                                {
                                    if (ExistsWorkstation(appDef.Family, appDef.Line, appDef.Application))
                                        appDef.RelativePackagePath = "Rede";
                                }
                                appDef.RelativeDayReleasePackagePath = (string)lAppSubKey.GetValue(cRelativeDayReleasePackagePathKey, string.Empty);
                                if (appDef.RelativeDayReleasePackagePath == null)
                                    appDef.RelativeDayReleasePackagePath = "";


                                // A missing INSTALLTYPE converts to 0, so the entry takes the enum
                                // value 0.
                                appDef.InstallType = (InstallTypeEnum)Convert.ToInt32(lAppSubKey.GetValue(cInstallTypeKey));

                                string[] keyValueNames = lAppSubKey.GetValueNames();
                                // ExtendedProperties is created only when the key holds more than
                                // five values. It then collects every value IsKnownKey does not
                                // recognise, which includes RELATIVEDRPATH.
                                if (keyValueNames.Length > cKnownKeysNumbers)
                                {
                                    //only allocate space for abstract dictionary if extended props exist
                                    appDef.ExtendedProperties = new Dictionary<string, string>();

                                    foreach (string keyName in keyValueNames)
                                    {
                                        if (!IsKnownKey(keyName))
                                        {
                                            appDef.ExtendedProperties.Add(keyName, (string)lAppSubKey.GetValue(keyName, string.Empty));
                                        }
                                    }
                                }
                                
                                appDef.LoadedFromRegistry = true;

                                int LCID = GlobalizationHelper.GetCurrentCultureLcid(true);
                                string sLCID = LCID.ToString(System.Globalization.CultureInfo.InvariantCulture);

                                appDef.LoadedWithError = false;
                                // GetDescriptions always adds the current culture id, so this
                                // lookup cannot miss. An empty text, as left when neither that
                                // culture nor 1033 was found, flags the entry for FixDescriptions.
                                if (appDef.FamilyDescription[sLCID].Length == 0)
                                {
                                    appDef.LoadedWithError = true;
                                }

                                // Add throws on a duplicate key, which is why RefreshProducts
                                // clears the dictionary first.
                                this.Add(appDef.ProductID.ToUpper(), appDef);

                                lAppSubKey.Close();
                            }
                            lLinenSubKey.Close();
                        }
                        lFamilySubKey.Close();
                    }
                    rkAutoUpdate.Close();
                }

                // The service and AutoUpdate entries are added even when the Applications key is
                // missing.
                ApplicationDefinition wsApp = LoadAWSApplication();
                this.Add(wsApp.ProductID, wsApp);

                ApplicationDefinition upApp = LoadAUPApplication();
                this.Add(upApp.ProductID, upApp);


                // Configuration placeholders are appended last, so they never replace an entry
                // already read from the registry.
                LogHandler.Trace("Ixriren Deployment Center v3.0", "ProductManager", MY_SP.RES_LOG_SuccessfulProductInfoLoading);
                // Let's also load all other applications we've already seen
                AppendApplicationsFromConfiguration();
            }
            catch (Exception) 
            {
                throw;
            }
        }

        /// <summary>
        /// For each flagged entry whose family and line appear in the Families table, both
        /// description dictionaries are replaced with new ones. They are filled and the flag is
        /// cleared only when both description columns exist; otherwise the entry keeps the flag and
        /// gets empty dictionaries. Because the dictionaries are replaced and not edited, siblings
        /// that shared the old ones keep them.
        /// </summary>
        private void FixDescriptions(AutoUpdateConfiguration autoUpdateConfig,  FamiliesList familiesList, string LCID)
        {
            //fill additional info in case of missing descriptions
            foreach (ApplicationDefinition appDef in this.Values)
            {
                if (appDef.LoadedWithError)
                {
                    DataRow[] rows = familiesList.Families.Select(string.Format("Family = '{0}' AND Line = '{1}'", appDef.Family, appDef.Line));
                    if (rows.Length != 0)
                    {
                        appDef.FamilyDescription = new Dictionary<string, string>();
                        appDef.LineDescription = new Dictionary<string, string>();
                        if (rows[0].Table.Columns.Contains("LineDescription") && rows[0].Table.Columns.Contains("FamilyDescription"))
                        {
                            appDef.FamilyDescription.Add(LCID, rows[0]["FamilyDescription"].ToString());
                            appDef.LineDescription.Add(LCID, rows[0]["LineDescription"].ToString());
                            appDef.LoadedWithError = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the values whose names start with the prefix, ignoring case, keyed by the text
        /// after the first underscore, e.g. Family_1033 is stored under 1033. A value under 2070 is
        /// copied to 32001 when 32001 is absent. The current culture id is always present on
        /// return, filled from 1033 or else with an empty string.
        /// </summary>
        private Dictionary<string, string> GetDescriptions(RegistryKey registryKey, string StartString)
        {
            int LCID = GlobalizationHelper.GetCurrentCultureLcid(true);
            string sLCID = LCID.ToString(System.Globalization.CultureInfo.InvariantCulture);

            Dictionary<string, string> descriptions = new Dictionary<string, string>();
            foreach (string valueName in registryKey.GetValueNames())
            {
                if (valueName.ToUpper().StartsWith(StartString.ToUpper()))
                {
                    string[] parts = valueName.Split('_');
                    descriptions.Add(parts[1], (string)registryKey.GetValue(valueName));
                }
            }

            if (!descriptions.ContainsKey("32001") && descriptions.ContainsKey("2070"))
            {
                descriptions.Add("32001", descriptions["2070"]);
            }
            if (!descriptions.ContainsKey(sLCID))
            {
                if (descriptions.ContainsKey("1033"))
                {
                    descriptions.Add(sLCID, descriptions["1033"]);
                }
                else
                {
                    descriptions.Add(sLCID, string.Empty);
                }
            }

            return descriptions;
        }

        /// <summary>
        /// Builds the fixed AUP entry from the AutoUpdate root key. Each culture found as an
        /// Application_ value on the service key gets the same fixed family text and an empty line
        /// description.
        /// </summary>
        private ApplicationDefinition LoadAUPApplication()
        {
            RegistryKey rkAutoUpdate = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath, false);

            ApplicationDefinition appDef = new ApplicationDefinition();

            appDef.Family = "AWS300";
            appDef.Application = "AUP";
            appDef.Line = "LE";
            appDef.Version = (string)rkAutoUpdate.GetValue(cVersionKey);
            appDef.CommonFiles = (string)rkAutoUpdate.GetValue(cCommonFileSKey);
            appDef.InstallDir = (string)rkAutoUpdate.GetValue(cInstallDirKey);
            appDef.RelativePackagePath = (string)rkAutoUpdate.GetValue(cRelativePackagePathKey);
            // The key equals GenerateKey for AWS300, LE and AUP.
            appDef.ProductID = "AWS300_LE_AUP";
            appDef.FamilyDescription = new Dictionary<string, string>();
            appDef.LineDescription = new Dictionary<string, string>();

            RegistryKey rkPWS = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);
            foreach (string valueName in rkPWS.GetValueNames())
            {
                if (valueName.StartsWith("Application_", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = valueName.Split('_');
                    appDef.FamilyDescription.Add(parts[1], "Windows Service v3.0");
                    appDef.LineDescription.Add(parts[1], "");
                }
            }

            rkAutoUpdate.Close();

            return appDef;
        }

        /// <summary>
        /// Builds the service's own entry from the service registry key. The family comes from its
        /// FAMILY value, with fixed line LE and application AWS, so a family of aws300 gives the
        /// key AWS300_LE_AWS; descriptions are built as in LoadAUPApplication.
        /// </summary>
        private ApplicationDefinition LoadAWSApplication()
        {
            RegistryKey rkPWS = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);

            ApplicationDefinition appDef = new ApplicationDefinition();

            appDef.Family = (string)rkPWS.GetValue("FAMILY");
            appDef.Line = "LE";
            appDef.Application = "AWS";
            appDef.Version = (string)rkPWS.GetValue(cVersionKey);
            appDef.CommonFiles = (string)rkPWS.GetValue(cCommonFileSKey);
            appDef.InstallDir = (string)rkPWS.GetValue(cInstallDirKey);
            appDef.RelativePackagePath = (string)rkPWS.GetValue(cRelativePackagePathKey);
            appDef.ProductID = GenerateKey(appDef.Family, "LE", appDef.Application);
            appDef.FamilyDescription = new Dictionary<string, string>();
            appDef.LineDescription = new Dictionary<string, string>();

            foreach (string valueName in rkPWS.GetValueNames())
            {
                if (valueName.StartsWith("Application_", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = valueName.Split('_');
                    appDef.FamilyDescription.Add(parts[1], "Windows Service v3.0");
                    appDef.LineDescription.Add(parts[1], "");
                }
            }

            rkPWS.Close();

            return appDef;
        }

        private bool IsKnownKey(string lineSubKey)
        {
            // Upper-casing makes the match case-insensitive against the six standard value names,
            // which do not include RELATIVEDRPATH.
            string key = lineSubKey.ToUpper();
            if (key == cCommonFileSKey || 
                key == cInstallDirKey ||
                key == "PRODUCTID" || 
                key == cVersionKey ||
                key == cInstallTypeKey ||
                key == cRelativePackagePathKey)
            {
                return true;
            }

            return false;
        }
    }
}
