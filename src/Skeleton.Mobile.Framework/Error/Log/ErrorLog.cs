using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Skeleton.Mobile.Framework.Error.Log
{
    /// <summary>
    /// Application log; each record is written as one line through
    /// System.Diagnostics.Trace, so that the trace listeners receive it
    /// </summary>
    public class ErrorLog
    {
        /// <summary>
        /// The log of the application
        /// </summary>
        public static ErrorLog Instance { get; } = new ErrorLog();

        /// <summary>
        /// Write a record
        /// </summary>
        /// <param name="type">Kind of the record</param>
        /// <param name="message">Text of the record</param>
        /// <param name="notify">Flag written with the record</param>
        public Task AddRecord(ErrorTypes type, string message, bool notify)
        {
            return Write(type, message, notify.ToString());
        }

        /// <summary>
        /// Write a record of an operation
        /// </summary>
        /// <param name="type">Kind of the record</param>
        /// <param name="message">Text of the record</param>
        /// <param name="title">Title of the operation</param>
        /// <param name="operation">Name of the operation</param>
        public Task AddRecord(ErrorTypes type, string message, string title, string operation)
        {
            return Write(type, message, title + ", " + operation);
        }

        /// <summary>
        /// Start writing a record without waiting for it
        /// </summary>
        /// <param name="type">Kind of the record</param>
        /// <param name="message">Text of the record</param>
        /// <param name="notify">Flag written with the record</param>
        public void StartAddRecord(ErrorTypes type, string message, bool notify)
        {
            _ = AddRecord(type, message, notify);
        }

        private Task Write(ErrorTypes type, string message, string details)
        {
            Trace.WriteLine(String.Format("{0:o} {1}: {2} ({3})",
                                          DateTime.Now, type, message, details));

            return Task.CompletedTask;
        }
    }
}
