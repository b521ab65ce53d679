/*
 * Resolves a MySpace video page to a Movie. The first run of five or more digits in the page URL
 * is taken as the video id, and an RSS feed for that id supplies the stream URL and the title.
 * GetMovie only extracts the id. GenerateMovie makes the request and parses the feed, and it
 * returns null on an empty id, on a feed with neither URL, or on any exception.
 */
using System;
using System.Xml;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;

namespace MovieFinder.ExtendedSolutions
{
    public class MySpaceSolution : IExtendedSiteSolution
    {
        public Movie GetMovie(string url,string pageContent,bool hdIfPossible)
        {
            // For example, a URL containing videoid=12345678 yields "12345678". Shorter digit runs
            // are ignored, and when nothing matches, Value is empty and GetMovie returns null.
            Regex regExp = new Regex(@"\d{5,}");
            string id = regExp.Match(url).Value;
            return (!string.IsNullOrEmpty(id) ? GenerateMovie(id,pageContent) : null);
        }

        public Movie GenerateMovie(string id,string pageContent)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            try
            {
                Movie movie = new Movie();
                XmlDocument xmlDoc = new XmlDocument();
                // The vids services host is used when the page content mentions it. Otherwise the
                // mediaservices host is used.
                string host = new Regex("http://vids.myspace.com/services/", RegexOptions.IgnoreCase).IsMatch(pageContent)
                    ? "http://vids.myspace.com/services/"
                    : "http://mediaservices.myspace.com/services/";
                HttpWebRequest request =(HttpWebRequest) WebRequest.Create(host + "rss.ashx?cb=&type=video&videoID=" + id);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (WebResponse response = request.GetResponse())
                {
                    xmlDoc.Load(response.GetResponseStream());
                }
                XmlNode mediaNode = xmlDoc.GetElementsByTagName("media:content")[0];
                XmlNode rtmpeNode = xmlDoc.GetElementsByTagName("myspace:RTMPE")[0];
                XmlAttribute mediaAttribute = mediaNode != null ? mediaNode.Attributes["url"] : null;
                XmlAttribute rtmpeAttribute = rtmpeNode != null ? rtmpeNode.Attributes["url"] : null;
                string mediaUrl = mediaAttribute != null ? mediaAttribute.Value : null;
                string rtmpeUrl = rtmpeAttribute != null ? rtmpeAttribute.Value : null;

                if (string.IsNullOrEmpty(mediaUrl) && string.IsNullOrEmpty(rtmpeUrl))
                    return null;

                // The media:content URL wins when it is present. The RTMPE URL is used only when
                // media:content is missing or empty.
                if(string.IsNullOrEmpty(mediaUrl) && !string.IsNullOrEmpty(rtmpeUrl))
                    movie.MovieUrl = rtmpeUrl;
                else
                    movie.MovieUrl = mediaUrl;

                // This throws if the feed has no item or title element, and the catch turns that
                // into null.
                movie.Name = xmlDoc.GetElementsByTagName("item")[0]["title"].InnerText;
                movie.Name = ExtendedFinder.CleanString(movie.Name);
                movie.Description = movie.Name;

                return movie;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
