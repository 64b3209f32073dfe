using System;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using System.Collections.Generic;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.Registry;

namespace Drarotro.Hesiod.Core.Globalization
{
    /// <summary>
    /// Utilitário para a acção cultural.
    /// </summary>
    public sealed class GlobalizationHelper
    {
        #region Private Members

        private static ConfigurationHelper configurationHelper;

        #endregion

        #region Public Methods

        /// <summary>
        /// Obtém a cultura corrente da UI.
        /// </summary>
        /// <param name="UI">Indica se deve ser retornado o LCID da UI.</param>
        /// <returns>LCID da cultura corrente.</returns>
        public static int GetCurrentCultureLcid(bool UI)
        {
            // "pt-Cl" is reported as 32001. SetCultureSafe maps 32001 back to "pt-Cl" when the
            // LCID constructor fails, so the two must change together.
            int LCID = 0;

            if (UI)
            {
                LCID = Thread.CurrentThread.CurrentUICulture.LCID;
                if (Thread.CurrentThread.CurrentUICulture.Name.Equals("pt-Cl", StringComparison.OrdinalIgnoreCase))
                    LCID = 32001; // resolve problema de invalid culture bug here
            }
            else
            {
                LCID = Thread.CurrentThread.CurrentCulture.LCID;
                if (Thread.CurrentThread.CurrentCulture.Name.Equals("pt-Cl", StringComparison.OrdinalIgnoreCase))
                    LCID = 32001; // resolve problema de invalid culture bug here
            }
            return LCID;
        }

        /// <summary>
        /// Obtém o culture name corrente da UI.
        /// </summary>
        /// <param name="UI">Indica se deve ser retornado o Culture Name da UI.</param>
        /// <returns>Culture Name corrente.</returns>
        public static string GetCurrentCultureName(bool UI)
        {
            if (UI)
                return Thread.CurrentThread.CurrentUICulture.Name;
            else
                return Thread.CurrentThread.CurrentCulture.Name;
        }
        

        /// <summary>
        /// Set a cultura do ambiente através das configurações do
        /// do sistema operativo.
        /// </summary>
        /// <param name="isService">Indica se é para executar um serviço.</param>
        public static void SetCultureFromOS(bool isService)
        {
            try
            {
                string strOSLocale = string.Empty;
                int iOSLocale = 0;
                // A service reads the locale of the .Default user profile. Otherwise the current
                // user's locale is used.
                if (isService)
                    strOSLocale = Microsoft.Win32.Registry.Users.OpenSubKey(@".Default\Control Panel\International").GetValue("Locale").ToString();
                else
                    strOSLocale = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\International").GetValue("Locale").ToString();
                // The registry stores the locale in hex, for example "00000409" parses to 1033.
                iOSLocale = Int32.Parse(strOSLocale, System.Globalization.NumberStyles.HexNumber);

                RegistryKey masterKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);

                List<string> lngsInRegistry = new List<string>();
                // Value names of the form "Application_<LCID>" list the available languages,
                // compared in decimal. Only the piece after the first underscore is kept.
                foreach (string lngKey in masterKey.GetValueNames())
                {
                    if (lngKey.StartsWith("Application_", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] shard = lngKey.Split('_');
                        lngsInRegistry.Add(shard[1]);
                    }
                }

                // An OS locale with no matching Application_ entry falls back to 1033 (en-US).
                if (lngsInRegistry.Contains(iOSLocale.ToString()))
                {
                    // Both the non-UI culture and the UI culture are always set.
                    SetCultureSafe(iOSLocale, false);
                    SetCultureSafe(iOSLocale, true);
                }
                else
                {
                    SetCultureSafe(1033, false);
                    SetCultureSafe(1033, true);
                }

            }
            catch (Exception)
            {
                // Any failure also falls back to 1033, such as a missing key or value or an
                // unparsable locale.
                SetCultureSafe(1033, false);
                SetCultureSafe(1033, true);
            }
        }

