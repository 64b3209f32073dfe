/*
 * Holds update preferences as a serializable object: the update mode, problem and recommendation
 * filters, download path, application list, and flags for new and third-party products.
 */
using System;

namespace Drarotro.AutoUpdate.Core.Configuration
{
    [Serializable]
    public class UpdateConfiguration
    {
        /// <summary>
        /// Leaves every property at its type default.
        /// </summary>
        public UpdateConfiguration()
        {
        }

        /// <summary>
        /// IgnoreSeverity and Applications are not set by this constructor and keep false and null.
        /// </summary>
        public UpdateConfiguration(AutoUpdateMode updateType, bool onlyMyProblems, bool alsoRecommended, string downloadPath, bool newProducts, bool thirdParty)
        {
            AutoUpdateSetting = updateType;
            OnlyMyProblems = onlyMyProblems;
            AlsoRecommended = alsoRecommended;
            DownloadPath = downloadPath;
            NewProducts = true;
            ThirdPartyProducts = thirdParty;
        }

        #region properties
        public AutoUpdateMode AutoUpdateSetting { get; set; }

        public bool OnlyMyProblems { get; set; }

        public bool IgnoreSeverity { get; set; }

        public bool AlsoRecommended { get; set; }

        public string DownloadPath { get; set; }

        public ApplicationsList Applications { get; set; }

        public bool NewProducts { get; set; }

        public bool ThirdPartyProducts { get; set; }
        #endregion
    }
}
