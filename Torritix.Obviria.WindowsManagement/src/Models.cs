/*
 * Data contracts that the WMI service sends over WCF, each holding a subset of one WMI class's
 * properties. All share one namespace so that both ends match. Properties a caller did not select
 * arrive as null, except ChassisTypes, which its setter turns into an empty array.
 */
using System.Runtime.Serialization;

namespace Torritix.Obviria.WindowsManagement
{
    /// <summary>
    /// Win32_ComputerSystem as the service returns it.
    /// </summary>
    [DataContract(Namespace = "Torritix.WindowsManagement")]
    public class ComputerSystemModel
    {
        [DataMember]
        public string Model { get; set; }
    }

    [DataContract(Namespace = "Torritix.WindowsManagement")]
    public class Win32_BIOSModel
    {
        [DataMember]
        public string SerialNumber { get; set; }
    }

    [DataContract(Namespace = "Torritix.WindowsManagement")]
    public class Win32_SystemEnclosureModel
    {
        /// <summary>
        /// The SMBIOS chassis codes that WMI reports.
        /// </summary>
        [DataContract(Namespace = "Torritix.WindowsManagement")]
        public enum ChassisTypesValues
        {
            /// <summary>
            /// Each member is numbered with its code, so a raw code casts straight to a member.
            /// Codes 25 to 29 have no member, and the service uses Enum.IsDefined to filter such
            /// codes out.
            /// </summary>
            [EnumMember] Other = 1,
            [EnumMember] Unknown = 2,
            [EnumMember] Desktop = 3,
            [EnumMember] Low_Profile_Desktop = 4,
            [EnumMember] Pizza_Box = 5,
            [EnumMember] Mini_Tower = 6,
            [EnumMember] Tower = 7,
            [EnumMember] Portable = 8,
            [EnumMember] Laptop = 9,
            [EnumMember] Notebook = 10,
            [EnumMember] Hand_Held = 11,
            [EnumMember] Docking_Station = 12,
            [EnumMember] All_in_One = 13,
            [EnumMember] Sub_Notebook = 14,
            [EnumMember] Space_Saving = 15,
            [EnumMember] Lunch_Box = 16,
            [EnumMember] Main_System_Chassis = 17,
            [EnumMember] Expansion_Chassis = 18,
            [EnumMember] SubChassis = 19,
            [EnumMember] Bus_Expansion_Chassis = 20,
            [EnumMember] Peripheral_Chassis = 21,
            [EnumMember] Storage_Chassis = 22,
            [EnumMember] Rack_Mount_Chassis = 23,
            [EnumMember] Sealed_Case_PC = 24,
            [EnumMember] Tablet = 30,
            [EnumMember] Convertible = 31,
            [EnumMember] Detachable = 32
        }

        /// <summary>
        /// Starts empty, so a newly built model never reports null.
        /// </summary>
        private ChassisTypesValues[] _chassisTypes = new ChassisTypesValues[0];

        /// <summary>
        /// Never null: an enclosure without codes has an empty array.
        /// </summary>
        [DataMember]
        public ChassisTypesValues[] ChassisTypes
        {
            get => _chassisTypes;
            // A null assignment, which the service makes when ChassisTypes is not selected, is
            // stored as an empty array.
            set => _chassisTypes = value ?? new ChassisTypesValues[0];
        }
    }

    [DataContract(Namespace = "Torritix.WindowsManagement")]
    public class Win32_EncryptableVolumeModel
    {
        /// <summary>
        /// DriveLetter and ProtectionStatus are null when the caller did not select them.
        /// </summary>
        [DataMember]
        public string DriveLetter { get; set; }

        /// <summary>
        /// As WMI reports it: 0 when protection is off, 1 when it is on.
        /// </summary>
        [DataMember]
        public uint? ProtectionStatus { get; set; }
    }

    [DataContract(Namespace = "Torritix.WindowsManagement")]
    public class Win32_OperatingSystemModel
    {
        [DataMember]
        public string Caption { get; set; }

        /// <summary>
        /// Left null when not selected, so a caller cannot tell an unselected property from one
        /// that WMI left empty.
        /// </summary>
        [DataMember]
        public string Version { get; set; }
    }
}
