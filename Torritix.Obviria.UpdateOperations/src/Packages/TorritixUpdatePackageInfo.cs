/*
 * Describes one update package in a shape XmlSerializer can read and write: catalog metadata,
 * download location and check data, install flags and dependency links. Identity rests on
 * Identifier, ReleaseId and PluginId alone, so list lookups such as the pending-install store's
 * RemoveAll with Contains find a stored package even after its other fields have changed.
 * SortOrder turns the category into a position in the install order.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// An applicable update package. Equal packages share Identifier, ReleaseId and PluginId;
    /// settable and parameterless for the XML stores.
    /// </summary>
    public class TorritixUpdatePackageInfo
    {
        /// <summary>
        /// Needed by XmlSerializer, which creates the object empty and then sets each public
        /// property.
        /// </summary>
        public TorritixUpdatePackageInfo()
        {
        }

        /// <summary>
        /// Stores each argument as given, so the caller and this object share the same lists and
        /// dependencies object; none is copied.
        /// </summary>
        public TorritixUpdatePackageInfo(string identifier, string releaseId, string name, string vendorVersion, string torritixVersion,
            DateTime releaseDate, string criticality, ComponentType componentType, Category category, bool isInventoryComponent,
            bool isIsvLocked, Uri downloadUri, string file, long fileSize, string hashValue, HashType hashAlgorithm, string description,
            UpdateDependencies dependencies, bool hasDependency, bool isDependency, bool isDockUpdate, bool isRebootRequiredToContinue,
            string importantInfoUrl, string componentIdMatchingInventory, string inventoryVersion, List<string> sharedModules,
            List<string> certifications, Guid? pluginId)
        {
            Identifier = identifier;
            ReleaseId = releaseId;
            Name = name;
            VendorVersion = vendorVersion;
            TorritixVersion = torritixVersion;
            ReleaseDate = releaseDate;
            Criticality = criticality;
            ComponentType = componentType;
            Category = category;
            IsInventoryComponent = isInventoryComponent;
            IsIsvLocked = isIsvLocked;
            DownloadUri = downloadUri;
            File = file;
            FileSize = fileSize;
            HashValue = hashValue;
            HashAlgorithm = hashAlgorithm;
            Description = description;
            Dependencies = dependencies;
            HasDependency = hasDependency;
            IsDependency = isDependency;
            IsDockUpdate = isDockUpdate;
            IsRebootRequiredToContinue = isRebootRequiredToContinue;
            ImportantInfoUrl = importantInfoUrl;
            ComponentIdMatchingInventory = componentIdMatchingInventory;
            InventoryVersion = inventoryVersion;
            SharedModules = sharedModules;
            Certifications = certifications;
            PluginId = pluginId;
        }

        public string Identifier { get; set; }

        public string ReleaseId { get; set; }

        public string Name { get; set; }

        public string VendorVersion { get; set; }

        public string TorritixVersion { get; set; }

        public DateTime ReleaseDate { get; set; }

        public string Criticality { get; set; }

        public ComponentType ComponentType { get; set; }

        public Category Category { get; set; }

        public bool IsInventoryComponent { get; set; }

        public bool IsIsvLocked { get; set; }

        /// <summary>
        /// Uri has no parameterless constructor, so XmlSerializer cannot handle it. The property is
        /// skipped here and written through DownloadUriText instead.
        /// </summary>
        [XmlIgnore]
        public Uri DownloadUri { get; set; }

        /// <summary>
        /// DownloadUri as stored in XML, since Uri itself cannot be.
        /// </summary>
        [XmlElement("DownloadUri")]
        public string DownloadUriText
        {
            // OriginalString keeps the text exactly as it was parsed, so saving and reloading
            // gives back the same string.
            get => DownloadUri?.OriginalString;
            // A relative or malformed address throws UriFormatException while the XML is read, and
            // a missing element leaves DownloadUri null.
            set => DownloadUri = value == null ? null : new Uri(value);
        }

        /// <summary>
        /// The package's file name in the catalog; the full local path once downloaded and verified.
        /// </summary>
        public string File { get; set; }

        public long FileSize { get; set; }

        public string HashValue { get; set; }

        public HashType HashAlgorithm { get; set; }

        public string Description { get; set; }

        public UpdateDependencies Dependencies { get; set; }

        public bool HasDependency { get; set; }

        public bool IsDependency { get; set; }

        public bool IsDockUpdate { get; set; }

        public bool IsRebootRequiredToContinue { get; set; }

        public string ImportantInfoUrl { get; set; }

        public string ComponentIdMatchingInventory { get; set; }

        public string InventoryVersion { get; set; }

        public List<string> SharedModules { get; set; }

        public List<string> Certifications { get; set; }

        /// <summary>
        /// Null when no plugin is involved, and two packages whose PluginId is null can still be
        /// equal.
        /// </summary>
        public Guid? PluginId { get; set; }

        /// <summary>
        /// Install order within a pass, from the category: others (drivers) first, then firmware,
        /// applications, BIOS.
        /// </summary>
        public int SortOrder => Category == Category.Firmware ? 1 : Category == Category.Application ? 2 : Category == Category.Bios ? 3 : 0;

        /// <summary>
        /// Compares the three keys as ordinal, case-sensitive strings and ignores Name, File, the
        /// versions and every other field, so two catalog entries with the same three keys count as
        /// one package.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is TorritixUpdatePackageInfo other && other.Identifier == Identifier && other.ReleaseId == ReleaseId && other.PluginId == PluginId;

        /// <summary>
        /// PluginId is left out, which keeps equal packages on equal hashes but makes packages that
        /// differ only by plugin collide. Example: Identifier and ReleaseId both "A" XOR to 0, as
        /// do both null.
        /// </summary>
        public override int GetHashCode() => (ReleaseId?.GetHashCode() ?? 0) ^ (Identifier?.GetHashCode() ?? 0);
    }

    /// <summary>
    /// The Identifiers a package requires and those of the packages that require it.
    /// </summary>
    public class UpdateDependencies
    {
        /// <summary>
        /// Starts empty rather than null, so a package built without dependency data can be checked
        /// with Count directly.
        /// </summary>
        public List<string> Requires { get; set; } = new List<string>();

        public List<string> RequiredBy { get; set; } = new List<string>();
    }
}
