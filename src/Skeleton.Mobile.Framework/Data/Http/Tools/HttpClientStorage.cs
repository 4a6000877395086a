using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Skeleton.Mobile.Framework.Data.Http.Tools
{
    /// <summary>
    /// Gives HttpClients that share one message handler, so that their
    /// connections are reused and not exhausted
    /// </summary>
    public static class HttpClientStorage
    {
        private static readonly HttpClientHandler handler = new HttpClientHandler();

        /// <summary>
        /// Create a new HttpClient over the shared handler
        /// </summary>
        /// <param name="secondsTimeout">
        /// Waiting time in seconds; 0 or less keeps the HttpClient's default
        /// </param>
        /// <returns>Holder of the client; disposing it disposes the client only</returns>
        public static Task<SafetyHttpClient> GetSafetyHttpClient(int secondsTimeout)
        {
            var client = new HttpClient(handler, false);

            if (secondsTimeout > 0)
                client.Timeout = TimeSpan.FromSeconds(secondsTimeout);

            return Task.FromResult(new SafetyHttpClient(client));
        }
    }
}
