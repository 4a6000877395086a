/*
 * Runs a real HTTP server on a free loopback port so tests can drive client code over actual
 * sockets. The constructor starts listening and launches Serve, which accepts requests until
 * Dispose closes the listener. Serve hands each request to Answer without waiting for it. Answer
 * first records the request in Requests, then waits DelayMilliseconds, then writes Status and
 * Body. Status, Body and DelayMilliseconds are read afresh for each request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Skeleton.Mobile.Framework.Data.Rest.Tests
{
    /// <summary>
    /// HTTP server on 127.0.0.1 that answers every request with Status, Body and
    /// Delay, and keeps what it received
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The listener is started before the constructor returns, so Url can be called at once.
        /// Serve is not awaited and keeps running in the background until the listener is closed.
        /// </summary>
        public LoopbackServer(int status = 200, string body = "", int delayMilliseconds = 0)
        {
            this.Status = status;
            this.Body = body;
            this.DelayMilliseconds = delayMilliseconds;
            // ClosedUrl gives a port that was free a moment ago, and this listener then binds it.
            this.Url = ClosedUrl();
            this.listener.Prefixes.Add(this.Url);
            this.listener.Start();
            _ = this.Serve();
        }

        public string Url { get; }

        /// <summary>
        /// Answer reads Status, Body and DelayMilliseconds for every request, so setting them
        /// between requests changes only the later answers.
        /// </summary>
        public int Status { get; set; }

        public string Body { get; set; }

        public int DelayMilliseconds { get; set; }

        /// <summary>
        /// A concurrent queue is used because several Answer calls can run at the same time when
        /// requests overlap.
        /// </summary>
        public ConcurrentQueue<Received> Requests { get; } = new ConcurrentQueue<Received>();

        /// <summary>
        /// An address on a loopback port that nothing listens on
        /// </summary>
        public static string ClosedUrl()
        {
            // Port 0 lets the system choose a free port. Stopping the listener releases that port,
            // so nothing is listening there until something binds it again.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync fail, and that ends the Serve
            // loop.
            this.listener.Close();
        }

        private async Task Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // This catch is reached once the listener is closed, so the loop ends instead
                    // of throwing.
                    return;
                }
                // Answer is not awaited, so a delayed answer does not hold back other requests,
                // such as connectivity checks arriving in the meantime.
                _ = this.Answer(context);
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream))
                {
                    body = await reader.ReadToEndAsync();
                }
                // The request is recorded before the delay, so it is counted even when the client
                // gives up waiting.
                this.Requests.Enqueue(new Received(request.HttpMethod, request.RawUrl, request.Headers, body));

                // No byte of the response is sent until the delay ends, so a client timeout
                // shorter than the delay expires first.
                await Task.Delay(this.DelayMilliseconds);
                var bytes = Encoding.UTF8.GetBytes(this.Body);
                context.Response.StatusCode = this.Status;
                // The explicit length tells the client where the body ends. An empty Body gives a
                // zero-length answer.
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the client went away, as after its timeout
            }
        }

        /// <summary>
        /// Url holds the raw path and query of the request, for example "/stuffs?filter=ALL".
        /// </summary>
        internal sealed record Received(string Method, string Url, NameValueCollection Headers, string Body);
    }
}
