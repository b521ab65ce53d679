/*
 * Resolves a Vimeo page to a Movie. It reads the data-config-url attribute, HTML-decodes it,
 * downloads the JSON player configuration and picks the h264 stream URL. When hdIfPossible is set,
 * the hd URL is tried first and sd is the fallback. Missing JSON paths are swallowed by empty
 * catches, so a failed lookup just leaves the URL null. A failed download or no usable URL gives
 * null.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

namespace MovieFinder.ExtendedSolutions
{
    public class VimeoSolution : IExtendedSiteSolution
    {
        private static readonly Regex configUrlRegex = new Regex(@"data-config-url=""(.+?)""",RegexOptions.Compiled);

        public Movie GetMovie(string url,string pageContent,bool hdIfPossible)
        {
            var match = configUrlRegex.Match(pageContent);
            if (!match.Success) return null;
            var configUrl = match.Groups[1].Value;
            if (string.IsNullOrEmpty(configUrl)) return null;
            // The attribute holds HTML-encoded text, so for example &amp; separators in the query
            // become &.
            configUrl = HttpUtility.HtmlDecode(configUrl);
            if (configUrl == null) throw new InvalidOperationException();
            string json;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(configUrl);
                request.UserAgent = new Random().Next(0, 1) == 0 ? "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.2; WOW64; Trident/6.0)" : "Mozilla/5.0 (Windows NT 6.2; WOW64; rv:24.0) Gecko/20100101 Firefox/24.0";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.Accept = "*/*";

                var response = request.GetResponse();
                var stream = response.GetResponseStream();
                if(stream == null) return null;
                using (var reader = new StreamReader(stream))
                {
                    json = reader.ReadToEnd();
                }
                response.Close();
            }
            catch
            {
                return null;
            }
            // JSON parse errors happen outside the try block and propagate to the caller.
            var jobj = (JObject) JsonConvert.DeserializeObject(json);
            string videoUrl = null;
            if (hdIfPossible)
            {
                try
                {
                    videoUrl = (string)jobj["request"]["files"]["h264"]["hd"]["url"];
                }
                catch { }
            }
            if (videoUrl == null)
            {
                try{videoUrl =(string)jobj["request"]["files"]["h264"]["sd"]["url"];}catch { }
            }
            if (videoUrl == null) return null;
            var result = new Movie();
            result.MovieUrl = videoUrl;
            try
            {
                // A missing video node throws and is caught. A missing or null title becomes
                // "Unknown" through the ?? operator.
                result.Name = (string)jobj["video"]["title"] ?? "Unknown";
            }
            catch
            {
                result.Name = "Unknown";
            }
            result.Description = result.Name;
            return result;
        }
    }
}
