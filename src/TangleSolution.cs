/*
 * Resolves a video page URL to a Movie. The v= value from the URL is used to fetch a player
 * configuration XML from the godtube host, and its first file element becomes the stream URL.
 * Title and description come from the page's Open Graph meta tags, default to "Unknown", and pass
 * through ExtendedFinder.CleanString. Exceptions from the request, or from a configuration without
 * a file element, propagate to the caller.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Xml;

namespace MovieFinder.ExtendedSolutions
{
    public class TangleSolution : IExtendedSiteSolution
    {
        /// <summary>
        /// Everything after v= up to the next &amp; or the end is the id; it is lowercased before
        /// building the config URL.
        /// </summary>
        private static readonly Regex idRegex = new Regex(@"v=(\S+?)(?:$|&)",RegexOptions.Compiled);
        /// <summary>
        /// Singleline lets the captured content span line breaks. The lazy group stops at the first
        /// closing quote.
        /// </summary>
        private static readonly Regex titleRegex = new Regex(@"<meta\s+?property=""og:title""\s+?content=""(.+?)""\s*?/>",RegexOptions.Compiled|RegexOptions.Singleline);
        private static readonly Regex descriptionRegex = new Regex(@"<meta\s+?property=""og:description""\s+?content=""(.+?)""\s*?/>", RegexOptions.Compiled | RegexOptions.Singleline);

        public Movie GetMovie(string url,string pageContent,bool hdIfPossible)
        {
            Match match = idRegex.Match(url);
            if (!match.Success) return null;
            var id = match.Groups[1].Value;
            // For example, v=AbC12 gives the configuration URL .../mediaplayer/abc12.xml.
            var configUrl = string.Format("http://www.godtube.com/resource/mediaplayer/{0}.xml", id.ToLower());
            var configDoc = new XmlDocument();
            var request = (HttpWebRequest) WebRequest.Create(configUrl);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var response = request.GetResponse())
            {
                configDoc.Load(response.GetResponseStream());
            }
            var result = new Movie();
            result.MovieUrl = configDoc.GetElementsByTagName("file")[0].InnerText;
            match = titleRegex.Match(pageContent);
            result.Name = match.Success ? match.Groups[1].Value : "Unknown";
            if (string.IsNullOrEmpty(result.Name)) result.Name = "Unknown";
            result.Name = ExtendedFinder.CleanString(result.Name);

            match = descriptionRegex.Match(pageContent);
            result.Description = match.Success ? match.Groups[1].Value : "Unknown";
            if (string.IsNullOrEmpty(result.Description)) result.Description = "Unknown";
            result.Description = ExtendedFinder.CleanString(result.Description);
            return result;
        }
    }
}
