using System;
using System.Net;

namespace Skeleton.Mobile.Framework.Device.Exceptions
{
    /// <summary>
    /// The connection to the server is lost
    /// </summary>
    public class ConnectionLostError : WebException
    {
        /// <summary>
        /// Create the error
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="status">Status of the connection</param>
        public ConnectionLostError(string message, WebExceptionStatus status)
            : base(message, status)
        {
        }

        /// <summary>
        /// Create the error from the exception that caused it
        /// </summary>
        /// <param name="innerException">Cause of the error</param>
        /// <param name="message">Error message</param>
        public ConnectionLostError(Exception innerException, string message)
            : base(message, innerException, WebExceptionStatus.ConnectFailure, null)
        {
        }
    }
}
