/*
 * xUnit tests for the three solutions that read the stream URL and the title from the page text
 * alone. Each case feeds in a hand-written page and checks the decoded URL and the name. The name
 * falls back to Unknown when the page has no title, and a page without the player variable must
 * give null.
 */
using Xunit;

namespace MovieFinder.ExtendedSolutions.Tests
{
    /// <summary>
    /// The three solutions that read the stream URL from the page alone.
    /// </summary>
    public class PageSolutionTests
    {
        [Fact]
        public void XVideosReadsTheFlvUrlPairAndTheTitle()
        {
            // flv_url is read up to &amp; and percent-decoded, so %3A%2F%2F becomes :// and %3F
            // and %3D become ? and =. The " - XVIDEOS.COM" suffix is cut from the title, and the
            // description repeats the name.
            var page = "<title>Sunset Drive - XVIDEOS.COM</title>flv_url=http%3A%2F%2Fcdn.example.net%2Fsunset.mp4%3Fe%3D1&amp;url_bigthumb=x";
            var movie = new XVideosSolution().GetMovie("http://www.xvideos.com/video1/sunset", page, false);
            Assert.Equal("http://cdn.example.net/sunset.mp4?e=1", movie.MovieUrl);
            Assert.Equal("Sunset Drive", movie.Name);
            Assert.Equal("Sunset Drive", movie.Description);
        }

        [Fact]
        public void XVideosReadsTheAddVariableLayoutAndNamesAnUntitledPageUnknown()
        {
            // In this second layout the URL sits quoted inside addVariable and is taken as it is.
            // With no title tag, the name is "Unknown" with a capital U, unlike XTube's.
            var page = "so.addVariable('flv_url', 'http://cdn.example.net/clip.flv');";
            var movie = new XVideosSolution().GetMovie("http://www.xvideos.com/video2/clip", page, false);
            Assert.Equal("http://cdn.example.net/clip.flv", movie.MovieUrl);
            Assert.Equal("Unknown", movie.Name);
        }

        [Fact]
        public void RedTubeReadsVideoUrlFromFlashvarsAndCutsTheTrailingLineFeed()
        {
            // video_url is picked out of the flashvars string between the id and autostart pairs,
            // percent-decoded, and the %0A line feed at its end is removed.
            var page = "<h1 class=\"videoTitle\">Mountain Ride</h1><script>so.addParam(\"flashvars\",\"id=1&video_url=http%3A%2F%2Fcdn.example.net%2Fride.flv%0A&autostart=1\");so.write(\"player\");</script>";
            var movie = new RedTubeSolution().GetMovie("http://www.redtube.com/1", page, false);
            Assert.Equal("http://cdn.example.net/ride.flv", movie.MovieUrl);
            Assert.Equal("Mountain Ride", movie.Name);
        }

        [Fact]
        public void RedTubeNamesAPageWithoutTitleUnknown()
        {
            // Without the videoTitle heading, the name falls back to Unknown while the URL is
            // still read.
            var page = "so.addParam(\"flashvars\",\"video_url=http%3A%2F%2Fcdn.example.net%2Fa.flv\");so.write(\"player\");";
            var movie = new RedTubeSolution().GetMovie("http://www.redtube.com/2", page, false);
            Assert.Equal("http://cdn.example.net/a.flv", movie.MovieUrl);
            Assert.Equal("Unknown", movie.Name);
        }

        [Fact]
        public void YouPornReadsVideoSrcAndTheDecodedTrimmedTitle()
        {
            // "Watch " and " at Youporn.com" are cut from the meta description. The expected
            // "Cafe" shows that &eacute; becomes a plain e, where HTML decoding alone would give
            // é; &quot; becomes a quote.
            var page = "<META name=\"description\" content=\"Watch Caf&eacute; &quot;Night&quot; at Youporn.com\" />$video.src = 'http://cdn.example.net/night.mp4';";
            var movie = new YouPornSolution().GetMovie("http://www.youporn.com/watch/1", page, false);
            Assert.Equal("http://cdn.example.net/night.mp4", movie.MovieUrl);
            Assert.Equal("Cafe \"Night\"", movie.Name);
            Assert.Equal("Cafe \"Night\"", movie.Description);
        }

        [Fact]
        public void APageWithoutThePlayerVariableGivesNull()
        {
            // This page has a title and a heading but no player variable for any of the three
            // solutions, so each must return null rather than a Movie.
            var page = "<title>Nothing - XVIDEOS.COM</title><h1 class=\"videoTitle\">Nothing</h1>";
            Assert.Null(new XVideosSolution().GetMovie("http://www.xvideos.com/video3", page, false));
            Assert.Null(new RedTubeSolution().GetMovie("http://www.redtube.com/3", page, false));
            Assert.Null(new YouPornSolution().GetMovie("http://www.youporn.com/watch/3", page, false));
        }
    }
}
