/*
 * WCF contract that exposes the computer system's model under the operation name GetAllProperties.
 */
using System.ServiceModel;



namespace Torritix.Obviria.WindowsManagement
{
    [ServiceContract(Namespace = "Torritix.WindowsManagement")]
    public interface IComputerSystem
    {

        [OperationContract(Name = "GetAllProperties")]
        ComputerSystemModel Get();

    }

}
