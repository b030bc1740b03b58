/*
 * Keeps one applicability result per catalog type across runs. The manager hands out a single
 * ApplicabilityCache per type. Each cache persists its packages, ISV devices, plugin requests and
 * timestamp, together with the configuration they were computed for, through a StoredConfig file.
 * GetData rebuilds its in-memory view only when the stored object changes, while SetData saves the
 * file and replaces that view. Callers ask IsEmptyExpiredOrDirty whether to recompute, then hand
 * the new result to SetData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update.Operations.Domain
{
    public enum CacheCatalogType
    {
        Pdk,
        Isv
    }

    public static class ApplicabilityCachesManager
    {
        private static readonly Dictionary<CacheCatalogType, ApplicabilityCache> _Caches = new Dictionary<CacheCatalogType, ApplicabilityCache>();

        public static ApplicabilityCache GetCacheInstance(CacheCatalogType type)
        {
            // The lock guards lazy creation, so concurrent callers asking for the same type get
            // the same instance.
            lock (_Caches)
            {
                if (!_Caches.TryGetValue(type, out var cache))
                {
                    cache = _Caches[type] = new ApplicabilityCache(type);
                }

                return cache;
            }
        }
    }

    /// <summary>
    /// The last applicability result of one catalog type, kept in ApplicabilityCache{type}.xml in
    /// the data folder with the configuration it was computed for; the local plugins stay in memory.
    /// </summary>
    public class ApplicabilityCache
    {
        private static readonly TimeSpan Expiry = TimeSpan.FromHours(1);

        private readonly StoredConfig<ApplicabilityCacheFile> _Store;
        private ApplicabilityCacheFile _file;
        private ApplicabilityCacheData _data;

        internal ApplicabilityCache(CacheCatalogType type)
        {
            _Store = new StoredConfig<ApplicabilityCacheFile>($"ApplicabilityCache{type}.xml");
        }

        /// <summary>
        /// When the data was computed (the last check for updates); MinValue when never.
        /// </summary>
        public DateTime Timestamp => _Store.Value.Timestamp;

        public ApplicabilityCacheData GetData()
        {
            lock (this)
            {
                var file = _Store.Value;
                // _data is rebuilt only when _Store.Value yields an object other than the one last
                // seen, so data set by SetData, plugin manager included, is kept until the store
                // changes.
                if (!ReferenceEquals(file, _file))
                {
                    _file = file;
                    // A file whose Config was never set counts as empty, and loaded data has no
                    // local plugin manager. ToDictionary throws on a repeated PluginId; SetData
                    // writes from a dictionary, so its keys are unique.
                    _data = file.Config == null ? null : new ApplicabilityCacheData(file.Packages, null, file.PluginRequests.ToDictionary(entry => entry.PluginId, entry => entry.Info), file.IsvDevices);
                }

                return _data;
            }
        }

        public bool IsEmpty()
        {
            return GetData() == null;
        }

        public bool IsEmptyExpiredOrDirty(ApplicabilityCacheConfig config)
        {
            lock (this)
            {
                // IsEmpty runs first and sets _file, so _file.Config is non-null by the time it is
                // compared. Example: data stored at 10:00 is expired at 11:01. Configurations are
                // compared by their XML text, so equal values held in separate objects count as
                // clean.
                return IsEmpty() || DateTime.Now - Timestamp > Expiry || ToXml(config) != ToXml(_file.Config);
            }
        }

        public void SetData(ApplicabilityCacheConfig config, ApplicabilityCacheData data)
        {
            lock (this)
            {
                var file = _Store.Value;
                file.Timestamp = DateTime.Now;
                file.Config = config;
                file.Packages = data.TorritixUpdatePackageInfoList;
                file.IsvDevices = data.IsvDevicesList;
                // A null plugin dictionary is stored as an empty list, which keeps GetData's
                // ToDictionary working.
                file.PluginRequests = data.ComponentRequestInfoDictionary?.Select(pair => new PluginRequestEntry { PluginId = pair.Key, Info = pair.Value }).ToList() ?? new List<PluginRequestEntry>();
                _Store.Save();
                // Set after saving so GetData sees the same object and returns this data, with its
                // plugin manager, without rebuilding it.
                _file = file;
                _data = data;
            }
        }

        private static string ToXml(ApplicabilityCacheConfig config)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(ApplicabilityCacheConfig)).Serialize(writer, config);
                return writer.ToString();
            }
        }
    }

    public class ApplicabilityCacheFile
    {
        public DateTime Timestamp { get; set; }

        public ApplicabilityCacheConfig Config { get; set; }

        public List<TorritixUpdatePackageInfo> Packages { get; set; }

        public List<IsvDevice> IsvDevices { get; set; }

        /// <summary>
        /// The initializer gives an empty list when no plugin requests are set.
        /// </summary>
        public List<PluginRequestEntry> PluginRequests { get; set; } = new List<PluginRequestEntry>();
    }

    public class PluginRequestEntry
    {
        public Guid PluginId { get; set; }

        public ComponentRequestInfo Info { get; set; }
    }
}
