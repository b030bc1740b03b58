/*
 * XML-serialized shape of the collected inventory: the system ID and model as attributes, and one
 * Device element per device.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The system and its devices as the inventory collector reports them.
    /// </summary>
    public class Inventory
    {
        [XmlAttribute]
        public string SystemId { get; set; }

        [XmlAttribute]
        public string Model { get; set; }

        [XmlElement("Device")]
        public List<InventoryDevice> Devices { get; set; } = new List<InventoryDevice>();
    }

    public class InventoryDevice
    {
        /// <summary>
        /// Matched case-insensitively against each driver's ComponentIds in
        /// DriverLibraryManifest.GetDriverReleases.
        /// </summary>
        [XmlAttribute]
        public string ComponentId { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Version { get; set; }
    }
}
