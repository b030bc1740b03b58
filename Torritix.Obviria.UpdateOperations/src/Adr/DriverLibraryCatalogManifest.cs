using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.XmlModels.ADR
{
    /// <summary>
    /// DriverPackCatalog.xml: where the driver libraries are and which system each is for.
    /// </summary>
    public class DriverLibraryCatalogManifest
    {
        /// <summary>
        /// Host and path without a scheme, e.g. "downloads.vendor.example/drivers/".
        /// </summary>
        [XmlAttribute]
        public string BaseLocation { get; set; }

        [XmlElement("DriverPackage")]
        public List<DriverPackage> DriverPackages { get; set; } = new List<DriverPackage>();

        /// <summary>
        /// The package for the inventory's system, null when there is none.
        /// </summary>
        public DriverPackage GetDriverPackageBySystem(Inventory inventory)
        {
            return DriverPackages.FirstOrDefault(p => string.Equals(p.SystemId, inventory.SystemId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class DriverPackage
    {
        [XmlAttribute]
        public string SystemId { get; set; }

        /// <summary>
        /// The cab's location relative to the catalog's base location.
        /// </summary>
        [XmlAttribute]
        public string Path { get; set; }

        [XmlAttribute]
        public string Md5HashValue { get; set; }

        [XmlAttribute]
        public string ReleaseID { get; set; }

        [XmlAttribute]
        public string DriverCabFileName { get; set; }

        [XmlAttribute]
        public string TorritixVersion { get; set; }

        [XmlAttribute]
        public string ReleaseDate { get; set; }

        [XmlAttribute]
        public long Size { get; set; }
    }
}
