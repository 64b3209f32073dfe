/*
 * Static wrappers around Regex for replacing, matching and testing. Every call is
 * culture-invariant, and the overloads without flags turn on both Multiline and IgnoreCase.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Drarotro.Hesiod.Core.RegExp
{
    public sealed class RegExp
    {
        /// <summary>
        /// The private constructor means the class is used only through its static members.
        /// </summary>
        private RegExp()
        {
        }

        public static string Replace(string text, string regularExpression, string replacement)
        {
            return Replace(text, regularExpression, replacement, true, true);
        }

        public static string Replace(string text, string regularExpression, string replacement, bool multiLine, bool ignoreCase)
        {
            return Regex.Replace(text, regularExpression, replacement, BuildOptions(multiLine, ignoreCase));
        }

        public static Collection<string> Match(string text, string regularExpression)
        {
            return Match(text, regularExpression, true, true);
        }

        /// <summary>
        /// Returns every match value in order. Example: text "a1b22" with pattern \d+ gives "1" and
        /// "22".
        /// </summary>
        public static Collection<string> Match(string text, string regularExpression, bool multiLine, bool ignoreCase)
        {
            Collection<string> matches = new Collection<string>();
            Regex regex = new Regex(regularExpression, BuildOptions(multiLine, ignoreCase));

            foreach (System.Text.RegularExpressions.Match found in regex.Matches(text))
            {
                matches.Add(found.Value);
            }

            return matches;
        }

        /// <summary>
        /// Looks only at the first match. The result is empty when nothing matches or when
        /// groupName is not a group in the pattern.
        /// </summary>
        public static string MatchGroup(string text, string regularExpression, string groupName, bool multiLine, bool ignoreCase)
        {
            string groupValue = string.Empty;
            Regex regex = new Regex(regularExpression, BuildOptions(multiLine, ignoreCase));
            System.Text.RegularExpressions.Match found = regex.Match(text);

            if (found.Success)
                groupValue = found.Groups[groupName].Value;

            return groupValue;
        }

        public static bool IsMatch(string text, string regularExpression)
        {
            return IsMatch(text, regularExpression, true, true);
        }

        /// <summary>
        /// Collects all matches rather than stopping at the first, so the whole text is scanned
        /// even when a match occurs early.
        /// </summary>
        public static bool IsMatch(string text, string regularExpression, bool multiLine, bool ignoreCase)
        {
            return Match(text, regularExpression, multiLine, ignoreCase).Count > 0;
        }

        private static RegexOptions BuildOptions(bool multiLine, bool ignoreCase)
        {
            RegexOptions options = RegexOptions.CultureInvariant;

            // Multiline makes ^ and $ match at the start and end of each line, not only at the
            // ends of the text.
            if (multiLine)
                options |= RegexOptions.Multiline;

            if (ignoreCase)
                options |= RegexOptions.IgnoreCase;

            return options;
        }
    }
}
