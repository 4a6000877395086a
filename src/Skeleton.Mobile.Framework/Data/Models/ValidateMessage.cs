namespace Skeleton.Mobile.Framework.Data.Models
{
    /// <summary>
    /// A message of the server's validation
    /// </summary>
    public class ValidateMessage
    {
        /// <summary>
        /// Text of the message to show
        /// </summary>
        public string DisplayName { get; set; }
    }
}
