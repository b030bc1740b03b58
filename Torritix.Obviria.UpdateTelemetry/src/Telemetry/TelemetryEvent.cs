/*
 * Keeps the fields a subclass passes to its constructor as key-value pairs, in the order given.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torritix.Obviria.UpdateTelemetry.Telemetry
{
    /// <summary>
    /// An event tagged with its class name, whose data are its fields followed by AppName and AppVersion.
    /// </summary>
    public abstract class TelemetryEvent : ITelemetryEvent
    {
        private readonly KeyValuePair<string, string>[] _fields;

        protected TelemetryEvent(params (string Name, string Value)[] fields)
        {
            _fields = fields.Select(pair => new KeyValuePair<string, string>(pair.Name, pair.Value)).ToArray();
        }

        public string EventTag => GetType().Name;

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        /// <summary>
        /// True if any field, AppName and AppVersion included, is null or empty, so an event that
        /// was never stamped counts as incomplete.
        /// </summary>
        public bool HasIncompleteData => EventData.Any(pair => string.IsNullOrEmpty(pair.Value));

        /// <summary>
        /// Builds a new list on each read, so edits to the returned list are lost, and each read
        /// reflects AppName and AppVersion as they are at that moment.
        /// </summary>
        public List<KeyValuePair<string, string>> EventData => new List<KeyValuePair<string, string>>(_fields)
        {
            new KeyValuePair<string, string>("AppName", AppName),
            new KeyValuePair<string, string>("AppVersion", AppVersion)
        };
    }
}
