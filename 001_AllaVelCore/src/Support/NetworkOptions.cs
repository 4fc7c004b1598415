namespace AllaVel.Core.Support
{
    /// <summary>
    /// Process-wide network switches set from the app's settings.
    /// </summary>
    public static class NetworkOptions
    {
        /// <summary>
        /// Whether download connections go through the system proxy. The transports read it for
        /// every request and rebuild their clients when it changes.
        /// </summary>
        public static bool UseSystemProxy { get; set; } = true;
    }
}
