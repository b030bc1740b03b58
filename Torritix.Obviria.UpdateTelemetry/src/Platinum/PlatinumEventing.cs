/*
 * Turns update and download steps into telemetry events and passes them to a provider that is
 * built only when the user consents. Each send method first replaces empty arguments with "N/A",
 * then builds the event, stamps it with the application name and version through Stamp, and hands
 * it to the provider. Without consent the provider field stays null, and every call, Dispose
 * included, does nothing.
 */
using System;
using System.Net;
using Torritix.Obviria.UpdateTelemetry.Telemetry;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.Obviria.UpdateTelemetry.Platinum
{
    /// <summary>
    /// Sends the update operations' events when the user consents, and nothing otherwise.
    /// </summary>
    public sealed class PlatinumEventing : IDisposable
    {
        private const string NotAvailable = "N/A";

        private readonly string _applicationName;
        private readonly string _applicationVersion;
        /// <summary>
        /// Null when consent was refused, which is why each use goes through ?.
        /// </summary>
        private readonly ITelemetryProvider _provider;

        /// <summary>
        /// timeout is in seconds, as PlatinumConfiguration defines it, and secureLocation becomes
        /// the folder that holds events until they are sent.
        /// </summary>
        public PlatinumEventing(string applicationName, string applicationVersion, string secureLocation, WebProxy proxy, bool consent, int timeout = 60)
        {
            _applicationName = applicationName;
            _applicationVersion = applicationVersion;
            if (consent)
            {
                // The keys and endpoint are read from settings once, here, so later changes to
                // those settings do not reach this instance.
                _provider = new PlatinumProvider(new PlatinumConfiguration
                {
                    ApiKey = Settings.General.TelemetryApiKey,
                    SecretKey = Settings.General.TelemetrySecretKey,
                    ApplicationVersion = applicationVersion,
                    Timeout = timeout,
                    WebSvcEndPoint = Settings.General.TelemetryEndPoint,
                    UserProxy = proxy,
                    FolderPath = secureLocation
                });
            }
        }

        public void SendUpdateStartedEvent(string sessionId, string updateType, string releaseId, string version)
        {
            // With a null provider, ?. skips the whole call, so the event is never even
            // constructed.
            _provider?.Send(Stamp(new UpdateStarted(Na(sessionId), Na(updateType), Na(releaseId), Na(version))));
        }

        public void SendUpdateCompletedEvent(string sessionId, string updateType, string releaseId, string version, string exitCode, string details)
        {
            _provider?.Send(Stamp(new UpdateCompleted(Na(sessionId), Na(updateType), Na(releaseId), Na(version), Na(exitCode), Na(details))));
        }

        public void SendUpdateFailedEvent(string sessionId, string updateType, string releaseId, string version, string exitCode, string details)
        {
            _provider?.Send(Stamp(new UpdateFailed(Na(sessionId), Na(updateType), Na(releaseId), Na(version), Na(exitCode), Na(details))));
        }

        public void SendDownloadStartedEvent(string url, string file, string releaseId)
        {
            // Example: url null, file "a.exe" and releaseId "" give Url "N/A", File "a.exe" and
            // ReleaseId "N/A".
            _provider?.Send(Stamp(new DownloadStarted(Na(url), Na(file), Na(releaseId))));
        }

        public void SendDownloadFailedEvent(string error, string hash, string file, string size, string releaseId, string url)
        {
            _provider?.Send(Stamp(new DownloadFailed(Na(error), Na(hash), Na(file), Na(size), Na(releaseId), Na(url))));
        }

        public void SendDownloadCompletedEvent(string file, string hash, string releaseId, string url)
        {
            _provider?.Send(Stamp(new DownloadCompleted(Na(file), Na(hash), Na(releaseId), Na(url))));
        }

        public void Dispose()
        {
            _provider?.Dispose();
        }

        /// <summary>
        /// A null or empty value would make the event incomplete, which the provider refuses.
        /// </summary>
        private static string Na(string value) => string.IsNullOrEmpty(value) ? NotAvailable : value;

        /// <summary>
        /// Returns the instance it was given, so an event can be stamped and sent in one
        /// expression. It runs after construction because AppName and AppVersion are not
        /// constructor fields.
        /// </summary>
        private T Stamp<T>(T telemetryEvent) where T : ITelemetryEvent
        {
            telemetryEvent.AppName = Na(_applicationName);
            telemetryEvent.AppVersion = Na(_applicationVersion);
            return telemetryEvent;
        }
    }
}
