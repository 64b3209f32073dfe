/*
 * Lets COM clients encrypt and decrypt strings through CryptographyService and rewrite the
 * AutoUpdate configuration file from an XML string. ConfigureAutoUpdateInstance finds the install
 * folder from the PATH value of the AutoUpdate service registry key. It loads
 * AutoUpdateConfiguration.xml from the Configuration subfolder, or builds defaults with
 * LoadMinimalConfiguration, then merges in the update mode, notification settings, a default
 * schedule, per-family product lists and the license, and saves to the same file. The constructor
 * attaches CurrentDomain_AssemblyResolve once per AppDomain, so referenced libraries can load from
 * this assembly's parent folder or its ExternalReferences subfolder.
 */
using Microsoft.Win32;
using Drarotro.Hesiod.Core;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.RecurrenceCalendar;
using Drarotro.Hesiod.Core.Registry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace Drarotro.AutoUpdate.Core.Configuration
{
    /// <summary>
    /// Esta classe tem como objetivo fornecer métodos para aceder à framework de CoreTools a partir de aplicações não construídas em .NET Framework (Necessário para um add_in de Excel por exemplo)
    /// </summary>
    [Guid("68A3827C-965B-4288-8199-4DB45B383E0F")]
    [ComVisible(true)]
    public class ExternalConfigurationHelper
    {
        /// <summary>
        /// Static, so only the first instance created in the AppDomain subscribes the resolve
        /// handler; later instances see true and skip it.
        /// </summary>
        private static bool initialized;

        public ExternalConfigurationHelper()
        {
            if (!initialized)
            {
                // Subscribing in the constructor puts the handler in place before a COM client
                // calls any method that needs the referenced libraries.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                initialized = true;
            }
        }

        /// <summary>
        /// Método para encriptar uma String para ser usada na configuração do AutoUpdate
        /// </summary>       
        /// <param name="originalString">A String que se pretende encriptar</param>  
        /// <returns>A String encriptada</returns>
        [ComVisible(true)]
        public string EncryptString(string originalString)
        {
            return Drarotro.Hesiod.Core.Cryptography.CryptographyService.Encrypt(originalString);
        }

        /// <summary>
        /// Método para desencriptar uma String usada na configuração do AutoUpdate
        /// </summary>       
        /// <param name="cryptedString">A String que se pretende desencriptar</param>  
        /// <returns>A String desencriptada</returns>
        [ComVisible(true)]
        public string DecryptString(string cryptedString)
        {
            return Drarotro.Hesiod.Core.Cryptography.CryptographyService.Decrypt(cryptedString);
        }

        /// <summary>
        /// Configura a instancia do AutoUpdate numa maquina, do Engine Only, de acordo com os parâmetros indicados no Xml passado como parâmetro
        /// </summary>
        /// <param name="xmlData">O Xml que contém os parâmetros que definem a configuração da instância do AutoUpdate</param>
        [ComVisible(true)]
        public void ConfigureAutoUpdateInstance(string xmlData)
        {
            // Parse throws on malformed XML. Every attribute read below is required: Attribute
            // returns null when one is missing, so reading Value throws and nothing is saved.
            XElement updaterConfiguration = (XElement)System.Xml.Linq.XElement.Parse(xmlData);

            string appFamily;
            string appIdentification;
            string appName;

            string autoUpdateEnabled = updaterConfiguration.Attribute("UpdateProcess").Value; // Indica o tipo de configuração de downloads do AutoUpdate.
            // Line is used to match existing application entries, to build product identifiers and
            // to locate product registry subkeys.
            string appLine = updaterConfiguration.Attribute("Line").Value;

            string isNewMailConfigurations = updaterConfiguration.Attribute("NotificationSettingsInAUP").Value; // Indica se utiliza a configuração predefinida do AUP ou se usa configurações parametrizadas através do P6MonitorWSP.
            string mailAddressTo = updaterConfiguration.Attribute("NotificationTo").Value;
            string mailAddressFrom = updaterConfiguration.Attribute("NotificationFrom").Value;
            string mailSubject = updaterConfiguration.Attribute("NotificationSubject").Value;

            // Opened read-only under HKEY_LOCAL_MACHINE; if the service key is absent this is null
            // and reading PATH below throws.
            RegistryKey autoUpdateRegistry = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate");

            AutoUpdateConfiguration autoUpdateConfiguration;
            // PATH holds a file path and GetDirectoryName keeps only its folder, e.g.
            // "svc\AutoUpdate.exe" gives "svc"; that folder is the base for the Configuration file
            // and, for new configurations, the Downloads folder.
            string autoUpdatePath = Path.GetDirectoryName((string)autoUpdateRegistry.GetValue("PATH"));

            // An existing file is loaded and merged into, so settings this method does not touch,
            // such as authentication, proxy and families absent from the XML, survive the save.
            if (File.Exists(autoUpdatePath + @"\Configuration\AutoUpdateConfiguration.xml"))
            {
                autoUpdateConfiguration = AutoUpdateConfiguration.Load(autoUpdatePath + @"\Configuration\AutoUpdateConfiguration.xml");
            }
            else
            {
                autoUpdateConfiguration = LoadMinimalConfiguration(autoUpdatePath);
            }

            autoUpdateConfiguration.IsActive = true;                                                                     // Sets the AUP always "ON"

            // Maps UpdateProcess "0", "1" and "2" to Automatic, AutomaticDownload and Manual; any
            // other value leaves the mode from the loaded or minimal configuration unchanged.
            switch (autoUpdateEnabled)
            {
                case "0":
                    autoUpdateConfiguration.UpdateConfig.AutoUpdateSetting = AutoUpdateMode.Automatic;
                    break;

                case "1":
                    autoUpdateConfiguration.UpdateConfig.AutoUpdateSetting = AutoUpdateMode.AutomaticDownload;
                    break;

                case "2":
                    autoUpdateConfiguration.UpdateConfig.AutoUpdateSetting = AutoUpdateMode.Manual;
                    break;
            }

            autoUpdateConfiguration.NotificationConfig.NotificationEnabled = true;

            // Boolean.Parse accepts "true" or "false" in any case and throws FormatException for
            // values such as "1". When false, the stored To and From addresses are kept but the
            // default configuration is used.
            if (Boolean.Parse(isNewMailConfigurations))
            {
                autoUpdateConfiguration.NotificationConfig.UseByOmissionConfiguration = false;
                autoUpdateConfiguration.NotificationConfig.To = mailAddressTo;
                autoUpdateConfiguration.NotificationConfig.From = mailAddressFrom;
            }
            else
            {
                autoUpdateConfiguration.NotificationConfig.UseByOmissionConfiguration = true;
            }

            // A schedule is created only when none is set, which is always so for a minimal
            // configuration; an existing schedule is left alone. Example: a call on a Wednesday at
            // 14:37:52 yields a recurrence every 1 week, Wednesday only, once at 14:37, from today
            // with no end date.
            if (autoUpdateConfiguration.ScheduleConfig.CalendarType == RecurrenceCalendarType.Not_Specified)
            {
                autoUpdateConfiguration.ScheduleConfig.CalendarType = RecurrenceCalendarType.Periodic;

                WeeklyRecurrence weeklyRecurrence = new WeeklyRecurrence();
                weeklyRecurrence.RecurrenceInterval = 1;
                weeklyRecurrence.DailyRecurrenceType = DailyRecurrenceType.Recur_once;
                weeklyRecurrence.DailyRecurrenceStartTime = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, 0);

                switch (DateTime.Now.DayOfWeek)
                {
                    case DayOfWeek.Monday: weeklyRecurrence.RecursOnMonday = true; break;
                    case DayOfWeek.Tuesday: weeklyRecurrence.RecursOnTuesday = true; break;
                    case DayOfWeek.Wednesday: weeklyRecurrence.RecursOnWednesday = true; break;
                    case DayOfWeek.Thursday: weeklyRecurrence.RecursOnThursday = true; break;
                    case DayOfWeek.Friday: weeklyRecurrence.RecursOnFriday = true; break;
                    case DayOfWeek.Saturday: weeklyRecurrence.RecursOnSaturday = true; break;
                    case DayOfWeek.Sunday: weeklyRecurrence.RecursOnSunday = true; break;
                }

                weeklyRecurrence.StartDate = DateTime.Today;
                weeklyRecurrence.EndDateType = EndDateType.No_end_date;
                autoUpdateConfiguration.ScheduleConfig.RecurrenceCalendar = weeklyRecurrence;
                // Set through the RecurrenceCalendar property after assignment, closing the daily
                // window at 23:59:59.
                autoUpdateConfiguration.ScheduleConfig.RecurrenceCalendar.DailyRecurrenceEndTime = new TimeSpan(23, 59, 59);
            }

            // Instalações
            var modules = (from appFam in updaterConfiguration.Descendants("Application") select appFam.Attribute("Family").Value).Distinct().ToList();

            foreach (string family in modules)
            {
                var applications = from app in updaterConfiguration.Descendants("Application") where (app.Attribute("Family").Value).Equals(family, StringComparison.OrdinalIgnoreCase) select app;

                ApplicationSetting appsConfig = null;
                // An existing entry for this family and line is removed and rebuilt from scratch,
                // so products missing from the XML or from the registry are dropped from it.
                appsConfig = autoUpdateConfiguration.UpdateConfig.Applications.Find(ap => ap.Family == family && ap.Line == appLine);
                if (appsConfig != null)
                {
                    autoUpdateConfiguration.UpdateConfig.Applications.Remove(appsConfig);
                }

                appsConfig = new ApplicationSetting(family, appLine);

                foreach (XElement application in applications)
                {
                    appFamily = application.Attribute("Product").Value;
                    appName = application.Attribute("Description").Value;
                    // appFamily holds the Product attribute. Example: family "Erp", line "v9",
                    // product "Fin" gives the identifier "ERP_V9_FIN".
                    appIdentification = family.ToUpper() + "_" + appLine.ToUpper() + "_" + appFamily.ToUpper();

                    ProductSetting product = new ProductSetting(appFamily, appIdentification, appName, true);

                    // Only products with a registry subkey Applications\family\line\product under
                    // the service key are added; others are skipped silently, yet the family entry
                    // is still added below, possibly with no products.
                    if (autoUpdateRegistry.OpenSubKey("Applications\\" + family + "\\" + appLine + "\\" + appFamily) != null)
                        appsConfig.Products.Add(product);
                }

                autoUpdateConfiguration.UpdateConfig.Applications.Add(appsConfig);
            }

            string licence = updaterConfiguration.Attribute("License").Value;

            // An empty License attribute adds nothing, and a license already listed is not added
            // twice.
            if (!string.IsNullOrEmpty(licence) && !autoUpdateConfiguration.Licenses.Contains(licence))
            {
                autoUpdateConfiguration.Licenses.Add(licence);
            }

            // Writes to the same path that was checked when loading.
            autoUpdateConfiguration.Save(autoUpdatePath + @"\Configuration\AutoUpdateConfiguration.xml");
        }

        /// <summary>
        /// Builds a default configuration in memory without touching disk. Path gets a trailing
        /// backslash and DownloadPath is sPath\Downloads; authentication and proxy are disabled
        /// with empty credentials; NotificationConfig and Applications are empty objects so the
        /// caller can fill them; CalendarType Not_Specified makes the caller create its default
        /// weekly schedule.
        /// </summary>
        private AutoUpdateConfiguration LoadMinimalConfiguration(string sPath)
        {
            AutoUpdateConfiguration autoUpdateConfiguration = new AutoUpdateConfiguration();
            autoUpdateConfiguration.IsActive = true;
            autoUpdateConfiguration.Path = sPath + @"\";

            autoUpdateConfiguration.AuthenticationConfig = new AuthenticationConfiguration();
            autoUpdateConfiguration.AuthenticationConfig.Enabled = false;
            autoUpdateConfiguration.AuthenticationConfig.Domain = string.Empty;
            autoUpdateConfiguration.AuthenticationConfig.Login = string.Empty;
            autoUpdateConfiguration.AuthenticationConfig.Password = string.Empty;

            autoUpdateConfiguration.ProxyConfig = new ProxyConfiguration();
            autoUpdateConfiguration.ProxyConfig.Enabled = false;
            autoUpdateConfiguration.ProxyConfig.DisableForDownloads = false;
            autoUpdateConfiguration.ProxyConfig.Server = "";
            autoUpdateConfiguration.ProxyConfig.Port = 0;
            autoUpdateConfiguration.ProxyConfig.Authentification = false;
            autoUpdateConfiguration.ProxyConfig.Domain = "";
            autoUpdateConfiguration.ProxyConfig.Login = "";
            autoUpdateConfiguration.ProxyConfig.Password = "";

            autoUpdateConfiguration.UpdateConfig = new UpdateConfiguration();
            autoUpdateConfiguration.UpdateConfig.DownloadPath = Path.Combine(sPath, "Downloads");
            autoUpdateConfiguration.UpdateConfig.ThirdPartyProducts = false;
            autoUpdateConfiguration.UpdateConfig.OnlyMyProblems = false;
            autoUpdateConfiguration.UpdateConfig.NewProducts = true;
            autoUpdateConfiguration.UpdateConfig.AlsoRecommended = true;
            autoUpdateConfiguration.UpdateConfig.IgnoreSeverity = false;


            autoUpdateConfiguration.NotificationConfig = new NotificationConfiguration();
            autoUpdateConfiguration.UpdateConfig.Applications = new ApplicationsList();

            autoUpdateConfiguration.ScheduleConfig = new ScheduleConfiguration();
            autoUpdateConfiguration.ScheduleConfig.CalendarType = RecurrenceCalendarType.Not_Specified;

            return autoUpdateConfiguration;
        }

        /// <summary>
        /// Runs for assemblies the runtime could not find. The requested simple name, the text
        /// before the first comma of args.Name, is compared with this assembly's direct references;
        /// for the first match the DLL is sought in the folder above this assembly, then in its
        /// ExternalReferences subfolder. Returning null lets any other load fail as usual.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {

            foreach (AssemblyName loadedAssembly in Assembly.GetExecutingAssembly().GetReferencedAssemblies())
            {
                if (loadedAssembly.FullName.Substring(0, loadedAssembly.FullName.IndexOf(",", StringComparison.Ordinal)) == args.Name.Substring(0, args.Name.IndexOf(",", StringComparison.Ordinal)))
                {
                    // Parent of this assembly's folder, normalized with a trailing separator, e.g.
                    // "<root>\Hesiod\AutoUpdate\x.dll" gives "<root>\Hesiod\".
                    string basePath = Path.GetFullPath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\..\");

                    // verificar se a dll está na pasta Hesiod
                    if (File.Exists(basePath + args.Name.Substring(0, args.Name.IndexOf(",", StringComparison.Ordinal)) + ".dll"))
                    {
                        return Assembly.LoadFrom(basePath + args.Name.Substring(0, args.Name.IndexOf(",", StringComparison.Ordinal)) + ".dll");
                    }

                    // Caso contrário verificar se existe na pasta ExternalReferences
                    if (File.Exists(basePath + @"ExternalReferences\" + args.Name.Substring(0, args.Name.IndexOf(",", StringComparison.Ordinal)) + ".dll"))
                    {
                        return Assembly.LoadFrom(basePath + @"ExternalReferences\" + args.Name.Substring(0, args.Name.IndexOf(",", StringComparison.Ordinal)) + ".dll");
                    }

                    // Stops at the first matching reference; if neither file exists the handler
                    // returns null.
                    break;
                }
            }

            return null;
        }

    }
}
