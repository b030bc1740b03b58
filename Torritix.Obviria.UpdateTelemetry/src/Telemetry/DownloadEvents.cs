/*
 * Events for one package download: started, failed and completed. Each carries its arguments as
 * named string fields in constructor order, with the class name as its tag.
 */
namespace Torritix.Obviria.UpdateTelemetry.Telemetry
{
    public class DownloadStarted : TelemetryEvent
    {
        public DownloadStarted(string url, string file, string releaseId)
            : base(("Url", url), ("File", file), ("ReleaseId", releaseId))
        {
        }
    }

    public class DownloadFailed : TelemetryEvent
    {
        /// <summary>
        /// Size is a string like every other field here, so the caller must format the number.
        /// </summary>
        public DownloadFailed(string error, string hash, string file, string size, string releaseId, string url)
            : base(("Error", error), ("Hash", hash), ("File", file), ("Size", size), ("ReleaseId", releaseId), ("Url", url))
        {
        }
    }

    public class DownloadCompleted : TelemetryEvent
    {
        public DownloadCompleted(string file, string hash, string releaseId, string url)
            : base(("File", file), ("Hash", hash), ("ReleaseId", releaseId), ("Url", url))
        {
        }
    }
}
