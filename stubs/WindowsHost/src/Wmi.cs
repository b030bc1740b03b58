// Stand-in for the WMI classes Win32_ComputerSystem, Win32_BIOS and Win32_SystemEnclosure:
// their instances come from the machine description.
using System;
using System.Linq;
using System.Xml.Linq;
using Torritix.Obviria.Interop;

namespace Torritix.Obviria.FrameworkCore.WMI
{
    public sealed class ComputerSystem
    {
        private ComputerSystem(XElement element)
        {
            Model = (string)element.Attribute("Model");
        }

        public string Model { get; }

        public static ComputerSystem[] GetInstances()
        {
            return Machine.Root.Elements("ComputerSystem").Select(e => new ComputerSystem(e)).ToArray();
        }
    }

    public sealed class Win32_BIOS
    {
        private Win32_BIOS(XElement element)
        {
            SerialNumber = (string)element.Attribute("SerialNumber");
        }

        public string SerialNumber { get; }

        public static Win32_BIOS[] GetInstances()
        {
            return Machine.Root.Elements("BIOS").Select(e => new Win32_BIOS(e)).ToArray();
        }
    }

    public sealed class Win32_SystemEnclosure
    {
        private Win32_SystemEnclosure(XElement element)
        {
            ChassisTypes = ((string)element.Attribute("ChassisTypes") ?? "")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ushort.Parse)
                .ToArray();
        }

        /// <summary>
        /// The SMBIOS chassis codes.
        /// </summary>
        public ushort[] ChassisTypes { get; }

        public static Win32_SystemEnclosure[] GetInstances()
        {
            return Machine.Root.Elements("SystemEnclosure").Select(e => new Win32_SystemEnclosure(e)).ToArray();
        }
    }
}
