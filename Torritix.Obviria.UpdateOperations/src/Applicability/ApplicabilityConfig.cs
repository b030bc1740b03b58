/*
 * Builds the LegacyDcuConfig objects that applicability checks run on. The caching-related
 * builders fill in only the inventory path, catalog location, catalog type and ignore flag. The
 * full builders also add the local path of a downloaded catalog, taken from the caller's catalog
 * URI or else looked up for the inventory's system in the index catalog. Downloads here use
 * CancellationToken.None, so they run to completion or failure. A failed download leaves the
 * catalog path null rather than throwing.
 */
using System;
using System.Linq;
using System.Threading;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common.Model;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.Update.XmlModels;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// Builds the configurations of the applicability checks, fetching the catalogs they need: the
    /// caller's catalog, else the one the index catalog names for the inventory's system.
    /// </summary>
    public static class ApplicabilityConfig
    {
        public static LegacyDcuConfig GetPdkUpdateConfig(string appName, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            var config = GetCachingRelatedPdkUpdateConfig(appName, proxy, parameters);
            // An explicit catalog URI skips the index catalog entirely; the index is downloaded
            // only when the caller gave none.
            var catalogUri = parameters.CatalogUri ?? GetSystemCatalogUri(appName, proxy, parameters.InventoryFile, system => system.PdkCatalog);

            if (catalogUri != null)
            {
                config.PdkCatalogFilePath = CatalogDomain.GetCatalog(catalogUri, appName, proxy, CancellationToken.None);
                if (config.PdkCatalogFilePath != null)
                {
                    config.BaseLocationUri = new Uri(catalogUri, XmlSerialized.LoadFromFile<PdkCatalog>(config.PdkCatalogFilePath).BaseLocation ?? "");
                }
            }

            return config;
        }

        public static LegacyDcuConfig GetMandatoryUpdatesConfig(string appName, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            return GetPdkUpdateConfig(appName, proxy, parameters);
        }

        public static LegacyDcuConfig GetIsvUpdateConfig(string appName, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            var config = GetCachingRelatedIsvUpdateConfig(appName, proxy, parameters);
            // ISV catalogs always come from the index, even when the caller named a PDK catalog.
            var catalogUri = GetSystemCatalogUri(appName, proxy, parameters.InventoryFile, system => system.IsvCatalog);

            if (catalogUri != null)
            {
                config.IsvCatalogFilePath = CatalogDomain.GetCatalog(catalogUri, appName, proxy, CancellationToken.None);
            }

            return config;
        }

        /// <summary>
        /// The configuration without inventory or catalogs: what a cached result depends on.
        /// </summary>
        public static LegacyDcuConfig GetCachingRelatedPdkUpdateConfig(string appName, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            // A caller-named catalog marks the config Custom, so cached results for it and for the
            // system catalog never compare equal.
            return NewConfig(parameters, parameters.CatalogUri == null ? ClientCatalogType.Pdk : ClientCatalogType.Custom);
        }

        public static LegacyDcuConfig GetCachingRelatedIsvUpdateConfig(string appName, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            return NewConfig(parameters, ClientCatalogType.Isv);
        }

        private static LegacyDcuConfig NewConfig(LegacyDcuConfigParameters parameters, ClientCatalogType type)
        {
            return new LegacyDcuConfig
            {
                InventoryFilePath = parameters.InventoryFile,
                CatalogLocation = parameters.CatalogUri?.AbsoluteUri ?? Settings.General.IndexCatalogUri,
                CatalogType = type,
                IgnoreCustomLists = parameters.IgnoreCustomLists
            };
        }

        private static Uri GetSystemCatalogUri(string appName, ProxyInfo proxy, string inventoryFile, Func<CatalogIndexEntry, string> catalog)
        {
            var indexPath = CatalogDomain.GetIndexCatalog(appName, proxy, CancellationToken.None);
            var index = indexPath == null ? null : CatalogDomain.GetCatalogInformationFromIndexCatalog(indexPath, appName, proxy, CancellationToken.None);
            // Loading the inventory throws when the file is missing or does not fit, whereas the
            // index failures above only yield null.
            var systemId = XmlSerialized.LoadFromFile<Inventory>(inventoryFile).SystemId;
            // System ids are compared exactly, case included.
            var system = index?.Systems.FirstOrDefault(entry => entry.SystemId == systemId);
            var path = system == null ? null : catalog(system);

            // The catalog path is relative to the index catalog URI; an unknown system or an empty
            // path gives null.
            return string.IsNullOrEmpty(path) ? null : new Uri(CatalogDomain.IndexCatalogUri, path);
        }
    }
}
