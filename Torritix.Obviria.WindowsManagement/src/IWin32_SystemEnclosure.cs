/*
 * Declares a WCF service contract that returns an array of system enclosure models, with all
 * properties or only those requested.
 */
using System.ServiceModel;



namespace Torritix.Obviria.WindowsManagement
{
    [ServiceContract(Namespace = "Torritix.WindowsManagement")]
    public interface IWin32_SystemEnclosure
    {

        [OperationContract(Name = "GetAllProperties")]
        Win32_SystemEnclosureModel[] Get();

        [OperationContract(Name = "GetForProperties")]
        Win32_SystemEnclosureModel[] Get(string[] selectedProperties);

    }

}
