using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MovieFinder.ExtendedSolutions.Tests
{
    /// <summary>
    /// Starts the sites' stand-in on a free port and sends every web request through it, noting
    /// the last URL asked for.
    /// </summary>
    public class StandInFixture : IWebProxy, IDisposable
    {
        /// <summary>
        /// Binding port 0 lets the system pick an unused port. The listener is stopped at once so
        /// that SiteStandIn can bind the same number.
        /// </summary>
        public readonly int Port = FreePort();
        public Uri LastRequested;
        private readonly SiteStandIn.SiteStandIn standIn;

        public StandInFixture()
        {
            standIn = new SiteStandIn.SiteStandIn(Port);
            standIn.Start();
            // This is a process-wide setting: web requests created from now on without a proxy of
            // their own use this object.
            WebRequest.DefaultWebProxy = this;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// This is called for each request. Every destination, whatever its host, is sent to the
        /// local server, and the server matches only the path.
        /// </summary>
        public Uri GetProxy(Uri destination)
        {
            LastRequested = destination;
            return new Uri("http://127.0.0.1:" + Port);
        }

        /// <summary>
        /// Returns false for every host, so no request skips GetProxy or escapes LastRequested.
        /// </summary>
        public bool IsBypassed(Uri host)
        {
            return false;
        }

        public ICredentials Credentials { get; set; }

        public void Dispose()
        {
            // Clears the process-wide proxy so later requests go direct, then closes the listener.
            // Closing makes GetContext throw, which ends the serving thread.
            WebRequest.DefaultWebProxy = null;
            standIn.Stop();
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }

    /// <summary>
    /// The six solutions that ask the site's server for a feed, answered from the stand-in's
    /// catalogue.
    /// </summary>
    [Collection("stand-in")]
    public class FeedSolutionTests
    {
        private readonly StandInFixture standIn;

        public FeedSolutionTests(StandInFixture standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void MySpaceReadsTheRssFeedFromTheHostThePageNames()
        {
            // The expected values come from the catalogue entry for this id. The page names no
            // player host, and the feed request went to mediaservices.myspace.com.
            var movie = new MySpaceSolution().GetMovie("http://www.myspace.com/video/vid/104735411", "<html></html>", false);
            Assert.Equal("http://cdn.stand-in.test/myspace/skate.flv", movie.MovieUrl);
            Assert.Equal("Skate Park Run", movie.Name);
            Assert.Equal("Skate Park Run", movie.Description);
            Assert.Equal("mediaservices.myspace.com", standIn.LastRequested.Host);

            // This page names a player on vids.myspace.com, and the request follows it there.
            // Because this stream starts with rtmpe:, the server puts it in a myspace:RTMPE
            // element instead of media:content.
            movie = new MySpaceSolution().GetMovie("http://www.myspace.com/video/vid/104735412", "src=\"http://vids.myspace.com/services/player\"", false);
            Assert.Equal("rtmpe://cdn.stand-in.test/myspace/harbour", movie.MovieUrl);
            Assert.Equal("vids.myspace.com", standIn.LastRequested.Host);
        }

        [Fact]
        public void SpikeTakesTheConfigTitleElseThePageMetaTitle()
        {
            var movie = new SpikeSolution().GetMovie("http://www.spike.com/video/stunt/3456789", "<embed src=\"player.swf?ifilmId=3456789\">", false);
            Assert.Equal("http://cdn.stand-in.test/spike/stunt.mp4", movie.MovieUrl);
            Assert.Equal("Stunt Jump Top 10", movie.Name);

            // The config answer for 3456790 carries no title element, so the name comes from the
            // page's meta title, with &#039; and &#034; decoded to ' and ".
            var page = "<meta name=\"title\" content=\"Don&#039;t Try &#034;This&#034;\" /><embed src=\"player.swf?ifilmId=3456790\">";
            movie = new SpikeSolution().GetMovie("http://www.spike.com/video/untitled/3456790", page, false);
            Assert.Equal("http://cdn.stand-in.test/spike/untitled.mp4", movie.MovieUrl);
            Assert.Equal("Don't Try \"This\"", movie.Name);
        }

        [Fact]
        public void StreetFireMovesTheMediaPathToSfstaticAndLoadsATitleWithABareAmpersand()
        {
            // The id 3f2a9c1e is taken from the page's flashvars, and the URL is expected on
            // videos.sfstatic.com/media/<id>.flv. The feed's title has a bare &, which is not
            // well-formed XML, yet the name must still load as "Cars & Bikes".
            var movie = new StreetFireSolution().GetMovie("http://videos.streetfire.net/video/track-day.htm", "<embed flashvars=\"video=3f2a9c1e&amp;autoplay=1\">", false);
            Assert.Equal("http://videos.sfstatic.com/media/3f2a9c1e.flv", movie.MovieUrl);
            Assert.Equal("Cars & Bikes", movie.Name);
            Assert.Equal("Track day & paddock", movie.Description);
        }

        [Fact]
        public void TangleReadsTheConfigFileAndCleansTheOpenGraphText()
        {
            // The og text must come out entity-decoded, with each run of white space folded to one
            // space: "Psalm 23 &amp;\r\n   Hymn" becomes "Psalm 23 & Hymn", and "Sung  live"
            // becomes "Sung live".
            var page = "<meta property=\"og:title\" content=\"Psalm 23 &amp;\r\n   Hymn\" /><meta property=\"og:description\" content=\"Sung  live\" />";
            // The catalogue lookup is case-sensitive, and ProxyServerTests finds this entry as
            // ps23hymn. So this test passes only if the solution lowercases PS23HYMN and leaves
            // &feature=related out of the id.
            var movie = new TangleSolution().GetMovie("http://www.tangle.com/view_video?v=PS23HYMN&feature=related", page, false);
            Assert.Equal("http://cdn.stand-in.test/godtube/ps23hymn.flv", movie.MovieUrl);
            Assert.Equal("Psalm 23 & Hymn", movie.Name);
            Assert.Equal("Sung live", movie.Description);
        }

        [Fact]
        public void VimeoTakesHdOnlyWhenAskedAndPresent()
        {
            // The &amp; in the config URL must be decoded before the request is made, so the query
            // that reaches GetProxy is autoplay=0&byline=0. HD is taken when asked for and
            // present; otherwise SD is used.
            var page = "<div data-config-url=\"http://player.vimeo.com/video/11111/config?autoplay=0&amp;byline=0\"></div>";
            var movie = new VimeoSolution().GetMovie("http://vimeo.com/11111", page, true);
            Assert.Equal("http://cdn.stand-in.test/vimeo/coastline-hd.mp4", movie.MovieUrl);
            Assert.Equal("Coastline", movie.Name);
            Assert.Equal("autoplay=0&byline=0", standIn.LastRequested.Query.TrimStart('?'));
            Assert.Equal("http://cdn.stand-in.test/vimeo/coastline-sd.mp4", new VimeoSolution().GetMovie("http://vimeo.com/11111", page, false).MovieUrl);

            // Entry 22222 has no HD URL, so the server omits the hd key, and even an HD request
            // falls back to the SD stream.
            page = "<div data-config-url=\"http://player.vimeo.com/video/22222/config\"></div>";
            Assert.Equal("http://cdn.stand-in.test/vimeo/reel-sd.mp4", new VimeoSolution().GetMovie("http://vimeo.com/22222", page, true).MovieUrl);
        }

        [Fact]
        public void XTubePostsTheIdsAndJoinsTheFilenameOntoSwfUrl()
        {
            // The three ids are posted as a form to /find_video.php, and the server looks up
            // xtube/u77/c88/v99. Its filename= answer is joined onto the swfURL value to give
            // .../xtube/clips/v99.flv. The name here is a lowercase "unknown".
            var page = "so_s.addVariable(\"user_id\", \"u77\");so_s.addVariable(\"clip_id\", \"c88\");"
                + "so_s.addVariable(\"video_id\", \"v99\");so_s.addVariable(\"swfURL\", \"http://cdn.stand-in.test/xtube\");";
            var movie = new XTubeSolution().GetMovie("http://www.xtube.com/watch.php?v=v99", page, false);
            Assert.Equal("http://cdn.stand-in.test/xtube/clips/v99.flv", movie.MovieUrl);
            Assert.Equal("unknown", movie.Name);
        }

        [Fact]
        public void AnUnknownIdGivesNullOrTangleThrows()
        {
            // An id missing from the catalogue gets a 404. MySpace turns that into null, while for
            // Tangle the WebException from the 404 propagates.
            Assert.Null(new MySpaceSolution().GetMovie("http://www.myspace.com/video/vid/99999999", "", false));
            Assert.Throws<WebException>(() => new TangleSolution().GetMovie("http://www.tangle.com/view_video?v=missing", "", false));
        }
    }
}
