/*
 * Downloads catalogs into the configured catalogs folder and parses the index catalog. Failure is
 * reported by a null result and a log entry rather than an exception.
 */
using System;
using System.IO;
using System.Threading;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.Update.XmlModels;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// Fetches the catalogs into the catalogs folder.
    /// </summary>
    public static class CatalogDomain
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(CatalogDomain));

        /// <summary>
        /// Built from the setting on each access, so a changed setting applies to the next call.
        /// </summary>
        internal static Uri IndexCatalogUri => new Uri(Settings.General.IndexCatalogUri);

        public static string GetIndexCatalog(string appName, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            return GetCatalog(IndexCatalogUri, appName, proxy, cancellationToken);
        }

        public static CatalogIndex GetCatalogInformationFromIndexCatalog(string indexCatalogPath, string appName, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            try
            {
                return XmlSerialized.LoadFromFile<CatalogIndex>(indexCatalogPath);
            }
            catch (Exception ex)
            {
                _Logger.Error($"Reading index catalog '{indexCatalogPath}' failed", ex);
                // A missing or malformed index file yields null, which callers treat as no index.
                return null;
            }
        }

        /// <summary>
        /// Downloads a catalog; returns its local path, or null when the download fails.
        /// </summary>
        internal static string GetCatalog(Uri catalogUri, string appName, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Settings.General.CatalogsPath);
            var local = Path.Combine(Settings.General.CatalogsPath, Path.GetFileName(catalogUri.LocalPath));

            // No progress callback is given, and the request keeps its default timeouts.
            if (RemoteFile.Download(appName, catalogUri, local, proxy, cancellationToken, false, null))
            {
                return local;
            }

            _Logger.Warn($"Downloading catalog [{catalogUri}] failed");
            return null;
        }
    }
}
