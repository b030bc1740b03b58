using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Torritix.Tests
{
    /// <summary>
    /// An HttpListener on a free loopback port that hands each request to a handler.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackServer(Action<HttpListenerContext> handle)
        {
            BaseUri = new Uri($"http://127.0.0.1:{FreePort()}/");
            _listener.Prefixes.Add(BaseUri.AbsoluteUri);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        // Reached once the listener is closed.
                        return;
                    }

                    handle(context);
                    context.Response.Close();
                }
            });
        }

        public Uri BaseUri { get; }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, and stopping the socket releases it for the
            // listener to bind.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
