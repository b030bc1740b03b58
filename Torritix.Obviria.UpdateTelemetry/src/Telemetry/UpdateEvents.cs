/*
 * Events for one package install: started, then either completed or failed. All are keyed by
 * session, update type, release and version.
 */
namespace Torritix.Obviria.UpdateTelemetry.Telemetry
{
    public class UpdateStarted : TelemetryEvent
    {
        public UpdateStarted(string sessionId, string updateType, string releaseId, string version)
            : base(("SessionId", sessionId), ("UpdateType", updateType), ("ReleaseId", releaseId), ("Version", version))
        {
        }
    }

    public class UpdateCompleted : TelemetryEvent
    {
        /// <summary>
        /// ExitCode is carried as text, so the caller formats the installer's result.
        /// </summary>
        public UpdateCompleted(string sessionId, string updateType, string releaseId, string version, string exitCode, string details)
            : base(("SessionId", sessionId), ("UpdateType", updateType), ("ReleaseId", releaseId), ("Version", version),
                ("ExitCode", exitCode), ("Details", details))
        {
        }
    }

    /// <summary>
    /// Has the same fields in the same order as UpdateCompleted; only the class name, used as the
    /// event tag, tells the two apart.
    /// </summary>
    public class UpdateFailed : TelemetryEvent
    {
        public UpdateFailed(string sessionId, string updateType, string releaseId, string version, string exitCode, string details)
            : base(("SessionId", sessionId), ("UpdateType", updateType), ("ReleaseId", releaseId), ("Version", version),
                ("ExitCode", exitCode), ("Details", details))
        {
        }
    }
}
