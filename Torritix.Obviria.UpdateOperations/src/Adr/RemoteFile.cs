/*
 * Moves update files onto the local disk. Download streams either a local-path source or an HTTP
 * response into a new local file. It counts bytes in a private FileTransferOperation, which is
 * handed to the caller's callback after each block and once more on completion.
 * ExtractAllFilesFromCab hands a cabinet to the interop extractor. Every failure in Download,
 * cancellation included, is logged and becomes a false result rather than an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Torritix.Obviria.Interop;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.Transfer;

namespace Torritix.Obviria.Update.Operations.Domain
{
    public static class RemoteFile
    {
        /// <summary>
        /// 30 × 60 × 1000 = 1,800,000 ms, thirty minutes, used for both the connect and the
        /// read/write timeout when the caller asks for the long timeout.
        /// </summary>
        private const int LONG_TIMEOUT_MS = 30 * 60 * 1000;
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(RemoteFile));

        /// <summary>
        /// Copies an HTTP(S) or file/UNC source to the local file through the proxy selected for it,
        /// reporting progress after each block; false on failure or cancellation.
        /// </summary>
        public static bool Download(string appName, Uri remote, string local, ProxyInfo proxy, CancellationToken cancellationToken, bool useLongTimeOut, Action<IFileTransferOperation> interruptFunction)
        {
            _Logger.Debug(string.Format("{0}: downloading [{1}] to [{2}]", appName, remote, local));
            WebResponse response = null;
            try
            {
                Stream source;
                var operation = new FileTransferOperation();
                // File URIs, including UNC paths, are read straight from disk, so no proxy or
                // timeout applies and the total length is known up front.
                if (remote.IsFile)
                {
                    source = File.OpenRead(remote.LocalPath);
                    operation.TotalBytesToTransfer = source.Length;
                }
                else
                {
                    var request = (HttpWebRequest)WebRequest.Create(remote);
                    request.Proxy = ProxySelector.GetAutoSelectedWebProxy(remote, proxy);
                    if (useLongTimeOut)
                    {
                        request.Timeout = request.ReadWriteTimeout = LONG_TIMEOUT_MS;
                    }

                    // The response is held outside the try block so the finally clause can close
                    // it whether copying succeeds, fails or is cancelled.
                    response = request.GetResponse();
                    source = response.GetResponseStream();
                    // ContentLength is -1 when the server sends no length, which the callback sees
                    // as an unknown total.
                    operation.TotalBytesToTransfer = response.ContentLength;
                }

                using (source)
                using (var target = File.Create(local))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each read and before the write; the
                        // OperationCanceledException it throws is caught below, so Download
                        // returns false instead of propagating it.
                        cancellationToken.ThrowIfCancellationRequested();
                        target.Write(buffer, 0, read);
                        operation.BytesTransferred += read;
                        // TransferStatus stays at its default, InProgress, inside the loop; only
                        // the final call after the loop reports Completed.
                        interruptFunction?.Invoke(operation);
                    }
                }

                operation.TransferStatus = TransferOperationStatus.Completed;
                interruptFunction?.Invoke(operation);
                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(string.Format("Download of [{0}] failed.", remote), ex);
                return false;
            }
            finally
            {
                response?.Close();
            }
        }

        /// <summary>
        /// False when the cabinet cannot be extracted; an exception thrown by progress (may be
        /// null) stops the extraction and is passed on.
        /// </summary>
        public static bool ExtractAllFilesFromCab(string cabFile, string destinationDir, Action<float> progress)
        {
            _Logger.Debug(string.Format("Extracting [{0}] to [{1}]", cabFile, destinationDir));
            return Cabinet.ExtractAll(cabFile, destinationDir, progress);
        }

        private sealed class FileTransferOperation : IFileTransferOperation
        {
            public TransferOperationStatus TransferStatus { get; set; }

            public long BytesTransferred { get; set; }

            public long TotalBytesToTransfer { get; set; }
        }
    }
}
