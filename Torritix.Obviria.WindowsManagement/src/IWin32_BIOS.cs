/*
 * Declares a WCF service contract that returns one BIOS model, either with every property filled
 * or with only the named properties.
 */
using System.ServiceModel;



namespace Torritix.Obviria.WindowsManagement
{
    [ServiceContract(Namespace = "Torritix.WindowsManagement")]
    public interface IWin32_BIOS
    {

        [OperationContract(Name = "GetAllProperties")]
        Win32_BIOSModel Get();

        /// <summary>
        /// WCF requires unique operation names within a contract, so the explicit Name values let
        /// these two overloads be exposed side by side.
        /// </summary>
        [OperationContract(Name = "GetForProperties")]
        Win32_BIOSModel Get(string[] selectedProperties);

    }

}
