using System.Text.RegularExpressions;
using System.Web;

namespace MovieFinder.ExtendedSolutions
{
    public static class ExtendedFinder
    {
        private static readonly Regex whiteSpaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Turns a title or description from a feed or meta tag into plain display text: entities
        /// decoded, each run of white space folded into one space, the ends trimmed.
        /// </summary>
        public static string CleanString(string value)
        {
            return whiteSpaceRegex.Replace(HttpUtility.HtmlDecode(value), " ").Trim();
        }

        /// <summary>
        /// Gives group 1 of the first match, or an empty string when nothing matches.
        /// </summary>
        public static string GetRegExResult(string pattern, string input, bool ignoreCase)
        {
            var match = Regex.Match(input, pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
    }
}
