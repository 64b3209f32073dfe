/*
 * Decides whether a requisit described in an XML file is already installed and, for server
 * installs, whether its setup files have been published. The constructor loads the file and builds
 * one RequisitTest per RegistryKey or FilePath entry. TestRequisit checks processor architecture,
 * then installation scope, then the first test whose OS lists match. TestRequisitPublication looks
 * for each procedure's command file in the product's ThirdParty folder. The public entry points
 * wrap any failure in a FaultException with code CANT_INSTALL_REQUISIT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Core.Deploy;
using Drarotro.AutoUpdate.Engine.Properties;
using Drarotro.Hesiod.Core.Xml;
namespace Drarotro.AutoUpdate.Engine.Requisit
{
    internal class RequisitValidator
    {
        #region Constructor
        /// <summary>
        /// Loaded once by LoadMetadata and read again by the scope, publication and architecture
        /// checks.
        /// </summary>
        XDocument xmlDocument;
        /// <summary>
        /// Filled in document order; TestRequisit stops at the first test whose OS lists match, so
        /// this order decides which test counts.
        /// </summary>
        List<RequisitTest> validationList = new List<RequisitTest>();

        /// <summary>
        /// List of installation types used to determine which installation requirement description to test.
        /// Note that this is a one to Many mapping: each exe has one InstallTypeEnum value (or none), but
        /// each installation requirement description can be used in many installation types. 
        /// All InstallTypeEnum values that apply to the description are used to determine if that description applies 
        /// on certain types of installations.
        /// </summary>
        List<InstallTypeEnum> InstallationTypes;

        /// <summary>
        /// Installation requirement description file tested by this instance of the validator (normally the test is exe specific).
        /// </summary>
        public string File { get; set; }

        /// <summary>
        /// Passed to every test created in LoadMetadata, so it must be set before loading; changing
        /// it afterwards does not reach tests that already exist.
        /// </summary>
        public bool Notify { get; set; }

        /// <summary>
        /// Constructor of the requisit file validator. Validates requisits defined in a XML file against the current system state.
        /// Note that the requisit file is defined by a ExecutableName in Setup.xml.
        /// </summary>
        /// <param name="File">XML file to validate.</param>
        /// <param name="installationTypes">List of installation types to use when validating file.</param>
        /// <param name="notify">Indicates wether the validator should notify the user if the validation was not successfull.</param>
        public RequisitValidator(string File, List<InstallTypeEnum> installationTypes, bool notify)
        {
            // File is assigned before LoadMetadata because LoadMetadata checks the property, not
            // its argument, for an empty or missing path; either case throws from the constructor.
            this.File = File;
            InstallationTypes = installationTypes;
            Notify = notify;

            LoadMetadata(File);
        }

        /// <summary>
        /// Validates if a requisit has been installed.
        /// </summary>
        /// <returns>True if the requisit is installed.</returns>
        public bool ValidateRequisitIsInstalled()
        {
            try
            {
                return TestRequisit();
            }
            catch (Exception)
            {
                // Any failure, including the manual-install exception from TestRequisit, is
                // replaced by this fault, which names only the file.
                throw new FaultException(string.Format(Resources.RES_Requisit_ErrorValidatingRequisitFile, File), new FaultCode("CANT_INSTALL_REQUISIT"));
            }
        }

        /// <summary>
        /// Validates if a requisit has been published.
        /// </summary>
        public bool ValidateRequisitIsPublished()
        {
            try
            {
                return TestRequisitPublication();
            }
            catch (Exception)
            {
                throw new FaultException(string.Format(Resources.RES_Requisit_ErrorValidatingRequisitFile, File), new FaultCode("CANT_INSTALL_REQUISIT"));
            }
        }

        /// <summary>
        /// Validates if a requisit has been installed and published.
        /// </summary>
        /// <returns>True if the requisit is installed and published.</returns>
        public bool Validate()
        {
            try
            {
                // Publication is checked only when the requisit tests pass, because &&
                // short-circuits.
                return TestRequisit() && TestRequisitPublication();
            }
            catch
            {
                throw new FaultException(string.Format(Resources.RES_Requisit_ErrorValidatingRequisitFile, File), new FaultCode("CANT_INSTALL_REQUISIT"));
            }
        }

        /// <summary>
        /// True when at least one test's OS include and ignore lists match the current system, or
        /// when there are no tests at all. It returns false only when tests exist and none match.
        /// </summary>
        public bool ValidateOSList()
        {
            foreach (RequisitTest test in validationList)
            {
                if (DeployHelper.EvaluateOSList(test.OSIncludeList, test.OSIgnoreList))
                {
                    return true;
                }
            }

            if (validationList.Count > 0)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Test the Normal repository for errors in file.
        /// </summary>
        /// <returns></returns>
        private bool TestRequisitPublication()
        {
            // Only a server installation of a requisit marked InstallOnWorkstation="1" needs its
            // files published; every other case passes. The attribute must exist, because a
            // missing one throws when the server type is listed.
            if (InstallationTypes.Contains(InstallTypeEnum.Server)
                        && xmlDocument.Element("Requisit").Attribute("InstallOnWorkstation").Value.Equals("1"))
            {

                // Without the product registry key or its PRODUCTINSTALLDIR value there is nowhere
                // to look, so the check fails.
                var rk = Registry.LocalMachine.OpenSubKey(Hesiod.Core.Registry.RegistryProxy.PwsRegistryKeyPath, false);

                if (rk != null)
                {
                    var PRODUCTINSTALLDIR = rk.GetValue("PRODUCTINSTALLDIR");

                    if (PRODUCTINSTALLDIR == null)
                        return false;

                    // With PRODUCTINSTALLDIR set to D:\App the folder is
                    // D:\App\SetupRede\LE\ThirdParty; it is created if absent so the file checks
                    // below run against an existing directory.
                    var thirdPartyPath = System.IO.Path.GetFullPath((string)PRODUCTINSTALLDIR) + @"\SetupRede\LE\ThirdParty";

                    if (!Directory.Exists(thirdPartyPath))
                        Directory.CreateDirectory(thirdPartyPath);

                    rk.Close();

                    // Fails as soon as any InstallationProcedure's CommandLine names a file that
                    // is not in that folder; for example, CommandLine setup.exe requires
                    // D:\App\SetupRede\LE\ThirdParty\setup.exe.
                    foreach (var installationProcedure in from installationProcedure in xmlDocument.Descendants("InstallationProcedure")
                                                          let fileName = installationProcedure.Element("CommandLine").Value
                                                          where !System.IO.File.Exists(thirdPartyPath + @"\" + fileName)
                                                          select installationProcedure)
                    {

                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Test the registry for errors in file.
        /// </summary>
        /// <returns>True if no more requiremnts are to be tested.</returns>
        private bool TestRequisit()
        {
            // Records whether the current test failed validation, so the catch below can tell an
            // exception thrown by IssueWarnings apart from other failures.
            bool fatalError = false;

            try
            {
                try
                {
                    List<string> processorArchitecture = new List<string>();

                    // Gathers the Architecture attribute of every InstallationProcedure that has
                    // one; procedures without it add nothing.
                    foreach (var architectureElement in xmlDocument.Descendants("InstallationProcedure"))
                    {
                        if (architectureElement.Attribute("Architecture") != null)
                        {
                            processorArchitecture.Add(architectureElement.Attribute("Architecture").Value.ToString());
                        }
                    }

                    if (processorArchitecture.Count > 0)
                    {
                        // Any failure while reading the system architecture is swallowed by the
                        // empty catch below, and the tests then run as if there were no
                        // architecture restriction.
                        RegistryKey pArchitecture = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", false);
                        string systemArchitecture = (string)pArchitecture.GetValue("PROCESSOR_ARCHITECTURE");
                        pArchitecture.Close();
                        // For example, procedures marked only AMD64 on a system reporting x86 make
                        // the requisit count as satisfied without running any test.
                        if (!processorArchitecture.Contains(systemArchitecture))
                        {
                            // Como não há ficheiros compatíveis para este processor architecture então assume que está correto
                            return true;
                        }
                    }
                }
                catch
                {
                }

                // Out of scope means nothing needs installing, so the result is true.
                if (RequisitInScope())
                {
                    // iterate through each requisit description and check the operating system
                    foreach (RequisitTest test in validationList)
                    {
                        fatalError = false;

                        // Tests whose OS lists do not match are skipped, and the first matching
                        // test decides the result. A pass returns true; a failure returns what
                        // IssueWarnings gives, which is true for an information-type warning and
                        // false otherwise. If no test matches, the method ends with false.
                        if (DeployHelper.EvaluateOSList(test.OSIncludeList, test.OSIgnoreList))
                        {
                            if (test.Validate())
                            {
                                return true;
                            }
                            else
                            {
                                fatalError = true;
                                // IssueWarnings throws for an error type with Notify set;
                                // fatalError is already true at that point, so the catch reports
                                // the manual-install message.
                                return test.IssueWarnings();
                            }
                        }
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (fatalError)
                {
                    throw new Exception(string.Format(Resources.RES_Exception_ManualInstall2, File), ex.InnerException);
                }

                throw new Exception(string.Format(Resources.RES_Requisit_ErrorTestingMetadataFile, File), ex.InnerException);
            }

            return false;
        }

        /// <summary>
        /// A requisit is in scope when no installation types are given, for a server install with
        /// InstallOnServer="1", or for a client install with InstallOnSingleWorkstation="1". The
        /// attribute for a listed type must be present, and InstallationTypes must not be null.
        /// </summary>
        private bool RequisitInScope()
        {
            if (InstallationTypes.Count == 0)
                return true;

            if (InstallationTypes.Contains(InstallTypeEnum.Server)
                        && xmlDocument.Element("Requisit").Attribute("InstallOnServer").Value.Equals("1"))
                return true;

            if (InstallationTypes.Contains(InstallTypeEnum.Client)
                        && xmlDocument.Element("Requisit").Attribute("InstallOnSingleWorkstation").Value.Equals("1"))
                return true;

            return false;
        }

        /// <summary>
        /// Each Identification element becomes one test per RegistryKey descendant for
        /// RegistrySearch, or one per FilePath descendant for FileSearch; other types add nothing.
        /// Only the first ValidationType, OSIgnoreList and OSIncludeList under the element are
        /// used, and all its tests share them. So an Identification with two FilePath entries
        /// yields two FileSearch tests with the same validation and OS lists.
        /// </summary>
        private void LoadMetadata(string metadataXMLFile)
        {
            // Both checks run outside the try, so their own messages are not replaced by the
            // loading error below.
            if (string.IsNullOrEmpty(File))
            {
                throw new Exception(Resources.RES_Requisit_ValidationFileNotFound);
            }
            if (!System.IO.File.Exists(File))
            {
                throw new Exception(Resources.RES_Requisit_ValidationFileNotExists);
            }

            try
            {
                xmlDocument = XDocument.Load(metadataXMLFile);
                foreach (var metadata in from metadata in xmlDocument.Descendants("Identification")
                                         select new
                                         {
                                             Type = XmlHelper.GetXElementValue(metadata, "Type"),
                                             Method = XmlHelper.GetXElementValue(metadata, "Method"),
                                             DescendantVT = metadata.Descendants("ValidationType"),
                                             DescendantRS = metadata.Descendants("RegistryKey"),
                                             DescendantFS = metadata.Descendants("FilePath"),
                                             OSIgnoreList = metadata.Descendants("OSIgnoreList"),
                                             OSIncludeList = metadata.Descendants("OSIncludeList")
                                         })
                {
                    XElement validation = null;
                    if (metadata.DescendantVT.Count() > 0)
                    {
                        validation = metadata.DescendantVT.First();
                    }

                    XElement osIgnoreList = null;
                    if (metadata.OSIgnoreList.Count() > 0)
                    {
                        osIgnoreList = metadata.OSIgnoreList.First();
                    }

                    XElement osIncludeList = null;
                    if (metadata.OSIncludeList.Count() > 0)
                    {
                        osIncludeList = metadata.OSIncludeList.First();
                    }
                    // The type name is matched case-insensitively.
                    switch (metadata.Type.ToUpper())
                    {
                        case "REGISTRYSEARCH":
                            foreach (XElement registryKey in metadata.DescendantRS)
                            {
                                RequisitTest registrySearchTest = new RegistrySearch(metadata.Method,
                                                            XmlHelper.GetXElementValue(registryKey, "Value"),
                                                            XmlHelper.GetXElementValue(registryKey, "CompareToValue"),
                                                            registryKey.Value,
                                                            validation,
                                                            Notify,
                                                            osIgnoreList,
                                                            osIncludeList,
                                                            XmlHelper.GetXElementValue(registryKey, "RegistryView64"));
                                validationList.Add(registrySearchTest);
                            }
                            break;
                        case "FILESEARCH":
                            foreach (XElement file in metadata.DescendantFS)
                            {
                                RequisitTest fileSearchTest = new FileSearch(metadata.Method,
                                                            XmlHelper.GetXElementValue(file, "Version"),
                                                            file.Value,
                                                            validation,
                                                            Notify,
                                                            osIgnoreList,
                                                            osIncludeList);
                                validationList.Add(fileSearchTest);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse or construction failure surfaces as this exception naming the file,
                // and it propagates out of the constructor.
                throw new Exception(string.Format(Resources.RES_Requisit_ErrorLoadingMetadataFile, File), ex.InnerException);
            }
        }
        #endregion
    }
}
