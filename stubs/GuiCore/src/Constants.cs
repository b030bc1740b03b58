// Stands in for the constants of the vendor's shared GUI library.
namespace Torritix.GUI.Core.Constants
{
    public enum ApplicationErrorType
    {
        NORMAL,
        FATAL
    }

    /// <summary>
    /// The device category the side bar shows; Portable, the first, is the default.
    /// </summary>
    public enum SystemType
    {
        Portable,
        Tablet,
        Tower,
        AllInOne,
        Desktop
    }

    /// <summary>
    /// The WMI (SMBIOS) chassis codes the side bar tells apart; Undefined is no WMI code.
    /// </summary>
    public enum SystemChassisType : int
    {
        Undefined = 0,
        Desktop = 3,
        Low_Profile_Desktop = 4,
        Mini_Tower = 6,
        Tower = 7,
        Portable = 8,
        Laptop = 9,
        All_in_One = 13,
        Space_Saving = 15
    }
}
