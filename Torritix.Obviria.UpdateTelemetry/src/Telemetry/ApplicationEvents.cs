/*
 * Application-level events. Each class name becomes the event tag and each tuple a named field,
 * and the two classes without fields carry only AppName and AppVersion.
 */
namespace Torritix.Obviria.UpdateTelemetry.Telemetry
{
    public class BiosUpdated : TelemetryEvent
    {
        public BiosUpdated(string biosVersion, string releaseId)
            : base(("BiosVersion", biosVersion), ("ReleaseId", releaseId))
        {
        }
    }

    public class RingIdAssigned : TelemetryEvent
    {
        public RingIdAssigned(string ringId)
            : base(("RingId", ringId))
        {
        }
    }

    public class ApplicationHeartbeat : TelemetryEvent
    {
    }

    public class ApplicationOneTimePing : TelemetryEvent
    {
    }
}
