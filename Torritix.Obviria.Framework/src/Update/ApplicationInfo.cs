namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The client application an operation or a connection runs for.
    /// </summary>
    public class ApplicationInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// The application's own telemetry consent; null leaves the choice to the user settings.
        /// </summary>
        public bool? TelemetryConsent { get; set; }
    }
}
