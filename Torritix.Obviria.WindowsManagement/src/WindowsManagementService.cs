/*
 * Answers WCF queries by reading WMI instances and copying selected properties into the data
 * contracts. Each parameterless Get forwards to its selecting overload with that model's full
 * property list, and each overload copies a property only if its exact name is in the list.
 * Classes with one instance read the first one, and the operating system contract can also reboot
 * the machine.
 */
using System;
using System.Linq;
using Torritix.Obviria.FrameworkCore.WMI;

namespace Torritix.Obviria.WindowsManagement
{
    /// <summary>
    /// The "WindowsManagement.Principal" service: the WMI classes the desktop app reads.
    /// </summary>
    public class WindowsManagementService : IComputerSystem, IWin32_BIOS, IWin32_SystemEnclosure, IWin32_EncryptableVolume, IWin32_OperatingSystem
    {
        ComputerSystemModel IComputerSystem.Get()
        {
            // First throws InvalidOperationException when WMI returns no instance, and nothing
            // here catches it.
            return new ComputerSystemModel { Model = ComputerSystem.GetInstances().First().Model };
        }

        Win32_BIOSModel IWin32_BIOS.Get()
        {
            // Selects only SerialNumber, the one property this model carries.
            return ((IWin32_BIOS)this).Get(new[] { "SerialNumber" });
        }

        /// <summary>
        /// Only the properties named are filled.
        /// </summary>
        Win32_BIOSModel IWin32_BIOS.Get(string[] selectedProperties)
        {
            var bios = Win32_BIOS.GetInstances().First();
            // Contains compares names ordinally and case-sensitively, so "serialnumber" selects
            // nothing and SerialNumber stays null.
            return new Win32_BIOSModel { SerialNumber = selectedProperties.Contains("SerialNumber") ? bios.SerialNumber : null };
        }

        Win32_SystemEnclosureModel[] IWin32_SystemEnclosure.Get()
        {
            return ((IWin32_SystemEnclosure)this).Get(new[] { "ChassisTypes" });
        }

        /// <summary>
        /// Only the properties named are filled; chassis codes the model does not know are left out.
        /// </summary>
        Win32_SystemEnclosureModel[] IWin32_SystemEnclosure.Get(string[] selectedProperties)
        {
            // Example: codes 9 and 27 give only Laptop, because 27 has no member. When
            // "ChassisTypes" is not selected, the null becomes an empty array in the model.
            return Win32_SystemEnclosure.GetInstances().Select(enclosure => new Win32_SystemEnclosureModel
            {
                ChassisTypes = selectedProperties.Contains("ChassisTypes")
                    ? enclosure.ChassisTypes.Select(code => (Win32_SystemEnclosureModel.ChassisTypesValues)code)
                        .Where(type => Enum.IsDefined(typeof(Win32_SystemEnclosureModel.ChassisTypesValues), type)).ToArray()
                    : null
            }).ToArray();
        }

        Win32_EncryptableVolumeModel[] IWin32_EncryptableVolume.Get()
        {
            // Selects both volume properties, so the parameterless call fills the whole model.
            return ((IWin32_EncryptableVolume)this).Get(new[] { "DriveLetter", "ProtectionStatus" });
        }

        /// <summary>
        /// Only the properties named are filled.
        /// </summary>
        Win32_EncryptableVolumeModel[] IWin32_EncryptableVolume.Get(string[] selectedProperties)
        {
            // Returns one model per encryptable volume, in WMI's order, and an empty array when
            // there are no volumes.
            return Win32_EncryptableVolume.GetInstances().Select(volume => new Win32_EncryptableVolumeModel
            {
                DriveLetter = selectedProperties.Contains("DriveLetter") ? volume.DriveLetter : null,
                ProtectionStatus = selectedProperties.Contains("ProtectionStatus") ? volume.ProtectionStatus : (uint?)null
            }).ToArray();
        }

        Win32_OperatingSystemModel IWin32_OperatingSystem.Get()
        {
            return ((IWin32_OperatingSystem)this).Get(new[] { "Caption", "Version" });
        }

        /// <summary>
        /// Only the properties named are filled.
        /// </summary>
        Win32_OperatingSystemModel IWin32_OperatingSystem.Get(string[] selectedProperties)
        {
            var system = Win32_OperatingSystem.GetInstances().First();
            return new Win32_OperatingSystemModel
            {
                Caption = selectedProperties.Contains("Caption") ? system.Caption : null,
                Version = selectedProperties.Contains("Version") ? system.Version : null
            };
        }

        void IWin32_OperatingSystem.Reboot()
        {
            // Reboots through the first operating-system instance; the result of that call is not
            // checked here.
            Win32_OperatingSystem.GetInstances().First().Reboot();
        }
    }
}
