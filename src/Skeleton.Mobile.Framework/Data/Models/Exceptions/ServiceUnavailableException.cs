using System;

namespace Skeleton.Mobile.Framework.Data.Models.Exceptions
{
    /// <summary>
    /// The server is not available
    /// </summary>
    public class ServiceUnavailableException : Exception
    {
        /// <summary>
        /// Create the exception
        /// </summary>
        /// <param name="message">Error message</param>
        public ServiceUnavailableException(string message)
            : base(message)
        {
        }
    }
}
