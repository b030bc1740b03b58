/*
 * Runs AdrOperation against a cab built for each test, with the machine description and trusted
 * root passed through environment variables. The constructor writes Machine.xml into the test's
 * data folder, points TORRITIX_MACHINE at it and sets TORRITIX_TRUSTED_ROOTS to the root PEM from
 * SignedCab; Dispose clears both and restores the current directory. Each test builds a cab with
 * Cab, calls Run, then checks the result, the AdvancedDriverRestore setting and the working folder
 * under the service temp path. A good run must turn the setting off, while a rejected or canceled
 * run must leave it on, and every run must leave the working folder existing but empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.UserSettings.Configuration;
using Xunit;

namespace Torritix.Tests
{
    /// <summary>
    /// Advanced driver restore from a local cab, as the service start runs it.
    /// </summary>
    public sealed class AdrOperationTests : IDisposable
    {
        /// <summary>
        /// The same string goes into Machine.xml and into the manifest's Model, so a cab is
        /// accepted; the rejection test swaps in a different model to get "not for this system".
        /// </summary>
        private const string Model = "Torritix Book 14";
        /// <summary>
        /// Field initializers run before the constructor body, so TORRITIX_DATA already points at a
        /// fresh folder when Machine.xml is written into it.
        /// </summary>
        private readonly TestData _data = new TestData();
        /// <summary>
        /// Captured before the operation runs so Dispose can undo the directory change.
        /// </summary>
        private readonly string _currentDirectory = Environment.CurrentDirectory;

        public AdrOperationTests()
        {
            var machine = Path.Combine(_data.Folder, "Machine.xml");
            // Of the three devices, the ethernet and audio ComponentIds match drivers in the
            // manifest and the wireless one has none; the manifest's video driver matches no
            // device, so exactly two results are expected. "&amp;" is the escaped "&" and must
            // parse to the same text as the manifest's ComponentId.
            File.WriteAllText(machine, $@"<Machine>
  <ComputerSystem Model=""{Model}"" SystemId=""0817"" />
  <Device ComponentId=""PCI\VEN_8086&amp;DEV_15D7"" Name=""Intel Ethernet Connection I219-LM"" Version=""12.15.22.6"" />
  <Device ComponentId=""PCI\VEN_8086&amp;DEV_24FD"" Name=""Intel Dual Band Wireless-AC 8265"" Version=""20.40.0.3"" />
  <Device ComponentId=""HDAUDIO\FUNC_01&amp;VEN_10EC&amp;DEV_0256"" Name=""Realtek Audio"" Version=""6.0.1.8328"" />
</Machine>");
            Environment.SetEnvironmentVariable("TORRITIX_MACHINE", machine);
            // Reading RootPem forces the Lazy key generation, so the first test to run pays for
            // the openssl calls.
            Environment.SetEnvironmentVariable("TORRITIX_TRUSTED_ROOTS", SignedCab.RootPem);
        }

        public void Dispose()
        {
            // The operation makes its working folder the current directory.
            Environment.CurrentDirectory = _currentDirectory;
            Environment.SetEnvironmentVariable("TORRITIX_MACHINE", null);
            Environment.SetEnvironmentVariable("TORRITIX_TRUSTED_ROOTS", null);
            _data.Dispose();
        }

        private static string WorkingFolder => Path.Combine(ServiceCfg.ApplicationData.TempPath, "ADR_working");

        private static bool AdrEnabled => Settings.AdvancedDriverRestore.IsAdvancedDriverRestoreEnabled;

        [Fact]
        public void InstallsTheDriversOfTheMachinesDevicesAndTurnsAdrOff()
        {
            // A signed cab for this model, so nothing is rejected.
            var result = (DriverRestoreApplyResult)Run(Cab(Model, true));

            // The names are the manifest's DeviceDescription values, not the machine's Name
            // attributes.
            Assert.Equal(new[] { "Intel Ethernet I219-LM", "Realtek High Definition Audio" }, result.Results.Select(r => r.DeviceName));
            // DPInst cannot be had here, so no install completes.
            Assert.All(result.Results, r => Assert.False(r.IsCompleted || r.IsInstalled));
            Assert.False(result.IsRebootRequired);
            // The timestamp comes from the manifest's Timestamp attribute.
            Assert.Equal(new DateTime(2024, 5, 1, 8, 0, 0), result.TimeStamp);
            Assert.False(AdrEnabled);
            // GetFileSystemEntries throws if the folder is missing, so this also requires the
            // operation to keep the folder and empty only its contents.
            Assert.Empty(Directory.GetFileSystemEntries(WorkingFolder));
        }

        [Theory]
        [InlineData("unsigned", "Unverified driver package.")]
        [InlineData("missing", "File does not exist.")]
        [InlineData("other model", "The driver package is not for this system.")]
        public void RejectedCabAbortsLeavingAdrOnAndNoFiles(string kind, string message)
        {
            // "missing" points at a cab that is never built, "other model" signs a cab for another
            // model, and "unsigned" builds the right model without a signature.
            var cab = kind == "missing"
                ? Path.Combine(_data.Folder, "absent.cab")
                : Cab(kind == "other model" ? "Torritix Station 5" : Model, kind != "unsigned");

            // Assert.Throws<Exception> matches only that exact type, not a subclass.
            var error = Assert.Throws<Exception>(() => Run(cab));

            Assert.Equal(message, error.Message);
            Assert.True(AdrEnabled);
            Assert.Empty(Directory.GetFileSystemEntries(WorkingFolder));
        }

        [Fact]
        public void CancelingEmptiesTheWorkingFolderAndLeavesAdrOn()
        {
            var cab = Cab(Model, true);
            // Leftover nested folders and a stray cab show that cancellation clears everything in
            // the folder, not just files from this run.
            Directory.CreateDirectory(Path.Combine(WorkingFolder, "drivers", "Network"));
            File.WriteAllText(Path.Combine(WorkingFolder, "drivers", "Network", "left.inf"), "");
            File.WriteAllText(Path.Combine(WorkingFolder, "left.cab"), "");

            // The token is already canceled, so the operation stops at its first cancellation
            // check.
            Assert.Throws<OperationCanceledException>(() => Run(cab, new CancellationToken(true)));

            Assert.True(AdrEnabled);
            Assert.Empty(Directory.GetFileSystemEntries(WorkingFolder));
        }

        private static OperationResult Run(string cab, CancellationToken cancellationToken = default)
        {
            // The cab path is absolute, so new Uri gives a file URI.
            return new AdrOperation(new ApplicationInfo { Name = "ADR test" }, false, null, new Uri(cab)).Run(cancellationToken);
        }

        /// <summary>
        /// A driver library for the model with drivers for the machine's network and audio devices
        /// and one for a device it lacks.
        /// </summary>
        private string Cab(string model, bool signed)
        {
            // Every call writes to the same path inside the test's data folder.
            var cab = Path.Combine(_data.Folder, "in", "drivers.cab");
            Directory.CreateDirectory(Path.GetDirectoryName(cab));
            // The inf files sit under the folders named by each driver's DriverFilePath, written
            // with "/" separators.
            SignedCab.Build(cab, signed,
                ("Manifest.xml", $@"<DriverLibraryManifest Timestamp=""2024-05-01T08:00:00"">
  <Model>{model}</Model>
  <Driver DeviceDescription=""Intel Ethernet I219-LM"" DriverFilePath=""Network\I219"" ReleaseID=""N1"" ReleaseType=""Driver"" VendorVersion=""12.19.1.37"" Category=""Network"">
    <ComponentId>PCI\VEN_8086&amp;DEV_15D7</ComponentId>
  </Driver>
  <Driver DeviceDescription=""NVIDIA Quadro P520"" DriverFilePath=""Video\P520"" ReleaseID=""V1"" ReleaseType=""Driver"" VendorVersion=""27.21"" Category=""Video"">
    <ComponentId>PCI\VEN_10DE&amp;DEV_1D33</ComponentId>
  </Driver>
  <Driver DeviceDescription=""Realtek High Definition Audio"" DriverFilePath=""Audio\Realtek"" ReleaseID=""A1"" ReleaseType=""Driver"" VendorVersion=""6.0.8924.1"" Category=""Audio"">
    <ComponentId>HDAUDIO\FUNC_01&amp;VEN_10EC&amp;DEV_0256</ComponentId>
  </Driver>
</DriverLibraryManifest>"),
                ("Network/I219/e1d.inf", "[Version]"),
                ("Video/P520/nvq.inf", "[Version]"),
                ("Audio/Realtek/hda.inf", "[Version]"));
            return cab;
        }
    }
}
