/*
 * Parses a dotted three-part version and compares versions numerically, part by part. Compare
 * returns 1 when the first version is higher, -1 when it is lower, 0 when all three parts are
 * equal, and 2 when a part is missing or not a number. The parts stored by the constructor feed
 * the one-argument Compare, while the two-argument form ignores the instance.
 */
using System;

namespace Drarotro.AutoUpdate.Engine.Requisit
{
    class Version
    {
        public string Major { get; set; }
        public string Minor { get; set; }
        public string Revision { get; set; }

        public string VersionExtense()
        {
            return Major + "." + Minor + "." + Revision;
        }
        /// <summary>
        /// A string with fewer than three dot-separated parts throws IndexOutOfRangeException, and
        /// extra parts are ignored. The parts stay strings and are converted only in Compare.
        /// </summary>
        public Version(string Version)
        {
            string[] version = Version.Split('.');
            Major = version[0];
            Minor = version[1];
            Revision = version[2];
        }
        /// <summary>
        /// Compares newVersion against oldVersion: 1.5.0 against 1.4.9 gives 1, and 1.02.3 against
        /// 1.2.3 gives 0 because the parts are compared as numbers.
        /// </summary>
        public int Compare(string newVersion, string oldVersion)
        {
            try
            {
                string[] newVersionSplit = newVersion.Split('.');
                string[] oldVersionSplit = oldVersion.Split('.');

                if ((Convert.ToInt32(newVersionSplit[0]) > Convert.ToInt32(oldVersionSplit[0])) ||
                    ((Convert.ToInt32(newVersionSplit[0]) == Convert.ToInt32(oldVersionSplit[0])) &&
                     ((Convert.ToInt32(newVersionSplit[1]) > Convert.ToInt32(oldVersionSplit[1])) ||
                      ((Convert.ToInt32(newVersionSplit[0]) == Convert.ToInt32(oldVersionSplit[0]) &&
                        (Convert.ToInt32(newVersionSplit[1]) == Convert.ToInt32(oldVersionSplit[1])) &&
                        (Convert.ToInt32(newVersionSplit[2]) > Convert.ToInt32(oldVersionSplit[2])))))))
                {
                    return 1;
                }

                if (Convert.ToInt32(oldVersionSplit[0]) > Convert.ToInt32(newVersionSplit[0]) ||
                    (Convert.ToInt32(oldVersionSplit[0]) == Convert.ToInt32(newVersionSplit[0]) &&
                     (Convert.ToInt32(oldVersionSplit[1]) > Convert.ToInt32(newVersionSplit[1])) ||
                     (Convert.ToInt32(oldVersionSplit[0]) == Convert.ToInt32(newVersionSplit[0]) &&
                      Convert.ToInt32(oldVersionSplit[1]) == Convert.ToInt32(newVersionSplit[1]) &&
                      Convert.ToInt32(oldVersionSplit[2]) > Convert.ToInt32(newVersionSplit[2]))))
                {
                    return -1;
                }

                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }

        /// <summary>
        /// Compares this instance with the argument. With this at 2.1.0, the argument 2.0.9 gives 1
        /// on the minor part and 2.1.0 gives 0. The argument 2.1 gives 2, because reading its
        /// missing third part throws.
        /// </summary>
        public int Compare(string version)
        {
            try
            {
                string[] versionSplit = version.Split('.');

                if (Convert.ToInt32(Major) > Convert.ToInt32(versionSplit[0]) ||
                    (Convert.ToInt32(Major) == Convert.ToInt32(versionSplit[0]) &&
                     (Convert.ToInt32(Minor) > Convert.ToInt32(versionSplit[1]) ||
                      (Convert.ToInt32(Major) == Convert.ToInt32(versionSplit[0]) &&
                       Convert.ToInt32(Minor) == Convert.ToInt32(versionSplit[1]) &&
                       Convert.ToInt32(Revision) > Convert.ToInt32(versionSplit[2])))))
                {
                    return 1;
                }

                if (Convert.ToInt32(versionSplit[0]) > Convert.ToInt32(Major) ||
                    (Convert.ToInt32(versionSplit[0]) == Convert.ToInt32(Major) &&
                     (Convert.ToInt32(versionSplit[1]) > Convert.ToInt32(Minor) ||
                      (Convert.ToInt32(versionSplit[0]) == Convert.ToInt32(Major) &&
                       Convert.ToInt32(versionSplit[1]) == Convert.ToInt32(Minor) &&
                       Convert.ToInt32(versionSplit[2]) > Convert.ToInt32(Revision)))))
                {
                    return -1;
                }

                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }
    }
}
