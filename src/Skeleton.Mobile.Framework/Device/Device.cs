namespace Skeleton.Mobile.Framework.Device
{
    /// <summary>
    /// The device that the application runs on
    /// </summary>
    public class Device
    {
        /// <summary>
        /// The current device
        /// </summary>
        public static Device Instance { get; } = new Device();

        /// <summary>
        /// Tells what exceptions mean on this device
        /// </summary>
        public ExceptionsHandler ExceptionsHandler { get; } = new ExceptionsHandler();
    }
}
