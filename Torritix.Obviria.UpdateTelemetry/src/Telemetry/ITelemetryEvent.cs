using System.Collections.Generic;

namespace Torritix.Obviria.UpdateTelemetry.Telemetry
{
    /// <summary>
    /// Telemetry event interface.
    /// </summary>
    public interface ITelemetryEvent
    {
        /// <summary>
        /// Gets the event tag.
        /// </summary>
        string EventTag { get; }

        /// <summary>
        /// True if data is incomplete.
        /// </summary>
        bool HasIncompleteData  { get; }

        /// <summary>
        /// Gets the event data.
        /// </summary>
        List<KeyValuePair<string, string>> EventData { get; }

        /// <summary>
        /// Gets or sets the application name.
        /// </summary>
        string AppName { get; set; }

        /// <summary>
        /// Gets or sets the application version.
        /// </summary>
        string AppVersion { get; set; }
    }
}
