/*
 * Runs a minimal HTTP forwarding proxy on a background thread bound to 127.0.0.1. Loop accepts one
 * connection at a time, reads the whole request and raises RequestStarted with its absolute URL.
 * It then resolves the Host header, sends the bytes unchanged to that server and copies the
 * response back. Start and Stop coordinate with Loop through flags guarded by _lock. Start blocks
 * until the listener is running, and Stop requests cancellation and waits up to 20 seconds before
 * aborting the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MovieFinder.ExtendedSolutions.YouTubeDecryptor.SignatureDecryption
{
    public class ProxyServer
    {
        public delegate void RequestStartedEventHandler(object sender, string url);

        /// <summary>
        /// Guards the three flags, which are read and written from both the caller's thread and the
        /// loop thread.
        /// </summary>
        private readonly object _lock = new object();
        private readonly int _port;
        private Thread _thread;
        /// <summary>
        /// Set by Stop. Loop checks it before and after handling each connection.
        /// </summary>
        private bool _cancellationRequested;
        /// <summary>
        /// Set by Loop after the listener has stopped. Stop waits for this flag.
        /// </summary>
        private bool _isCancelled;
        /// <summary>
        /// Set by Loop once the listener is listening. Start waits for this flag.
        /// </summary>
        private bool _isStarted;

        public ProxyServer(int port)
        {
            _port = port;
        }

        public void Start()
        {
            // Start must run before Stop, because Stop uses _thread when its timeout is reached.
            _thread = new Thread(Loop);
            _thread.Start();
            // Polls every 20 ms until Loop reports that the listener has started.
            while (true)
            {
                lock (_lock)
                {
                    if (_isStarted) return;
                }
                Thread.Sleep(20);
            }
        }

        public void Stop()
        {
            lock(_lock)
            {
                _cancellationRequested = true;
            }
            var startTime = DateTimeOffset.UtcNow;
            var timeout = TimeSpan.FromSeconds(20);
            while (true)
            {
                lock(_lock)
                {
                    if (_isCancelled) return;
                }
                // After 20 seconds without confirmation, the thread is aborted and then joined for
                // up to another 20 seconds.
                if (startTime.Add(timeout) <= DateTimeOffset.UtcNow)
                {
                    _thread.Abort();
                    _thread.Join(timeout);
                    return;
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Raised on the loop thread before the request is forwarded, with the URL taken from the
        /// request line.
        /// </summary>
        public event RequestStartedEventHandler RequestStarted;

        /// <summary>
        /// Reads until the socket stays idle for one second (Poll is in microseconds) or the peer
        /// closes it. The first Receive blocks even if the first poll times out, and what it gets is
        /// kept.
        /// </summary>
        private static byte[] ReadToEnd(Socket mySocket)
        {
            var chunk = new byte[mySocket.ReceiveBufferSize];
            using(var buffer = new System.IO.MemoryStream())
            {
                bool isSelect = mySocket.Poll(1000000, SelectMode.SelectRead);
                int bytesReceived = mySocket.Receive(chunk, mySocket.ReceiveBufferSize, SocketFlags.None);
                isSelect = true;
                // A Receive of zero bytes means the peer closed the connection, and that ends the
                // read.
                while (isSelect && bytesReceived > 0)
                {
                    buffer.Write(chunk, 0, bytesReceived);
                    isSelect = mySocket.Poll(1000000, SelectMode.SelectRead);
                    if (isSelect) bytesReceived = mySocket.Receive(chunk, mySocket.ReceiveBufferSize, SocketFlags.None);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Throws when the request line holds no absolute http URL; the general catch in Loop then
        /// ends the loop.
        /// </summary>
        private static string GetUrl(string headerLine)
        {
            Match match = Regex.Match(headerLine, @"http://\S+");
            if (!match.Success) throw new InvalidOperationException();
            return match.Value;
        }

        private void Loop()
        {
            // The listener is bound to loopback only, so only local clients can connect.
            var listener = new TcpListener(IPAddress.Parse("127.0.0.1"), _port);
            listener.Start();
            lock(_lock)
            {
                _isStarted = true;
            }
            while (true)
            {
                try
                {
                    lock(_lock)
                    {
                        if (_cancellationRequested)
                        {
                            break;
                        }
                    }
                    // Pending keeps AcceptSocket from blocking, so while idle the cancellation
                    // flag is rechecked about every 20 ms.
                    if (listener.Pending())
                    {
                        using (Socket listenerSocket = listener.AcceptSocket())
                        {
                            if (listenerSocket.Connected)
                            {
                                byte[] data = ReadToEnd(listenerSocket);
                                // An empty read means the client sent nothing. The socket is still
                                // disposed by the using block.
                                if (data.Length == 0)
                                {
                                    continue;
                                }
                                // ASCII decoding is used only to parse the header lines. The
                                // original bytes in data are what get forwarded.
                                string message = Encoding.ASCII.GetString(data);
                                var reader = new System.IO.StringReader(message);
                                string line = reader.ReadLine();
                                if(line == null) {continue;}
                                // Any request line that contains the word CONNECT anywhere is
                                // dropped without a reply.
                                if (line.IndexOf("CONNECT", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    continue;
                                }
                                // GetUrl runs only when there is a subscriber, so only then does a
                                // request line without an http URL end the loop.
                                if (RequestStarted != null) RequestStarted(this, GetUrl(line));
                                // For example, "Host: example.com:8080" gives host example.com and
                                // port 8080. "Host: example.com" leaves the port group empty, so
                                // port 80 is used below.
                                var hostRegex = new Regex(@"Host: (((?<host>.+?):(?<port>\d+?))|(?<host>.+?))\s+", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                                var host = hostRegex.Match(message);
                                string hostname = host.Groups["host"].Value;
                                int port;
                                if (!int.TryParse(host.Groups["port"].Value, out port)) port = 80;
                                var serverHost = System.Net.Dns.GetHostEntry(hostname);
                                // The first address returned by the lookup is used for the IPv4
                                // socket below.
                                var serverEndPoint = new IPEndPoint(serverHost.AddressList[0], port);
                                using (var contentSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                                {
                                    contentSocket.Connect(serverEndPoint);
                                    // The request bytes, including the absolute URL in the request
                                    // line, are forwarded unchanged. The response is relayed only
                                    // if Send reports that every byte was sent.
                                    if (contentSocket.Send(data, data.Length, SocketFlags.None) == data.Length)
                                    {
                                        var responseData = ReadToEnd(contentSocket);
                                        listenerSocket.Send(responseData, responseData.Length, SocketFlags.None);
                                    }
                                }
                            }
                        }
                    }
                    lock(_lock)
                    {
                        if (_cancellationRequested)
                        {
                            break;
                        }
                    }
                    Thread.Sleep(20);
                }
                catch (SocketException ex)
                {
                    //we're going to assume that the target doesn't like us and ignore it.
                }
                catch (System.Exception ex)
                {
                    // Other exceptions end the loop, which stops the listener.
                    break;
                }
            }
            // Runs after either break. _isCancelled is set only after the listener stops, so when
            // Stop returns normally the port has been released.
            listener.Stop();
            lock(_lock)
            {
                _isCancelled = true;
            }
        }

    }
}
