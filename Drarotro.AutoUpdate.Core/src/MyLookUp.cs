using Drarotro.AutoUpdate.Core.Communication;

namespace Drarotro.AutoUpdate.Core
{
    /// <summary>
    /// Lookup values of the update catalogue.
    /// </summary>
    public static class MyLookUp
    {
        /// <summary>
        /// Release-type ids (the ReleaseTypeID of an update) of the package kinds the engine tells
        /// apart.
        /// </summary>
        public static class PackageType
        {
            public const string Announcement = ReleaseTypeHelper.Announcement;
            public const string Service = ReleaseTypeHelper.CustomPackage;
        }
    }
}
