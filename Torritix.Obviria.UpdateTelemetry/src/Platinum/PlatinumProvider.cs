/*
 * Sends update and download telemetry events through a QueueMessageClient that is built from a
 * PlatinumConfiguration and started in the constructor. Each Send overload is async void, so the
 * caller cannot await it and gets control back at the first await. An event flagged as incomplete
 * is rejected by throwing inside the method's own try block, so the rejection and any client
 * failure both end in one Info log entry and never reach the caller. SdkExceptionHandler receives
 * exceptions reported by the client: it stops scheduling on a folder path error, or rebuilds the
 * client without a proxy on proxy errors.
 */
using System;
using System.Diagnostics;
using Torritix.Obviria.Logger;
using Torritix.Obviria.UpdateTelemetry.Telemetry;
using Torritix.Pla.P1.MessageClient;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Quartz;

namespace Torritix.Obviria.UpdateTelemetry.Platinum
{
    /// <summary>
    /// Provider for platinum specific events.
    /// </summary>
    public class PlatinumProvider : ITelemetryProvider
    {
        /// <summary>
        /// Message for the MissingMemberException thrown, and logged, by every Send overload when
        /// the event reports HasIncompleteData.
        /// </summary>
        private const string IncompleteMessage = "Cannot send incomplete message.";

        /// <summary>
        /// Not readonly because SdkExceptionHandler swaps in a new client after a proxy reset;
        /// every method after that uses the replacement instance.
        /// </summary>
        private QueueMessageClient _client;
        /// <summary>
        /// Kept so the proxy handler can clear UserProxy and request a new client with every other
        /// setting unchanged.
        /// </summary>
        private readonly MessageClientConfiguration _clientConfiguration;

        /// <summary>
        /// Gets the Logger singleton.
        /// </summary>
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(LogManager));

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatinumProvider"/> class.
        /// </summary>
        /// <param name="config">The PlatinumConfiguration object</param>
        public PlatinumProvider(PlatinumConfiguration config)
        {
            // Copies the plain settings one by one; UserProxy is deliberately left out here and
            // only added by the check below.
            _clientConfiguration = new MessageClientConfiguration
            {
                FolderPath = config.FolderPath,
                ApiKey = config.ApiKey,
                ApplicationVersion = config.ApplicationVersion,
                SecretKey = config.SecretKey,
                Timeout = config.Timeout,
                WebSvcEndPoint = config.WebSvcEndPoint
            };

            // When the config has no proxy, UserProxy stays unset on the client configuration.
            if (config.UserProxy != null)
            {
                _clientConfiguration.UserProxy = new ProxySettings { Proxy = config.UserProxy };
            }

            // The exception handler is attached before ScheduleStart, so exceptions raised once
            // the scheduled work runs are routed to SdkExceptionHandler.
            _client = QueueMessageClient.GetInstance(_clientConfiguration);
            _client.ExceptionEvent += SdkExceptionHandler;
            _client.ScheduleStart();
        }

