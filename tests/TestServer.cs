/*
 * Runs an HttpListener in a background loop that answers each request from an in-memory table.
 * Tests can add or remove files while it runs and read back the Range headers of GETs. The port
 * comes from briefly binding a TcpListener to port 0 and releasing it. Dispose closes the
 * listener, which makes the pending GetContextAsync throw and ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace Launcher
{
    // Serves byte arrays by path on 127.0.0.1 at a free port: HEAD, GET and GET with "Range: bytes=N-",
    // each with the server's start time as Last-Modified.
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keys include the leading slash to match Request.Url.AbsolutePath; a null encoding means
        /// no Content-Encoding header is sent.
        /// </summary>
        private readonly Dictionary<string, (byte[] Body, string? ContentEncoding)> files = new Dictionary<string, (byte[], string?)>();
        /// <summary>
        /// Fixed for the server's lifetime, so every response carries the same Last-Modified.
        /// </summary>
        private readonly DateTime started = DateTime.UtcNow;

        public string Url { get; }
        /// <summary>
        /// Holds one entry per GET, null when no Range header was sent; HEAD requests are not
        /// recorded.
        /// </summary>
        public List<string?> GetRanges { get; } = new List<string?>();
        public bool IgnoresRange { get; set; }

        public TestServer()
        {
            // Port 0 lets the operating system choose a free port, which is read and released
            // before HttpListener binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // The loop runs in the background, and the constructor returns once the listener has
            // started.
            Task.Run(Listen);
        }

        public void Serve(string path, byte[] body, string? contentEncoding = null)
        {
            // Replaces any earlier body under the same path.
            files["/" + path] = (body, contentEncoding);
        }

        public void Forget(string path)
        {
            files.Remove("/" + path);
        }

        private async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Requests are answered one at a time, in arrival order, on this single loop.
                    context = await listener.GetContextAsync();
                }
                catch
                {
                    // Any exception, including the one raised when Dispose closes the listener,
                    // ends the loop.
                    return;
                }
                Answer(context.Request, context.Response);
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!files.TryGetValue(request.Url.AbsolutePath, out var file))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            // The "R" format gives the RFC 1123 date form used in HTTP headers.
            response.AddHeader("Last-Modified", started.ToString("R"));
            if (file.ContentEncoding != null)
            {
                response.AddHeader("Content-Encoding", file.ContentEncoding);
            }

            int start = 0;
            string? range = request.Headers["Range"];
            if (request.HttpMethod == "GET")
            {
                GetRanges.Add(range);
                if (range != null && !IgnoresRange)
                {
                    // Only the open-ended form "bytes=N-" is parsed; "bytes=100000-" gives start
                    // 100000 and status 206.
                    start = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    response.StatusCode = 206;
                }
            }

            // With start 100000 and a 300000-byte body, the length is 200000; HEAD gets the full
            // length and no body.
            response.ContentLength64 = file.Body.Length - start;
            if (request.HttpMethod == "GET")
            {
                // Stored bytes are sent as given; Content-Encoding only labels them.
                response.OutputStream.Write(file.Body, start, file.Body.Length - start);
            }
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
