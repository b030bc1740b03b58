/*
 * Declares a WCF service contract that reads the operating system model, in full or for selected
 * properties, and exposes a reboot operation.
 */
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;



namespace Torritix.Obviria.WindowsManagement
{
    [ServiceContract(Namespace = "Torritix.WindowsManagement")]
    public interface IWin32_OperatingSystem
    {

        [OperationContract(Name = "GetAllProperties")]
        Win32_OperatingSystemModel Get();

        [OperationContract(Name = "GetForProperties")]
        Win32_OperatingSystemModel Get(string[] selectedProperties);

        /// <summary>
        /// IsOneWay is left at its default of false, so callers still wait for a reply message even
        /// though nothing is returned.
        /// </summary>
        [OperationContract(Name = "Reboot")]
        void Reboot();

    }

}
