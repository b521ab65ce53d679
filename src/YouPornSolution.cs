/*
 * Builds a Movie from a YouPorn page. The stream URL comes from the $video.src assignment, and the
 * title is cut out of the description meta tag, which is found through
 * ExtendedFinder.GetRegExResult.
 */
using System;
using System.Text.RegularExpressions;

namespace MovieFinder.ExtendedSolutions
{
    public class YouPornSolution : IExtendedSiteSolution
    {
        private static readonly Regex videoUrlRegex = new Regex(@"\$video\.src\s?=\s?'(\S+)'");
        private static readonly Regex titleRegex = new Regex(@"Watch(.+?) at Youporn\.com");

        public Movie GetMovie(string url,string pageContent,bool hdIfPossible)
        {
            var match = videoUrlRegex.Match(pageContent);
            if (!match.Success) return null;
            var videoUrl = match.Groups[1].Value;
            if (string.IsNullOrEmpty(videoUrl)) return null;
            string description = ExtendedFinder.GetRegExResult("<meta\\s+?name\\s*?=\\s*?\"description\"\\s+?content\\s*?=\\s*?\"(.+?)\"\\s*?/>", pageContent, true);
            var result = new Movie();
            result.MovieUrl = videoUrl;
            if (!string.IsNullOrEmpty(description))
            {
                // Only these three entities are decoded, and &eacute; becomes a plain e rather
                // than an accented letter.
                description = description.Replace("&eacute;", "e").Replace("&#39;", "'").Replace("&quot;", "\"");
                var titleMatch = titleRegex.Match(description);
                if (titleMatch.Success && titleMatch.Groups.Count > 0) result.Name = titleMatch.Groups[1].Value;
            }
            // The captured title begins right after "Watch", usually with a space, which Trim
            // removes. With no match the name stays null and becomes "Unknown".
            result.Name = result.Name == null ? "Unknown" : result.Name.Trim();
            result.Description = result.Name;
            return result;
        }
    }
}
