/*
 * Sends telemetry events through PlatinumEventing, or a bare PlatinumProvider, to a LoopbackServer
 * that queues every request body in _received. The constructor points
 * Settings.General.TelemetryEndPoint at the server's "events" URL. Receive takes bodies, parses
 * each JSON body as XML and keys the events by tag. Positive checks wait up to five seconds per
 * event; negative checks wait one second and expect nothing. Dispose stops the server before
 * removing the data folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Torritix.Obviria.UpdateTelemetry.Platinum;
using Torritix.Obviria.UpdateTelemetry.Telemetry;
using Torritix.Obviria.UserSettings.Configuration;
using Xunit;

namespace Torritix.Tests
{
    /// <summary>
    /// Events go through PlatinumEventing, PlatinumProvider and the message client to a loopback listener.
    /// </summary>
    public class TelemetryTests : IDisposable
    {
        private const string Url = "http://dl.test/f.exe";
        private readonly TestData _data = new TestData();
        private readonly LoopbackServer _server;
        /// <summary>
        /// The listener's background loop adds bodies while the test thread waits on them with a
        /// timeout.
        /// </summary>
        private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

        public TelemetryTests()
        {
            _server = new LoopbackServer(context =>
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    _received.Add(reader.ReadToEnd());
                }
            });
            // Set before any provider is made; IncompleteEventIsRefused reads this value back for
            // its configuration.
            Settings.General.TelemetryEndPoint = new Uri(_server.BaseUri, "events").AbsoluteUri;
        }

        public void Dispose()
        {
            _server.Dispose();
            _data.Dispose();
        }

        [Fact]
        public void WithConsentEachOperationEventArrivesWithItsData()
        {
            using (var eventing = Eventing(true))
            {
                eventing.SendDownloadStartedEvent(Url, "f.exe", "R1");
                // The null hash appears as "N/A" in the DownloadFailed data, and the empty hash on
                // the next line does too.
                eventing.SendDownloadFailedEvent("DownloadError", null, "f.exe", "10", "R1", Url);
                eventing.SendDownloadCompletedEvent("f.exe", "", "R1", Url);
                eventing.SendUpdateStartedEvent("N/A", "Driver", "R1", "N/A");
                eventing.SendUpdateCompletedEvent("N/A", "Driver", "R1", "N/A", "0", "N/A");
                eventing.SendUpdateFailedEvent("N/A", "Driver", "R1", "N/A", "5", "N/A");
                // Events are keyed by tag, so the order they arrive in does not matter. AppName
                // and AppVersion from the PlatinumEventing constructor follow each event's own
                // fields.
                var events = Receive(6);
                const string App = ";AppName=DU;AppVersion=1.0";
                Assert.Equal($"Url={Url};File=f.exe;ReleaseId=R1" + App, events["DownloadStarted"]);
                Assert.Equal($"Error=DownloadError;Hash=N/A;File=f.exe;Size=10;ReleaseId=R1;Url={Url}" + App, events["DownloadFailed"]);
                Assert.Equal($"File=f.exe;Hash=N/A;ReleaseId=R1;Url={Url}" + App, events["DownloadCompleted"]);
                Assert.Equal("SessionId=N/A;UpdateType=Driver;ReleaseId=R1;Version=N/A" + App, events["UpdateStarted"]);
                Assert.Equal("SessionId=N/A;UpdateType=Driver;ReleaseId=R1;Version=N/A;ExitCode=0;Details=N/A" + App, events["UpdateCompleted"]);
                Assert.Equal("SessionId=N/A;UpdateType=Driver;ReleaseId=R1;Version=N/A;ExitCode=5;Details=N/A" + App, events["UpdateFailed"]);
            }
        }

        [Fact]
        public void WithoutConsentNothingIsSent()
        {
            using (var eventing = Eventing(false))
            {
                eventing.SendDownloadStartedEvent(Url, "f.exe", "R1");
                // A one-second wait with nothing taken stands for "not sent".
                Assert.False(_received.TryTake(out _, 1000));
            }
        }

        [Fact]
        public void IncompleteEventIsRefused()
        {
            // While this context is current, an exception from an async void method inside Send is
            // handed to Post and caught there instead of ending the process; the test then
            // requires that nothing was caught.
            var context = new CatchingContext();
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var config = new PlatinumConfiguration { WebSvcEndPoint = Settings.General.TelemetryEndPoint, FolderPath = Settings.General.TelemetryHoldingDirectory, Timeout = 5 };
                using (var provider = new PlatinumProvider(config))
                {
                    // The empty URL makes the event incomplete, so it must be neither posted nor
                    // throw.
                    provider.Send(new DownloadStarted("", "f.exe", "R1") { AppName = "DU", AppVersion = "1.0" });
                    Assert.False(_received.TryTake(out _, 1000));
                }
            }
            finally
            {
                // The previous context is restored before the assertion, so a failure doesn't
                // leave this context installed.
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            Assert.Null(context.Caught);
        }

        [Fact]
        public void FailingProxyIsDroppedAndEventsArrive()
        {
            // No one listens on a fresh free port, so the proxy connection fails and events must
            // still reach the server.
            using (var eventing = Eventing(true, new WebProxy($"http://127.0.0.1:{LoopbackServer.FreePort()}")))
            {
                eventing.SendDownloadStartedEvent(Url, "f.exe", "R1");
                Assert.Contains("DownloadStarted", Receive(1).Keys);
                // A second event checks that later sends also arrive after the proxy has failed.
                eventing.SendDownloadCompletedEvent("f.exe", "ab12", "R1", Url);
                Assert.Contains("DownloadCompleted", Receive(1).Keys);
            }
        }

        [Fact]
        public void UnusableHoldingFolderStopsTheClient()
        {
            var blocker = Path.Combine(_data.Folder, "blocker");
            // A file at this path makes blocker/Telemetry impossible to create as a folder.
            File.WriteAllText(blocker, "");
            Settings.General.TelemetryHoldingDirectory = Path.Combine(blocker, "Telemetry");
            var stopped = new TraceWaiter("Eventing folder path not found.");
            Trace.Listeners.Add(stopped);
            try
            {
                using (var eventing = Eventing(true))
                {
                    Assert.True(stopped.Seen.Wait(5000));
                    // Removing the blocker after the client has stopped shows that a later send
                    // does not make it try again.
                    File.Delete(blocker);
                    eventing.SendDownloadStartedEvent(Url, "f.exe", "R1");
                    Assert.False(_received.TryTake(out _, 1000));
                }
            }
            finally
            {
                Trace.Listeners.Remove(stopped);
            }
        }

        private static PlatinumEventing Eventing(bool consent, WebProxy proxy = null)
        {
            // The holding directory is read from settings at call time, so a test must change it
            // before calling.
            return new PlatinumEventing("DU", "1.0", Settings.General.TelemetryHoldingDirectory, proxy, consent, 5);
        }

        /// <summary>
        /// The posted events by tag, each with its data as "key=value;…".
        /// </summary>
        private Dictionary<string, string> Receive(int count)
        {
            var events = new Dictionary<string, string>();
            while (events.Count < count)
            {
                Assert.True(_received.TryTake(out var body, 5000), "event not received");
                // The JSON reader maps the body to XML: "tag" is a string element, and "data" is a
                // list of items, each with key and value children.
                var json = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(body), XmlDictionaryReaderQuotas.Max));
                // For DownloadStarted this gives
                // "Url=…;File=f.exe;ReleaseId=R1;AppName=DU;AppVersion=1.0"; a repeated tag
                // replaces the earlier entry.
                events[json.Element("tag").Value] = string.Join(";", json.Element("data").Elements()
                    .Select(pair => pair.Element("key").Value + "=" + pair.Element("value").Value));
            }

            return events;
        }

        /// <summary>
        /// Catches what an async void method throws, which it posts to its context.
        /// </summary>
        private sealed class CatchingContext : SynchronizationContext
        {
            public Exception Caught { get; private set; }

            /// <summary>
            /// Runs the callback inline on the posting thread instead of queueing it, so anything
            /// it throws is caught here; only the last exception is kept.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try
                {
                    d(state);
                }
                catch (Exception ex)
                {
                    Caught = ex;
                }
            }
        }

        private sealed class TraceWaiter : TraceListener
        {
            private readonly string _message;

            public TraceWaiter(string message)
            {
                _message = message;
            }

            /// <summary>
            /// Lets the test wait for the message with a timeout.
            /// </summary>
            public ManualResetEventSlim Seen { get; } = new ManualResetEventSlim();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                // Only a whole WriteLine equal to the message counts; Write calls are ignored.
                if (message == _message)
                {
                    Seen.Set();
                }
            }
        }
    }
}
