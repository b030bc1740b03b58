/*
 * Result types for the advanced driver restore: one outcome per driver, and an overall result with
 * get-only properties set once by their constructors. Also defines an exception type that carries
 * only a message.
 */
using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The outcome of one driver's install.
    /// </summary>
    public class DriverInstallResult
    {
        public DriverInstallResult(string deviceName, bool isCompleted, bool isInstalled, bool isRebootRequired)
        {
            DeviceName = deviceName;
            IsCompleted = isCompleted;
            IsInstalled = isInstalled;
            // This reboot flag is per driver. The overall flag on DriverRestoreApplyResult is
            // passed in separately and is not computed from these.
            IsRebootRequired = isRebootRequired;
        }

        public string DeviceName { get; }

        public bool IsCompleted { get; }

        public bool IsInstalled { get; }

        public bool IsRebootRequired { get; }
    }

    /// <summary>
    /// The result of an advanced driver restore: the library's date and each driver's outcome.
    /// </summary>
    public class DriverRestoreApplyResult : OperationResult
    {
        public DriverRestoreApplyResult(DateTime timeStamp, List<DriverInstallResult> results, bool isRebootRequired)
        {
            TimeStamp = timeStamp;
            // The list is stored as given, not copied. Program prints its entries in list order.
            Results = results;
            IsRebootRequired = isRebootRequired;
        }

        /// <summary>
        /// Program prints this as the driver library's date in sortable format.
        /// </summary>
        public DateTime TimeStamp { get; }

        public List<DriverInstallResult> Results { get; }

        public bool IsRebootRequired { get; }
    }
}

namespace Torritix.Obviria.Update.Operations
{
    public class SystemNotSupportedException : Exception
    {
        public SystemNotSupportedException(string message)
            : base(message)
        {
        }
    }
}
