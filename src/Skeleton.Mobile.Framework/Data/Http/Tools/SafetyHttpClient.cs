using System;
using System.Net.Http;

namespace Skeleton.Mobile.Framework.Data.Http.Tools
{
    /// <summary>
    /// HttpClient given by HttpClientStorage
    /// </summary>
    public sealed class SafetyHttpClient : IDisposable
    {
        /// <summary>
        /// Create the holder of a client
        /// </summary>
        /// <param name="client">Client to hold</param>
        public SafetyHttpClient(HttpClient client)
        {
            this.Client = client;
        }

        /// <summary>
        /// The held client
        /// </summary>
        public HttpClient Client { get; private set; }

        /// <summary>
        /// Dispose the client; the shared handler stays open
        /// </summary>
        public void Dispose()
        {
            this.Client.Dispose();
        }
    }
}
