/*
 * Checks a requisit by looking for a file on disk and, optionally, its product version, and turns
 * a failed check into a localized notification. The constructor stores the method name, required
 * version, path and Validation element. Validate expands environment variables in the path and
 * applies the method. IssueWarnings reads the message for the current culture from Validation and
 * decides between an error exception and an informational result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Drarotro.AutoUpdate.Core.Deploy;
using Drarotro.Hesiod.Core.Globalization;
using Drarotro.Hesiod.Core.Notification;

namespace Drarotro.AutoUpdate.Engine.Requisit
{
    internal class FileSearch : RequisitTest
    {
        private string mMethod;
        private string version;
        private string file;

        #region RequisitTest Members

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

        /// <summary>
        /// ValidationType element: its Type attribute selects error or information handling, and
        /// its Message children carry a Text for each LCID.
        /// </summary>
        public XElement Validation { get; set; }

        public override XElement OSIgnoreList { get; set; }
        public override XElement OSIncludeList { get; set; }
        #endregion

        public FileSearch(string sMethod, string sVersion, string sFile, XElement validation, bool notify, XElement osIgnoreList, XElement osIncludeList)
        {
            mMethod = sMethod;
            version = sVersion;
            file = sFile;
            Validation = validation;
            Notify = notify;
            OSIgnoreList = osIgnoreList;
            OSIncludeList = osIncludeList;
        }

        #region RequisitTest Methods

        /// <summary>
        /// Returns true only for a non-error validation type that has a message for the current
        /// culture's LCID, and shows that message when Notify is set. An error type with Notify
        /// shows a message box and throws; without Notify, or with no matching message, the result
        /// is false.
        /// </summary>
        public override bool IssueWarnings()
        {
            if (Validation != null)
            {
                var validationType = Validation.Attribute("Type").Value;
                var messages = from message in Validation.Elements("Message")
                               where
                                   message
                                       .Attribute("LCID")
                                       .Value.Equals(GlobalizationHelper.GetCurrentCultureLcid(false).ToString())
                               select message;
                if (messages.Any())
                {
                    var messageInCurrentCulture = messages.First().Attribute("Text").Value;

                    if (validationType.Equals("Error", StringComparison.OrdinalIgnoreCase))
                    {
                        if (Notify)
                        {
                            TaskbarNotifier.MessageBoxNotify(messageInCurrentCulture);
                            throw new Exception(messageInCurrentCulture);
                        }
                    }
                    else
                    {
                        if (Notify)
                        {
                            TaskbarNotifier.InformationNotify(messageInCurrentCulture);
                        }
                        return true;
                    }

                }
            }

            return false;
        }

        public override bool Validate()
        {
            try
            {
                // The expanded path replaces the stored one, so later calls see the expanded
                // value.
                file = DeployHelper.ExpandEnvironmentVariables(file);

                if (!File.Exists(file))
                    return false;

                // Method names match case-insensitively; an unknown name or a missing file fails
                // the check.
                switch (mMethod.ToUpper())
                {
                    case "FILEEXISTS":
                        return true;
                    case "FILEHASVERSION":
                        if (!string.IsNullOrEmpty(GetFileVersion(file)))
                            return true;
                        break;
                    // Passes only when the product version is strictly higher: 10.2.5 against
                    // 10.2.3 gives 1, while an equal version gives 0. A version with fewer than
                    // three parts makes the constructor throw, and non-numeric parts make Compare
                    // return 2; both end in false.
                    case "FILESHASVERSIONGREATERTHAN":
                        var fversion = GetFileVersion(file);
                        if (!string.IsNullOrEmpty(fversion))
                        {
                            var Version = new Version(fversion);
                            if (Version.Compare(version) == 1)
                                return true;
                        }
                        break;
                    default:
                        return false;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// A file without version information yields an empty or null ProductVersion, and any error
        /// while reading it yields an empty string, so callers test the result with IsNullOrEmpty.
        /// </summary>
        private string GetFileVersion(string file)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(file).ProductVersion;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
