namespace Skeleton.Mobile.Framework.Error.Log
{
    /// <summary>
    /// Kind of a log record
    /// </summary>
    public enum ErrorTypes
    {
        /// <summary>
        /// Something failed
        /// </summary>
        Error,

        /// <summary>
        /// An operation was done
        /// </summary>
        Operation
    }
}
