using System;
using System.Collections.Generic;
using System.Globalization;
using Drarotro.Hesiod.Core.Log;
using Drarotro.AutoUpdate.Core.Products;
using Drarotro.AutoUpdate.Core.Properties;
using Drarotro.AutoUpdate.Core.Licensing.Exceptions;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.LicenseService;
using Drarotro.AutoUpdate.LicenseService.Entities;

namespace Drarotro.AutoUpdate.Core.Licensing
{
    /// <summary>
    /// Licenses manager class.
    /// </summary>
    public sealed class LicenseManager
    {
        private const string PASSWORD_ENCRYPTED = "<ENCRYPTED_PASSWORD_PLACEHOLDER>";

        private const string C_RIJNDAEL_KEY = "<RIJNDAEL_KEY_PLACEHOLDER>";
        private const string C_RIJNDAEL_IV = "<RIJNDAEL_IV_PLACEHOLDER>";

        private ProductManager productManager = new ProductManager();
        private List<string> licenses = new List<string>();

        /// <summary>
        /// Returns the customer Ids loaded from the XML licenses.
        /// </summary>
        public List<string> Licenses
        {
            // Returns the live list, so callers that change it change this manager's state.
            get { return licenses; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="AUPConfig">AutoUpdate configuration</param>
        public LicenseManager(AutoUpdateConfiguration AUPConfig)
        {
            // Loading runs in the constructor, so every licence file is read and validated once,
            // when the manager is created.
            LogHandler.Trace("DRAROTRO Deployment Center", "LicenseManager", Resources.RES_Log_LoadingApplicationLicenses, LogHandler.LogImportance.Low);
            LoadLicenses(AUPConfig);
        }

         private string GenerateKey(string family, string line)
        {
            return family + "_" + line;
        }

         private void LoadLicenses(AutoUpdateConfiguration AUPConfig)
        {
            string customerId;

            // Licenses keeps the configuration order of the files that passed, minus the failures;
            // duplicate customer ids are added again.
            foreach (string licensePath in AUPConfig.Licenses)
            {
                try
                {
                    // Every configured file is validated as a "PRILIC" licence with an empty
                    // family and the line "IND"; the line is passed on to the validator.
                    customerId = LicenseManager.GetCustomerId("PRILIC", "", "IND", licensePath);
                    licenses.Add(customerId);
                }
                catch (Exception ex)
                {
                    LogHandler.HandledError("DRAROTRO Deployment Center", String.Format(CultureInfo.CurrentUICulture, Resources.RES_LicenseManager_ErrorLoadingLicense), ex, LogHandler.LogImportance.Normal);
                }
            }
        }

        /// <summary>
        /// Returns customer id.
        /// </summary>
        /// <param name="family">product family name</param>
        /// <param name="line">product line name</param>
        /// <returns>Customer Id</returns>
        public string GetProductCustomerId(string family, string line)
        {
            // Returns an empty string for any family and line; the licences loaded above are not
            // consulted.
            return String.Empty;
        }

        /// <summary>
        /// Gets the customer id from the XML license.
        /// </summary>
        /// <param name="licenseType">Type of the license (e.g. PRILID, PRILIC, PRILI2, etc.)</param>
        /// <param name="family">licensed family</param>
        /// <param name="line">licensed line</param>
        /// <param name="licensePath">Path to the license file.</param>
        /// <returns>the customer Id by the XML License.</returns>
        public static string GetCustomerId(string licenseType, string family, string line, string licensePath)
        {

            try
            {

                //Traces
                string traceMessage = String.Format(CultureInfo.CurrentUICulture, Resources.RES_Log_ValidatingLicense, licenseType, family, line);
                LogHandler.Trace("DRAROTRO Deployment Center", "LicenseManager", traceMessage, LogHandler.LogImportance.Low);


                LicenseValidator licenseValidator = new LicenseValidator();
                return licenseValidator.ValidateLicense(LicenseTypeConvert.ConvertStringToLicenseType(licenseType), licensePath, line);

            }

            catch (Exception ex)
            {
                // Every failure, including an unknown licence type in the conversion, reaches
                // callers as a LicenseManagerException with the original as the inner exception.
                throw new LicenseManagerException(Resources.RES_LicenseManager_ErrorLoadingLicense, ex);
            }

        }
    }
}
