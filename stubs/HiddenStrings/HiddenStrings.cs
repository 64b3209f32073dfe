// STAND-IN for the obfuscator's runtime that Drarotro.Cloud.Security calls (CallerGuard, ConstantsHolder,
// CallerAuthorizer). The strings and the certificate it hides are not part of this source, so
// nothing is decoded here: every call throws NotSupportedException.
using System;
using System.Reflection;

namespace Drarotro.Cloud.Security
{
    internal static class HiddenStrings
    {
        internal static NotSupportedException NotInSource()
        {
            return new NotSupportedException("The hidden strings of Drarotro.Cloud.Security are not part of the source; this stand-in decodes none.");
        }
    }

    public static class CallerGuard
    {
        public static string am(int id) { throw HiddenStrings.NotInSource(); }
    }

    public static class ConstantsHolder
    {
        public static string an(string encoded, string key) { throw HiddenStrings.NotInSource(); }
    }

    public static class CallerAuthorizer
    {
        public static void x(Assembly caller) { throw HiddenStrings.NotInSource(); }
    }
}
