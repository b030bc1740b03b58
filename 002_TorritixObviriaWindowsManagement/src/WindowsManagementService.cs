using System;
using System.Linq;
using Torritix.Obviria.FrameworkCore.WMI;

namespace Torritix.Obviria.WindowsManagement
{
    /// <summary>
    /// The "WindowsManagement.Principal" service: the WMI classes the desktop app reads.
    /// </summary>
    public class WindowsManagementService : IComputerSystem, IWin32_BIOS, IWin32_SystemEnclosure
    {
        ComputerSystemModel IComputerSystem.Get()
        {
            return new ComputerSystemModel { Model = ComputerSystem.GetInstances().First().Model };
        }

        Win32_BIOSModel IWin32_BIOS.Get()
        {
            return ((IWin32_BIOS)this).Get(new[] { "SerialNumber" });
        }

        /// <summary>
        /// Only the properties named are filled.
        /// </summary>
        Win32_BIOSModel IWin32_BIOS.Get(string[] selectedProperties)
        {
            var bios = Win32_BIOS.GetInstances().First();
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
            return Win32_SystemEnclosure.GetInstances().Select(enclosure => new Win32_SystemEnclosureModel
            {
                ChassisTypes = selectedProperties.Contains("ChassisTypes")
                    ? enclosure.ChassisTypes.Select(code => (Win32_SystemEnclosureModel.ChassisTypesValues)code)
                        .Where(type => Enum.IsDefined(typeof(Win32_SystemEnclosureModel.ChassisTypesValues), type)).ToArray()
                    : null
            }).ToArray();
        }
    }
}