        /// <summary>
        /// Sends the UpdateStarted event.
        /// </summary>
        /// <param name="updateStarted">The event object</param>
        public async void Send(UpdateStarted updateStarted)
        {
            try
            {
                // The check sits inside the try so an incomplete event is never queued and the
                // caller sees no exception; only the Info log below records the
                // MissingMemberException.
                if (updateStarted.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                // ConfigureAwait(false) lets the rest of the method run on any thread, not the
                // caller's context; a fault from LogEventAsync lands in the catch below.
                await _client.LogEventAsync(updateStarted.EventTag, updateStarted.EventData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Every failure, including the incomplete-data rejection, is logged at Info level
                // with the exception attached, not rethrown.
                _Logger.Info("Eventing: Unable to send update started", ex);
            }
        }

        /// <summary>
        /// Sends the UpdateFailed event.
        /// </summary>
        /// <param name="updateFailed">The event object</param>
        public async void Send(UpdateFailed updateFailed)
        {
            try
            {
                // Same guard as the other overloads: incomplete data is turned into a logged
                // MissingMemberException and nothing is sent.
                if (updateFailed.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                await _client.LogEventAsync(updateFailed.EventTag, updateFailed.EventData).ConfigureAwait(false);

            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send update failed", ex);
            }
        }

        /// <summary>
        /// Sends the UpdateCompleted event.
        /// </summary>
        /// <param name="updateCompleted">The event object</param>
        public async void Send(UpdateCompleted updateCompleted)
        {
            try
            {
                if (updateCompleted.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                await _client.LogEventAsync(updateCompleted.EventTag, updateCompleted.EventData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send update completed", ex);
            }
        }

        /// <summary>
        /// Sends the Heartbeat event.
        /// </summary>
        public async void SendHeartbeat()
        {
            try
            {
                // No event object is passed, so there is no completeness check; the client builds
                // the heartbeat itself.
                await _client.HeartbeatAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send heartbeat", ex);
            }
        }

        /// <summary>
        /// Sends the DownloadStarted event.
        /// </summary>
        /// <param name="downloadStarted">The event object</param>
        public async void Send(DownloadStarted downloadStarted)
        {
            try
            {
                if (downloadStarted.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                // EventTag and EventData come straight from the event object; the provider adds no
                // fields of its own.
                await _client.LogEventAsync(downloadStarted.EventTag, downloadStarted.EventData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send download started", ex);
            }
        }

        /// <summary>
        /// Sends the DownloadCompleted event.
        /// </summary>
        /// <param name="downloadCompleted">The event object</param>
        public async void Send(DownloadCompleted downloadCompleted)
        {
            try
            {
                if (downloadCompleted.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                await _client.LogEventAsync(downloadCompleted.EventTag, downloadCompleted.EventData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send download completed", ex);
            }
        }

        /// <summary>
        /// Sends the DownloadFailed event.
        /// </summary>
        /// <param name="downloadFailed">The event object</param>
        public async void Send(DownloadFailed downloadFailed)
        {
            try
            {
                if (downloadFailed.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                await _client.LogEventAsync(downloadFailed.EventTag, downloadFailed.EventData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send download failed", ex);
            }
        }

        /// <summary>
        /// Sends the BiosUpdated event.
        /// </summary>
        /// <param name="biosUpdated">The event object</param>
        public async void Send(BiosUpdated biosUpdated)
        {
            try
            {
                if (biosUpdated.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                // Sent the same way as the update events; only the log text in the catch differs.
                await _client.LogEventAsync(biosUpdated.EventTag, biosUpdated.EventData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send BIOS updated", ex);
            }
        }

        /// <summary>
        /// Sends the RingIdAssigned event.
        /// </summary>
        /// <param name="ringIdAssigned">The event object</param>
        public async void Send(RingIdAssigned ringIdAssigned)
        {
            try
            {
                if (ringIdAssigned.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                // A failure here leaves no trace for the caller; only the log entry below records
                // it.
                await _client.LogEventAsync(ringIdAssigned.EventTag, ringIdAssigned.EventData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send ring id assigned", ex);
            }
        }

        /// <summary>
        /// Sends the ApplicationHeartbeat event.
        /// </summary>
        /// <param name="applicationHeartbeat">The event object</param>
        public async void Send(ApplicationHeartbeat applicationHeartbeat)
        {
            try
            {
                if (applicationHeartbeat.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                // ApplicationHeartbeat goes through LogEventAsync like any other event, separate
                // from SendHeartbeat's HeartbeatAsync call.
                await _client.LogEventAsync(applicationHeartbeat.EventTag, applicationHeartbeat.EventData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send application heartbeat", ex);
            }
        }

        /// <summary>
        /// Sends the ApplicationOneTimePing event.
        /// </summary>
        /// <param name="applicationOneTimePing">The event object</param>
        public async void Send(ApplicationOneTimePing applicationOneTimePing)
        {
            try
            {
                if (applicationOneTimePing.HasIncompleteData)
                {
                    throw new MissingMemberException(IncompleteMessage);
                }

                await _client.LogEventAsync(applicationOneTimePing.EventTag, applicationOneTimePing.EventData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _Logger.Info("Eventing: Unable to send application one time ping", ex);
            }
        }

        /// <summary>
        /// Unlike the Send overloads, this returns the client's Task directly, so the caller can
        /// await it and sees its exceptions.
        /// </summary>
        internal System.Threading.Tasks.Task OneTimePing()
        {
            return _client.OneTimePingAsync();
        }

        /// <summary>
        /// Stops scheduling but leaves the client undisposed; Dispose does both.
        /// </summary>
        internal void Stop()
        {
            _client.ScheduleStop();
        }

        /// <summary>
        /// Forwards to the client's Clear, the same call the proxy reset makes before getting a new
        /// instance.
        /// </summary>
        internal void ClearConfig()
        {
            _client.Clear();
        }

        private void SdkExceptionHandler(object sender, ExceptionReachedEventArgs ex)
        {
            // Exact type comparison, so a subclass of FolderPathException does not match and falls
            // through to the trace branch. The client is stopped but not rebuilt.
            if (ex.ExceptionDetails.GetType() == typeof(FolderPathException))
            {
                _client.ScheduleStop();
                Trace.WriteLine("Eventing folder path not found.");
            }

            else if (ex.ExceptionDetails.GetType() == typeof(ProxySettingException) ||
                     ex.ExceptionDetails.GetType() == typeof(JobExecutionException) &&
                     ex.ExceptionDetails.InnerException?.GetType() == typeof(SchedulerException) &&
                     ex.ExceptionDetails.InnerException.InnerException?.GetType() == typeof(ProxySettingException))
            {
                // Reached for a bare ProxySettingException or, because && binds tighter than ||, a
                // JobExecutionException wrapping a SchedulerException that wraps a
                // ProxySettingException. A missing inner exception makes ?. give null, which never
                // equals a type, so that chain simply fails.
                _client.ScheduleStop();
                _client.Clear();
                // Clearing the proxy on the shared configuration means the next instance is built
                // from the same settings, minus the proxy.
                _clientConfiguration.UserProxy = null;
                // The new instance needs its own subscription, since the one made in the
                // constructor belongs to the previous client, and it must be restarted to resume
                // sending.
                _client = QueueMessageClient.GetInstance(_clientConfiguration);
                _client.ExceptionEvent += SdkExceptionHandler;
                _client.ScheduleStart();
                Trace.WriteLine("Resetting proxy configuration.");
            }
            else
            {
                // Any other exception is only written to trace output; the client keeps running
                // unchanged.
                Trace.WriteLine(ex.ExceptionDetails);
            }
        }

        /// <summary>
        /// Stops scheduling before disposing, and acts on whichever client is current, which after
        /// a proxy reset is the rebuilt one.
        /// </summary>
        public void Dispose()
        {
            _client.ScheduleStop();
            _client.Dispose();
        }
    }

}
