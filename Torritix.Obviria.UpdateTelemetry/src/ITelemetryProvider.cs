using System;
using Torritix.Obviria.UpdateTelemetry.Telemetry;

namespace Torritix.Obviria.UpdateTelemetry
{
    /// <summary>
    /// Interface to send messages from the library to the service.
    /// </summary>
    public interface ITelemetryProvider : IDisposable
    {
        /// <summary>
        /// Sends UpdateStarted event.
        /// </summary>
        /// <param name="updateStarted">The UpdateStarted event object</param>
        void Send(UpdateStarted updateStarted);

        /// <summary>
        /// Sends UpdateFailed event.
        /// </summary>
        /// <param name="updateFailed">The UpdateFailed event object</param>
        void Send(UpdateFailed updateFailed);

        /// <summary>
        /// Sends UpdateCompleted event.
        /// </summary>
        /// <param name="updateCompleted">The UpdateCompleted event object</param>
        void Send(UpdateCompleted updateCompleted);

        /// <summary>
        /// Sends Heartbeat event.
        /// </summary>
        void SendHeartbeat();

        /// <summary>
        /// Sends DownloadStarted event.
        /// </summary>
        /// <param name="downloadStarted">The DownloadStarted event object</param>
        void Send(DownloadStarted downloadStarted);

        /// <summary>
        /// Sends DownloadCompleted event.
        /// </summary>
        /// <param name="downloadCompleted">The DownloadCompleted event object</param>
        void Send(DownloadCompleted downloadCompleted);

        /// <summary>
        /// Sends DownloadFailed event.
        /// </summary>
        /// <param name="downloadFailed">The DownloadFailed event object</param>
        void Send(DownloadFailed downloadFailed);

        /// <summary>
        /// Sends BiosUpdated event.
        /// </summary>
        /// <param name="biosUpdated">The BiosUpdated event object</param>
        void Send(BiosUpdated biosUpdated);

        /// <summary>
        /// Sends RingIdAssigned event.
        /// </summary>
        /// <param name="ringIdAssigned">The RingIdAssigned event object</param>
        void Send(RingIdAssigned ringIdAssigned);

        /// <summary>
        /// Sends ApplicationHeartbeat event.
        /// </summary>
        /// <param name="applicationHeartbeat">The ApplicationHeartbeat event object</param>
        void Send(ApplicationHeartbeat applicationHeartbeat);

        /// <summary>
        /// Sends ApplicationOneTimePing event.
        /// </summary>
        /// <param name="applicationOneTimePing">The ApplicationOneTimePing event object</param>
        void Send(ApplicationOneTimePing applicationOneTimePing);
    }
}
