namespace Torritix.Obviria.Update
{
    /// <summary>
    /// Who asked for an operation: the client application and the calling member.
    /// </summary>
    public class OperationRequest
    {
        public OperationRequest(ApplicationInfo applicationInfo, string invocationName)
        {
            ApplicationInfo = applicationInfo;
            InvocationName = invocationName;
        }

        public ApplicationInfo ApplicationInfo { get; }

        public string InvocationName { get; }
    }

    /// <summary>
    /// What an operation returns; each operation has its own kind.
    /// </summary>
    public abstract class OperationResult
    {
    }

    public enum ProgressStage
    {
        PreProcessing,
        InventoryCollection,
        WaitingForInventory,
        IndexCatalog,
        InventoryGathering,
        DriverLibraryConsolidation,
        DriverLibraryDownload,
        DriverLibraryVerification,
        DriverExtraction,
        SystemRestore,
        DriverInstall
    }
}
