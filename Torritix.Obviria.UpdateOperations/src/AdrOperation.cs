/*
 * Restores device drivers from a signed driver library cabinet and installs each one with DPInst.
 * AdrOperation runs the work as weighted progress stages: it gathers the system inventory, then
 * gets the cabinet. The cabinet is either a local file or is downloaded, from a given network
 * location or from a package found in a downloaded catalog. It then verifies the cabinet, extracts
 * it into a working folder and hands the folder to DriverLibraryInstaller. The installer must have
 * Validate called before InstallAll; Validate loads the library manifest and picks the drivers
 * that match this machine's inventory and model. Every abort path is given CleanUpWorkingFolder,
 * so the shared working folder can be emptied on failure or cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Torritix.Obviria.Execution;
using Torritix.Obviria.FrameworkCore.WMI;
using Torritix.Obviria.Interop;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.Transfer;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.Update.XmlModels;
using Torritix.Obviria.Update.XmlModels.ADR;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Installs the drivers listed in an extracted library's manifest, one at a time, and collects
    /// a result per driver.
    /// </summary>
    internal sealed class DriverLibraryInstaller
    {
        /// <summary>
        /// Validate looks for this file name anywhere under the package folder, and it must match
        /// exactly one file.
        /// </summary>
        private const string DRIVER_PACKAGE_MANIFEST_FILE_NAME = "Manifest.xml";
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(DriverLibraryInstaller));
        private readonly string _PackagePath;
        private readonly Inventory _Inventory;
        /// <summary>
        /// Stays null until Validate reads the manifest, so TimeStamp must not be read before that.
        /// </summary>
        private DriverLibraryManifest _DriverLibraryManifest;
        /// <summary>
        /// Snapshot passed to the InstallAll callback after each driver; Index is the driver's
        /// zero-based position in Drivers and Total is the list's count.
        /// </summary>
        public sealed class InstallProgress
        {
            public InstallProgress(ReleaseDriverInfo driver, int index, int total, DriverInstallResult installResult, string log)
            {
                this.Driver = driver;
                this.Index = index;
                this.Total = total;
                this.InstallResult = installResult;
                this.DPInstLog = log;
            }

            public ReleaseDriverInfo Driver { get; private set; }
            public int Index { get; private set; }
            public int Total { get; private set; }
            public DriverInstallResult InstallResult { get; private set; }
            public string DPInstLog { get; private set; }
        }

        public DriverLibraryInstaller(string packagePath, Inventory inventory)
        {
            _PackagePath = packagePath;
            _Inventory = inventory;
            this.InstallResults = new List<DriverInstallResult>();
        }

        /// <summary>
        /// Set by Validate; null until then, so InstallAll needs a successful Validate first.
        /// </summary>
        public List<ReleaseDriverInfo> Drivers { get; private set; }

        /// <summary>
        /// Filled by InstallAll in install order, one entry per driver.
        /// </summary>
        public List<DriverInstallResult> InstallResults { get; }

        public DateTime TimeStamp
        {
            get
            {
                return _DriverLibraryManifest.Timestamp;
            }
        }

        /// <summary>
        /// True as soon as any single driver result asks for a reboot; false when there are no
        /// results.
        /// </summary>
        public bool IsRebootRequired
        {
            get
            {
                if (InstallResults != null)
                {
                    foreach (var result in InstallResults)
                    {
                        if (result.IsRebootRequired)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns false with a message when the manifest can't be read or no driver applies to
        /// this machine. If an exception is thrown, it is logged and false is returned with the
        /// message still empty.
        /// </summary>
        public bool Validate(out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                if (!ReadDriverLibraryManifest(_PackagePath, out _DriverLibraryManifest))
                {
                    errorMessage = "Cannot read driver library manifest file.";
                    return false;
                }

                // Single() throws unless exactly one instance comes back; the model name then
                // narrows the manifest's releases together with the inventory.
                var model = ComputerSystem.GetInstances().Cast<ComputerSystem>().Single().Model;
                Drivers = _DriverLibraryManifest.GetDriverReleases(_PackagePath, _Inventory, model);
                if (Drivers == null || Drivers.Count <= 0)
                {
                    errorMessage = "The driver package is not for this system.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _Logger.Debug(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs the drivers in list order, reports each result to the optional callback before
        /// storing it, then logs a summary of every result.
        /// </summary>
        public void InstallAll(Action<InstallProgress> progress)
        {
            foreach (var driver in Drivers)
            {
                string log;
                DriverInstallResult result = this.InstallSingleDriver(driver, out log);
                if (progress != null)
                {
                    // IndexOf gives the zero-based position the callback turns into a step count.
                    progress(new InstallProgress(driver, Drivers.IndexOf(driver), Drivers.Count(), result, log));
                }

                this.InstallResults.Add(result);
            }

            _Logger.Debug("ADR Result:");
            _Logger.Debug(string.Format("library create date [{0}]", this.TimeStamp));
            foreach (var res in this.InstallResults)
            {
                _Logger.Debug(string.Format(" IsCompleted [{0}] IsInstalled [{1}] IsRebootRequired [{2}] [{3}] ", res.IsCompleted, res.IsInstalled, res.IsRebootRequired, res.DeviceName));
            }
            _Logger.Debug("End of ADR Result.");
        }

        /// <summary>
        /// Copies DPInst into the driver's folder, runs it and decodes its exit code into
        /// completed, installed and reboot flags. Any exception leaves all three flags false and
        /// the log text null, yet a result is still returned.
        /// </summary>
        private DriverInstallResult InstallSingleDriver(ReleaseDriverInfo driverInfo, out string allText)
        {
            var isCompleted = false;
            var isInstalled = false;
            var reboot = false;
            allText = null;
            try
            {
                // Delete left-over dpinst.log
                var destDpinstLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "DPINST.LOG");
                // DPInst writes its log to this fixed path, so an old copy is removed first; the
                // text read back after the run then belongs to this driver alone.
                if (File.Exists(destDpinstLog))
                {
                    File.Delete(destDpinstLog);
                }

                var dpinst = PrepareDpInst(driverInfo.DriverFilePath);

                _Logger.Debug(string.Format("Running Dpinst [{0}]...", dpinst));
                var exe = ExecutionFactory.CreateExecution(dpinst, "/q", false, true, null);
                // Blocks on the task until the process finishes; exit code and log are read only
                // when the status is Completed.
                ExecutionStatus result = exe.StartAsync().Result;
                if (result == ExecutionStatus.Completed)
                {
                    var exitCode = exe.ExitCode;
                    // The bytes come out low byte first on little-endian hardware: byte 0 is read
                    // as the installed count, byte 2 as the not-installed count and byte 3 as
                    // flags.
                    var bytes = BitConverter.GetBytes(exitCode);
                    var action = bytes[3];
                    var notInstalled = bytes[2];
                    var installed = bytes[0];

                    // Example: exit code 0x40000001 gives bytes 01 00 00 40, so the flag byte is
                    // 0x40. Bit 0x80 is clear, so the run is completed; bit 0x40 is set, so a
                    // reboot is needed; and the count of 1 marks the driver installed. An exit
                    // code of 0x80000000 sets bit 0x80, so the run is not completed.
                    isCompleted = (action & 0x80) == 0;
                    reboot = (action & 0x40) == 0x40;
                    isInstalled = installed > 0;

                    _Logger.Debug(string.Format("{0} exit with [{1}]. Action [{2}] Installed [{3}] Not-installed [{4}]", driverInfo.DeviceDescription, exitCode, action, installed, notInstalled));

                    allText = File.ReadAllText(destDpinstLog);
                }
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.ToString(), ex);
            }

            return new DriverInstallResult(driverInfo.DeviceDescription, isCompleted, isInstalled, reboot);
        }

        /// <summary>
        /// Succeeds only when the recursive search finds exactly one manifest and it deserializes.
        /// Zero or several matches return false, and a load error is logged and returns false.
        /// </summary>
        private static bool ReadDriverLibraryManifest(string packagePath, out DriverLibraryManifest driverLibraryManifest)
        {
            driverLibraryManifest = null;
            try
            {
                var files = Directory.GetFiles(packagePath, DRIVER_PACKAGE_MANIFEST_FILE_NAME, SearchOption.AllDirectories);
                if (files.Length == 1)
                {
                    driverLibraryManifest = XmlSerialized.LoadFromFile<DriverLibraryManifest>(files[0]);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.ToString(), ex);
                return false;
            }
        }

        /// <summary>
        /// DPInst.exe cannot run in place. If running on read-only media, you are required to copy the files (in "Annex D: Prerequisites – Dpinst Run-Time Requirements") to a writeable location.
        /// </summary>
        private string PrepareDpInst(string dst)
        {
            try
            {
                string dpinstResourceName;
                string dpinstExeMD5Checksum;
                // Picks the build by the operating system's bitness, not the process's, so a
                // 32-bit process on 64-bit Windows still gets the x64 binary.
                if (Environment.Is64BitOperatingSystem)
                {
                    // Embedded resource names are prefixed with this type's namespace, so moving
                    // the class to another namespace changes every lookup here.
                    dpinstResourceName = string.Format("{0}.DPInst.x64.dpinst.exe", GetType().Namespace);
                    dpinstExeMD5Checksum = "874A65F615F61CE9E779DE6C943B0935";
                }
                else
                {
                    dpinstResourceName = string.Format("{0}.DPInst.x86.dpinst.exe", GetType().Namespace);
                    dpinstExeMD5Checksum = "93141212C4BCBAB31C4AC20488F29C78";
                }

                var dest = Path.Combine(dst, "dpinst.exe");
                if (!WriteEmbeddedResourceToFileSystem(dpinstResourceName, dest))
                {
                    _Logger.Error("Unable to copy DPInst.exe into working directory");
                    return null;
                }

                // The hash is checked on the copy just written, so a damaged or swapped resource
                // stops the install before DPInst runs.
                if (!VerificationProvider.VerifyHash(dest, dpinstExeMD5Checksum, HashType.MD5))
                {
                    _Logger.Error("Unable to verify the DPinst.exe.");
                    return null;
                }

                var dpinstXmlName = "DPInst.xml";
                var dpinstXmlResourceName = string.Format("{0}.DPInst.DPInst.xml", GetType().Namespace);
                var dpinstXmlDest = Path.Combine(dst, dpinstXmlName);
                if (!WriteEmbeddedResourceToFileSystem(dpinstXmlResourceName, dpinstXmlDest))
                {
                    _Logger.Error("Unable to copy the DPinst.xml into working directory");
                    return null;
                }

                return dest; // return dpinst.exe path
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.ToString(), ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the resource in 10240-byte chunks into memory, then writes the whole file at once,
        /// replacing any existing file. A resource name that is not found gives a null stream,
        /// which the BinaryReader constructor rejects; that error is logged and false is returned.
        /// </summary>
        private static bool WriteEmbeddedResourceToFileSystem(string resourceName, string destPath)
        {
            try
            {
                var myAssembly = Assembly.GetExecutingAssembly();
                int bufferSize = 10240;
                byte[] buffer = new byte[bufferSize];

                using (BinaryReader reader = new BinaryReader(myAssembly.GetManifestResourceStream(resourceName)))
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        int readings;
                        while ((readings = reader.Read(buffer, 0, bufferSize)) > 0)
                        {
                            stream.Write(buffer, 0, readings);
                        }

                        File.WriteAllBytes(destPath, stream.ToArray());
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.ToString(), ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Advanced Driver Restore as an update operation: the reboot consent and an optional cabinet
    /// location are fixed at construction, and Main drives the whole run.
    /// </summary>
    internal class AdrOperation : UpdateOperation
    {
        private const string DRIVER_PACKAGE_CATALOG_NAME = "DriverPackCatalog.xml";
        private const string DEFAULT_DRIVER_PACKAGE_CATALOG_LOCATION = "https://downloads.vendor.example/catalog/DriverPackCatalog.CAB";
        /// <summary>
        /// The catalog's base location has no scheme, so this prefix is added before resolving
        /// package paths against it.
        /// </summary>
        private const string URL_SCHEME = "https://";  //default for ADR
        private const string ADR_SUBFOLDER_NAME = "ADR_working";
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(AdrOperation));
        private readonly bool _RebootConsent;
        /// <summary>
        /// Null means the package is found through the downloaded catalog. Pass1 overwrites it with
        /// the resolved package URI.
        /// </summary>
        private Uri _DriverCabSourceLocation;
        private string _WorkingDirectory;
        private Inventory _Inventory;
        private DriverLibraryInstaller _DriverLibraryInstaller;
        /// <summary>
        /// Local path of the cabinet to extract: the given local file, or the download target
        /// inside the working folder.
        /// </summary>
        private string _DriversCabLocalFilePath = string.Empty;

        public AdrOperation(ApplicationInfo applicationInfo, bool rebootConsent, ProxyInfo proxyInfo = null, Uri cabFilePath = null, [CallerMemberName] string invocationName = null)
            : base(new OperationRequest(applicationInfo, invocationName), proxyInfo)
        {
            _DriverCabSourceLocation = cabFilePath;
            _RebootConsent = rebootConsent;
        }

        /// <summary>
        /// Relative weights of the stages, listed in the order Main enters them. They sum to 17, so
        /// for example the download counts for 4 of 17.
        /// </summary>
        protected override UpdateOperation.StageWeight[] StagesToPerform
        {
            get
            {
                return new[]
                {
                    new StageWeight(ProgressStage.InventoryGathering, 1),
                    new StageWeight(ProgressStage.DriverLibraryConsolidation,1),
                    new StageWeight(ProgressStage.DriverLibraryDownload,4),
                    new StageWeight(ProgressStage.DriverLibraryVerification,3),
                    new StageWeight(ProgressStage.DriverExtraction,3),
                    new StageWeight(ProgressStage.SystemRestore, 2),
                    new StageWeight(ProgressStage.DriverInstall, 3),
                };
            }
        }

        protected override OperationResult Main(CancellationToken cancellationToken)
        {
            // Passes null rather than CleanUpWorkingFolder here, because the working folder may be
            // unset and new DirectoryInfo would throw on a null path.
            if (!this.SetupWorkingDirectory())
            {
                AbortWithException(new Exception("Can not start ADR"), null);
            }

            AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);

            // Gather Inventory
            this.EnterStage(ProgressStage.InventoryGathering);
            try
            {
                // The progress callback checks for cancellation on each inventory step before
                // reporting completed out of total.
                _Inventory = this.GetSystemInventory(cancellationToken, false, (total, completed) =>
                {
                    AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
                    this.UpdateStage(completed, total);
                });
            }
            catch (OperationCanceledException)
            {
                AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
            }
            catch (Exception ex)
            {
                AbortWithException(new Exception("IC failed.", ex), this.CleanUpWorkingFolder);
            }
            ExitStage(ProgressStage.InventoryGathering);

            // Mangage the input source
            // It can be either a path to the cab file or empty (reference to DCP)
            if (this._DriverCabSourceLocation != null && !Shell.PathIsNetworkPath(_DriverCabSourceLocation.LocalPath))
            {
                _DriversCabLocalFilePath = _DriverCabSourceLocation.LocalPath;
                if (!File.Exists(_DriversCabLocalFilePath))
                {
                    AbortWithException(new Exception("File does not exist."), this.CleanUpWorkingFolder);
                }

                this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
                this.EnterStage(ProgressStage.DriverLibraryVerification, _DriversCabLocalFilePath);
                // Digital signature verification
                if (!VerificationProvider.IsTorritixSigned(_DriversCabLocalFilePath))
                {
                    AbortWithException(new Exception("Unverified driver package."), this.CleanUpWorkingFolder);
                }
                this.ExitStage(ProgressStage.DriverLibraryVerification);
            }
            else
            {
                this.Pass1(cancellationToken);
            }

            // Driver Library Extraction and Driver Installation
            this.Pass2(cancellationToken);

            // The working folder is emptied on success too; the installer's results are already in
            // memory, so the result below does not need the files.
            this.CleanUpWorkingFolder();

            ScheduleRebootIfNeeded(_RebootConsent, _DriverLibraryInstaller.IsRebootRequired);

            // Cleared once the run reaches this point.
            Settings.AdvancedDriverRestore.IsAdvancedDriverRestoreEnabled = false;

            _Logger.ActivityNormal(this.ApplicationName, "Advanced Driver Restore installation complete.", null, "Main");
            this.ReportOperationComplete();
            return new DriverRestoreApplyResult(_DriverLibraryInstaller.TimeStamp, _DriverLibraryInstaller.InstallResults, _DriverLibraryInstaller.IsRebootRequired);
        }

        /// <summary>
        /// Resolves the package location when none was given, downloads the cabinet into the
        /// working folder and verifies it. Each failure or cancel aborts with the cleanup callback.
        /// </summary>
        private void Pass1(CancellationToken cancellationToken)
        {
            DriverPackage driverPackage = null;

            // Only when no location was given: the catalog is downloaded and matched against the
            // inventory to find this system's package.
            if (this._DriverCabSourceLocation == null)
            {
                // If the source is empty, time to reach out to DCP
                this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
                this.EnterStage(ProgressStage.DriverLibraryConsolidation);

                _Logger.ActivityNormal(this.ApplicationName, "Locating system driver library...", null, "Pass1");

                DriverLibraryCatalogManifest driverLibraryCatalog;
                if (!this.GetDriverLibraryCatalogFromTorritixServer(cancellationToken, out driverLibraryCatalog))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
                    }
                    else
                    {
                        AbortWithException(new Exception("Failed to get applicable driver package."), this.CleanUpWorkingFolder);
                    }
                }

                this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
                // When the download or parse of the catalog failed, driverLibraryCatalog is still
                // null at this point.
                driverPackage = driverLibraryCatalog.GetDriverPackageBySystem(_Inventory);
                if (driverPackage == null)
                {
                    AbortWithException(new SystemNotSupportedException("Advanced Driver Restore: System not supported."), this.CleanUpWorkingFolder);
                }

                this.ExitStage(ProgressStage.DriverLibraryConsolidation);

                // Standard URI resolution: a relative package path replaces the last segment of
                // the base unless the base ends with a slash.
                var baseLocation = new Uri(URL_SCHEME + driverLibraryCatalog.BaseLocation);
                _DriverCabSourceLocation = new Uri(baseLocation, driverPackage.Path);
                _Logger.Debug(string.Format("Driver cab found at [{0}]", _DriverCabSourceLocation));
            }

            // Log label: the package's release id when it came from the catalog, otherwise the
            // path part of the given URI.
            var logInfo = driverPackage != null ? driverPackage.ReleaseID : _DriverCabSourceLocation.AbsolutePath;

            this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
            this.EnterStage(ProgressStage.DriverLibraryDownload, _DriverCabSourceLocation.LocalPath);
            // Keeps only the file name from the source path; for example, a source ending in
            // /x/pack.cab is saved as pack.cab in the working folder.
            _DriversCabLocalFilePath = Path.Combine(_WorkingDirectory, Path.GetFileName(_DriverCabSourceLocation.LocalPath));
            // The catalog fields are filled only for catalog packages; "N/A", null or 0 are used
            // otherwise. Status is added once the outcome is known.
            var parameters = new LogPropertyDictionary
            {
                { "Type", "Download" },
                { "ReleaseID", driverPackage != null ? driverPackage.ReleaseID : "N/A"},
                { "DriverCabFileName", driverPackage != null ? driverPackage.DriverCabFileName : null},
                { "Version", driverPackage != null ? driverPackage.TorritixVersion : "N/A" },
                { "Date", driverPackage != null ? driverPackage.ReleaseDate : "N/A" },
                { "Size", driverPackage != null ? driverPackage.Size : 0 }
            };
            if (!DownloadFile(this.ApplicationName, this._DriverCabSourceLocation, this._DriversCabLocalFilePath, this.ProxyInfo, cancellationToken, true, op =>
            {
                // Only in-progress notifications move the stage bar, measured in bytes transferred
                // out of the total.
                if(op.TransferStatus == TransferOperationStatus.InProgress)
                {
                    UpdateStage(op.BytesTransferred, op.TotalBytesToTransfer);
                }
            }))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    parameters["Status"] = "Canceled";
                    _Logger.ActivityNormal(this.ApplicationName, string.Format("Download Driver Library : {0}", logInfo), parameters, "Pass1");
                    AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
                }
                else
                {
                    parameters["Status"] = "Unsuccessful";                    
                    _Logger.ActivityNormal(this.ApplicationName, string.Format("Download Driver Library : {0}", logInfo), parameters, "Pass1");
                    AbortWithException(new Exception("Cannot download drivers."), this.CleanUpWorkingFolder);
                }
            }
            parameters["Status"] = "Successful";
            _Logger.ActivityNormal(this.ApplicationName, string.Format("Download Driver Library : {0}", logInfo), parameters, "Pass1");
            this.ExitStage(ProgressStage.DriverLibraryDownload);

            this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
            this.EnterStage(ProgressStage.DriverLibraryVerification, _DriversCabLocalFilePath);
            // Hash and digital signature verification
            if ((driverPackage != null && driverPackage.Md5HashValue != null
                    && !VerificationProvider.VerifyHash(_DriversCabLocalFilePath, driverPackage.Md5HashValue, HashType.MD5))
                || !VerificationProvider.IsTorritixSigned(_DriversCabLocalFilePath))
            {
                AbortWithException(new Exception("Unverified driver package."), this.CleanUpWorkingFolder);
            }
            this.ExitStage(ProgressStage.DriverLibraryVerification);
        }

        /// <summary>
        /// Extracts the cabinet into a drivers subfolder, validates the library for this machine,
        /// makes a restore point and installs every applicable driver.
        /// </summary>
        private void Pass2(CancellationToken cancellationToken)
        {
            this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);

            this.EnterStage(ProgressStage.DriverExtraction, _DriversCabLocalFilePath);

            // Extract driver library
            var extractDrivers = Path.Combine(_WorkingDirectory, "drivers");
            if (!Directory.Exists(extractDrivers))
            {
                _Logger.Debug(string.Format("Creating directory [{0}]", extractDrivers));
                Directory.CreateDirectory(extractDrivers);
            }

            // The extraction callback checks for cancellation at each progress report. A false
            // return is treated as a cancel if the token is set, otherwise as a failure.
            if (!ExtractCab(_DriversCabLocalFilePath, extractDrivers, progress =>
            {
                this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
                this.UpdateStage(progress);
            }))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
                }
                else
                {
                    AbortWithException(new Exception("Cannot extract drivers."), this.CleanUpWorkingFolder);
                }
            }
            this.ExitStage(ProgressStage.DriverExtraction);

            this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
            // The installer is created after extraction because its Validate searches this folder
            // for the library manifest.
            _DriverLibraryInstaller = new DriverLibraryInstaller(extractDrivers, _Inventory);

            string errorMessage;
            if (!_DriverLibraryInstaller.Validate(out errorMessage))
            {
                AbortWithException(new Exception(errorMessage), this.CleanUpWorkingFolder);
            }

            this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);

            // Create a System Restore Point
            this.EnterStage(ProgressStage.SystemRestore);
            // A failed restore point is only logged; installation still goes ahead.
            if (!CreateSystemRestore())
            {
                _Logger.Debug("Cannot create system restore.");
            }
            this.ExitStage(ProgressStage.SystemRestore);

            this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);

            // Install now
            this.EnterStage(ProgressStage.DriverInstall);
            _DriverLibraryInstaller.InstallAll(progress =>
            {
                this.AbortIfCanceled(cancellationToken, this.CleanUpWorkingFolder);
                // Index is zero-based, so 1 is added to get a step count; the first of 5 drivers
                // reports 1 of 5.
                this.UpdateStage(progress.Index + 1, progress.Total, progress.Driver.DeviceDescription);

                _Logger.ActivityNormal(this.ApplicationName, string.Format("Advanced Driver Restore Install: {0} ({1})", progress.Driver.ReleaseID, progress.Driver.ReleaseType), new LogPropertyDictionary
                {
                    { "Type", "Install"},
                    { "Process", "DPInst" },
                    { "ReleaseID", progress.Driver.ReleaseID },
                    { "Name", progress.Driver.DeviceDescription },
                    { "Version", progress.Driver.VendorVersion },
                    { "UpdateType", progress.Driver.ReleaseType },
                    { "Category", progress.Driver.Category },
                    { "Reboot", progress.InstallResult.IsRebootRequired },
                    { "Success", progress.InstallResult.IsCompleted }
                }, "Pass2");

                // The DPInst log text of each driver is logged as its own entry; it is null when
                // the run did not complete.
                _Logger.ActivityNormal(this.ApplicationName, string.Format("Install Log Information: {0} ({1})", progress.Driver.ReleaseID, progress.Driver.ReleaseType), new LogPropertyDictionary
                {
                    { "Type", "Log" },
                    { "Data", progress.DPInstLog  }
                }, "Pass2");
            });
            this.ExitStage(ProgressStage.DriverInstall);
        }

        /// <summary>
        /// Creates the fixed working subfolder under the application's temp path and makes it the
        /// process-wide current directory. Returns false and logs on any error.
        /// </summary>
        private bool SetupWorkingDirectory()
        {
            try
            {
                // Setup working folder
                _WorkingDirectory = Path.Combine(ServiceCfg.ApplicationData.TempPath, ADR_SUBFOLDER_NAME);
                if (!Directory.Exists(_WorkingDirectory))
                {
                    _Logger.Debug(string.Format("Creating directory [{0}]", _WorkingDirectory));
                    Directory.CreateDirectory(_WorkingDirectory);
                }

                Directory.SetCurrentDirectory(_WorkingDirectory);
                _Logger.Debug(string.Format("Working directory [{0}]", Directory.GetCurrentDirectory()));
                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex);
                return false;
            }
        }
        #region Helpers

        /// <summary>
        /// Downloads the catalog cabinet, requires a valid signature, extracts it into the working
        /// folder and deserializes the catalog XML. Every failure logs and returns false with the
        /// catalog left null.
        /// </summary>
        private bool GetDriverLibraryCatalogFromTorritixServer(CancellationToken cancellationToken, out DriverLibraryCatalogManifest driverLibraryCatalog)
        {
            driverLibraryCatalog = null;
            try
            {
                // Download driver package catalog
                var driverPackageCatalogCabPath = Path.Combine(_WorkingDirectory, "catalog.cab");
                if (!DownloadFile(this.ApplicationName, new Uri(DEFAULT_DRIVER_PACKAGE_CATALOG_LOCATION), driverPackageCatalogCabPath, this.ProxyInfo, cancellationToken))
                {
                    _Logger.Error("Cannot download catalog.");
                    return false;
                }

                // Digital signature verification
                if (!VerificationProvider.IsTorritixSigned(driverPackageCatalogCabPath))
                {
                    _Logger.Error("The catalog file is not signed.");
                    return false;
                }

                // Extract the Catalog Cab file
                var driverPackCatalog = Path.Combine(_WorkingDirectory, DRIVER_PACKAGE_CATALOG_NAME);
                // Extraction must both succeed and produce the expected catalog file name; any
                // other contents of the cabinet are not used.
                if (!ExtractCab(driverPackageCatalogCabPath, _WorkingDirectory) || !File.Exists(driverPackCatalog))
                {
                    _Logger.Error("Cannot extract the catalog.");
                    return false;
                }

                try
                {
                    driverLibraryCatalog = XmlSerialized.LoadFromFile<DriverLibraryCatalogManifest>(driverPackCatalog);
                }
                catch (Exception ex)
                {
                    _Logger.Debug(ex.ToString(), ex);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.ToString(), ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes every file and subfolder inside the working folder but keeps the folder itself.
        /// An item that fails to delete is logged and skipped, so one locked file does not stop the
        /// rest.
        /// </summary>
        private void CleanUpWorkingFolder()
        {
            _Logger.Debug(string.Format("Cleaning up [{0}]...", _WorkingDirectory));
            var dirInfo = new DirectoryInfo(_WorkingDirectory);
            foreach (var file in dirInfo.GetFiles())
            {
                try
                {
                    _Logger.Debug(string.Format("deleting [{0}]", file.FullName));
                    file.Delete();
                }
                catch (Exception ex)
                {
                    _Logger.Error(ex);
                }
            }

            foreach (var directory in dirInfo.GetDirectories())
            {
                try
                {
                    _Logger.Debug(string.Format("deleting [{0}]", directory));
                    directory.Delete(true);
                }
                catch (Exception ex)
                {
                    _Logger.Error(ex);
                }
            }
        }
        #endregion
    }
}
