/*
 * Checks a requisite against the Windows registry. The constructor takes a full key path that
 * starts with the hive name, a method name, a value name, a compare value, a validation XML
 * element, a notify flag, OS lists and a view flag. Validate picks the hive from the path and
 * opens the key in the chosen 32- or 64-bit view. It reads the named value and tests it according
 * to the method, and any exception becomes false. IssueWarnings works apart from Validate: it
 * looks up a localized message in the validation XML and either notifies and continues, or reports
 * an error.
 */
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core.Deploy;
using Drarotro.Hesiod.Core.Notification;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Drarotro.AutoUpdate.Engine.Properties;

namespace Drarotro.AutoUpdate.Engine.Requisit
{
    internal class RegistrySearch : RequisitTest
    {
        /// <summary>
        /// Default handed to GetValue, so a missing value reads as this text rather than null and
        /// can be told apart from a real value.
        /// </summary>
        const string cNOTFOUND = "$$NOTFOUND$$";
        private string mMethod, registryPath, registryValueName, compareToValue;

        public override bool Notify { get; set; }
        public override string Method
        {
            get
            {
                return mMethod;
            }
            set
            {
                mMethod = value;
            }
        }
        public string RegistryValueName
        {
            get
            {
                return registryValueName;
            }
            set
            {
                registryValueName = value;
            }
        }


        public string CompareToValue
        {
            get
            {
                return compareToValue;
            }
            set
            {
                compareToValue = value;
            }
        }
        public XElement Validation { get; set; }
                public RegistryView RegistryView { get; set; } = RegistryView.Registry32;
        public override System.Xml.Linq.XElement OSIgnoreList { get; set; }
        public override XElement OSIncludeList { get; set; }

        public RegistrySearch(string sMethod, string sRegistryValueName, string sRegistryCompareToValue, string sRegistryKey, XElement validation, bool notify, XElement osIgnoreList, XElement osIncludeList, string sRegistryView)
            : base()
        {
            mMethod = sMethod;
            registryValueName = sRegistryValueName;
            registryPath = sRegistryKey;
            compareToValue = sRegistryCompareToValue;
            this.Validation = validation;
            this.Notify = notify;
            this.OSIgnoreList = osIgnoreList;
            this.OSIncludeList = osIncludeList;
            // Only the exact string "1" selects the 64-bit view; null or any other text keeps the
            // 32-bit default.
            if (sRegistryView != null && sRegistryView.Equals("1"))
            {
                RegistryView = RegistryView.Registry64;
            }
        }

