// Stands in for the vendor's telemetry SDK: events are queued as JSON files in the configured
// folder and a Quartz job posts them to WebSvcEndPoint, deleting each one once it is accepted.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;
using Torritix.Pla.P1.MessageClient.Exceptions;

namespace Torritix.Pla.P1.MessageClient
{
    public sealed class QueueMessageClient : IDisposable
    {
        private static readonly TimeSpan SendInterval = TimeSpan.FromMilliseconds(250);
        private static readonly object _InstanceLock = new object();
        private static readonly object _SendLock = new object();
        private static QueueMessageClient _Instance;

        private readonly MessageClientConfiguration _config;
        private readonly IWebProxy _proxy;
        private readonly object _schedulerLock = new object();
        private IScheduler _scheduler;

        private QueueMessageClient(MessageClientConfiguration config)
        {
            _config = config;
            var proxy = config.UserProxy?.Proxy;
            _proxy = proxy == null ? null : new UnbypassedProxy(proxy);
        }

        public event EventHandler<ExceptionReachedEventArgs> ExceptionEvent;

        /// <summary>
        /// The current client; a new one, built from <paramref name="config"/>, after Clear or Dispose.
        /// </summary>
        public static QueueMessageClient GetInstance(MessageClientConfiguration config)
        {
            lock (_InstanceLock)
            {
                return _Instance ?? (_Instance = new QueueMessageClient(config));
            }
        }

        public void ScheduleStart()
        {
            lock (_schedulerLock)
            {
                if (_scheduler != null)
                {
                    return;
                }

                _scheduler = new StdSchedulerFactory(new NameValueCollection
                {
                    ["quartz.scheduler.instanceName"] = "MessageClient-" + Guid.NewGuid().ToString("N"),
                    ["quartz.threadPool.maxConcurrency"] = "1"
                }).GetScheduler().GetAwaiter().GetResult();
                var job = JobBuilder.Create<SendJob>().Build();
                job.JobDataMap.Put(nameof(QueueMessageClient), this);
                _scheduler.ScheduleJob(job, TriggerBuilder.Create().StartNow()
                    .WithSimpleSchedule(s => s.WithInterval(SendInterval).RepeatForever()).Build()).GetAwaiter().GetResult();
                _scheduler.Start().GetAwaiter().GetResult();
            }
        }

        public void ScheduleStop()
        {
            IScheduler scheduler;
            lock (_schedulerLock)
            {
                scheduler = _scheduler;
                _scheduler = null;
            }

            scheduler?.Shutdown(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Forgets this client, so that GetInstance builds the next one from its configuration then.
        /// Queued events stay in the folder.
        /// </summary>
        public void Clear()
        {
            Interlocked.CompareExchange(ref _Instance, null, this);
        }

        /// <summary>
        /// Queues the event in the folder before returning.
        /// </summary>
        public Task LogEventAsync(string eventTag, List<KeyValuePair<string, string>> data)
        {
            Directory.CreateDirectory(_config.FolderPath);
            var path = Path.Combine(_config.FolderPath, $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}.json");
            using (var stream = File.Create(path + ".tmp"))
            {
                new DataContractJsonSerializer(typeof(QueuedEvent)).WriteObject(stream, new QueuedEvent { Tag = eventTag, Data = data });
            }

            // Written aside first, so that the sender never reads a half-written event.
            File.Move(path + ".tmp", path);

            return Task.CompletedTask;
        }

        public Task HeartbeatAsync()
        {
            return LogEventAsync("Heartbeat", new List<KeyValuePair<string, string>>());
        }

        public Task OneTimePingAsync()
        {
            return LogEventAsync("OneTimePing", new List<KeyValuePair<string, string>>());
        }

        public void Dispose()
        {
            ScheduleStop();
            Clear();
        }

        private void Raise(Exception exception)
        {
            ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(exception));
        }

        /// <summary>
        /// Posts the queued events oldest first.
        /// </summary>
        private void SendQueued()
        {
            lock (_SendLock)
            {
                string[] files;
                try
                {
                    files = Directory.CreateDirectory(_config.FolderPath).GetFiles("*.json").Select(f => f.FullName).OrderBy(f => f).ToArray();
                }
                catch (Exception ex)
                {
                    throw new FolderPathException("Eventing folder path not found: " + _config.FolderPath, ex);
                }

                foreach (var file in files)
                {
                    Post(File.ReadAllBytes(file));
                    File.Delete(file);
                }
            }
        }

        private void Post(byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create(_config.WebSvcEndPoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = _config.Timeout * 1000;
            request.Proxy = _proxy;
            request.Credentials = new NetworkCredential(_config.ApiKey, _config.SecretKey);
            try
            {
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                request.GetResponse().Dispose();
            }
            catch (WebException ex) when (_proxy != null && (ex.Status != WebExceptionStatus.ProtocolError ||
                (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.ProxyAuthenticationRequired))
            {
                throw new ProxySettingException("Sending through the proxy failed.", ex);
            }
        }

        /// <summary>
        /// The configured proxy for every address, loopback ones too, which WebProxy lets bypass it.
        /// </summary>
        private sealed class UnbypassedProxy : IWebProxy
        {
            private readonly WebProxy _proxy;

            public UnbypassedProxy(WebProxy proxy)
            {
                _proxy = proxy;
            }

            public ICredentials Credentials
            {
                get => _proxy.Credentials;
                set => _proxy.Credentials = value;
            }

            public Uri GetProxy(Uri destination) => _proxy.Address;

            public bool IsBypassed(Uri host) => false;
        }

        [DataContract]
        private sealed class QueuedEvent
        {
            [DataMember(Name = "tag")]
            public string Tag { get; set; }

            [DataMember(Name = "data")]
            public List<KeyValuePair<string, string>> Data { get; set; }
        }

        /// <summary>
        /// Reports a failed run: an unusable folder as it is, anything else, such as a
        /// ProxySettingException, as JobExecutionException(SchedulerException(cause)).
        /// </summary>
        private sealed class SendJob : IJob
        {
            public Task Execute(IJobExecutionContext context)
            {
                var client = (QueueMessageClient)context.MergedJobDataMap[nameof(QueueMessageClient)];
                try
                {
                    client.SendQueued();
                }
                catch (FolderPathException ex)
                {
                    client.Raise(ex);
                }
                catch (Exception ex)
                {
                    client.Raise(new JobExecutionException("Sending queued events failed.", new SchedulerException(ex.Message, ex)));
                }

                return Task.CompletedTask;
            }
        }
    }
}
