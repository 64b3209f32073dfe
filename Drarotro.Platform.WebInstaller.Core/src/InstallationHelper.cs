namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using ICSharpCode.SharpZipLib.Zip;
    using Microsoft.Win32;
    using Drarotro.AutoUpdate.Core.Deploy;
    using Drarotro.Hesiod.Core.Registry;

    /// <summary>
    /// Static class for all methods related to program installation.
    /// </summary>
    public static class InstallationHelper
    {
        /// <summary>
        /// Gets variable from system registry.
        /// </summary>
        /// <param name="modulesConfig">The modules config file.</param>
        /// <param name="variable">The value.</param>
        /// <param name="isServer">True if is server (AutoUpdate).</param>
        /// <param name="application">The application name.</param>
        /// <returns>The value related to parameter in string format.</returns>
        public static string GetInstallationVariable(XContainer modulesConfig, string variable, bool isServer, string application)
        {
            // Any failure below, including a missing product element or a missing family or line
            // attribute, is caught and turned into an empty string, so callers cannot tell "not
            // installed" from "bad config".
            try
            {
                if (modulesConfig == null)
                {
                    throw new ArgumentNullException("modulesConfig");
                }

                // Both the product element and its family and line attributes must exist,
                // otherwise this throws a NullReferenceException that the outer catch swallows.
                string family = modulesConfig.Element("product").Attribute("family").Value;
                string line = modulesConfig.Element("product").Attribute("line").Value;

                // Builds a relative path such as "\Applications\F\L" for family F and line L, or
                // "\Applications\F\L\App" when an application is given.
                string key = "\\Applications\\" + family + "\\" + line;
                if (!string.IsNullOrEmpty(application))
                {
                    key += "\\" + application;
                }

                // Server and client installs keep their data under different service keys, so the
                // same variable is read from a different tree.
                if (isServer)
                {
                    // The key is opened read-only, and a missing key means nothing is registered,
                    // which is reported as an empty string.
                    var keyAU = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdate" + key, false);
                    if (keyAU == null)
                    {
                        return string.Empty;
                    }

                    string verAU = GetRegistryString(keyAU, variable);

                    // Close is skipped if GetRegistryString throws, because the exception leaves
                    // this method through the catch.
                    keyAU.Close();

                    return verAU;
                }
                else
                {
                    var keyAUC = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient" + key, false);
                    if (keyAUC == null)
                    {
                        return string.Empty;
                    }

                    string verAUC = GetRegistryString(keyAUC, variable);

                    keyAUC.Close();

                    return verAUC;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets variable from system registry, specific to DrarotroWS service.
        /// </summary>
        /// <param name="variable">The value.</param>
        /// <returns>The value related to parameter in string format.</returns>
        public static string GetWindowsServiceVariable(string variable)
        {
            // There is no try here, so registry access errors reach the caller, unlike
            // GetInstallationVariable.
            var key = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);
            if (key == null)
            {
                return string.Empty;
            }

            string version = GetRegistryString(key, variable);

            key.Close();

            return version;
        }

        /// <summary>
        /// Gets the application version registered.
        /// </summary>
        /// <param name="family">The family.</param>
        /// <param name="line">The line.</param>
        /// <param name="application">The application.</param>
        /// <returns>The VERSION value registered.</returns>
        public static string GetAppVersion(string family, string line, string application)
        {
            // Kept outside the try so the catch can close a key that was opened before a failure.
            RegistryKey aKey = null;

            // The null checks run before the try, so these exceptions reach the caller and are not
            // mapped to "0.0.0".
            if (family == null)
            {
                throw new ArgumentNullException("family");
            }

            if (application == null)
            {
                throw new ArgumentNullException("application");
            }

            if (line == null)
            {
                throw new ArgumentNullException("line");
            }

            try
            {
                // AUC, AUP and AWS are matched case-insensitively and read the service's own root
                // key, while any other name is looked up under the AutoUpdate applications tree.
                switch (application.ToUpperInvariant())
                {
                    case "AUC":
                        {
                            aKey = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient", false);
                            break;
                        }

                    case "AUP":
                        {
                            aKey = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdate", false);
                            break;
                        }

                    case "AWS":
                        {
                            aKey = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);
                            break;
                        }

                    default:
                        {
                            aKey = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdate\\Applications\\" + family + "\\" + line + "\\" + application, false);
                            break;
                        }
                }

                // A missing key leaves aKey null, so this throws and the catch reports "0.0.0". A
                // non-string VERSION value throws an InvalidCastException, which is also caught.
                string obj = (string)aKey.GetValue("VERSION");
                string aReturn;
                // An absent or empty VERSION also reads as "0.0.0". On this path the key is not
                // closed.
                if (string.IsNullOrEmpty(obj))
                {
                    aReturn = "0.0.0";
                }
                else
                {
                    aKey.Close();
                    aKey = null;
                    aReturn = obj;
                }

                return aReturn;
            }
            catch (Exception)
            {
                if (aKey != null)
                {
                    aKey.Close();
                    aKey = null;
                }

                // Assumo que a aplicação não esta instalada...
                return "0.0.0";
            }
        }

        /// <summary>
        /// Unzips a release from the server.
        /// </summary>
        /// <returns>Returns the path of the folder.</returns>
        /// <param name="updateFile">The file to unzip.</param>
        /// <param name="unzipFolder">The folder to contain the unzipped files.</param>
        public static string UnzipRelease(string updateFile, string unzipFolder)
        {
            // Any extraction failure returns an empty string rather than throwing, so callers must
            // check for it. The empty string passed to ExtractZip is the file filter.
            try
            {
                var fastZip = new FastZip();

                // File to unzip
                fastZip.ExtractZip(updateFile, unzipFolder, string.Empty);

                return unzipFolder;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Generates a IIS ready to executable.
        /// </summary>
        /// <param name="installLocation">The install location.</param>
        /// <param name="application">The application name.</param>
        /// <param name="relativePackagePath">relative path of the application installer.</param>
        /// <param name="issFolder">The path of the directory of Iis file.</param>
        /// <returns>The IIS file path.</returns>
        public static string GenerateIss(string installLocation, string application, string relativePackagePath, string issFolder)
        {
            StreamReader issFile = null;
            StreamWriter newIssFile = null;
            FileStream newStream = null;

            try
            {
                // The template name is the application followed by the relative package path and
                // ".iss". For example, "ERP" and "_x64" give "ERP_x64.iss" inside issFolder.
                string issOriginFilePath = application + relativePackagePath + ".iss";
                issOriginFilePath = Path.Combine(issFolder, issOriginFilePath);

                string newIssFilePath = Path.Combine(issFolder, "setup.iss");

                // Any earlier setup.iss is removed so the output always comes only from the
                // current template.
                if (File.Exists(newIssFilePath))
                {
                    File.Delete(newIssFilePath);
                }

                issFile = new StreamReader(issOriginFilePath);

                newStream = new FileStream(newIssFilePath, FileMode.Create, FileAccess.Write);
                // The output is written with Windows-1252 encoding, whatever the encoding of the
                // template.
                newIssFile = new StreamWriter(newStream, System.Text.Encoding.GetEncoding(1252));

                while (!issFile.EndOfStream)
                {
                    string line = issFile.ReadLine();

                    // The greedy ".*" makes the match end at the last "<word>" on the line; the
                    // tag is the word in the group.
                    var regex = new Regex(@".*<(\w+)>");
                    var matches = regex.Match(line);

                    string tag = string.Empty;
                    foreach (var match in matches.Groups[1].Captures)
                    {
                        tag = match.ToString().Replace("<", string.Empty).Replace(">", string.Empty);
                    }

                    if (tag.Length > 0)
                    {
                        // A TAG_PATH line is replaced entirely by szDir set to the install
                        // location. Any other tag is removed and the rest of the line is kept.
                        if (tag.Equals("TAG_PATH"))
                        {
                            newIssFile.WriteLine(string.Format(CultureInfo.InvariantCulture, "szDir={0}", installLocation));
                        }
                        else
                        {
                            newIssFile.WriteLine(line.Replace("<" + tag + ">", string.Empty));
                        }
                    }
                    else
                    {
                        newIssFile.WriteLine(line);
                    }
                }

                // The flush is needed because the finally block closes only the underlying stream,
                // not the writer, so buffered text would otherwise be lost.
                newIssFile.Flush();

                return newIssFilePath;
            }
            finally
            {
                if (newStream != null)
                {
                    newStream.Close();
                    newStream = null;
                }

                newIssFile = null;                                                         

                if (issFile != null)
                {
                    issFile.Close();
                    issFile = null;
                }
            }
        }

        /// <summary>
        /// Validates the install shield deployment process.
        /// </summary>
        /// <param name="isLog">The install shield log.</param>
        /// <param name="ret">The ret.</param>
        /// <param name="restartNeeded">if set to <c>true</c> [restart needed].</param>
        /// <param name="error">The error.</param>
        /// <returns>The validation success.</returns>
        public static bool ValidateInstallShieldDeploy(string isLog, long ret, ref bool restartNeeded, out string error)
        {
            // Check if is necessary to reboot
            if (!restartNeeded)
            {
                // A restart already requested by the caller is never cleared, only added to.
                restartNeeded = IsRestartNeeded(isLog, DeployHelper.WindowsTempFolder + "Setup.Log");
            }

            bool isOK;
            error = string.Empty;

            // CheckForSetupErrors also returns true when the log file is missing, so an absent log
            // counts as failure whatever ret is.
            if (CheckForSetupErrors(out error, isLog))
            {
                isOK = false;
            }
            else if (ret == 0)
            {
                isOK = true;
            }
            else if (ret == 3010)
            {
                isOK = true;

                // Check if is necessary to reboot
                if (!restartNeeded)
                {
                    restartNeeded = true;
                }
            }
            else
            {
                isOK = false;
            }

            // Clean log files
            File.Delete(DeployHelper.WindowsTempFolder + "\\setup.Log");
            // Both logs are deleted on every path after they have been read, so they cannot be
            // inspected after this call.
            File.Delete(isLog);

            return isOK;
        }

        /// <summary>
        /// Gets the server application version.
        /// </summary>
        /// <param name="keyDisk">The key disk.</param>
        /// <param name="serverPath">The server path.</param>
        /// <param name="line">The line.</param>
        /// <param name="application">The application.</param>
        /// <returns>the server app version</returns>
        public static string GetServerAppVersion(string keyDisk, string serverPath, string line, string application)
        {
            try
            {
                // Resolves to serverPath\keyDisk\SetupRede\line\SetupN.ini. Any error, including a
                // null argument, yields "0.0.0".
                string setupN = Path.Combine(new[] { serverPath, keyDisk, "SetupRede", line, "SetupN.ini" });
                return FileHelper.ReadIniFileString(setupN, "Servidor", "VERSAO_" + application, "0.0.0");
            }
            catch (Exception)
            {
                return "0.0.0";
            }
        }

        /// <summary>
        /// Gets the description of a module.
        /// </summary>
        /// <param name="update">The update row containing all the info about a module.</param>
        /// <returns>The module description.</returns>
        public static string GetModuleDescription(DataRow update)
        {
            if (update == null)
            {
                throw new ArgumentNullException("update");
            }

            // Both columns must exist and hold strings. A DBNull value throws an
            // InvalidCastException, which reaches the caller.
            string application = (string)update["application"];
            string fullName = (string)update["FullName"];

            // AWS and AUP always get a localized display name in place of the FullName column.
            if (application.Equals("AWS", StringComparison.OrdinalIgnoreCase))
            {
                fullName = Properties.Resources.RES_AWSName;
            }
            else if (application.Equals("AUP", StringComparison.OrdinalIgnoreCase))
            {    
                fullName = Properties.Resources.RES_DCName;
            }

            return fullName;
        }

        /// <summary>
        /// Get a string registry value.
        /// </summary>
        /// <param name="key">The registry key.</param>
        /// <param name="value">The value.</param>
        /// <returns>The registry value.</returns>
        private static string GetRegistryString(RegistryKey key, string value)
        {
            // A missing value becomes an empty string. Non-string values are returned through
            // ToString.
            var resultObj = key.GetValue(value);
            string result = string.Empty;
            if (resultObj != null)
            {
                result = resultObj.ToString();
            }

            return result;
        }

        /// <summary>
        /// Gets the Installshield result code.
        /// </summary>
        /// <param name="outError">The error.</param>
        /// <param name="file">The file.</param>
        /// <returns>Returns if the process ended ok.</returns>
        private static bool CheckForSetupErrors(out string outError, string file)
        {
            outError = string.Empty;

            // The return value means "errors found", so a missing log counts as an error with an
            // empty message.
            if (!File.Exists(file))
            {
                // Se não existe o ficheiro não se tenta fazer nada...
                return true;
            }

            string codeString = FileHelper.ReadIniFileString(file, "ResponseResult", "ResultCode", string.Empty);
            // A log without a ResultCode counts as no error.
            if (string.IsNullOrEmpty(codeString))
            {
                return false;
            }

            // A non-numeric code throws a FormatException, which reaches the caller.
            int code = Convert.ToInt32(codeString, CultureInfo.InvariantCulture);

            switch (code)
            {
                case 0:
                    {
                        return false;
                    }

                case -2:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_InvalidMode;
                        break;
                    }

                // Code -3 is an error only on NT-based platforms and is ignored on the others.
                case -3:
                    {
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            outError = Properties.Resources.RES_CheckForSetupErrors_InfoNotFoundInISSFile;
                        }
                        else
                        {
                            // No windows vista (que e o que estamos a testar...) nao da erros
                            // 5 e 12 mas aparecem os erros 3 e 7
                            return false;
                        }

                        break;
                    }

                case -4:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_OutOfMemoryToInstall;
                        break;
                    }

                case -5:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_FileNotFound;
                        break;
                    }

                case -6:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_ImpossibleToWriteFile;
                        break;
                    }

                case -7:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_ImpossibleToWriteLog;
                        break;
                    }

                case -8:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_InvalidResponseFilePath;
                        break;
                    }

                case -9:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_InvalidTypeList;
                        break;
                    }

                case -10:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_InvalidTypeData;
                        break;
                    }

                case -11:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_UnknowErrorDuringInstall;
                        break;
                    }

                // Code -12 is the reverse of -3: it is ignored on NT-based platforms and reported
                // elsewhere.
                case -12:
                    {
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            // No windows vista (que e o que estamos a testar...) nao da erros 5 e 12 mas aparecem os erros 3 e 7
                            return false;
                        }
                        else
                        {
                            outError = Properties.Resources.RES_CheckForSetupErrors_DialogBoxOutOfOrder;
                        }

                        break;
                    }

                case -51:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_CouldntCreateDirectory; // "Cannot create specified folder.
                        break;
                    }

                case -52:
                    {
                        outError = Properties.Resources.RES_CheckForSetupErrors_ImpossibleToAccessDirectory; // "Cannot access specified folder.
                        break;
                    }

                // Any code not listed, including positive ones, is treated as an error with the
                // generic message.
                default:
                    {
                        // "Não foi possível instalar a aplicação, por favor reinicie a máquina e tente outra vez. Se o erro subsistir contacte o suporte do DRAROTRO ERP, identificando o seguinte erro:"
                        outError = Properties.Resources.RES_CheckForSetupErrors_ErrorInstallingApplication;
                        break;
                    }
            }

            return true;
        }

        /// <summary>
        /// Gets if restart is needed to finish the installation.
        /// </summary>
        /// <param name="installShieldLog">The instal shield log.</param>
        /// <param name="drarotroLog">The drarotro log.</param>
        /// <returns>True if is necessary to restart.</returns>
        private static bool IsRestartNeeded(string installShieldLog, string drarotroLog)
        {
            // The result of this read is discarded, so only the second file decides the answer.
            FileHelper.ReadIniFileString(installShieldLog, "ResponseResult", "ResultCode", string.Empty);
            string isNeeded = FileHelper.ReadIniFileString(drarotroLog, "DRAROTRO", "Restart", string.Empty);

            // Evitar erro do ISheild em que o servidor diz que precisa de reboot quando na verdade não precisa
            // 1 para Windows XP
            if ((isNeeded.Equals("1") && Environment.OSVersion.Platform != PlatformID.Win32Windows)
            || (isNeeded.Equals("1") && Environment.OSVersion.Platform == PlatformID.Win32Windows))
            {
                return true;
            }

            return false;
        }
    }
}
