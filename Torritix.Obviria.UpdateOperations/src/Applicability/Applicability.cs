/*
 * Decides which catalog updates apply to the machine. Catalog entries are filtered by the Hidden
 * flag, release date and ignore list, then each is paired with the first inventory device that has
 * a matching ComponentId and an older version. The matches are mapped into package infos whose
 * dependency links are limited to the other matched updates. ISV catalog devices go through the
 * same matching. Plugin updates are gathered separately: one per request group with an invalid
 * item, with each plugin's request info returned through an out dictionary. Catalogs and inventory
 * are read from disk on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Custom;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.Update.Plugin;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// A catalog entry and the inventory device it applies to.
    /// </summary>
    public class DeviceMatch<T> where T : CatalogEntry
    {
        public DeviceMatch(T entry, InventoryDevice device)
        {
            Entry = entry;
            Device = device;
        }

        public T Entry { get; }

        public InventoryDevice Device { get; }
    }

    /// <summary>
    /// Finds the catalog entries that apply to the inventory, and the plugins' updates.
    /// </summary>
    public static class Applicability
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Applicability));

        public static List<DeviceMatch<PdkCatalogUpdate>> GetPdkUpdates(LegacyDcuConfig config)
        {
            // DateTime.MaxValue lifts the release-date limit, so every non-hidden, non-ignored
            // applicable update is returned.
            return GetPdkUpdates(config, DateTime.MaxValue);
        }

        /// <summary>
        /// The listed updates released up to testDate.
        /// </summary>
        public static List<DeviceMatch<PdkCatalogUpdate>> GetPdkUpdates(LegacyDcuConfig config, DateTime testDate)
        {
            return MatchPdkCatalog(config, update => !update.Hidden && update.ReleaseDate <= testDate);
        }

        public static List<TorritixUpdatePackageInfo> GetHiddenUpdates(LegacyDcuConfig config)
        {
            // Hidden updates go through the same ignore list and device matching as listed ones,
            // only with the opposite Hidden test.
            return MapToTorritixUpdateComponentInfos(MatchPdkCatalog(config, update => update.Hidden), config.BaseLocationUri);
        }

        public static List<TorritixUpdatePackageInfo> MapToTorritixUpdateComponentInfos(List<DeviceMatch<PdkCatalogUpdate>> matches, Uri baseLocation)
        {
            // Dependencies are resolved only against this set of matches, so a required release
            // that did not match is dropped.
            var ids = matches.Select(match => match.Entry.ReleaseId).ToList();

            return matches.Select(match =>
            {
                var update = match.Entry;
                // Example: A requires B and C, and only A and B matched: A gets Requires [B], B
                // gets RequiredBy [A], and the two flags after Description are derived from these
                // counts.
                var dependencies = new UpdateDependencies
                {
                    Requires = update.Requires.Where(ids.Contains).ToList(),
                    RequiredBy = matches.Where(other => other.Entry.Requires.Contains(update.ReleaseId)).Select(other => other.Entry.ReleaseId).ToList()
                };

                // The download URI resolves the catalog's relative Path against the base location,
                // and the file name is the last segment of that Path. The trailing null leaves the
                // owning plugin unset, unlike the plugin packages below.
                return new TorritixUpdatePackageInfo(update.ReleaseId, update.ReleaseId, update.Name, update.VendorVersion, update.TorritixVersion,
                    update.ReleaseDate, update.Criticality, new ComponentType { Name = update.ComponentType }, new Category { Name = update.Category }, true,
                    update.IsIsvLocked, new Uri(baseLocation, update.Path), Path.GetFileName(update.Path), update.Size, update.HashValue,
                    update.HashAlgorithm, update.Description, dependencies, dependencies.Requires.Count > 0, dependencies.RequiredBy.Count > 0,
                    update.IsDockUpdate, update.IsRebootRequiredToContinue, update.ImportantInfoUrl, match.Device.ComponentId, match.Device.Version,
                    update.SharedModules, update.Certifications, null);
            }).ToList();
        }

        public static List<DeviceMatch<CatalogEntry>> GetIsvUpdates(LegacyDcuConfig config)
        {
            return Match(XmlSerialized.LoadFromFile<IsvCatalog>(config.IsvCatalogFilePath).Devices, config);
        }

        public static List<IsvDevice> MapToIsvReportDevice(List<DeviceMatch<CatalogEntry>> matches, Uri baseLocation, string appName, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            // Only the matched inventory device's ComponentId and Name are carried into the
            // report.
            return matches.Select(match => new IsvDevice { ComponentId = match.Device.ComponentId, Name = match.Device.Name }).ToList();
        }

        /// <summary>
        /// One update per request group that has files missing or changed, from every loaded plugin.
        /// </summary>
        public static List<TorritixUpdatePackageInfo> GetPluginUpdates(PluginManager globalPluginManager, PluginManager localPluginManager, string appName, ProxyInfo proxy, CancellationToken cancellationToken, out Dictionary<Guid, ComponentRequestInfo> pluginRequestInfo)
        {
            pluginRequestInfo = new Dictionary<Guid, ComponentRequestInfo>();
            var packages = new List<TorritixUpdatePackageInfo>();
            // A null manager counts as having no plugins, and global plugins are asked before
            // local ones.
            var hoods = (globalPluginManager?.PluginHoodList ?? new PluginHood[0]).Concat(localPluginManager?.PluginHoodList ?? new PluginHood[0]);

            foreach (var hood in hoods)
            {
                // Cancellation is thrown to the caller, not turned into a partial or empty result.
                cancellationToken.ThrowIfCancellationRequested();
                var info = hood.Plugin.GetComponentRequestInfo(hood.PluginContext);
                if (info == null)
                {
                    // A plugin with no request info gets neither packages nor an entry in
                    // pluginRequestInfo.
                    continue;
                }

                // Keyed by plugin id, so a plugin present in both managers keeps the info from the
                // later one, the local one.
                pluginRequestInfo[hood.Plugin.UniqueID] = info;
                // A group is offered as soon as any single item fails IsValid for the plugin's
                // context.
                foreach (var group in info.Groups.Where(group => group.RequestItemList.Any(item => !item.IsValid(hood.PluginContext))))
                {
                    _Logger.Info($"Plugin [{hood.Plugin.UniqueID}] requests update '{group.Name}'");
                    // The group's UniqueID serves as both ids, and the plugin's UniqueID as the
                    // last argument links the package back to its plugin.
                    packages.Add(new TorritixUpdatePackageInfo(group.UniqueID, group.UniqueID, group.Name, null, null, DateTime.Today, null,
                        new ComponentType { Name = "Plugin" }, Category.Application, false, false, null, null, 0, null, default, group.Description,
                        null, false, false, false, false, null, null, null, null, null, hood.Plugin.UniqueID));
                }
            }

            return packages;
        }

        private static List<DeviceMatch<PdkCatalogUpdate>> MatchPdkCatalog(LegacyDcuConfig config, Func<PdkCatalogUpdate, bool> filter)
        {
            // With IgnoreCustomLists set, the ignore list is not loaded at all. Otherwise its
            // release ids are removed from the catalog before matching.
            var ignored = config.IgnoreCustomLists ? new List<string>() : XmlStore.Load<IgnoreListData>(IgnoreList.FileName).Updates.Select(item => item.ReleaseId).ToList();
            var updates = XmlSerialized.LoadFromFile<PdkCatalog>(config.PdkCatalogFilePath).Updates;

            return Match(updates.Where(update => filter(update) && !ignored.Contains(update.ReleaseId)), config);
        }

        /// <summary>
        /// Entries whose ComponentId is a device of the inventory with an older (or, when not a
        /// version number, a different) version.
        /// </summary>
        private static List<DeviceMatch<T>> Match<T>(IEnumerable<T> entries, LegacyDcuConfig config) where T : CatalogEntry
        {
            var devices = XmlSerialized.LoadFromFile<Inventory>(config.InventoryFilePath).Devices;

            // Each entry yields at most one match, using the first device in inventory order that
            // fits. Entries with no fitting device are dropped.
            return entries
                .Select(entry => new DeviceMatch<T>(entry, devices.FirstOrDefault(device =>
                    entry.ComponentIds.Contains(device.ComponentId, StringComparer.OrdinalIgnoreCase) && IsOlder(device.Version, entry.VendorVersion))))
                .Where(match => match.Device != null)
                .ToList();
        }

        private static bool IsOlder(string installed, string offered)
        {
            // Versions are compared numerically when both parse, so installed 1.2.10 against
            // offered 1.10.0 counts as older. Otherwise any case-insensitive difference counts:
            // A03 against A04 applies, A04 against a04 does not, and installed 1.2 against offered
            // A01 applies.
            return Version.TryParse(installed, out var installedVersion) && Version.TryParse(offered, out var offeredVersion)
                ? installedVersion < offeredVersion
                : !string.Equals(installed, offered, StringComparison.OrdinalIgnoreCase);
        }
    }
}
