using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common.Model;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update.Operations
{
    public enum UpdateOperationType
    {
        GetPdkUpdates,
        GetPdkUpdatesIgnoreCustomLists
    }
}

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common.Model
{
    public enum ClientCatalogType
    {
        /// <summary>The system's own catalog, found through the index catalog.</summary>
        Pdk,
        Isv,
        /// <summary>A catalog the caller names.</summary>
        Custom
    }
}

namespace Torritix.Obviria.Update.Operations.Domain.Models
{
    /// <summary>
    /// What an applicability check works on: the inventory, the catalogs fetched for it and where
    /// their files are downloaded from.
    /// </summary>
    public class LegacyDcuConfig
    {
        public string InventoryFilePath { get; set; }

        /// <summary>
        /// The catalog asked for: the caller's catalog URI or the index catalog setting.
        /// </summary>
        public string CatalogLocation { get; set; }

        public string PdkCatalogFilePath { get; set; }

        public string IsvCatalogFilePath { get; set; }

        public ClientCatalogType CatalogType { get; set; }

        public bool IgnoreCustomLists { get; set; }

        [XmlIgnore]
        public Uri BaseLocationUri { get; set; }

        [XmlElement("BaseLocationUri")]
        public string BaseLocation
        {
            get => BaseLocationUri?.AbsoluteUri;
            set => BaseLocationUri = value == null ? null : new Uri(value);
        }
    }

    public class LegacyDcuConfigParameters
    {
        public LegacyDcuConfigParameters(string inventoryFile, Uri catalogUri, string filterAppPath, bool ignoreCustomLists)
        {
            InventoryFile = inventoryFile;
            CatalogUri = catalogUri;
            FilterAppPath = filterAppPath;
            IgnoreCustomLists = ignoreCustomLists;
        }

        public string InventoryFile { get; }

        public Uri CatalogUri { get; }

        public string FilterAppPath { get; }

        /// <summary>
        /// Keep the updates the ignore list would leave out.
        /// </summary>
        public bool IgnoreCustomLists { get; }
    }

    /// <summary>
    /// What a cached result was computed for; a different one makes the cache dirty.
    /// </summary>
    public class ApplicabilityCacheConfig
    {
        public LegacyDcuConfig LegacyDcuConfig { get; set; }

        public string CatalogsPath { get; set; }
    }

    public class ApplicabilityCacheData
    {
        public ApplicabilityCacheData(List<TorritixUpdatePackageInfo> packages, PluginManager localPluginManager, Dictionary<Guid, ComponentRequestInfo> pluginRequestInfo, List<IsvDevice> isvDevices)
        {
            TorritixUpdatePackageInfoList = packages;
            LocalPluginManager = localPluginManager;
            ComponentRequestInfoDictionary = pluginRequestInfo;
            IsvDevicesList = isvDevices;
        }

        public List<TorritixUpdatePackageInfo> TorritixUpdatePackageInfoList { get; }

        public PluginManager LocalPluginManager { get; }

        public Dictionary<Guid, ComponentRequestInfo> ComponentRequestInfoDictionary { get; }

        public List<IsvDevice> IsvDevicesList { get; }
    }

    /// <summary>
    /// A device of the inventory with a newer driver from its vendor; equal by ComponentId.
    /// </summary>
    public class IsvDevice
    {
        public string ComponentId { get; set; }

        public string Name { get; set; }

        public override bool Equals(object obj)
        {
            return obj is IsvDevice other && string.Equals(ComponentId, other.ComponentId, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ComponentId ?? "");
        }
    }
}
