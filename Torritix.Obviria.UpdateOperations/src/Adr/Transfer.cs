namespace Torritix.Obviria.Transfer
{
    public enum TransferOperationStatus
    {
        InProgress,
        Completed
    }

    /// <summary>
    /// The state of a running download, as handed to its progress callback.
    /// </summary>
    public interface IFileTransferOperation
    {
        TransferOperationStatus TransferStatus { get; }

        long BytesTransferred { get; }

        /// <summary>
        /// -1 when the source does not tell its size.
        /// </summary>
        long TotalBytesToTransfer { get; }
    }
}
