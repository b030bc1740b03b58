using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.XmlModels.ADR
{
    /// <summary>
    /// Manifest.xml of a driver library: the models it is for and its drivers.
    /// </summary>
    public class DriverLibraryManifest
    {
        [XmlAttribute]
        public DateTime Timestamp { get; set; }

        [XmlElement("Model")]
        public List<string> Models { get; set; } = new List<string>();

        [XmlElement("Driver")]
        public List<ReleaseDriverInfo> Drivers { get; set; } = new List<ReleaseDriverInfo>();

        /// <summary>
        /// The drivers for devices in the inventory, with their folders made absolute under
        /// packagePath; null when the library is not for this model.
        /// </summary>
        public List<ReleaseDriverInfo> GetDriverReleases(string packagePath, Inventory inventory, string model)
        {
            if (!Models.Contains(model, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            var componentIds = new HashSet<string>(inventory.Devices.Select(d => d.ComponentId), StringComparer.OrdinalIgnoreCase);
            var drivers = Drivers.Where(d => d.ComponentIds.Any(componentIds.Contains)).ToList();
            foreach (var driver in drivers)
            {
                driver.DriverFilePath = Path.Combine(packagePath, driver.DriverFilePath.Replace('\\', Path.DirectorySeparatorChar));
            }

            return drivers;
        }
    }

    public class ReleaseDriverInfo
    {
        [XmlAttribute]
        public string DeviceDescription { get; set; }

        /// <summary>
        /// The driver's folder, relative to the library in the manifest.
        /// </summary>
        [XmlAttribute]
        public string DriverFilePath { get; set; }

        [XmlAttribute]
        public string ReleaseID { get; set; }

        [XmlAttribute]
        public string ReleaseType { get; set; }

        [XmlAttribute]
        public string VendorVersion { get; set; }

        [XmlAttribute]
        public string Category { get; set; }

        /// <summary>
        /// The hardware IDs of the devices the driver is for.
        /// </summary>
        [XmlElement("ComponentId")]
        public List<string> ComponentIds { get; set; } = new List<string>();
    }
}
