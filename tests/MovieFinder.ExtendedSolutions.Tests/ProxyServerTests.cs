/*
 * xUnit tests for ProxyServer, driven with raw HTTP text over a TcpClient. Each test starts its
 * own proxy on a free port. The first sends absolute GET URLs aimed at the fixture's SiteStandIn
 * server and checks the forwarded bodies, the URLs raised by RequestStarted, and that a CONNECT is
 * closed with no answer. The second checks that a request without an absolute URL is closed with
 * no answer and that Stop frees the port quickly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MovieFinder.ExtendedSolutions.YouTubeDecryptor.SignatureDecryption;
using Xunit;

namespace MovieFinder.ExtendedSolutions.Tests
{
    /// <summary>
    /// The proxy in front of the sites' stand-in, named localhost, with raw requests over a socket.
    /// </summary>
    [Collection("stand-in")]
    public class ProxyServerTests
    {
        private readonly StandInFixture standIn;

        public ProxyServerTests(StandInFixture standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// The helper waits delayMilliseconds after connecting, writes the request, then reads
        /// until the proxy closes the connection. The 20-second ReceiveTimeout turns a proxy that
        /// never closes into an IOException rather than a hang.
        /// </summary>
        private static string Send(int port, string request, int delayMilliseconds = 0)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                client.ReceiveTimeout = 20000;
                Thread.Sleep(delayMilliseconds);
                var bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
            }
        }

        [Fact]
        public void ForwardsEachGetAndReportsItsUrlButDropsConnect()
        {
            var port = StandInFixture.FreePort();
            var proxy = new ProxyServer(port);
            var urls = new List<string>();
            proxy.RequestStarted += (sender, url) => urls.Add(url);
            proxy.Start();
            try
            {
                var host = "localhost:" + standIn.Port;
                foreach (var id in new[] { "ps23hymn", "missing" })
                {
                    // Connection: close lets ReadToEnd finish. The id missing is not in the
                    // catalogue, so the server's 404 must be relayed to the client.
                    var response = Send(port, "GET http://" + host + "/resource/mediaplayer/" + id + ".xml HTTP/1.1\r\nHost: " + host + "\r\nConnection: close\r\n\r\n");
                    Assert.Contains(id == "missing" ? "404 Not Found" : "<file>http://cdn.stand-in.test/godtube/ps23hymn.flv</file>", response);
                }
                // RequestStarted fires once for each GET, including the one that got a 404,
                // carrying the full absolute URL.
                Assert.Equal(new[] { "http://" + host + "/resource/mediaplayer/ps23hymn.xml", "http://" + host + "/resource/mediaplayer/missing.xml" }, urls);

                // A request sent only after the proxy's first one-second wait is answered too.
                Assert.Contains("<file>", Send(port, "GET http://" + host + "/resource/mediaplayer/ps23hymn.xml HTTP/1.1\r\nHost: " + host + "\r\nConnection: close\r\n\r\n", 1500));

                // An empty answer means the proxy closed the socket without writing anything. The
                // count staying at 3 (two GETs plus the delayed one) shows CONNECT raised no
                // RequestStarted.
                Assert.Equal("", Send(port, "CONNECT www.godtube.com:443 HTTP/1.1\r\nHost: www.godtube.com:443\r\n\r\n"));
                Assert.Equal(3, urls.Count);
            }
            finally
            {
                proxy.Stop();
            }
        }

        [Fact]
        public void ARequestWithoutAnAbsoluteUrlEndsTheLoopAndStopFreesThePortAtOnce()
        {
            var port = StandInFixture.FreePort();
            var proxy = new ProxyServer(port);
            proxy.RequestStarted += (sender, url) => { };
            proxy.Start();
            Assert.Equal("", Send(port, "GET /resource/mediaplayer/ps23hymn.xml HTTP/1.1\r\nHost: localhost\r\n\r\n"));
            var watch = Stopwatch.StartNew();
            proxy.Stop();
            // Stop must return within five seconds. Binding the same loopback port again
            // afterwards shows the listening socket was released, since Start would throw if the
            // port were still held.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
        }
    }
}
