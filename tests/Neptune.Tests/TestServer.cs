/*
 * Runs an in-process HTTP server for tests. Construction picks a port, starts the listener and a
 * background accept loop, and each request runs the handler on its own task. Dispose stops the
 * server, and Reply and ReadBody are helpers that handlers call on the context.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Neptune.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that answers each request with the given handler.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }

        public TestServer(Action<HttpListenerContext> handle, int port = 0)
        {
            // With port 0, a TcpListener bound to port 0 lets the OS pick a free loopback port.
            // That port is read and released so the HttpListener can take it.
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            // HttpListener prefixes must end with a slash.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Each request gets its own task, so a slow handler, like the three-second one
                    // in the timeout test, doesn't hold up later requests.
                    var _ = Task.Run(() =>
                    {
                        // Closing the response in finally sends it even if the handler throws.
                        try { handle(context); }
                        finally { context.Response.Close(); }
                    });
                }
            });
        }

        public static void Reply(HttpListenerContext context, string body, int status = 200)
        {
            Reply(context, Encoding.UTF8.GetBytes(body), status);
        }

        public static void Reply(HttpListenerContext context, byte[] body, int status = 200)
        {
            // The status is set before writing, because the first write sends the headers.
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public static string ReadBody(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            // Closing the listener turns IsListening false and ends the accept loop.
            _listener.Close();
        }
    }
}
