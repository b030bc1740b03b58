using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Scheduler
{
    /// <summary>
    /// One-time events that the service acts on when they fall due.
    /// </summary>
    public interface IScheduler : IDisposable
    {
        /// <summary>
        /// Stores the event; null when it could not be stored.
        /// </summary>
        ScheduledEvent RegisterOneTimeEvent(string appName, uint category, DateTime dueTime);
    }

    public static class Scheduler
    {
        private static readonly object _Lock = new object();

        /// <summary>
        /// Opens the event store at the path (an XML file); it stays locked to this thread until
        /// the scheduler is disposed.
        /// </summary>
        public static IScheduler GetScheduler(string storageFullPath)
        {
            return new XmlScheduler(storageFullPath);
        }

        private sealed class XmlScheduler : IScheduler
        {
            private static readonly ILog _Logger = LogManager.GetLogger(typeof(Scheduler));
            private readonly string _StorageFullPath;

            public XmlScheduler(string storageFullPath)
            {
                _StorageFullPath = storageFullPath;
                Monitor.Enter(_Lock);
            }

            public ScheduledEvent RegisterOneTimeEvent(string appName, uint category, DateTime dueTime)
            {
                var scheduledEvent = new ScheduledEvent { AppName = appName, Category = category, DueTime = dueTime };
                try
                {
                    var store = XmlStore.Load<ScheduledEvents>(_StorageFullPath);
                    store.Events.Add(scheduledEvent);
                    XmlStore.Save(_StorageFullPath, store);
                    _Logger.Info($"Event [{category}] of '{appName}' scheduled at {dueTime}");
                    return scheduledEvent;
                }
                catch (Exception ex)
                {
                    _Logger.Error($"Cannot store the event in [{_StorageFullPath}]", ex);
                    return null;
                }
            }

            public void Dispose()
            {
                Monitor.Exit(_Lock);
            }
        }
    }

    [XmlRoot("Scheduler")]
    public class ScheduledEvents
    {
        [XmlElement("Event")]
        public List<ScheduledEvent> Events { get; set; } = new List<ScheduledEvent>();
    }

    public class ScheduledEvent
    {
        [XmlAttribute]
        public string AppName { get; set; }

        /// <summary>
        /// What to do when due, e.g. force a reboot or install the pending updates.
        /// </summary>
        [XmlAttribute]
        public uint Category { get; set; }

        [XmlAttribute]
        public DateTime DueTime { get; set; }
    }
}
