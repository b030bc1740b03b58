// Stand-in for the WMI classes Win32_ComputerSystem, Win32_BIOS, Win32_SystemEnclosure, Win32_EncryptableVolume
// and Win32_OperatingSystem: their instances come from the machine description. A reboot is a device action, so
// Win32_OperatingSystem.Reboot does not reboot: it records the request with its time in Reboots.xml in the data folder.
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

    public sealed class Win32_EncryptableVolume
    {
        private Win32_EncryptableVolume(XElement element)
        {
            DriveLetter = (string)element.Attribute("DriveLetter");
            // This stub gives only 0 or 1, and a volume without a ProtectionOn attribute makes the
            // whole GetInstances call throw. WMI's ProtectionStatus can also be 2 (unknown), for
            // example for a locked volume.
            ProtectionStatus = (bool)element.Attribute("ProtectionOn") ? 1u : 0u;
        }

        public string DriveLetter { get; }

        /// <summary>
        /// 0 when protection is off, 1 when it is on.
        /// </summary>
        public uint ProtectionStatus { get; }

        public static Win32_EncryptableVolume[] GetInstances()
        {
            return Machine.Root.Elements("EncryptableVolume").Select(e => new Win32_EncryptableVolume(e)).ToArray();
        }
    }

    public sealed class Win32_OperatingSystem
    {
        private Win32_OperatingSystem(XElement element)
        {
            Caption = (string)element.Attribute("Caption");
            Version = (string)element.Attribute("Version");
        }

        public string Caption { get; }

        public string Version { get; }

        public static Win32_OperatingSystem[] GetInstances()
        {
            return Machine.Root.Elements("OperatingSystem").Select(e => new Win32_OperatingSystem(e)).ToArray();
        }

        /// <summary>
        /// WMI's Reboot returns a result code. This stub returns nothing, and if the record cannot
        /// be written, the failure comes out as an exception.
        /// </summary>
        public void Reboot()
        {
            LocalSystem.Record("Reboots.xml", new XElement("Reboot", new XAttribute("Time", DateTime.Now)));
        }
    }
}
