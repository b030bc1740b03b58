using System;
using System.Threading;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update;

namespace Torritix.Obviria.Operations
{
    /// <summary>
    /// An operation run for a client application; a start calls Run and polls GetProgress meanwhile.
    /// </summary>
    public abstract class Operation
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Operation));
        private readonly OperationRequest _Request;

        protected Operation(OperationRequest request)
        {
            _Request = request;
        }

        public ApplicationInfo ApplicationInfo => _Request.ApplicationInfo;

        public string ApplicationName => ApplicationInfo.Name;

        /// <summary>
        /// The version of the service running the operation.
        /// </summary>
        public string ApplicationVersion => typeof(Operation).Assembly.GetName().Version.ToString();

        protected OperationProgress ProgressState { get; } = new OperationProgress();

        /// <summary>
        /// Runs the operation to its end; aborts and cancellation surface as exceptions.
        /// </summary>
        public OperationResult Run(CancellationToken cancellationToken)
        {
            _Logger.Info($"{GetType().Name} started for '{ApplicationName}' by {_Request.InvocationName}");
            var result = Main(cancellationToken);
            _Logger.Info($"{GetType().Name} finished for '{ApplicationName}'");
            return result;
        }

        /// <summary>
        /// A copy of the progress, safe to read while the operation runs.
        /// </summary>
        public OperationProgress GetProgress()
        {
            return ProgressState.Copy();
        }

        protected abstract OperationResult Main(CancellationToken cancellationToken);
    }

    /// <summary>
    /// An operation's progress; Access() holds its lock while it is read or changed.
    /// </summary>
    public sealed class OperationProgress
    {
        public ProgressStage Stage { get; set; }

        public string ItemName { get; set; }

        public int CurrentItem { get; set; }

        public int TotalItem { get; set; }

        public float StageCompletion { get; set; }

        /// <summary>
        /// Overall completion, 0 to 1.
        /// </summary>
        public float Completion { get; set; }

        public long BytesDownloaded { get; set; }

        public long TotalBytesToDownload { get; set; }

        public IDisposable Access()
        {
            Monitor.Enter(this);
            return new Release(this);
        }

        internal OperationProgress Copy()
        {
            using (Access())
            {
                return (OperationProgress)MemberwiseClone();
            }
        }

        private sealed class Release : IDisposable
        {
            private readonly object _Owner;

            public Release(object owner)
            {
                _Owner = owner;
            }

            public void Dispose()
            {
                Monitor.Exit(_Owner);
            }
        }
    }
}
