/*
 * Resolves an XTube page to a Movie. GetMovie scrapes four so_s.addVariable values from the page.
 * GenerateMovie requires all four to be non-empty, posts three of them as a form to a find_video
 * service, and joins the returned filename onto the scraped swfURL. Name and description are
 * always "unknown", and any failure gives null.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;

namespace MovieFinder.ExtendedSolutions
{
    public class XTubeSolution : IExtendedSiteSolution
    {
        public Movie GetMovie(string url, string pageContent,bool hdIfPossible)
        {
            try
            {
                // Each pattern expects exactly one whitespace character between the comma and the
                // quoted value. An unmatched pattern yields an empty string, which GenerateMovie
                // rejects.
                string userID = new Regex("so_s\\.addVariable\\(\\\"user_id\\\",\\s\\\"(\\S+?)\\\"\\);").Match(pageContent).Groups[1].Value;
                string clipID = new Regex("so_s\\.addVariable\\(\\\"clip_id\\\",\\s\\\"(\\S+?)\\\"\\);").Match(pageContent).Groups[1].Value;
                string videoID = new Regex("so_s\\.addVariable\\(\\\"video_id\\\",\\s\\\"(\\S+?)\\\"\\);").Match(pageContent).Groups[1].Value;
                string swfURL = new Regex("so_s\\.addVariable\\(\\\"swfURL\\\",\\s\\\"(\\S+?)\\\"\\);").Match(pageContent).Groups[1].Value;
                return GenerateMovie(userID, clipID, videoID, swfURL);
            }
            catch (Exception) { return null; }
        }

        public Movie GenerateMovie(string userID,string clipID,string videoID,string swfURL)
        {
            if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(clipID)
                || string.IsNullOrEmpty(videoID) || string.IsNullOrEmpty(swfURL))
                return null;

            try
            {

                Movie movie = new Movie();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://video2.xtube.com/find_video.php");
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                StreamWriter requestWriter = new StreamWriter(request.GetRequestStream());
                // swfURL is not sent, because it only prefixes the final URL. The values are
                // written into the form body as they are, without URL encoding.
                requestWriter.Write(string.Format("user_id={0}&clip_id={1}&video_id={2}", userID, clipID, videoID));
                requestWriter.Close();
                StreamReader responseReader = new StreamReader(request.GetResponse().GetResponseStream());
                string responseBody = responseReader.ReadToEnd();
                responseReader.Close();

                // The filename runs up to the next & or the end of the body, so
                // filename=abc.flv&x=1 yields abc.flv.
                string fileName = new Regex("filename=(.+?)(?:&|$)").Match(responseBody).Groups[1].Value;

                if (string.IsNullOrEmpty(fileName))
                {
                    return null;
                }

                // This is plain concatenation, so swfURL must already end with whatever separator
                // the filename needs.
                movie.MovieUrl = swfURL + fileName;
                movie.Name = "unknown";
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
