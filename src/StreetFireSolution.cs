using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Xml;
using System.IO;

namespace MovieFinder.ExtendedSolutions
{
    public class StreetFireSolution : IExtendedSiteSolution
    {
        public Movie GetMovie(string url,string pageContent,bool hdIfPossible)
        {
            try
            {
                // The video value ends at the first & after "video=", so a value at the very end
                // of the page is not matched.
                Regex regExp = new Regex(@"video=(.+?)&");
                string video = regExp.Match(pageContent).Groups[1].Value;
                return GenerateMovie(video, url);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Asks the player data handler for the clip. The video value is inserted unescaped and the
        /// page URL escaped into a percent-encoded object literal (%20 is a space, %27 a quote).
        /// Returns null on an empty value or any failure.
        /// </summary>
        public Movie GenerateMovie(string video,string url)
        {
            if (string.IsNullOrEmpty(video))
                return null;

            try
            {
                Movie movie = new Movie();
                string getDataUrl = "http://videos.streetfire.net/handlers/SFAsysPlayer_GetData.ashx" +
                                      "?playerinfo={%20id:%27null%27,%20mode:%27stdvideo_from_id%27,%20note:%27true%27,%20pno:%27-1%27,%20cfg:%274482%27,%20playlistid:%27-1%27,%20" +
                                      "video:%27" + video + "%27,%20album:%27null%27,%20photo:%27null%27,%20overlay:%27null%27,%20conurl:%27"+Uri.EscapeDataString(url)+"%27,%20condomain:%27"+Uri.EscapeDataString(url)+"%27,%20watchedlist:%27%27%20}";
                XmlDocument xmlDoc = new XmlDocument();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(getDataUrl);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                var streamReader = new StreamReader(request.GetResponse().GetResponseStream());
                var response = streamReader.ReadToEnd();
                streamReader.Close();
                // Escapes bare & inside non-CDATA title elements, which would otherwise make
                // LoadXml throw. For example, <title>A & B</title> becomes <title>A &amp;
                // B</title>.
                response = Regex.Replace(response, "<title>(?!<\\!\\[CDATA).*?&.*?</title>",m => m.Value.Replace("&", "&amp;"));
                xmlDoc.LoadXml(response);

                movie.MovieUrl = xmlDoc.GetElementsByTagName("sf:mediapath")[0].InnerText;
                // The media path is rewritten from the streetfire.net host to sfstatic.com.
                movie.MovieUrl = movie.MovieUrl.Replace("streetfire.net",@"sfstatic.com");
                movie.Name = xmlDoc.GetElementsByTagName("media:title")[0].InnerText;
                movie.Name = ExtendedFinder.CleanString(movie.Name);
                movie.Description = xmlDoc.GetElementsByTagName("media:description")[0].InnerText;
                movie.Description = ExtendedFinder.CleanString(movie.Description);

                return movie;

            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
