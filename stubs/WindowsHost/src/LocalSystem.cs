// Stand-in for the power status (GetSystemPowerStatus), BitLocker (Win32_EncryptableVolume), TPM (Win32_Tpm)
// and System Restore (SRSetRestorePoint) calls: answers come from the machine description, and restore
// points are recorded in RestorePoints.xml in the service's data folder.
using System;
using System.IO;
using System.Xml.Linq;
using Torritix.Obviria.Interop;

namespace Torritix.Obviria.FrameworkCore
{
    public static class LocalSystem
    {
        public static bool IsPowerAdapterConnected()
        {
            return Machine.Flag("Battery", "AdapterConnected");
        }

        public static bool IsBitLockerEnabled()
        {
            return Machine.Flag("EncryptableVolume", "ProtectionOn");
        }

        public static bool IsTrustedPlatformModuleUtilized()
        {
            return Machine.Flag("Tpm", "InUse");
        }

        /// <summary>
        /// Records a restore point with its description and time; false when it cannot be written.
        /// </summary>
        public static bool CreateSystemRestore(string description)
        {
            try
            {
                Record("RestorePoints.xml", new XElement("RestorePoint", new XAttribute("Description", description), new XAttribute("Time", DateTime.Now)));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the entry to the named record file in the service's data folder.
        /// </summary>
        internal static void Record(string fileName, XElement entry)
        {
            // The data folder as the service's stores find it (TORRITIX_DATA, else %ProgramData%).
            var folder = Environment.GetEnvironmentVariable("TORRITIX_DATA");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "UpdateService");
            }

            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, fileName);
            var entries = File.Exists(file) ? XElement.Load(file) : new XElement(entry.Name + "s");
            entries.Add(entry);
            entries.Save(file);
        }
    }
}
