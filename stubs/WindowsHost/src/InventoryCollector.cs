// Stand-in for the hardware inventory collector: writes the machine description's system and devices
// as inventory XML (<Inventory SystemId Model><Device ComponentId Name Version/>...</Inventory>).
using System;
using System.Linq;
using System.Xml.Linq;

namespace Torritix.Obviria.Interop
{
    public static class InventoryCollector
    {
        /// <summary>
        /// Collects the inventory into the file; progress (may be null) gets (total, completed)
        /// per device, and a throwing progress stops the collection before the file is written.
        /// </summary>
        public static void Collect(string inventoryFile, Action<int, int> progress)
        {
            var machine = Machine.Root;
            var system = machine.Element("ComputerSystem");
            var devices = machine.Elements("Device").ToList();
            var inventory = new XElement("Inventory", system.Attribute("SystemId"), system.Attribute("Model"));
            for (var i = 0; i < devices.Count; i++)
            {
                inventory.Add(new XElement("Device", devices[i].Attributes()));
                progress?.Invoke(devices.Count, i + 1);
            }

            inventory.Save(inventoryFile);
        }
    }
}
