/*
 * Result types for downloading and installing update packages. Per-package codes are paired with
 * their package, a wrapper folds an apply code into installed and reboot flags, an overall apply
 * result collects the per-package results, and bit flags record failed file checks.
 */
using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Update
{
    public enum ApplyResultCode
    {
        /// <summary>
        /// Success, RebootRequired and RebootStarted are the three codes that count as installed.
        /// </summary>
        Success,
        RebootRequired,
        RebootStarted,
        Failed,
        PackageVerifyFailed,
        PackageHashFailed,
        PackageNotDownloaded,
        MissingDependencies,
        PendingReboot,
        PendingInstall,
        OperationCancelled,
        MissingPowerAdapter,
        BitLockerProtected
    }

    public enum DownloadResultCode
    {
        Success,
        DownloadFailure,
        FileHashFailure,
        FileSignatureFailure
    }

    /// <summary>
    /// Example: RebootStarted makes both flags true, PendingReboot makes IsRebootRequired true but
    /// IsPackageInstalled false, and Failed, like every other code, makes both false.
    /// </summary>
    public class ApplyResultCodeUnit
    {
        public ApplyResultCodeUnit(ApplyResultCode code)
        {
            _code = code;
        }

        private readonly ApplyResultCode _code;

        /// <summary>
        /// The installer ran and succeeded, whether or not it asks for or starts a reboot.
        /// </summary>
        public bool IsPackageInstalled => _code == ApplyResultCode.Success || _code == ApplyResultCode.RebootRequired || _code == ApplyResultCode.RebootStarted;

        /// <summary>
        /// A reboot is needed to finish: after an install, or before a pending self-update.
        /// </summary>
        public bool IsRebootRequired => _code == ApplyResultCode.RebootRequired || _code == ApplyResultCode.RebootStarted || _code == ApplyResultCode.PendingReboot;
    }

    public class UpdateComponentApplyResult
    {
        public UpdateComponentApplyResult(ApplyResultCode code, TorritixUpdatePackageInfo component)
        {
            Code = code;
            UpdateComponent = component;
        }

        public ApplyResultCode Code { get; }

        public TorritixUpdatePackageInfo UpdateComponent { get; }
    }

    public class UpdateComponentDownloadResult
    {
        public UpdateComponentDownloadResult(DownloadResultCode code, TorritixUpdatePackageInfo component)
        {
            Code = code;
            UpdateComponent = component;
        }

        public DownloadResultCode Code { get; }

        public TorritixUpdatePackageInfo UpdateComponent { get; }
    }

    public class UpdatesApplyResult : OperationResult
    {
        public UpdatesApplyResult(List<UpdateComponentApplyResult> results, bool isRebootRequired)
        {
            Results = results;
            IsRebootRequired = isRebootRequired;
        }

        public List<UpdateComponentApplyResult> Results { get; }

        /// <summary>
        /// Set by the caller as given; it is not computed from Results.
        /// </summary>
        public bool IsRebootRequired { get; }
    }
}

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// The checks a downloaded package failed; sent as telemetry text.
    /// </summary>
    [Flags]
    public enum UpdateOperationFileErrors
    {
        /// <summary>
        /// Each value is its own bit so that checks combine: HashError | SignatureError is 12, and
        /// because of Flags its ToString reads "HashError, SignatureError". NoError is 0, the value
        /// with no bit set.
        /// </summary>
        NoError = 0,
        DownloadError = 1,
        FileSizeError = 2,
        HashError = 4,
        SignatureError = 8
    }
}
