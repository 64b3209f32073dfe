namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using Drarotro.AutoUpdate.Core.Configuration;
    using Drarotro.AutoUpdate.Core.Licensing.Exceptions;
    using Drarotro.AutoUpdate.Core.ServiceContracts;
    using Drarotro.AutoUpdateClient.Core;
    using Drarotro.Hesiod.DataModel.Communication.Specific;
    using Drarotro.Platform.WebInstaller.Core.Properties;

    /// <summary>
    /// Helpers of the Deployment Center install: licence, proxy, the AutoUpdate configuration and
    /// the client's install status.
    /// </summary>
    public static class DeploymentCenterHelper
    {
        /// <summary>
        /// Reads the licence ids of a licence file. The file is the product's encrypted licence,
        /// which AutoUpdate Core's LicenseManager had validated through the licence service
        /// (Drarotro.AutoUpdate.LicenseService); neither that reader nor its key is part of this
        /// source, so every licence is refused here.
        /// </summary>
        /// <param name="licenseFile">The licence file.</param>
        /// <returns>The licence ids.</returns>
        public static IEnumerable<string> DecryptLicense(string licenseFile)
        {
            throw new LicenseManagerException(
                string.Format(CultureInfo.InvariantCulture, "The licence {0} cannot be read.", licenseFile),
                new NotSupportedException("The licence format and its key are not part of this source."));
        }

        /// <summary>
        /// Passes the proxy of modules.xml (proxyConfig, proxyConfig_Server, _Port, _User,
        /// _Password, _Domain) into the configuration; without one the configuration keeps its own,
        /// or none (disabled).
        /// </summary>
        public static void SetProxySettings(XElement modulesConfig, AutoUpdateConfiguration config)
        {
            if (config.ProxyConfig == null)
            {
                config.ProxyConfig = new ProxyConfiguration();
            }

            if (modulesConfig.Attribute("proxyConfig") != null)
            {
                config.ProxyConfig.Enabled = true;
                config.ProxyConfig.Server = modulesConfig.Attribute("proxyConfig_Server").Value;
                config.ProxyConfig.Port = Convert.ToInt64(modulesConfig.Attribute("proxyConfig_Port").Value, CultureInfo.InvariantCulture);
                config.ProxyConfig.Authentification = modulesConfig.Attribute("proxyConfig_User") != null;
                if (config.ProxyConfig.Authentification)
                {
                    config.ProxyConfig.Login = modulesConfig.Attribute("proxyConfig_User").Value;
                    config.ProxyConfig.Password = modulesConfig.Attribute("proxyConfig_Password").Value;
                    config.ProxyConfig.Domain = modulesConfig.Attribute("proxyConfig_Domain").Value;
                }
            }
        }

        /// <summary>
        /// The modules the AutoUpdate configuration already holds for a family and line, as
        /// FAMILY_LINE_APPLICATION in upper case.
        /// </summary>
        public static ICollection<string> GetAlreadyConfiguredModules(AutoUpdateConfiguration config, string family, string line)
        {
            if (config.UpdateConfig == null || config.UpdateConfig.Applications == null)
            {
                return new List<string>();
            }

            ApplicationSetting application = config.UpdateConfig.Applications.GetApplication(family, line);
            if (application == null || application.Products == null)
            {
                return new List<string>();
            }

            return application.Products.Select(p => p.ProductID.ToUpperInvariant()).ToList();
        }

        /// <summary>
        /// Adds the product of modules.xml and its modules that the licences give (the families
        /// list of the Deployment Center) to the AutoUpdate configuration, with the licence file,
        /// and saves it as Configuration\AutoUpdateConfiguration.xml under the AutoUpdate path.
        /// A product or module the licences do not give is logged and left out.
        /// </summary>
        public static void UpdateConfiguration(XContainer modulesConfig, string installLocation, string licensePath, int installType, ref Logger log, ref AutoUpdateConfiguration config, ref FamiliesList families)
        {
            XElement product = modulesConfig.Descendants("product").First();
            string family = product.Attribute("family").Value;
            string line = product.Attribute("line").Value;

            if (families == null || families.Families.Select(string.Format(CultureInfo.InvariantCulture, "Family = '{0}' AND Line = '{1}'", family, line)).Length == 0)
            {
                log.LogError(string.Format(CultureInfo.CurrentCulture, Resources.RES_LicenseInvalidProduct, family + " " + line));
                return;
            }

            if (config.UpdateConfig == null)
            {
                config.UpdateConfig = new UpdateConfiguration(AutoUpdateMode.Manual, false, true, Path.Combine(config.Path, "Downloads"), true, false);
            }

            if (config.UpdateConfig.Applications == null)
            {
                config.UpdateConfig.Applications = new ApplicationsList();
            }

            ApplicationSetting application = config.UpdateConfig.Applications.GetApplication(family, line);
            if (application == null)
            {
                application = new ApplicationSetting(family, line);
                config.UpdateConfig.Applications.Add(application);
            }

            foreach (XElement module in product.Descendants("module"))
            {
                string name = module.Attribute("name").Value;
                if (families.Applications.Select(string.Format(CultureInfo.InvariantCulture, "Family = '{0}' AND Line = '{1}' AND Application = '{2}'", family, line, name)).Length == 0)
                {
                    log.LogError(string.Format(CultureInfo.CurrentCulture, Resources.RES_LicenseInvalidModule, name));
                    continue;
                }

                if (application.GetProductByName(name) == null)
                {
                    string description = module.Attribute("description") != null ? module.Attribute("description").Value : name;
                    application.Products.Add(new ProductSetting(name, family.ToUpperInvariant() + "_" + line.ToUpperInvariant() + "_" + name.ToUpperInvariant(), description, true));
                }
            }

            if (!string.IsNullOrEmpty(licensePath) && !config.Licenses.Contains(licensePath))
            {
                config.Licenses.Add(licensePath);
            }

            config.Save(Path.Combine(config.Path, "Configuration", "AutoUpdateConfiguration.xml"));
        }

        /// <summary>
        /// Waits while the server's service is installing (its SetupN.ini holds
        /// WorkstationsLockedByService=1): workstations install from the server's share only when
        /// it is not being changed.
        /// </summary>
        public static void CheckServerStatus(Logger log)
        {
            if (PersistenceHelper.InstallationInProgress())
            {
                log.AddStatusEvent(Resources.RES_AWSName, Resources.RES_InstallInProgressEvent, InstallEventType.Warning);
                log.LogEvent(string.Format(CultureInfo.CurrentCulture, Resources.RES_InstallInProgress_Log, Resources.RES_AWSName));
                while (PersistenceHelper.InstallationInProgress())
                {
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Logs the result of an install by the Deployment Center client.
        /// </summary>
        /// <returns>True when the machine must be restarted.</returns>
        public static bool LogDeploymentCenterClientStatus(Logger log, ApplicationStatus status)
        {
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            if (status == null)
            {
                throw new ArgumentNullException("status");
            }

            string app = string.IsNullOrEmpty(status.ApplicationDescription) ? status.Application : status.ApplicationDescription;

            switch (status.InstallState)
            {
                case InstallationState.CompletedSuccess:
                    log.LogInstallEnd(true, false, app, string.Empty);
                    return false;

                case InstallationState.CompletedSuccessReboot:
                    log.LogInstallEnd(true, true, app, string.Empty);
                    return true;

                case InstallationState.AbortedDueToProcessesInUse:
                    log.AddStatusEvent(app, Resources.RES_InstallBlockedEvent, InstallEventType.Warning);
                    log.LogEvent(string.Format(CultureInfo.CurrentCulture, Resources.RES_InstallBlockedLog, app));
                    return false;

                case InstallationState.InProgress:
                    log.AddStatusEvent(app, Resources.RES_InstallInProgressEvent, InstallEventType.Warning);
                    log.LogEvent(string.Format(CultureInfo.CurrentCulture, Resources.RES_InstallInProgress_Log, app));
                    return false;

                default:
                    log.LogInstallEnd(false, false, app, status.InstallError);
                    return false;
            }
        }
    }
}
