/*
 * Turns a release type identifier string into the ReleaseType enum. It upper-cases the string and
 * matches it against four fixed GUID-format constants. Any other value throws an exception whose
 * text is built from a resource format string with the given identifier.
 */
using System;

namespace Drarotro.AutoUpdate.Core.Communication
{
    public enum ReleaseType
    {
        Setup,
        CustomPackage,
        Announcement,
        Requisit,
        /// <summary>
        /// Update and Requisite share values with Setup and Requisit, so GetReleaseType's results
        /// also equal these aliases.
        /// </summary>
        Update = Setup,
        Requisite = Requisit
    }



    public sealed class ReleaseTypeHelper
    {
        public const string Setup = "68A1B58B-EFE6-4B9E-87DF-36B7D161A8C1";
        public const string CustomPackage = "67EF0D7F-C0BF-47DD-B954-936BD04AA788";
        public const string Announcement = "6C4BB3B0-CA45-44B2-B79B-EC8A0207270C";
        public const string Requisit = "A877DC42-E7A3-4CD3-82D0-122614539073";

        public static ReleaseType GetReleaseType(string sReleaseTypeId) 
        {
            // Upper-casing makes the match case-insensitive against the upper-case constants. A
            // null argument fails here before the switch, and surrounding braces or whitespace are
            // not removed.
            switch (sReleaseTypeId.ToUpper()) 
            {
            case Setup:
                return ReleaseType.Setup;
            case CustomPackage:
                return ReleaseType.CustomPackage;
            case Announcement:
                return ReleaseType.Announcement;
            case Requisit:
                return ReleaseType.Requisit;
            default:
                throw new Exception(string.Format(Core.Properties.Resources.RES_ReleaseTypeId_Unknown, sReleaseTypeId));
            }
        }

    }



}
