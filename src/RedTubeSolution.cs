/*
 * Builds a Movie from a RedTube page using only its HTML, with no network request. The flashvars
 * parameter of an so.addParam call is found, its video_url value is trimmed and unescaped, and the
 * title comes from the videoTitle heading, defaulting to "Unknown". Null is returned when the
 * flashvars or video_url pattern fails.
 */
using System;
using System.Text.RegularExpressions;

namespace MovieFinder.ExtendedSolutions
{
    public class RedTubeSolution : IExtendedSiteSolution
    {
        private static readonly Regex flashvarsRegex = new Regex("so\\.addParam\\(\\\"flashvars\\\",\\\"(.+?)\\\".+?\\)", RegexOptions.Compiled);
        private static readonly Regex videoUrlRegex = new Regex("(?:\\?|&|^)video_url=(\\S+?)(?:&|$)", RegexOptions.Compiled);
        private static readonly Regex titleRegex = new Regex("<h1 class=\"videoTitle\">(.*?)</h1>", RegexOptions.Compiled);

        public Movie GetMovie(string url,string pageContent,bool hdIfPossible)
        {
            var match = flashvarsRegex.Match(pageContent);
            if (!match.Success) return null;
            var value = match.Groups[1].Value;
            if (string.IsNullOrEmpty(value))
                return null;
            match = videoUrlRegex.Match(value);
            if (!match.Success) return null;
            var videoUrl = match.Groups[1].Value;
            // A trailing encoded newline is dropped before unescaping, so "a%2Fb.flv%0A" becomes
            // "a/b.flv".
            if (videoUrl.EndsWith("%0A")) videoUrl = videoUrl.Substring(0, videoUrl.Length - 3);
            videoUrl = Uri.UnescapeDataString(videoUrl);
            match = titleRegex.Match(pageContent);
            string title = match.Groups[1].Value;
            Movie result = new Movie();
            result.MovieUrl = videoUrl;
            result.Name = string.IsNullOrEmpty(title) ? "Unknown" : title;
            result.Description = result.Name;
            return result;
        }    
    }
}
