/*
 * Holds the serializable settings model for the auto-update service: applications with their
 * products, authentication and clean-up options, and the root configuration object that ties them
 * together. The root object takes service values from the Windows registry, loads itself from a
 * XAML-serialized file and saves itself back. While loading, it moves per-application license
 * paths into one shared license list and saves the file again only if that list grew. Registry
 * values applied by LoadStaticConfiguration override what the file held, because it runs after
 * deserialization. Instance methods use the registry-supplied install path to reach a broker
 * library and a login executable beside it, persisting after each refresh, and two routines delete
 * configuration files or aged history entries and download folders.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Drarotro.Hesiod.Core.Xaml;
using Drarotro.AutoUpdate.Core.Exceptions;
using System.Xml.Serialization;

namespace Drarotro.AutoUpdate.Core.Configuration
{
    /// <summary>
    /// Classe que representa uma aplicação.
    /// </summary>
    [Serializable]
    public class ApplicationSetting
	{
		#region Public Properties

		/// <summary>
		/// Family and Line together identify an application; ApplicationsList.GetApplication
		/// matches both with case-sensitive ordinal comparison.
		/// </summary>
		public string Family { get; set; }

		public string Line { get; set; }

		/// <summary>
		/// Kept per application only until Load copies a non-empty value into
		/// AutoUpdateConfiguration.Licenses and resets it to the empty string.
		/// </summary>
		public string LicensePath { get; set; }

		/// <summary>
		/// The parameterless constructor leaves this null, and iterating a null list throws, so it
		/// must be assigned before either lookup method runs.
		/// </summary>
		public ProductList Products { get; set; }
        
        public DataRow[] Validations {get; set;} 

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves every property at its default, including a null Products list, so whoever builds
		/// an instance this way must fill Products before lookups.
		/// </summary>
		public ApplicationSetting()
		{
        }

        /// <summary>
        /// Starts with an empty product list and no license path.
        /// </summary>
        public ApplicationSetting(string family, string line)
        {
            this.Family = family;
            this.Line = line;
            this.Products = new ProductList();
        }

        /// <summary>
        /// The license path given here is later migrated into the shared license list by
        /// AutoUpdateConfiguration.Load.
        /// </summary>
        public ApplicationSetting(string family, string line, string licensePath)
        {
            this.Family = family;
            this.Line = line;
            this.LicensePath = licensePath;            
            this.Products = new ProductList();
        }
		#endregion Constructors

        /// <summary>
        /// Linear scan that returns the first product whose name matches, ignoring case with
        /// ordinal rules, so with duplicate names the earliest entry wins; returns null when none
        /// matches. Equals is called on each entry's Product, so that value must not be null.
        /// </summary>
        public ProductSetting GetProductByName(String ProductName)
        {
            foreach (ProductSetting productSetting in this.Products)
            {
                if (productSetting.Product.Equals(ProductName, StringComparison.OrdinalIgnoreCase))
                {
                    return productSetting;
                }
            }

            return null;
        }

        /// <summary>
        /// The four-argument ProductSetting constructor stores IDs upper-cased, but the comparison
        /// ignores case anyway, so a query of "ab1" finds a stored "AB1". Returns null when nothing
        /// matches.
        /// </summary>
        public ProductSetting GetProductByProductId(String ProductID)
        {
            foreach (ProductSetting productSetting in this.Products)
            {
                if (productSetting.ProductID.Equals(ProductID, StringComparison.OrdinalIgnoreCase))
                {
                    return productSetting;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// License accounts; Load and GetLicenses check Contains before Add, so the entries they add
    /// stay distinct.
    /// </summary>
    [Serializable]
    public class LicensesList : List<String>
    {
        public LicensesList()
        {
        }
    }

    /// <summary>
    /// Group codes, cleared and refilled by AutoUpdateConfiguration.GetParameters.
    /// </summary>
    [Serializable]
    public class GroupsList : List<String>
    {
        public GroupsList()
        {
        }
    }

    /// <summary>
    /// Module codes, cleared and refilled by AutoUpdateConfiguration.GetParameters.
    /// </summary>
    [Serializable]
    public class ModulesList : List<String>
    {
        public ModulesList()
        {
        }
    }

    /// <summary>
    /// The product collection searched by ApplicationSetting's lookup methods.
    /// </summary>
    [Serializable]
    public class ProductList : List<ProductSetting>
    {
        public ProductList()
        {
        }
    }

    /// <summary>
    /// One product of an application, identified by name or by ID.
    /// </summary>
    [Serializable]
	  public class ProductSetting
	  {
		  #region Public Properties

		  public string Product { get; set; }

		  public string ProductID { get; set; }

          public string Description { get; set; }

          public Boolean Enabled { get; set; }

          public Boolean Installed { get; set; }

		  #endregion

		  #region Constructors

		  public ProductSetting()
		  {
          }

          /// <summary>
          /// The ID is upper-cased here, so a null productId throws. Installed is always set true
          /// by this constructor, while the parameterless one leaves both flags false. Example:
          /// "ab1" is stored as "AB1".
          /// </summary>
          public ProductSetting(string product, string productId, string description, Boolean enabled)
          {
              this.Product = product;
              this.ProductID = productId.ToUpper();
              this.Description = description;
              this.Enabled = enabled;
              this.Installed = true;
          }
		  #endregion Constructors
    }

    /// <summary>
    /// The applications known to the updater, searched by family and line.
    /// </summary>
    [Serializable]
    public class ApplicationsList : List<ApplicationSetting>	
    {
        // Methods	
        public ApplicationSetting GetApplication(string family, string line)
        {
            // Returns the first entry whose Family and Line both match exactly; case matters here,
            // unlike the product lookups, so "abc" does not match "ABC". Returns null if none
            // matches.
            foreach (ApplicationSetting applicationSetting in this)
            {
                if (applicationSetting.Family.Equals(family) && applicationSetting.Line.Equals(line))
                {
                    return applicationSetting;
                }
            }
            return null;
        }
        /// <summary>
        /// Two-step lookup by application and then by product name.
        /// </summary>
        public ProductSetting GetProductByName(string family, string line, string productName)
        {
            try
            {
                // When no application matches, this is null and the next call throws; the catch
                // turns that into a null result.
                ApplicationSetting application = GetApplication(family, line);

                // Because every exception is caught, callers get null both for an unknown
                // application and for an unknown product and cannot tell which.
                return application.GetProductByName(productName);
            }
            catch (Exception e)
            {
                return null;
            }            
        }

        /// <summary>
        /// Same two-step pattern as GetProductByName, matching the product ID while ignoring case.
        /// </summary>
        public ProductSetting GetProductByProductId(string family, string line, string productId)
        {
            try
            {
                ApplicationSetting application = GetApplication(family, line);

                return application.GetProductByProductId(productId);
            }
            catch (Exception e)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The XmlAttribute names fix how these four values appear when written by XmlSerializer.
    /// </summary>
    [Serializable]      
	  public class AuthenticationConfiguration
	  {
		  #region Public Properties

		  /// <summary>
		  /// Indica se deve comunicar com o cliente através de autenticação
		  /// </summary>
		  [XmlAttribute("authenticationEnabled")]
		  public bool Enabled
		  { get; set; }

		  /// <summary>
		  /// Login 
		  /// </summary>
		  [XmlAttribute("authenticationLogin")]
		  public string Login
		  { get; set; }

		  /// <summary>
		  /// Password
		  /// </summary>
		  [XmlAttribute("authenticationPassword")]
		  public string Password
		  { get; set; }

		  /// <summary>
		  /// Domínio do cliente
		  /// </summary>
		  [XmlAttribute("authenticationDomain")]
		  public string Domain
		  { get; set; }

		  #endregion
	  }

    /// <summary>
    /// Configuração do AutoUpdate
    /// </summary>
    [Serializable]
    public class AutoUpdateConfiguration
    {
        /// <summary>
        /// Lowest update severity accepted without the user's choice.
        /// </summary>
        public static class SeveritySetting
        {
            /// <summary>
            /// Per the summary these are lowest accepted severities, so ImportantOnly (5) admits
            /// the fewest updates and All (1) admits every level.
            /// </summary>
            public const int ImportantOnly = 5;
            public const int OptionalAndRecommended = 4;
            public const int All = 1;
        }

        /// <summary>
        /// LoadStaticConfiguration runs first. It reads Path from the registry and fills defaults,
        /// including the collections. The lines after it then replace Licenses, Modules, Groups and
        /// AdoptionLevelConfig with new empty instances and force FUMActive to true.
        /// </summary>
        public AutoUpdateConfiguration()
        {
            //Carregar os parâmetros passados pelo serviço windows
            LoadStaticConfiguration(this);
            this.FUMActive = true;
            this.Licenses = new LicensesList();
            this.Modules = new ModulesList();
            this.Groups = new GroupsList();
            this.AdoptionLevelConfig = new AdoptionLevelConfiguration();
        
            // Path always ends in a backslash when set, so plain concatenation yields a subfolder:
            // "C:\AU\" becomes "C:\AU\Configuration". When the registry key is missing, Path is
            // empty and nothing is created.
            if(!String.IsNullOrEmpty(this.Path))
                if (!Directory.Exists(this.Path + "Configuration"))
                    Directory.CreateDirectory(this.Path + "Configuration");
        }
        #region Public Properties

        /// <summary>
        /// Active/Desative AutoUpdate
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Versão
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Family and Application are overwritten with fixed values by LoadStaticConfiguration
        /// every time it runs.
        /// </summary>
        public string Family { get; set; }

        public string Application { get; set; }
        /// <summary>
        /// Indica o caminho onde está instalado o AutoUpdate
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// WebService URL
        /// </summary>
        public string WebServiceURL { get; set; }

        /// <summary>
        /// Reset to the empty string by LoadStaticConfiguration on every construction and load.
        /// </summary>
        public string LicenseID { get; set; }

        public bool FUMActive { get; set; }

        /// <summary>
        /// Configuração de Autenticação
        /// </summary>
        public AuthenticationConfiguration AuthenticationConfig
        { get; set; }

        /// <summary>
        /// Configuração de Proxy
        /// </summary>
        public ProxyConfiguration ProxyConfig
        { get; set; }

        /// <summary>
        /// Configurações de Update 
        /// </summary>
        public UpdateConfiguration UpdateConfig
        { get; set; }

        /// <summary>
        /// Configurações de Schedule
        /// </summary>
        public Hesiod.Core.Configuration.ScheduleConfiguration ScheduleConfig
        { get; set; }

        /// <summary>
        /// Configurações de Notificações
        /// </summary>
        public Hesiod.Core.Configuration.NotificationConfiguration NotificationConfig
        { get; set; }

        /// <summary>
        /// Configurações para limpar a história
        /// </summary>
        public CleanHistoryConfiguration CleanHistoryConfig
        { get; set; }

        /// <summary>
        /// Filled from subscription accounts by GetLicenses, emptied by CleanLicenses and extended
        /// during Load's license-path migration.
        /// </summary>
        public LicensesList Licenses
        { get; set; }

        public ModulesList Modules
        { get; set; }

        public GroupsList Groups
        { get; set; }


        /// <summary>
        /// Configurações do nível de adoção
        /// </summary>
        public AdoptionLevelConfiguration AdoptionLevelConfig
        { get; set; }

        #endregion

        #region public Methods

        /// <summary>
        /// Grava as configurações
        /// </summary>
        /// <param name="fileName"></param>
        public Boolean Save(string fileName)
        {
            // Creates the target directory when it is missing, then serializes this instance. Any
            // exception becomes a false return, so callers must check the result to know the file
            // was written.
            try
            {
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(fileName)))
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fileName));
                }
                // The XamlLoader helper writes this object graph to the file.
                XamlLoader<AutoUpdateConfiguration>.Serialize(fileName, this);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same steps as Save, applied to a given instance; Load uses it to persist a migrated
        /// configuration.
        /// </summary>
        public static Boolean SaveConfig(string fileName, AutoUpdateConfiguration config)
        {
            try
            {
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(fileName)))
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fileName));
                }
                XamlLoader<AutoUpdateConfiguration>.Serialize(fileName, config);
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Carrega as configurações através do caminho.
        /// </summary>
        /// <param name="fileName"></param>
        public static AutoUpdateConfiguration Load(string fileName)
        {
            // Holds the deserialized object; globalIsDirty records whether migration changed
            // anything that must be written back.
            AutoUpdateConfiguration Config;
            Boolean globalIsDirty = false;

            try
            {
                // Both namespaces passed to the deserializer hold types in this graph: this one
                // and the one that holds the schedule and notification configuration types.
                string[] assemblyNameSpaces = { "Drarotro.AutoUpdate.Core.Configuration", "Drarotro.Hesiod.Core.Configuration" };
                Config = XamlLoader<AutoUpdateConfiguration>.Deserialize(fileName, assemblyNameSpaces);

                #region Applications

                // A file without UpdateConfig has no applications to migrate, so this is skipped.
                if (Config.UpdateConfig != null && Config.UpdateConfig.Applications.Count > 0)
                {
                    //Se a licença não existir, cria a lista.
                    if (Config.Licenses == null)
                        Config.Licenses = new LicensesList();
                    //Se os módulos não existirem, cria a lista.
                    if (Config.Modules == null)
                        Config.Modules = new ModulesList();
                    //Se os grupos não existirem, cria a lista.
                    if (Config.Groups == null)
                        Config.Groups = new GroupsList();
                    // Each non-empty LicensePath is added to Licenses once, and every
                    // application's path is then reset to empty. Example: two applications with
                    // "L1" and one with "" give one new entry "L1" and set the dirty flag.
                    // Resetting the path does not set the flag by itself.
                    foreach (ApplicationSetting applicationSetting in Config.UpdateConfig.Applications)
                    {
                        //Se existir Licença
                        if (applicationSetting.LicensePath != null && applicationSetting.LicensePath.Length > 0)
                        {
                            //Se a licença não existir na lista guardar na lista
                            if (!Config.Licenses.Contains(applicationSetting.LicensePath))
                            {
                                //Ficheiro tem de ser gravado uma vez que existia a Licença por aplicação.
                                Config.Licenses.Add(applicationSetting.LicensePath);
                                // Only a newly added license marks the file for rewriting.
                                globalIsDirty = true;
                            }                               
                        }
                        //Ficheiro tem de ser gravado uma vez que existia a Licença por aplicação.
                        applicationSetting.LicensePath = string.Empty;
                    }
                }

                #endregion

                // The verbatim strings collapse a doubled backslash before Downloads:
                // "C:\AU\\Downloads" becomes "C:\AU\Downloads".
                if (Config.UpdateConfig != null)
                    Config.UpdateConfig.DownloadPath = Config.UpdateConfig.DownloadPath.Replace(@"\\Downloads", @"\Downloads");

                // Files written without this section still get a non-null adoption-level object.
                if (Config.AdoptionLevelConfig == null)
                    Config.AdoptionLevelConfig = new AdoptionLevelConfiguration();
            }
            catch (Exception e)
            {
                // Any failure while deserializing or migrating is rethrown as a
                // ConfigurationException that names the file and keeps the original as the inner
                // exception.
                throw new ConfigurationException
                (
                    string.Format(Properties.Resources.RES_Error_LoadingAutoUpdateConfigFile2 + ": '{0}'.", fileName),
                    e
                );
            }

            //Se ocorrerem configurações dos registos, estas têm prioridade sobre as normais
            LoadStaticConfiguration(Config);
            // Saving happens after the registry override, so the rewritten file also carries the
            // registry-derived Path, URL, Version and fixed identifiers. The SaveConfig result is
            // ignored, so a failed save does not fail the load.
            if(globalIsDirty)
                SaveConfig(fileName, Config);

            return Config;
        }

        /// <summary>
        /// Deletes the top-level .xml files in Path\Configuration according to three flags: configs
        /// for the three named configuration files, history for the update history file, and data
        /// for any other .xml file.
        /// </summary>
        public void ExecuteServiceDataClean(Boolean data, Boolean configs, Boolean history)
        {
            #region Remote

            // Only top-level *.xml files are enumerated; subfolders and other extensions are left
            // alone.
            foreach (string file in Directory.GetFiles(System.IO.Path.Combine(this.Path, "Configuration"), "*.xml"))
            {
                string name = System.IO.Path.GetFileName(file);
                Boolean delete = false;
                switch (name)
                {
                    //Configs
                    case "AutoUpdateConfiguration.xml":
                    case "NewApplicationsList.xml":
                    case "NewApplicationsListPrivate.xml":
                        if (configs)
                            delete = true;
                        break;
                    //History
                    case "UpdateHistory.xml":
                        if (history)
                            delete = true;
                        break;
                    default:
                        if (data)
                            delete = true;
                        break;
                }
                if (delete)
                    File.Delete(file);
                // This sits inside the loop, so with configs set, CleanLicenses runs once for each
                // .xml file found, and not at all when the folder has none.
                if (configs)
                    CleanLicenses();
            }

            #endregion Remote
        }

        /// <summary>
        /// Runs the history part and then the downloads part inside one try. An exception in the
        /// history part skips the downloads part, and any exception is logged and rethrown only
        /// when throwErrors is true.
        /// </summary>
        public void ExecuteHistoryClean(Boolean throwErrors)
        {
            try
            {
                #region History

                if (this.CleanHistoryConfig.CleanHistory)
                {
                    String filePath = this.Path + "\\Configuration\\UpdateHistory.xml";

                    // When the history file does not exist, this dataset stays empty, nothing
                    // matches the filter and nothing is written.
                    Communication.UpdatesHistory updatesHistory = new Communication.UpdatesHistory();

                    if (File.Exists(filePath))
                        updatesHistory.ReadXml(filePath, XmlReadMode.IgnoreSchema);

                    // Example: with HistoryLimit 60, entries deployed more than 60 days before now
                    // are selected.
                    DateTime deletionDeadLine = DateTime.Now.AddDays(-this.CleanHistoryConfig.HistoryLimit);
                    
                    // DataTable.Select takes a filter expression that compares DeployedDate with
                    // the deadline's string form.
                    DataRow[] toDelete = updatesHistory.Update.Select(string.Format("DeployedDate < '{0}'", deletionDeadLine));

                    if (toDelete.Length > 0)
                    {
                        foreach (Communication.UpdatesHistory.UpdateRow updateRow in toDelete)
                        {
                            // Dependency rows are matched on the ReleaseID and ProductID pair and
                            // removed before their update row. Single quotes are doubled so values
                            // that contain them stay valid inside the filter expression.
                            foreach (Communication.UpdatesHistory.UpdateDependenciesRow depsRow in updatesHistory.UpdateDependencies.Select(
                                string.Format("ReleaseID = '{0}' AND ProductID = '{1}'",
                                updateRow["ReleaseID"].ToString().Replace("'", "''"),
                                updateRow["ProductID"].ToString().Replace("'", "''"))))
                            {
                                updatesHistory.UpdateDependencies.RemoveUpdateDependenciesRow(depsRow);
                            }

                            updatesHistory.Update.RemoveUpdateRow(updateRow);
                        }

                        // The file is rewritten, with its schema, only when at least one update
                        // row was removed.
                        updatesHistory.WriteXml(filePath, XmlWriteMode.WriteSchema);
                    }
                }

                #endregion

                #region Downloads

                if (this.CleanHistoryConfig.CleanDownloads)
                {
                    // A log tree kept under Configuration\History that mirrors the download folder
                    // names; matching entries are removed along with the downloads.
                    string dir = this.Path + "Configuration\\History";
                    // Download layout walked below: root, release, subfolder, requirement product,
                    // build, then product folders. Only the product folders at the last level are
                    // judged by age.
                    string rootFolder = UpdateConfig.DownloadPath;

                    if (Directory.Exists(rootFolder))
                    {
                        DateTime deletionDeadLine = DateTime.Now.AddDays(-this.CleanHistoryConfig.DownloadLimit);

                        // Each level is enumerated with TopDirectoryOnly, so the nesting of the
                        // loops mirrors the folder depth exactly.
                        foreach (string releaseDir in Directory.GetDirectories(rootFolder, "*", SearchOption.TopDirectoryOnly))
                        {
                            string releaseName = System.IO.Path.GetFileName(releaseDir);

                            foreach (string subFolder in Directory.GetDirectories(releaseDir, "*", SearchOption.TopDirectoryOnly))
                            {
                                string subFolderName = System.IO.Path.GetFileName(subFolder);

                                // The condition comes down to this: a REQUISITS subfolder,
                                // compared case-insensitively, is processed only when
                                // DeleteRequirements is set, and every other subfolder always is.
                                if ((subFolderName.ToUpper() == "REQUISITS" && this.CleanHistoryConfig.DeleteRequirements) || subFolderName.ToUpper() != "REQUISITS")
                                {
                                    //Rotina para requisitos, faszendo o delete dos ficheiros antigos
                                    //##########################################################
                                    foreach (string requisitProductDir in Directory.GetDirectories(subFolder, "*", SearchOption.TopDirectoryOnly))
                                    {
                                        string requisitProductDirName = System.IO.Path.GetFileName(requisitProductDir);

                                        foreach(string requisitBuild in Directory.GetDirectories(requisitProductDir, "*", SearchOption.TopDirectoryOnly))
                                        {
                                            string requisitBuildName = System.IO.Path.GetFileName(requisitBuild);

                                            foreach (string productDir in Directory.GetDirectories(requisitBuild, "*", SearchOption.TopDirectoryOnly))
                                            {
                                                string productDirName = System.IO.Path.GetFileName(productDir);

                                                // Age is taken from the creation time, not the last
                                                // write. Example: with DownloadLimit 60, a folder
                                                // created 61 days ago is deleted.
                                                if (Directory.GetCreationTime(productDir) < deletionDeadLine)
                                                {
                                                    Directory.Delete(productDir, true);

                                                    // After a product folder is removed, each ancestor
                                                    // up to the release folder is deleted if now empty,
                                                    // innermost first. CheckFolderEmpty throws when a
                                                    // folder no longer exists.
                                                    if (CheckFolderEmpty(requisitBuild))
                                                        Directory.Delete(requisitBuild, true);

                                                    if (CheckFolderEmpty(requisitProductDir))
                                                        Directory.Delete(requisitProductDir, true);

                                                    if (CheckFolderEmpty(subFolder))
                                                        Directory.Delete(subFolder, true);

                                                    if (CheckFolderEmpty(releaseDir))
                                                        Directory.Delete(releaseDir, true);

                                                    //apaga o log "apaga" associado ao ficheiro apagado - REQUISITS PRODUCT
                                                    if (Directory.Exists(dir + "\\" + releaseName + "\\" + subFolderName + "\\" + requisitProductDirName + "\\" + productDirName))
                                                    {
                                                        // The matching log folder, identified by the same
                                                        // four names, is removed, and its parents in the log
                                                        // tree are then deleted if empty, innermost first.
                                                        Directory.Delete(dir + "\\" + releaseName + "\\" + subFolderName + "\\" + requisitProductDirName + "\\" + productDirName, true);

                                                        if (CheckFolderEmpty(dir + "\\" + releaseName + "\\" + subFolderName + "\\" + requisitProductDirName))
                                                            Directory.Delete(dir + "\\" + releaseName + "\\" + subFolderName + "\\" + requisitProductDirName);

                                                        if (CheckFolderEmpty(dir + "\\" + releaseName + "\\" + subFolderName))
                                                            Directory.Delete(dir + "\\" + releaseName + "\\" + subFolderName);

                                                        if (CheckFolderEmpty(dir + "\\" + releaseName))
                                                            Directory.Delete(dir + "\\" + releaseName);
                                                    }
                                                }

                                            }
                                        }
                                    }
                                    //##########################################################
                                }
                            }

                        }
                    }
                }

                #endregion
            }

            catch (Exception ex)
            {
                // The error goes to the shared log with its message and stack trace at Error
                // importance.
                Hesiod.Core.Log.LogHandler.Trace(Hesiod.Core.Context.LogContext, "", Properties.Resources.RES_CleanHistoryError + " | " + ex.Message + " | " + ex.StackTrace, Hesiod.Core.Log.LogHandler.LogImportance.Error);
                if(throwErrors)
                    throw ex;
            }
        }

        /// <summary>
        /// Retries through recursion on any exception: attempts 0, 1 and 2 run, and attempt 3
        /// returns false. A missing broker library returns false at once without retrying. Example:
        /// failures on attempts 0 and 1 and success on 2 give true.
        /// </summary>
        public Boolean GetLicenses(int attempt = 0)
        {
            try
            {
                if (attempt >= 3)
                    return false;
                else
                {
                    // Path ends with a backslash, so "C:\AU\" yields "C:\AU\..\Bin\AutoUpdate\"
                    // plus the relative library file, and the ".." steps to a sibling Bin folder.
                    string ServicePath = System.IO.Path.Combine(this.Path, @"..\Bin\AutoUpdate\") + @"Eden\Drarotro.Eden.Broker.BrokeredService.dll";

                    if (File.Exists(ServicePath))
                    {
                        // Each attempt, including each retry, waits three seconds before calling
                        // the library.
                        System.Threading.Thread.Sleep(3000);

                        // Calls a static method by reflection through the helper with no
                        // arguments; the result is treated as a list below.
                        object resultObject = Drarotro.Hesiod.Core.InstancingHelper.InvokeStaticOperation(ServicePath, "Drarotro.Eden.Broker.Readers", "Licensing", "GetSubscriptions", null);

                        // Cleared only after the call returns, so a failure in the call itself
                        // leaves the current licenses in place. A failure during cloning leaves a
                        // partial list that the next attempt clears again.
                        if (this.Licenses.Count > 0)
                            this.Licenses.Clear();

                        foreach (object sub in (System.Collections.IList)resultObject)
                        {
                            Drarotro.AutoUpdate.Core.Licensing.SubscriptionModel subscription = new Drarotro.AutoUpdate.Core.Licensing.SubscriptionModel();
                            // Each returned item is copied into the local SubscriptionModel type
                            // before its Account is read; duplicate accounts are skipped.
                            subscription = (Drarotro.AutoUpdate.Core.Licensing.SubscriptionModel)Utils.Utils.CloneIntoNewType(sub, subscription.GetType());    
                            if (!this.Licenses.Contains(subscription.Account))
                                this.Licenses.Add(subscription.Account);
                        }

                        // Persists the refreshed list. Save's result is ignored, so this method
                        // still returns true when the write fails.
                        Save(Path + @"\Configuration\AutoUpdateConfiguration.xml");

                        return true;
                    }
                    else
                        return false;

                }
            }
            catch
            {
                return GetLicenses(attempt + 1);
            }
        }

        /// <summary>
        /// Unlike GetLicenses, this does not retry: any exception gives false, and a missing
        /// library also gives false.
        /// </summary>
        public Boolean GetParameters()
        {
            try
            {
                string ServicePath = System.IO.Path.Combine(this.Path, @"..\Bin\AutoUpdate\") + @"Eden\Drarotro.Eden.Broker.BrokeredService.dll";

                if (File.Exists(ServicePath))
                {
                    // The values are positional for the called method: enabled, server, port,
                    // authentication flag, domain, login and password. The stored password is
                    // decrypted first, and a blank one is passed as an empty string.
                    object[] args = new object[]
                    {                         
                        this.ProxyConfig.Enabled,           
                        this.ProxyConfig.Server,            
                        this.ProxyConfig.Port,              
                        this.ProxyConfig.Authentification,  
                        this.ProxyConfig.Domain,            
                        this.ProxyConfig.Login,             
                        String.IsNullOrWhiteSpace(this.ProxyConfig.Password) ? String.Empty : Hesiod.Core.Cryptography.CryptographyService.Decrypt(this.ProxyConfig.Password)       
                    };

                    object resultObject = Drarotro.Hesiod.Core.InstancingHelper.InvokeStaticOperation(ServicePath, "Drarotro.Eden.Broker.Readers", "Licensing", "GetParameters", args);

                    Drarotro.AutoUpdate.Core.Licensing.Parameters par = new Drarotro.AutoUpdate.Core.Licensing.Parameters();
                    par = (Drarotro.AutoUpdate.Core.Licensing.Parameters)Utils.Utils.CloneIntoNewType(resultObject, par.GetType());

                    // The lists are cleared only after the call and clone succeed, then refilled
                    // from the result.
                    this.Modules.Clear();
                    this.Groups.Clear();

                    foreach (String s in par.Modules)
                    { this.Modules.Add(s); }

                    // Presence of one module code adds a second code if it is absent. The two
                    // group checks below follow the same pattern, so the added entries depend only
                    // on codes already returned.
                    if (this.Modules.Contains("ERP100-XRP-PLT") && !this.Modules.Contains("KPI100-XRP-Dashboards"))
                    {
                        this.Modules.Add("KPI100-XRP-Dashboards");
                    }

                    foreach (String s in par.Groups)
                    { this.Groups.Add(s); }

                    if (this.Groups.Contains("ERP100-GENERAL") && !this.Groups.Contains("KPI100-GENERAL"))
                    {
                        this.Groups.Add("KPI100-GENERAL");
                    }

                    if (this.Groups.Contains("ERP100-DRAROTRO") && !this.Groups.Contains("KPI100-DRAROTRO"))
                    {
                        this.Groups.Add("KPI100-DRAROTRO");
                    }

                    // Persists the refreshed modules and groups; a failed save is ignored and the
                    // method still returns true.
                    Save(Path + @"\Configuration\AutoUpdateConfiguration.xml");

                    return true;                    
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Launches the login executable with eight quoted arguments: culture name, proxy flag,
        /// server, port, authentication flag, domain, login and password. It returns true once
        /// ExecuteProcess returns, without inspecting the process outcome, and returns false when
        /// the executable is missing.
        /// </summary>
        public Boolean Login()
        {
            string SoftwarePLATAutoUpdate = System.IO.Path.Combine(this.Path, @"..\Bin\AutoUpdate\") + @"Eden\Drarotro.Eden.Broker.Login.exe";          

            if (File.Exists(SoftwarePLATAutoUpdate))
            {
                StringBuilder paramsBuilder = new StringBuilder();
                paramsBuilder.Append(String.Format(@"""{0}""", Hesiod.Core.Globalization.GlobalizationHelper.GetCurrentCultureName(true).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                paramsBuilder.Append(" ");
                // Booleans are passed as "1" or "0". Example: culture en-US, proxy on, server
                // proxy, port 8080 start as "en-US" "1" "proxy" "8080".
                string arg = ProxyConfig.Enabled ? "1" : "0";
                paramsBuilder.Append(String.Format(@"""{0}""", arg));
                paramsBuilder.Append(" ");
                paramsBuilder.Append(String.Format(@"""{0}""", ApplyEscapeChars(ProxyConfig.Server)));
                paramsBuilder.Append(" ");          
                // Port is quoted without escaping; the text values around it go through
                // ApplyEscapeChars.
                paramsBuilder.Append(String.Format(@"""{0}""", ProxyConfig.Port));
                string arg2 = ProxyConfig.Authentification ? "1" : "0";
                paramsBuilder.Append(" ");
                paramsBuilder.Append(String.Format(@"""{0}""", arg2));
                paramsBuilder.Append(" ");
                paramsBuilder.Append(String.Format(@"""{0}""", ApplyEscapeChars(ProxyConfig.Domain)));
                paramsBuilder.Append(" ");
                paramsBuilder.Append(String.Format(@"""{0}""", ApplyEscapeChars(ProxyConfig.Login)));
                paramsBuilder.Append(" ");
                paramsBuilder.Append(String.Format(@"""{0}""", ApplyEscapeChars(ProxyConfig.Password)));

                Utils.Utils.ExecuteProcess(SoftwarePLATAutoUpdate, paramsBuilder.ToString(), System.IO.Path.GetDirectoryName(SoftwarePLATAutoUpdate));

                return true;
            }
            return false;
        }

        /// <summary>
        /// Doubles embedded quotes so a value stays one quoted argument: a"b becomes a""b. Null,
        /// empty and whitespace-only values all become the empty string.
        /// </summary>
        private string ApplyEscapeChars(string value)
        {
            if (!String.IsNullOrWhiteSpace(value))
            {
                return value.Replace("\"", "\"\"");
            }

            return String.Empty;
        }

        /// <summary>
        /// Execute the Eden Environment Clean.
        /// Remove all the clients licenses.
        /// </summary>
        public void CleanLicenses()
        {
            // Calls the library's subscription clean operation, then empties the local license
            // list whatever value it returns. The list is not saved here.
            string SoftwarePLATAutoUpdate = System.IO.Path.Combine(this.Path, @"..\Bin\AutoUpdate\") + @"Eden\Drarotro.Eden.Broker.BrokeredService.dll";

            if (File.Exists(SoftwarePLATAutoUpdate))
            {
                // The result is unboxed to bool and not used further.
                bool resultObjec = (bool)Drarotro.Hesiod.Core.InstancingHelper.InvokeStaticOperation(SoftwarePLATAutoUpdate, "Drarotro.Eden.Broker.Readers", "Licensing", "CleanSubscriptions", null);
                if (this.Licenses.Count > 0)
                    this.Licenses.Clear();
            }           
            else
                Hesiod.UI.HesiodDialogs.ErrorDialog(Properties.Resources.RES_ErrorExecuteOperation, Properties.Resources.RES_ErrorExecuteOperation);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Carrega as configurações que advêm da execução do serviço.
        /// </summary>
        /// <param name="config"></param>
        private static void LoadStaticConfiguration(AutoUpdateConfiguration config)
        {
            // Any failure below, including a registry value of an unexpected type in the string
            // casts, is rethrown as a ConfigurationException, so both the constructor and Load
            // propagate it.
            try
            {
                // Forçar carregamento do serviço.                       
                Hesiod.Core.Registry.RegistryProxy proxy = new Hesiod.Core.Registry.RegistryProxy();
                //Carregar do Registo
                //Validar se as configurações por POWERSHELL estão carregadas
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    Hesiod.Core.Registry.RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdate", false);

                // The key is opened read-only. When it is missing, Path is emptied and
                // WebServiceURL and Version keep whatever they held.
                if (rk == null)
                {
                    config.Path = String.Empty;                    
                }
                else
                {
                    // Missing values default to the empty string.
                    config.WebServiceURL = (string)rk.GetValue("AUTOUPDATEURL", "");
                    config.Version = (string)rk.GetValue("VERSION", "");
                    config.Path = (string)rk.GetValue("PATH", "");

                    // A trailing backslash is added so later concatenations such as Path +
                    // "Configuration" form subfolders: "C:\AU" becomes "C:\AU\".
                    if (!String.IsNullOrEmpty(config.Path))
                        if (config.Path.EndsWith("\\") == false)
                            config.Path += "\\";

                    // The key is closed only on this path; an exception in the casts above skips
                    // the close.
                    rk.Close();
                }

                // These fixed identifiers and the empty license ID overwrite whatever the file
                // held, on every construction and load.
                config.Family = "AWS300";
                config.Application = "AUP";
                config.LicenseID = "";

                //Default notifications configuration
                if (config.NotificationConfig == null)
                    config.NotificationConfig = new Hesiod.Core.Configuration.NotificationConfiguration();

                // Configurações de Notificação via SMTP
                if (config.NotificationConfig.UseByOmissionConfiguration)
                {
                    // Subject, recipient and sender come from the shared context only when
                    // UseByOmissionConfiguration is set. Server, SMTP flag and credentials below
                    // are always taken from it.
                    config.NotificationConfig.Subject = Hesiod.Core.Context.Notifications.Subject;
                    config.NotificationConfig.To = Hesiod.Core.Context.Notifications.To;
                    config.NotificationConfig.From = Hesiod.Core.Context.Notifications.From;
                }
                    
                config.NotificationConfig.Server = Hesiod.Core.Context.Notifications.Server;
                config.NotificationConfig.SMTPEnabled = Hesiod.Core.Context.Notifications.SMTPEnabled;
                config.NotificationConfig.SMTPLogin = Hesiod.Core.Context.Notifications.SMTPLogin;
                config.NotificationConfig.SMTPassword = Hesiod.Core.Context.Notifications.SMTPassword;

                // These defaults match the parameterless CleanHistoryConfiguration constructor: 60
                // days for both limits, automatic clean on, the other flags off.
                if (config.CleanHistoryConfig == null)
                {
                    config.CleanHistoryConfig = new CleanHistoryConfiguration();
                    config.CleanHistoryConfig.CleanDownloads = false;
                    config.CleanHistoryConfig.DeleteRequirements = false;
                    config.CleanHistoryConfig.CleanHistory = false;
                    config.CleanHistoryConfig.DownloadLimit = 60;
                    config.CleanHistoryConfig.HistoryLimit = 60;
                    config.CleanHistoryConfig.AutomaticClean = true;
                }
                // The collections are made non-null so callers can use Add and Contains without
                // checks.
                if (config.Licenses == null)
                    config.Licenses = new LicensesList();
                if (config.Modules == null)
                    config.Modules = new ModulesList();
                if (config.Groups == null)
                    config.Groups = new GroupsList();
                if (config.AdoptionLevelConfig == null)
                    config.AdoptionLevelConfig = new AdoptionLevelConfiguration();
            }
            catch (Exception e)
            {
                throw new ConfigurationException(
                    Properties.Resources.RES_Error_LoadingAutoUpdateRegistryConfig2, e
                  );
            }           
        }

        /// <summary>
        /// A folder counts as empty when it has no files and no subfolders. An empty or null path
        /// throws ArgumentNullException and a missing folder throws DirectoryNotFoundException, so
        /// callers must pass a folder that exists.
        /// </summary>
        private static bool CheckFolderEmpty(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            DirectoryInfo di = new DirectoryInfo(path);
            if (di.Exists)
                return di.GetFileSystemInfos().Length == 0;
            throw new DirectoryNotFoundException();
        }
        #endregion
    }

    /// <summary>
    /// Configuração de limpeza
    /// </summary>
    [Serializable]
    public class CleanHistoryConfiguration
    {
        #region Constructors
        /// <summary>
        /// Defaults: nothing is cleaned, automatic clean is on and both limits are 60 days.
        /// </summary>
        public CleanHistoryConfiguration()
        {
            this.CleanHistory = false;
            this.CleanDownloads = false;
            this.DeleteRequirements = false;
            this.AutomaticClean = true;
            this.HistoryLimit = 60;
            this.DownloadLimit = 60;
        }

        /// <summary>
        /// The parameter order differs from the property order: automaticClean comes third and
        /// deleteRequirements last.
        /// </summary>
        public CleanHistoryConfiguration(Boolean cleanHistory, Boolean cleanDownloads, Boolean automaticClean, int historyLimit, int downloadLimit, Boolean deleteRequirements)
        {
            this.CleanHistory = cleanHistory;
            this.CleanDownloads = cleanDownloads;
            this.DeleteRequirements = deleteRequirements;
            this.HistoryLimit = historyLimit;
            this.DownloadLimit = downloadLimit;
            this.AutomaticClean = automaticClean;
        }
        #endregion

        # region Properties
        //History 
        public Boolean CleanHistory { get; set; }
        //Downloads
        public Boolean CleanDownloads { get; set; }
        //Requirements
        public Boolean DeleteRequirements { get; set; }

        /// <summary>
        /// Age limit in days for history entries, subtracted from the current time in
        /// ExecuteHistoryClean.
        /// </summary>
        public int HistoryLimit { get; set; }

        /// <summary>
        /// Age limit in days for download product folders, compared against their creation time.
        /// </summary>
        public int DownloadLimit { get; set; }

        public Boolean AutomaticClean { get; set; }
        #endregion
    }
}
