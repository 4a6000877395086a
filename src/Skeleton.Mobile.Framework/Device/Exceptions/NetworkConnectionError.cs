using System;
using System.Net;

namespace Skeleton.Mobile.Framework.Device.Exceptions
{
    /// <summary>
    /// The server answered with an error or with nothing
    /// </summary>
    public class NetworkConnectionError : Exception
    {
        /// <summary>
        /// Create the error
        /// </summary>
        /// <param name="message">Error message</param>
        public NetworkConnectionError(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create the error of an HTTP status
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="statusCode">Status of the answer</param>
        public NetworkConnectionError(string message, HttpStatusCode statusCode)
            : base(message)
        {
            this.StatusCode = statusCode;
        }

        /// <summary>
        /// Status of the answer
        /// </summary>
        public HttpStatusCode? StatusCode { get; private set; }
    }
}
