using System;
using System.Linq;

namespace Skeleton.Mobile.Framework.Data.Models.Exceptions
{
    /// <summary>
    /// The server refused the data for the validation messages
    /// </summary>
    public class ValidationException : Exception
    {
        /// <summary>
        /// Create the exception
        /// </summary>
        /// <param name="validationMessages">Messages of the validation</param>
        public ValidationException(ValidateMessage[] validationMessages)
            : base(String.Join("; ", validationMessages.Select(m => m.DisplayName)))
        {
            this.ValidationMessages = validationMessages;
        }

        /// <summary>
        /// Messages of the validation
        /// </summary>
        public ValidateMessage[] ValidationMessages { get; private set; }
    }
}
