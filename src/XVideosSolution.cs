/*
 * Extracts a video URL and a title from an XVIDEOS page with regular expressions and returns them
 * as a Movie, with no network request. The URL is percent-decoded, and the title falls back to
 * "Unknown" when the title tag does not match.
 */
using System;
using System.Text.RegularExpressions;

namespace MovieFinder.ExtendedSolutions
{
    public class XVideosSolution : IExtendedSiteSolution
    {
        public Movie GetMovie(string url, string pageContent,bool hdIfPossible)
        {
            try
            {
                // Two page layouts are tried: a flv_url=... &amp; pair with an mp4 or flv URL
                // (group 1), or an addVariable call with a quoted http URL (group 2).
                Match videoMatch = new Regex(@"flv_url=(http\S+?\.(?:mp4|flv).*?)&amp;|\.addVariable\(.flv_url.+?'(http\S+?)'").Match(pageContent);
                // Group 1 is used when the first alternative matched. Otherwise group 2 is used,
                // and it is empty when neither alternative matched, which leads to null below.
                string videoUrl = videoMatch.Groups[1].Success ? videoMatch.Groups[1].Value : videoMatch.Groups[2].Value;
                string name = new Regex(@"<title>(.+?) - XVIDEOS\.COM</title>").Match(pageContent).Groups[1].Value;

                if (string.IsNullOrEmpty(videoUrl))
                {
                    return null;
                }

                Movie movie = new Movie();
                movie.MovieUrl = Uri.UnescapeDataString(videoUrl);
                if (!string.IsNullOrEmpty(name))
                {
                    movie.Name = name;
                    movie.Description = name;
                }
                else
                {
                    movie.Name = "Unknown";
                    movie.Description = "Unknown";
                }

                return movie;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
