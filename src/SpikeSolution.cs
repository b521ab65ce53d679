/*
 * Finds a Spike video id in a page and resolves it through two XML services. A media generator
 * feed gives the stream URL, and a player configuration feed gives the title. GetMovie collects
 * the distinct ifilmId values in page order and uses the first one. GenerateMovie makes the two
 * requests in sequence and falls back to the page's title meta tag when the configuration has no
 * title. A failed request or a missing stream path yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Xml;

namespace MovieFinder.ExtendedSolutions
{
    public class SpikeSolution : IExtendedSiteSolution
    {
        public Movie GetMovie(string url,string pageContent,bool hdIfPossible)
        {
            try
            {
                Regex regExp = new Regex(@"ifilmId=(\d+)");
                Match match;
                // Duplicates are skipped, but only ids[0] is used, so the first id in the page
                // wins.
                List<string> ids = new List<string>();
                match = regExp.Match(pageContent);
                while (match.Success)
                {
                    if (!ids.Contains(match.Groups[1].Value))
                    {
                        ids.Add(match.Groups[1].Value);
                    }
                    match = match.NextMatch();
                }

                if (ids.Count == 0)
                {
                    return null;
                }

                string id = ids[0];
                return GenerateMovie(id,pageContent);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public Movie GenerateMovie(string id,string pageContent)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            try
            {
                Movie movie = new Movie();
                XmlDocument mediaIdentifierXml = new XmlDocument();
                XmlDocument configIdentifierXml = new XmlDocument();

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.spike.com/ui/xml/mediaplayer/mediagen.groovy?videoId=" + id);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (WebResponse response = request.GetResponse())
                {
                    mediaIdentifierXml.Load(response.GetResponseStream());
                }

                // The same id is sent as ifilmId here and as videoId in the request above.
                request = (HttpWebRequest)WebRequest.Create("http://www.spike.com/ui/xml/mediaplayer/config.groovy?ifilmId=" + id);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (WebResponse response = request.GetResponse())
                {
                    configIdentifierXml.Load(response.GetResponseStream());
                }

                // A missing element anywhere along video/item/rendition/src throws, and the outer
                // catch turns that into null.
                movie.MovieUrl = mediaIdentifierXml.GetElementsByTagName("video")[0]["item"]["rendition"]["src"].InnerText;

                string name = null;
                // A missing configuration path is swallowed so the title can come from the page
                // instead.
                try{ name = configIdentifierXml.GetElementsByTagName("configuration")[0]["gui"]["share"]["embed"]["title"].InnerText; }catch(Exception ex){}

                if (string.IsNullOrEmpty(name))
                {
                    try
                    {
                        // Only the numeric entities for an apostrophe and a double quote are
                        // decoded. Other entities are left as they are.
                        name = new Regex("<meta name=\"title\" content=\"(.+?)\" />").Match(pageContent).Groups[1].Value.Replace("&#039;", "'").Replace("&#034;", "\"");
                    }
                    catch (Exception ex) { }
                }

                movie.Name = string.IsNullOrEmpty(name) ? "unknown" : name;
                movie.Description = "unknown";

                return movie;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
