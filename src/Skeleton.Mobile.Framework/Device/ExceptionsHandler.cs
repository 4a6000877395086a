using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Skeleton.Mobile.Framework.Device
{
    /// <summary>
    /// Tells what exceptions mean on the device
    /// </summary>
    public class ExceptionsHandler
    {
        /// <summary>
        /// Check whether the exception, or one of its inner exceptions, says that
        /// the network or the server could not be reached; a cancelled operation, as
        /// at a timeout, is not such a failure, whatever socket error it wraps
        /// </summary>
        /// <param name="ex">Exception to check</param>
        public bool ExceptionIsNetworkNotAvailable(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is OperationCanceledException)
                    return false;

                if (current is HttpRequestException || current is SocketException)
                    return true;

                if (current is WebException webException
                    && (webException.Status == WebExceptionStatus.ConnectFailure
                        || webException.Status == WebExceptionStatus.NameResolutionFailure
                        || webException.Status == WebExceptionStatus.SendFailure
                        || webException.Status == WebExceptionStatus.ReceiveFailure))
                    return true;
            }

            return false;
        }
    }
}
