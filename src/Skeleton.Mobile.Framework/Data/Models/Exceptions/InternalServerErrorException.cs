using System;

namespace Skeleton.Mobile.Framework.Data.Models.Exceptions
{
    /// <summary>
    /// The server failed with an internal error
    /// </summary>
    public class InternalServerErrorException : Exception
    {
        /// <summary>
        /// Create the exception
        /// </summary>
        /// <param name="message">Error message</param>
        public InternalServerErrorException(string message)
            : base(message)
        {
        }
    }
}
