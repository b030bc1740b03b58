using System;
using System.IO;
using System.Threading;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Interop;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Update.Operations.Domain
{
    public delegate void InventoryScanProgress(int total, int completed);

    /// <summary>
    /// Runs the inventory collector and reads its inventory (Inventory.xml in the data folder).
    /// </summary>
    public static class InventoryDomain
    {
        private const string INVENTORY_FILE_NAME = "Inventory.xml";
        private const string ARCHIVED_INVENTORY_FILE_NAME = "Inventory.archived.xml";
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(InventoryDomain));

        /// <summary>
        /// Collects a fresh inventory for the calls that follow.
        /// </summary>
        public static void UpdateInventoryCollector(string appName, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            Collect(cancellationToken, null);
        }

        /// <summary>
        /// The inventory file, collected first when there is none. Throws OperationCanceledException
        /// when canceled.
        /// </summary>
        public static string GetLatestInventoryXmlFile(string appName, ProxyInfo proxy, CancellationToken cancellationToken, InventoryScanProgress progress)
        {
            var file = XmlStore.DataPath(INVENTORY_FILE_NAME);
            return File.Exists(file) ? file : Collect(cancellationToken, progress);
        }

        /// <summary>
        /// A fresh inventory, or the last one collected when useExisting is set.
        /// </summary>
        public static Inventory GetInventory(string appName, ProxyInfo proxy, CancellationToken cancellationToken, InventoryScanProgress progress, bool useExisting)
        {
            var file = useExisting ? GetLatestInventoryXmlFile(appName, proxy, cancellationToken, progress) : Collect(cancellationToken, progress);
            return XmlSerialized.LoadFromFile<Inventory>(file);
        }

        /// <summary>
        /// Null when no inventory can be had.
        /// </summary>
        public static string GetSystemIdFromInventory(string appName, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            try
            {
                return GetInventory(appName, proxy, cancellationToken, null, true).SystemId;
            }
            catch (Exception ex)
            {
                _Logger.Error("Cannot read the system ID from the inventory.", ex);
                return null;
            }
        }

        /// <summary>
        /// Sets the last inventory aside, so the next one is collected anew.
        /// </summary>
        public static void ArchiveInventoryXmlFile()
        {
            var file = XmlStore.DataPath(INVENTORY_FILE_NAME);
            if (File.Exists(file))
            {
                var archived = XmlStore.DataPath(ARCHIVED_INVENTORY_FILE_NAME);
                File.Delete(archived);
                File.Move(file, archived);
            }
        }

        private static string Collect(CancellationToken cancellationToken, InventoryScanProgress progress)
        {
            var file = XmlStore.DataPath(INVENTORY_FILE_NAME);
            _Logger.Debug(string.Format("Collecting inventory into [{0}]", file));
            InventoryCollector.Collect(file, (total, completed) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(total, completed);
            });
            return file;
        }
    }
}
