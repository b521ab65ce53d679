// A stand-in for the video sites' servers, which can't be reached here. It answers the feed
// requests of the site solutions from catalogue.tsv beside it, each answer built from one entry in
// the shape that the solution reads. Requests are routed by their path alone, so it serves both as
// the target of an http_proxy setting and when asked directly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace SiteStandIn
{
    public class SiteStandIn
    {
        private class Entry
        {
            public string Title, Description, Stream, Hd;
        }

        private static readonly Regex playerInfoVideoRegex = new Regex(@"video:'([^']*)'", RegexOptions.Compiled);
        private static readonly Regex godTubeRegex = new Regex(@"^/resource/mediaplayer/([^/]+)\.xml$", RegexOptions.Compiled);
        private static readonly Regex vimeoRegex = new Regex(@"^/video/([^/]+)/config$", RegexOptions.Compiled);

        private readonly Dictionary<string, Entry> catalogue = new Dictionary<string, Entry>();
        private readonly HttpListener listener = new HttpListener();

        public SiteStandIn(int port)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.tsv");
            foreach (var line in File.ReadAllLines(file))
            {
                if (line.StartsWith("#") || string.IsNullOrEmpty(line)) continue;
                var fields = line.Split('\t');
                catalogue[fields[0] + "/" + fields[1]] = new Entry { Title = fields[2], Description = fields[3], Stream = fields[4], Hd = fields[5] };
            }
            // Under Mono only a wildcard prefix takes requests whose Host is a site's name.
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8081;
            new SiteStandIn(port).Start();
            Console.WriteLine("Site stand-in on port " + port + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = null;
                try
                {
                    body = Answer(context.Request);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
                context.Response.StatusCode = body == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? "not found");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The answer for a request, or null when its path or its entry is unknown.
        /// </summary>
        private string Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            var query = request.QueryString;
            Entry entry;
            Match match;
            if (path == "/services/rss.ashx" && Find("myspace", query["videoID"], out entry))
            {
                var media = entry.Stream.StartsWith("rtmpe:") ? "myspace:RTMPE" : "media:content";
                return "<rss version=\"2.0\" xmlns:media=\"http://search.yahoo.com/mrss/\" xmlns:myspace=\"urn:stand-in:myspace\"><channel><item><title>"
                    + SecurityElement.Escape(entry.Title) + "</title><" + media + " url=\"" + SecurityElement.Escape(entry.Stream) + "\" /></item></channel></rss>";
            }
            if (path == "/ui/xml/mediaplayer/mediagen.groovy" && Find("spike", query["videoId"], out entry))
            {
                return "<package><video><item><rendition><src>" + SecurityElement.Escape(entry.Stream) + "</src></rendition></item></video></package>";
            }
            if (path == "/ui/xml/mediaplayer/config.groovy" && Find("spike", query["ifilmId"], out entry))
            {
                var title = string.IsNullOrEmpty(entry.Title) ? "" : "<title>" + SecurityElement.Escape(entry.Title) + "</title>";
                return "<configuration><gui><share><embed>" + title + "</embed></share></gui></configuration>";
            }
            if (path == "/handlers/SFAsysPlayer_GetData.ashx" && Find("streetfire", playerInfoVideoRegex.Match(query["playerinfo"] ?? "").Groups[1].Value, out entry))
            {
                // The item title goes out with its & bare, as the player data handler sends it.
                return "<rss xmlns:media=\"http://search.yahoo.com/mrss/\" xmlns:sf=\"urn:stand-in:streetfire\"><channel><item><title>" + entry.Title
                    + "</title><sf:mediapath>" + SecurityElement.Escape(entry.Stream) + "</sf:mediapath><media:title>" + SecurityElement.Escape(entry.Title)
                    + "</media:title><media:description>" + SecurityElement.Escape(entry.Description) + "</media:description></item></channel></rss>";
            }
            if ((match = godTubeRegex.Match(path)).Success && Find("godtube", match.Groups[1].Value, out entry))
            {
                return "<config><file>" + SecurityElement.Escape(entry.Stream) + "</file></config>";
            }
            if ((match = vimeoRegex.Match(path)).Success && Find("vimeo", match.Groups[1].Value, out entry))
            {
                var h264 = new JObject(new JProperty("sd", new JObject(new JProperty("url", entry.Stream))));
                if (!string.IsNullOrEmpty(entry.Hd)) h264["hd"] = new JObject(new JProperty("url", entry.Hd));
                return new JObject(
                    new JProperty("request", new JObject(new JProperty("files", new JObject(new JProperty("h264", h264))))),
                    new JProperty("video", new JObject(new JProperty("title", entry.Title)))).ToString();
            }
            if (path == "/find_video.php" && request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                if (Find("xtube", form["user_id"] + "/" + form["clip_id"] + "/" + form["video_id"], out entry))
                    return "filename=" + entry.Stream;
            }
            return null;
        }

        private bool Find(string site, string id, out Entry entry)
        {
            return catalogue.TryGetValue(site + "/" + id, out entry);
        }
    }
}