        public override bool IssueWarnings()
        {
            if (Validation != null)
            {
                string validationType = Validation.Attribute("Type").Value;
                // Messages are matched by comparing the LCID attribute as text with the current
                // culture's LCID in invariant decimal, e.g. "1033" for en-US; if none match, the
                // method falls through to false.
                IEnumerable<XElement> messages = Validation.Elements("Message").Where(y => y.Attribute("LCID").Value.Equals(Thread.CurrentThread.CurrentCulture.LCID.ToString(CultureInfo.InvariantCulture)));
                if (messages.Count() > 0)
                {
                    string message = messages.First().Attribute("Text").Value;
                    // An Error type is matched case-insensitively; with Notify the message is
                    // shown and then thrown, so the caller gets an exception instead of a result,
                    // while without Notify it quietly returns false.
                    if (validationType.Equals("Error", StringComparison.OrdinalIgnoreCase))
                    {
                        if (this.Notify)
                        {
                            TaskbarNotifier.MessageBoxNotify(message);
                            throw new Exception(message);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Any Type other than Error shows an information notice only when Notify
                        // is set, but returns true either way.
                        if (this.Notify)
                        {
                            TaskbarNotifier.InformationNotify(message);
                        }
                        return true;     // Only message, should keep installing (returns true)  
                    }
                }
            }
            // Reached when there is no Validation element or no message for the current LCID.
            return false;
        }


        /// <summary>
        /// Any exception, such as an unknown hive or a bad version string, ends as false rather
        /// than reaching the caller.
        /// </summary>
        public override bool Validate()
        {
            #region Try to read registry value
            try
            {
                // The hive is the text before the first backslash, e.g.
                // "HKEY_LOCAL_MACHINE\SOFTWARE\X" gives "HKEY_LOCAL_MACHINE".
                string strReghive = registryPath.Split('\\')[0];
                // Removing the hive text leaves "\SOFTWARE\X", whose leading backslash is stripped
                // further down.
                string reg_subkey = registryPath.Replace(registryPath.Split('\\')[0], "");

                RegistryHive sReghive = RegistryHive.LocalMachine;

                // Only full hive names match, after trimming and uppercasing, so a short form such
                // as "HKLM" reaches the default throw and the catch turns it into false.
                switch (strReghive.ToUpper().Trim())
                {
                    case "HKEY_LOCAL_MACHINE":
                        sReghive = RegistryHive.LocalMachine;
                        break;
                    case "HKEY_CURRENT_USER":
                        sReghive = RegistryHive.CurrentUser;
                        break;
                    case "HKEY_CLASSES_ROOT":
                        sReghive = RegistryHive.ClassesRoot;
                        break;
                    case "HKEY_USERS":
                        sReghive = RegistryHive.Users;
                        break;
                    case "HKEY_CURRENT_CONFIG":
                        sReghive = RegistryHive.CurrentConfig;
                        break;
                    default:
                        throw new Exception(Resources.RES_REGISTRY_UnknowRegistryRoot);
                }

                //Check for heading backslash
                if (reg_subkey.StartsWith("\\"))
                {
                    reg_subkey = reg_subkey.Substring(1);
                }

                // Process
                using (RegistryKey regkeyHKLM = RegistryKey.OpenBaseKey(sReghive, RegistryView))
                {
                    if (regkeyHKLM != null)
                    {
                        // The subkey is opened with the read-only overload; despite the variable's
                        // name, the base key is whichever hive was chosen above.
                        RegistryKey keyvalue = regkeyHKLM.OpenSubKey(reg_subkey.Trim());
                        if (keyvalue == null)
                        {
                            // Key Not Exists
                            return false;
                        }

                        // A value that is not a string is converted to text, so a DWORD reads as
                        // its invariant decimal digits.
                        string tmpvalue = Convert.ToString(keyvalue.GetValue(registryValueName, cNOTFOUND), CultureInfo.InvariantCulture);

                        // Methods are compared uppercased, so casing in the configuration does not
                        // matter; an unknown method returns false. KEYEXISTS succeeds as soon as
                        // the subkey opens, whatever the value.
                        string testmethod = mMethod.ToUpper();
                        switch (testmethod)
                        {
                            case "KEYEXISTS":
                                return true;

                            case "VALUEEXISTS":
                                // Both a missing value (sentinel) and an empty string count as
                                // absent.
                                if (!tmpvalue.Equals(cNOTFOUND) && !string.IsNullOrEmpty(tmpvalue))
                                    return true;
                                break;

                            case "VALUEEQUALTO":
                                // Ordinal, case-sensitive comparison of the value's text form; a
                                // missing value compares as the sentinel.
                                if (tmpvalue.Equals(compareToValue))
                                    return true;
                                break;

                            case "VERSIONGREATEROREQUALTHAN":
                                if (!tmpvalue.Equals(cNOTFOUND) && !string.IsNullOrEmpty(tmpvalue))
                                {
                                    // Both sides must parse as System.Version with 2 to 4 parts,
                                    // e.g. "10.0.1" >= "10.0" is true because the missing build
                                    // part ranks lower; a one-part string such as "10" throws and
                                    // ends as false.
                                    System.Version cmpVersion = new System.Version(compareToValue);
                                    System.Version tmpVersion = new System.Version(tmpvalue);
                                    return tmpVersion >= cmpVersion;
                                }
                                break;

                            case "VERSIONGREATERTHAN":
                                if (!tmpvalue.Equals(cNOTFOUND) && !string.IsNullOrEmpty(tmpvalue))
                                {
                                    // Strict comparison, so equal versions such as "2.1" and "2.1"
                                    // return false here.
                                    System.Version cmpVersion = new System.Version(compareToValue);
                                    System.Version tmpVersion = new System.Version(tmpvalue);
                                    return tmpVersion > cmpVersion;
                                }
                                break;

                            default:
                                return false;
                        }
                    }
                }
                // Reached when a value-based test fails and breaks out of the switch.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            #endregion
        }
    }
}
