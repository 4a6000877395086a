using System;

namespace Skeleton.Mobile.Framework.Data.Models.Exceptions
{
    /// <summary>
    /// The server's answer has not the expected format
    /// </summary>
    public class BadContentFormatException : Exception
    {
        /// <summary>
        /// Create the exception
        /// </summary>
        /// <param name="data">The answer that could not be read</param>
        /// <param name="message">Error message</param>
        public BadContentFormatException(string data, string message)
            : base(message)
        {
            this.Content = data;
        }

        /// <summary>
        /// The answer that could not be read
        /// </summary>
        public string Content { get; private set; }
    }
}
