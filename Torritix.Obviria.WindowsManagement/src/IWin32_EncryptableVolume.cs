/*
 * Declares a WCF service contract that returns an array of encryptable volume models, holding
 * either all properties or only the selected ones.
 */
using System.ServiceModel;



namespace Torritix.Obviria.WindowsManagement
{
    [ServiceContract(Namespace = "Torritix.WindowsManagement")]
    public interface IWin32_EncryptableVolume
    {

        [OperationContract(Name = "GetAllProperties")]
        Win32_EncryptableVolumeModel[] Get();

        [OperationContract(Name = "GetForProperties")]
        Win32_EncryptableVolumeModel[] Get(string[] selectedProperties);

    }

}
