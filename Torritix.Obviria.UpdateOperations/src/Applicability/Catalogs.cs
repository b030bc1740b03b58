/*
 * XML shapes of the index, PDK and ISV catalogs, read with XmlSerializer. The index maps system
 * ids to relative catalog paths. Catalog entries carry ComponentIds and a VendorVersion, which
 * matching compares with inventory devices. Most scalar fields are attributes, and lists are
 * repeated elements directly under their parent, with no wrapping element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Operations.Domain.Models
{
    /// <summary>
    /// The index catalog: which systems have catalogs, and where (relative to the index).
    /// </summary>
    [XmlRoot("CatalogIndex")]
    public class CatalogIndex
    {
        /// <summary>
        /// Each System element directly under CatalogIndex becomes one entry; the list starts
        /// empty, so an index with no systems still yields a list.
        /// </summary>
        [XmlElement("System")]
        public List<CatalogIndexEntry> Systems { get; set; } = new List<CatalogIndexEntry>();

        /// <summary>
        /// Derived on each read and skipped by the serializer.
        /// </summary>
        [XmlIgnore]
        public List<string> SystemIds => Systems.ConvertAll(system => system.SystemId);
    }

    public class CatalogIndexEntry
    {
        [XmlAttribute]
        public string SystemId { get; set; }

        [XmlAttribute]
        public string PdkCatalog { get; set; }

        [XmlAttribute]
        public string IsvCatalog { get; set; }
    }

    /// <summary>
    /// A catalog entry that applies to an inventory device with one of its ComponentIds and an
    /// older version.
    /// </summary>
    public class CatalogEntry
    {
        /// <summary>
        /// Matching compares these case-insensitively with a device's ComponentId, and any one of
        /// them is enough.
        /// </summary>
        [XmlElement("ComponentId")]
        public List<string> ComponentIds { get; set; } = new List<string>();

        [XmlAttribute]
        public string VendorVersion { get; set; }
    }

    [XmlRoot("IsvCatalog")]
    public class IsvCatalog
    {
        [XmlElement("Device")]
        public List<CatalogEntry> Devices { get; set; } = new List<CatalogEntry>();
    }

    /// <summary>
    /// A system's catalog; update paths are relative to BaseLocation, itself relative to the catalog.
    /// </summary>
    [XmlRoot("PdkCatalog")]
    public class PdkCatalog
    {
        [XmlAttribute]
        public string BaseLocation { get; set; }

        [XmlElement("Update")]
        public List<PdkCatalogUpdate> Updates { get; set; } = new List<PdkCatalogUpdate>();
    }

    public class PdkCatalogUpdate : CatalogEntry
    {
        [XmlAttribute]
        public string ReleaseId { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string TorritixVersion { get; set; }

        /// <summary>
        /// Read as an xs:date with no time of day, and compared with the test date when listing
        /// updates.
        /// </summary>
        [XmlAttribute(DataType = "date")]
        public DateTime ReleaseDate { get; set; }

        [XmlAttribute]
        public string Criticality { get; set; }

        [XmlAttribute]
        public string ComponentType { get; set; }

        [XmlAttribute]
        public string Category { get; set; }

        /// <summary>
        /// Relative to the catalog's base location; its last segment becomes the package's file
        /// name.
        /// </summary>
        [XmlAttribute]
        public string Path { get; set; }

        [XmlAttribute]
        public long Size { get; set; }

        [XmlAttribute]
        public string HashValue { get; set; }

        /// <summary>
        /// The enum name is passed to HashAlgorithm.Create when verifying, so the attribute must
        /// spell one of the names, such as SHA256.
        /// </summary>
        [XmlAttribute]
        public HashType HashAlgorithm { get; set; }

        /// <summary>
        /// Mandatory updates that are not offered in the list.
        /// </summary>
        [XmlAttribute]
        public bool Hidden { get; set; }

        [XmlAttribute]
        public bool IsIsvLocked { get; set; }

        [XmlAttribute]
        public bool IsDockUpdate { get; set; }

        [XmlAttribute]
        public bool IsRebootRequiredToContinue { get; set; }

        [XmlAttribute]
        public string ImportantInfoUrl { get; set; }

        /// <summary>
        /// Carries no attribute marker, so it is read from a child element.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Release ids of other updates; only those matched in the same check become dependencies.
        /// </summary>
        [XmlElement("Requires")]
        public List<string> Requires { get; set; } = new List<string>();

        [XmlElement("SharedModule")]
        public List<string> SharedModules { get; set; } = new List<string>();

        [XmlElement("Certification")]
        public List<string> Certifications { get; set; } = new List<string>();
    }
}