        /// <summary>
        /// Set a cultura do ambiente através da configuração aplicada na ferramenta.
        /// </summary>
        /// <param name="isService">Indica se é para executar um serviço.</param>
        public static void SetCultureFromConfiguration(bool isService)
        {
            // "0" means no language is configured, and it makes the method defer to the OS
            // settings.
            string strOSLocale = "0";
            int iOSLocale = 0;

            // ExecutionConfiguration takes precedence. ConfigurationHelper is consulted only when
            // Settings() returns null, and it is created once and then reused.
            ExecutionConfiguration configuration = ExecutionConfiguration.Settings();

            if (configuration == null)
            {
                if (configurationHelper == null)
                {
                    configurationHelper = new ConfigurationHelper();
                }

                if ((configurationHelper.Language != null) && (configurationHelper.Language.Length > 0))
                    strOSLocale = configurationHelper.Language;
            }
            else
            {
                if ((configuration.Language != null) && (configuration.Language.Length > 0))
                    strOSLocale = configuration.Language;
            }


            if (strOSLocale == "0")
            {
                SetCultureFromOS(isService);
                return;
            }
            // Language must be a decimal LCID. A non-numeric value throws here, because this call
            // is not inside a try block.
            iOSLocale = Int32.Parse(strOSLocale);
            SetCultureSafe(iOSLocale, false);
            SetCultureSafe(iOSLocale, true);
        }


        /// <summary>
        /// Set a cultura corrente da UI.
        /// </summary>
        /// <param name="cultureIdentifier">LCID da cultura da UI.</param>
        public static void SetUICulture(int cultureIdentifier)
        {
            SetCultureSafe(cultureIdentifier, true);
        }

        /// <summary>
        /// Set a cultura corrente da UI.
        /// </summary>
        /// <param name="cultureIdentifier">Culture Name da cultura da UI.</param>
        public static void SetUICulture(string cultureIdentifier)
        {
            SetCultureSafe(cultureIdentifier, true);
        }

        /// <summary>
        /// Set a cultura corrente do sistema.
        /// </summary>
        /// <param name="cultureIdentifier">LCID da cultura do sistema.</param>
        public static void SetNonUICulture(int cultureIdentifier)
        {
            SetCultureSafe(cultureIdentifier, false);
        }

        /// <summary>
        /// Set a cultura corrente do sistema.
        /// </summary>
        /// <param name="cultureIdentifier">Culture Name da cultura do sistema.</param>
        public static void SetNonUICulture(string cultureIdentifier)
        {
            SetCultureSafe(cultureIdentifier, false);
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Método que indica a cultura corrente a executar.
        /// O metodo foi adaptado como "Safe" e, em caso de não ter sucesso passa para
        /// US.
        /// </summary>
        /// <param name="LCID">Identificador da cultura (LCID)</param>
        /// <param name="UI">Indica se o set se aplica sobre a UI ou não.</param>
        private static void SetCultureSafe(int LCID, bool UI)
        {

            // An unknown LCID falls back to "pt-Cl" by name for 32001 and to 1033 otherwise. An
            // exception from that fallback is not caught.
            try
            {
                if (UI)
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(LCID);
                }
                else
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(LCID);
                }
            }
            catch
            {
                if (LCID == 32001)
                {

                    if (UI)
                    {
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-Cl");
                    }
                    else
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-Cl");
                    }
                }
                else
                {
                    if (UI)
                    {
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(1033);
                    }
                    else
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(1033);
                    }
                }
            }
        }

        /// <summary>
        /// Método que indica a cultura corrente a executar.
        /// O metodo foi adaptado como "Safe" e, em caso de não ter sucesso passa para
        /// US.
        /// </summary>
        /// <param name="localeName">Culture Name</param>
        /// <param name="UI">Indica se o set se aplica sobre a UI ou não.</param>
        private static void SetCultureSafe(string localeName, bool UI)
        {
            // An unknown or invalid culture name falls back to 1033.
            try
            {
                if (UI)
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(localeName);
                }
                else
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(localeName);
                }
            }
            catch
            {
                if (UI)
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(1033);
                }
                else
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(1033);
                }
            }
        }
        #endregion
    }
}
