/*
 * Exercises the update operation against a fake machine and a local HTTP listener. The constructor
 * writes a machine description, points TORRITIX_MACHINE at it, and starts a listener that serves
 * whatever bytes the tests put in `_served`. Each test builds script packages through Dups and
 * signs them through SignedCab. It runs them through ApplyUpdatesOperation or TestOperation, then
 * checks the result codes, the run log and persisted state. Dispose clears the environment
 * variables the tests set, restores PATH and deletes the temporary data folder, so tests don't
 * leak settings into one another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Scheduler;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Notifications;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Custom;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.Verification;
using Xunit;

namespace Torritix.Tests
{
    /// <summary>
    /// UpdateOperation's update run through ApplyUpdatesOperation, and its download, install,
    /// applicability, progress and reboot rules through TestOperation; packages are served by a loopback listener.
    /// </summary>
    public sealed class UpdateOperationTests : IDisposable
    {
        /// <summary>
        /// PATH is captured once, before any test prepends its fake bin folder, so Dispose can put
        /// back the process's original search path.
        /// </summary>
        private static readonly string _Path = Environment.GetEnvironmentVariable("PATH");
        private readonly TestData _data = new TestData();
        private readonly LoopbackServer _server;
        /// <summary>
        /// Maps a URL path relative to the listener's base, without the leading slash (for example
        /// "R1.exe" or "pdk/Catalog.xml"), to the bytes returned for it.
        /// </summary>
        private readonly Dictionary<string, byte[]> _served = new Dictionary<string, byte[]>();
        private readonly string _dups;
        private readonly Uri _base;
        /// <summary>
        /// Counts every request the listener handles, found or not. The cached-applicability test
        /// compares it before and after a second lookup to prove no catalog was fetched.
        /// </summary>
        private int _requests;

        public UpdateOperationTests()
        {
            // Script packages made by Dup live here, and their shared "runs" file is what Runs
            // reads back.
            _dups = Path.Combine(_data.Folder, "dups");
            // The default machine has the adapter connected and neither BitLocker nor TPM in use.
            // Tests that need other power or encryption states call Machine again.
            Machine();
            _server = new LoopbackServer(context =>
            {
                // Incremented atomically, because the count is read from the test thread.
                Interlocked.Increment(ref _requests);
                // A request for "/R1.exe" becomes the key "R1.exe", which is exactly the name
                // Served stores under. Nested paths keep their inner slashes.
                if (_served.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var content))
                {
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    // Unknown paths answer 404, which the "missing" download case relies on to
                    // produce a DownloadFailure.
                    context.Response.StatusCode = 404;
                }
            });
            _base = _server.BaseUri;
        }

        public void Dispose()
        {
            _server.Dispose();
            // The machine file and trusted roots are passed by environment variable, so they must
            // be cleared here or the next test would inherit them.
            Environment.SetEnvironmentVariable("TORRITIX_MACHINE", null);
            Environment.SetEnvironmentVariable("TORRITIX_TRUSTED_ROOTS", null);
            Environment.SetEnvironmentVariable("PATH", _Path);
            _data.Dispose();
        }

        [Fact]
        public void UpdateRunInstallsTheApplicableSignedPackagesAndRecordsTheCheck()
        {
            // One signed executable is shared by both packages, so R1 and R2 have the same size
            // and hash.
            var exe = Signed(Dups.Exe(1, 0));
            var updates = new[] { "R1", "R2" }.Select(id => Served(id, exe)).Select(package => new XElement("Update",
                new XAttribute("ReleaseId", package.ReleaseId), new XAttribute("Name", package.Name), new XAttribute("VendorVersion", "12.16.0.0"),
                new XAttribute("ReleaseDate", "2024-01-01"), new XAttribute("Category", "Driver"), new XAttribute("ComponentType", "Driver"),
                new XAttribute("Path", package.File), new XAttribute("Size", package.FileSize), new XAttribute("HashValue", package.HashValue),
                new XAttribute("HashAlgorithm", "MD5"), new XElement("ComponentId", @"PCI\VEN_8086&DEV_15D7")));
            // The index maps system id 0817, the id Machine writes, to Catalog.xml. That is how
            // the run finds the catalog for this machine.
            _served["CatalogIndex.xml"] = Encoding.UTF8.GetBytes("<CatalogIndex><System SystemId=\"0817\" PdkCatalog=\"Catalog.xml\" /></CatalogIndex>");
            _served["Catalog.xml"] = Encoding.UTF8.GetBytes(new XElement("PdkCatalog", updates).ToString());
            Settings.General.IndexCatalogUri = new Uri(_base, "CatalogIndex.xml").AbsoluteUri;
            // Taken before the run so the recorded last-check time can be bounded between this
            // moment and the end of the run.
            var before = DateTime.Now;

            var result = (UpdatesApplyResult)new ApplyUpdatesOperation(ServiceCfg.UpdateScheduler.AppInfo, false).Run(CancellationToken.None);
            // Results are sorted before comparing because the test doesn't depend on the order the
            // two updates finish in.
            Assert.Equal(new[] { "R1 Success", "R2 Success" }, result.Results.Select(item => item.UpdateComponent.ReleaseId + " " + item.Code).OrderBy(item => item));
            // The packages here are downloaded into DownloadPath, so their run log is there rather
            // than in the dups folder that Runs reads.
            Assert.Equal(new[] { "R1", "R2" }, File.ReadAllLines(Path.Combine(Settings.General.DownloadPath, "runs")).OrderBy(run => run));
            Assert.InRange(new UpdateService().GetLastCheck(), before, DateTime.Now);
        }

        [Theory]
        [InlineData("size", DownloadResultCode.DownloadFailure, ApplyResultCode.PackageNotDownloaded)]
        [InlineData("hash", DownloadResultCode.FileHashFailure, ApplyResultCode.PackageHashFailed)]
        [InlineData("hash algorithm", DownloadResultCode.FileHashFailure, ApplyResultCode.PackageHashFailed)]
        [InlineData("unsigned and hash", DownloadResultCode.FileSignatureFailure, ApplyResultCode.PackageVerifyFailed)]
        [InlineData("missing", DownloadResultCode.DownloadFailure, ApplyResultCode.PackageNotDownloaded)]
        public void FailedDownloadCheckDeletesThePackageAndSkipsIt(string fault, DownloadResultCode downloadCode, ApplyResultCode applyCode)
        {
            var exe = Dups.Exe(1, 0);
            // Only "unsigned and hash" serves the raw executable; every other case is signed, so
            // each fault is tested on its own.
            var package = Served("R1", fault.StartsWith("unsigned") ? exe : Signed(exe));
            // The branches are tried in order. "unsigned and hash" ends with "hash", so it also
            // gets the bad hash value, while "hash algorithm" falls through to the algorithm
            // branch.
            if (fault == "size")
            {
                package.FileSize++;
            }
            else if (fault.EndsWith("hash"))
            {
                package.HashValue = "00";
            }
            else if (fault == "hash algorithm")
            {
                package.HashAlgorithm = (HashType)99;
            }
            else if (fault == "missing")
            {
                package.DownloadUri = new Uri(_base, "none.exe");
            }

            var operation = new TestOperation(package);
            var downloads = operation.DownloadAll();
            Assert.Equal(downloadCode, Assert.Single(downloads).Code);
            // Whatever the fault, the failed file must not be left in the download folder.
            Assert.False(File.Exists(Path.Combine(Settings.General.DownloadPath, "R1.exe")));
            // The failed download result is then fed to apply, which must map each download code
            // to its own skip code without running anything.
            Assert.Equal(applyCode, Assert.Single(operation.ApplyAll(downloads).Results).Code);
        }

        [Theory]
        [InlineData(0, ApplyResultCode.Success, false)]
        [InlineData(2, ApplyResultCode.RebootRequired, true)]
        [InlineData(6, ApplyResultCode.RebootStarted, true)]
        [InlineData(9, ApplyResultCode.Failed, false)]
        public void ExitCodeGivesTheResult(int exitCode, ApplyResultCode expected, bool rebootRequired)
        {
            // The script exits with the given code. 0, 2, 6 and 9 map in turn to Success,
            // RebootRequired, RebootStarted and Failed.
            var package = Dup("R1", "Driver", exitCode);
            var result = new TestOperation().ApplyDownloaded(package);
            Assert.Equal(expected, Assert.Single(result.Results).Code);
            Assert.Equal(rebootRequired, result.IsRebootRequired);
            Assert.Single(Runs());
            var failed = expected == ApplyResultCode.Failed;
            // Only a failed install keeps the package file; success and both reboot outcomes
            // delete it.
            Assert.Equal(failed, File.Exists(package.File));
            // A failure also records R1 in IgnoreList.xml as not installed.
            Assert.Equal(failed, XmlStore.Load<IgnoreListData>("IgnoreList.xml").Updates.Any(update => update.ReleaseId == "R1" && !update.Installed));
        }

        [Fact]
        public void ArgumentErrorInTheLogRetriesWithFewerArguments()
        {
            // The script returns 1, 1 and then 0 on its three runs, so success comes only on the
            // third attempt.
            var package = Dup("R1", "Driver", 1, 1, 0);
            var log = Updates.DefaultLogPath(package);
            // The log is pre-filled with an invalid-option line naming /f, which is what prompts
            // the operation to retry with fewer arguments.
            File.WriteAllText(log, "Setup: INVALID OPTION /f");
            Assert.Equal(ApplyResultCode.Success, Assert.Single(new TestOperation().ApplyDownloaded(package).Results).Code);
            // Each run appends its arguments to the ".args" file. The expected trace drops /f
            // first, then the log option, leaving bare /s.
            Assert.Equal(new[] { "/s /f /l=" + log, "/s /l=" + log, "/s" }, File.ReadAllLines(package.File + ".args"));
        }

        [Fact]
        public void Version3PackageRetriesBareOnCode10AndTakes9ForReboot()
        {
            // This package is written by hand instead of with Dup, so it can hold a version-3
            // executable with its own exit codes.
            var package = Dups.Package("R1", "Driver", Path.Combine(Directory.CreateDirectory(_dups).FullName, "R1.exe"));
            File.WriteAllBytes(package.File, Dups.Exe(3, 10, 9));
            var result = new TestOperation().ApplyDownloaded(package);
            Assert.Equal(ApplyResultCode.RebootRequired, Assert.Single(result.Results).Code);
            // Only two invocations are expected: the full arguments, then bare /s. The second
            // attempt's code is what yields RebootRequired.
            Assert.Equal(new[] { "/s /f /l=" + Updates.DefaultLogPath(package), "/s" }, File.ReadAllLines(package.File + ".args"));
        }

        [Fact]
        public void OthersInstallBySortOrderThenDependencyLevelsThenBios()
        {
            // R5 and R7 are dependency roots required by R0. R0 declares that it requires both.
            var roots = new[] { "R5", "R7" }.Select(id => Dup(id, "Driver")).ToArray();
            foreach (var root in roots)
            {
                root.IsDependency = true;
                root.Dependencies = new UpdateDependencies { RequiredBy = { "R0" } };
            }

            var dependent = Dup("R0", "Driver");
            dependent.HasDependency = true;
            dependent.Dependencies = new UpdateDependencies { Requires = { "R5", "R7" } };
            // The input order is deliberately scrambled. The expected trace runs the drivers R3
            // and R4 first, then firmware R1 and application R2, then the roots R5 and R7, then
            // their dependent R0, and the BIOS R6 last.
            var result = new TestOperation().ApplyDownloaded(Dup("R6", "BIOS"), Dup("R2", "Application"), dependent, roots[1], Dup("R4", "Driver"), roots[0], Dup("R1", "Firmware"), Dup("R3", "Driver"));
            Assert.Equal(new[] { "R3", "R4", "R1", "R2", "R5", "R7", "R0", "R6" }, Runs());
            Assert.All(result.Results, item => Assert.Equal(ApplyResultCode.Success, item.Code));
        }

        [Fact]
        public void DependentOfARootNeedingRebootWaitsAsPendingInstall()
        {
            // Exit code 2 makes the root report RebootRequired. Together with
            // IsRebootRequiredToContinue, that stops its dependent from running in this pass.
            var root = Dup("R1", "Driver", 2);
            root.IsDependency = root.IsRebootRequiredToContinue = true;
            root.Dependencies = new UpdateDependencies { RequiredBy = { "R2" } };
            var dependent = Dup("R2", "Driver");
            dependent.HasDependency = true;
            dependent.Dependencies = new UpdateDependencies { Requires = { "R1" } };
            var result = new TestOperation().ApplyDownloaded(root, dependent);
            Assert.Equal(new[] { "R1" }, Runs());
            Assert.Equal(ApplyResultCode.PendingInstall, Code(result, "R2"));
            // The dependent is persisted as a pending install, so a later run can install it after
            // the reboot.
            Assert.Equal(dependent, Assert.Single(PersistentPendingInstallUpdate.Get().PendingInstallUpdates));
        }

        [Fact]
        public void PackageMissingARequiredOneIsSkipped()
        {
            var orphan = Dup("R1", "Driver");
            orphan.HasDependency = true;
            // R9 is never supplied, so R1's requirement can't be met.
            orphan.Dependencies = new UpdateDependencies { Requires = { "R9" } };
            var result = new TestOperation().ApplyDownloaded(orphan, Dup("R2", "Driver"));
            Assert.Equal(ApplyResultCode.MissingDependencies, Code(result, "R1"));
            // A skipped package doesn't stop the others; R2 still runs.
            Assert.Equal(new[] { "R2" }, Runs());
        }

        [Theory]
        [InlineData("BIOS", false, false, false, ApplyResultCode.MissingPowerAdapter)]
        [InlineData("Firmware", true, true, true, ApplyResultCode.BitLockerProtected)]
        [InlineData("BIOS", true, true, false, ApplyResultCode.Success)]
        [InlineData("Driver", false, true, true, ApplyResultCode.Success)]
        public void BiosAndFirmwareNeedPowerAndNoTpmBoundBitLocker(string category, bool adapter, bool bitLocker, bool tpm, ApplyResultCode expected)
        {
            // Rewrites the machine file for this case's power and encryption state before the
            // operation reads it.
            Machine(adapter, bitLocker, tpm);
            Assert.Equal(expected, Assert.Single(new TestOperation().ApplyDownloaded(Dup("R1", category)).Results).Code);
            // The package must run exactly when the expected code is Success and not at all when
            // it is blocked.
            Assert.Equal(expected == ApplyResultCode.Success, Runs().Length == 1);
        }

        [Fact]
        public void CancelledApplyInstallsNothing()
        {
            // A ready-made successful download result lets apply be tested without the download
            // stage.
            var downloads = new List<UpdateComponentDownloadResult> { new UpdateComponentDownloadResult(DownloadResultCode.Success, Dup("R1", "Driver")) };
            // The token is already cancelled, so the operation must stop before the first install.
            var result = new TestOperation().ApplyAll(downloads, new CancellationToken(true));
            Assert.Equal(ApplyResultCode.OperationCancelled, Assert.Single(result.Results).Code);
            Assert.Empty(Runs());
        }

        [Theory]
        [InlineData(0, ApplyResultCode.RebootRequired)]
        [InlineData(1, ApplyResultCode.Failed)]
        public void SelfUpdateWaitsForTheNextRunThenInstallsAndAsksForRebootOrStaysPending(int exitCode, ApplyResultCode installed)
        {
            var self = Dup("R1", "Application", exitCode);
            // With this shared-module entry, the first apply defers the install, asks for a reboot
            // and persists the package instead of running it.
            self.SharedModules = new List<string> { "107714" };
            var first = new TestOperation().ApplyDownloaded(self);
            Assert.Equal(ApplyResultCode.PendingReboot, Assert.Single(first.Results).Code);
            Assert.True(first.IsRebootRequired);
            Assert.Empty(Runs());
            Assert.Equal(self, Assert.Single(PersistentPendingInstallUpdate.Get().PendingInstallUpdates));

            // The second apply stands for the run after the reboot. It installs the persisted
            // package and now runs it.
            var followUp = new TestOperation().ApplyDownloaded(self);
            Assert.Equal(installed, Assert.Single(followUp.Results).Code);
            Assert.Equal(new[] { "R1" }, Runs());
            // Exit 0 clears the pending entry and reports RebootRequired. Exit 1 reports Failed
            // and leaves the package pending.
            Assert.Equal(exitCode != 0, PersistentPendingInstallUpdate.Get().PendingInstallUpdates.Contains(self));
            Assert.Empty(ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray);
        }

        [Fact]
        public void CachedApplicabilitySkipsInventoryAndCatalogs()
        {
            // The catalog sits in a subfolder, so its BaseLocation "files/" must resolve against
            // the catalog's own location.
            _served["CatalogIndex.xml"] = Encoding.UTF8.GetBytes("<CatalogIndex><System SystemId=\"0817\" PdkCatalog=\"pdk/Catalog.xml\" /></CatalogIndex>");
            _served["pdk/Catalog.xml"] = Encoding.UTF8.GetBytes("<PdkCatalog BaseLocation=\"files/\"><Update ReleaseId=\"R1\" Name=\"Ethernet\" VendorVersion=\"12.16.0.0\" " +
                "ReleaseDate=\"2024-01-01\" Category=\"Driver\" ComponentType=\"Driver\" Path=\"eth.exe\" Size=\"3\" HashValue=\"00\" HashAlgorithm=\"MD5\">" +
                "<ComponentId>PCI\\VEN_8086&amp;DEV_15D7</ComponentId></Update></PdkCatalog>");
            Settings.General.IndexCatalogUri = new Uri(_base, "CatalogIndex.xml").AbsoluteUri;
            var first = new TestOperation().PdkUpdates();
            // Relative resolution gives base/pdk/files/eth.exe: the file path is joined to
            // "files/" under the "pdk/" folder of the catalog.
            Assert.Equal(new Uri(_base, "pdk/files/eth.exe"), Assert.Single(first).DownloadUri);

            var inventory = XmlStore.DataPath("Inventory.xml");
            // The inventory file is deleted so that a second lookup which collected inventory
            // again would recreate it.
            File.Delete(inventory);
            var requests = _requests;
            // The second lookup must return the same updates while neither writing inventory nor
            // making any HTTP request, so the result comes from the cache.
            Assert.Equal(first, new TestOperation().PdkUpdates());
            Assert.False(File.Exists(inventory));
            Assert.Equal(requests, _requests);
        }

        [Fact]
        public void ProgressFollowsStageWeightsAndOnlyCompletionReachesOne()
        {
            var operation = new TestOperation();
            operation.Enter(ProgressStage.InventoryCollection);
            // One of two steps done gives 0.05, half the 0.1 that the completed inventory stage
            // reports once exited.
            operation.Advance(1, 2);
            Assert.Equal(0.05f, operation.GetProgress().Completion, 4);
            operation.Exit(ProgressStage.InventoryCollection);
            Assert.Equal(0.1f, operation.GetProgress().Completion, 4);
            operation.Enter(ProgressStage.PreProcessing);
            // Entering pre-processing moves completion straight to 0.4, and advancing halfway
            // reads 0.7.
            Assert.Equal(0.4f, operation.GetProgress().Completion, 4);
            operation.Advance(0.5f);
            Assert.Equal(0.7f, operation.GetProgress().Completion, 4);
            // Exiting a stage other than the current one throws.
            Assert.Throws<Exception>(() => operation.Exit(ProgressStage.WaitingForInventory));
            operation.Advance(1f);
            operation.Exit(ProgressStage.PreProcessing);
            // Advancing to 1 and exiting still reads 0.7, so finishing a stage never shows full
            // progress. Only Complete reaches 1.
            Assert.Equal(0.7f, operation.GetProgress().Completion, 4);
            operation.Complete();
            Assert.Equal(1f, operation.GetProgress().Completion);
        }

        [Theory]
        [InlineData(false, true, true, false, 30, NotificationType.None)]
        [InlineData(true, true, true, true, 15 * 60, NotificationType.None)]
        [InlineData(true, false, true, false, -1, NotificationType.PendingReboot)]
        [InlineData(true, true, false, false, -1, NotificationType.PendingInstall)]
        public void RebootIsScheduledOrTheUserToldOrTheNoticeKept(bool session, bool consent, bool rebootNeeded, bool reachable, int delaySeconds, NotificationType kept)
        {
            // The wait is 15, and the consent row expects 15 * 60 seconds, so the setting is in
            // minutes.
            Settings.Schedule.RebootWait = 15;
            var terminal = Path.Combine(_data.Folder, "tty");
            var bin = Directory.CreateDirectory(Path.Combine(_data.Folder, "bin")).FullName;
            // The fake "who" prints one session line. Its terminal field is ".." plus the absolute
            // test path, which, read under /dev as who's terminal names are, resolves to the
            // test's tty file. The unreachable row names a terminal that doesn't exist.
            File.WriteAllText(Path.Combine(bin, "who"), session ? $"#!/bin/sh\necho \"ann {(reachable ? ".." + terminal : "no/such/tty")} 2026-01-01 10:00\"\n" : "#!/bin/sh\n");
            Dups.MakeExecutable(Path.Combine(bin, "who"));
            // Puts the fake bin folder first on PATH so the operation finds this "who" script
            // before the system one.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + _Path);

            var before = DateTime.Now;
            new TestOperation().ScheduleReboot(consent, rebootNeeded);
            var events = XmlStore.Load<ScheduledEvents>("Scheduler.xml").Events;
            if (delaySeconds < 0)
            {
                Assert.Empty(events);
            }
            else
            {
                var reboot = Assert.Single(events);
                Assert.Equal((uint)Category.ForceReboot, reboot.Category);
                // The due time is bounded by the delay added to the instants before and after
                // scheduling.
                Assert.InRange(reboot.DueTime, before.AddSeconds(delaySeconds), DateTime.Now.AddSeconds(delaySeconds));
            }

            // The tty file exists only if the operation wrote a message to the reachable terminal.
            Assert.Equal(reachable, File.Exists(terminal));
            Assert.Equal(kept, ServiceCfg.UpdateScheduler.PendingNotification);
        }

        /// <summary>
        /// Throws unless exactly one result has the release id, so duplicate or missing results
        /// fail the test.
        /// </summary>
        private static ApplyResultCode Code(UpdatesApplyResult result, string releaseId) =>
            result.Results.Single(item => item.UpdateComponent.ReleaseId == releaseId).Code;

        /// <summary>
        /// With no exit codes given, the script exits 0 on its single run.
        /// </summary>
        private TorritixUpdatePackageInfo Dup(string releaseId, string category, params int[] codes) =>
            Dups.Script(_dups, releaseId, category, codes.Length == 0 ? new[] { 0 } : codes);

        /// <summary>
        /// The packages run, in order.
        /// </summary>
        private string[] Runs()
        {
            var runs = Path.Combine(_dups, "runs");
            // No file means nothing has run yet, so an empty array is returned.
            return File.Exists(runs) ? File.ReadAllLines(runs) : new string[0];
        }

        private void Machine(bool adapter = true, bool bitLocker = false, bool tpm = false)
        {
            var file = Path.Combine(_data.Folder, "Machine.xml");
            // The system id 0817 and the Ethernet device's component id match the catalogs the
            // tests serve, making their driver applicable.
            new XElement("Machine",
                new XElement("ComputerSystem", new XAttribute("Model", "Torritix Book 14"), new XAttribute("SystemId", "0817")),
                new XElement("Battery", new XAttribute("AdapterConnected", adapter)),
                new XElement("EncryptableVolume", new XAttribute("ProtectionOn", bitLocker)),
                new XElement("Tpm", new XAttribute("InUse", tpm)),
                new XElement("Device", new XAttribute("ComponentId", @"PCI\VEN_8086&DEV_15D7"), new XAttribute("Name", "Ethernet"), new XAttribute("Version", "12.15.22.6")))
                .Save(file);
            // The operation reads the machine description from this file through the environment
            // variable.
            Environment.SetEnvironmentVariable("TORRITIX_MACHINE", file);
        }

        private byte[] Signed(byte[] content)
        {
            // The same scratch name is reused. Each call overwrites it and its signed copy, so
            // only the latest signing result is returned.
            var file = Path.Combine(_data.Folder, "unsigned.exe");
            File.WriteAllBytes(file, content);
            SignedCab.Sign(file, file + ".signed");
            // The test root is registered as trusted, so signature checks on signed packages pass
            // while unsigned ones fail.
            Environment.SetEnvironmentVariable("TORRITIX_TRUSTED_ROOTS", SignedCab.RootPem);
            return File.ReadAllBytes(file + ".signed");
        }

        /// <summary>
        /// Serves the content as "releaseId.exe"; the package has its size and MD5.
        /// </summary>
        private TorritixUpdatePackageInfo Served(string releaseId, byte[] content)
        {
            // The file name "releaseId.exe" doubles as the listener key, so the download URI below
            // maps back to this content.
            var package = Dups.Package(releaseId, "Driver", releaseId + ".exe");
            _served[package.File] = content;
            package.DownloadUri = new Uri(_base, package.File);
            package.FileSize = content.Length;
            // The hash is upper-case hex without dashes, for example "0A1B…", matching the "MD5"
            // algorithm named in the catalog.
            using (var md5 = MD5.Create())
            {
                package.HashValue = BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "");
            }

            // Tests may still corrupt the size, hash, algorithm or URI of the returned package.
            return package;
        }
    }
}
