/*
 * Hosts services with ServiceHost and calls them through ServiceHandler and InstanceHandler as
 * clients do. The management service answers from the XML machine description that
 * TORRITIX_MACHINE points at. Hosted opens the host, runs the calls and closes it, so every call
 * must finish inside the delegate; results are copied into locals and asserted after the host
 * closes. The history test writes activity log entries and a cache timestamp first, then reads
 * them back through the update service.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.UpdateClient;
using Torritix.Obviria.WindowsManagement;
using Xunit;
using Chassis = Torritix.Obviria.WindowsManagement.Win32_SystemEnclosureModel.ChassisTypesValues;

namespace Torritix.Tests
{
    /// <summary>
    /// The services hosted from the config (App.config here, like the service's) and called the way the desktop app calls them.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void WindowsManagementAnswersFromTheMachine()
        {
            var machine = Path.GetTempFileName();
            // The space-separated ChassisTypes "3 6" must come back as Desktop and Mini_Tower, in
            // that order, in the single enclosure.
            File.WriteAllText(machine, "<Machine><ComputerSystem Model=\"Torritix Tower 7\" /><BIOS SerialNumber=\"9ZT3F22\" /><SystemEnclosure ChassisTypes=\"3 6\" /></Machine>");
            Environment.SetEnvironmentVariable("TORRITIX_MACHINE", machine);
            try
            {
                var principal = ServiceFactoryPool.Get("WindowsManagement.Principal");
                ComputerSystemModel system = null;
                Win32_BIOSModel bios = null;
                Win32_SystemEnclosureModel[] enclosures = null;
                Hosted<WindowsManagementService>(() =>
                {
                    // Each call copies its result into a local, so the assertions run after the
                    // host has closed.
                    new ServiceHandler<IComputerSystem>(principal).ExecuteCommand(T => system = T.Get(), 1);
                    new ServiceHandler<IWin32_BIOS>(principal).ExecuteCommand(T => bios = T.Get(), 1);
                    new ServiceHandler<IWin32_SystemEnclosure>(principal).ExecuteCommand(T => enclosures = T.Get(), 1);
                });

                Assert.Equal("Torritix Tower 7", system.Model);
                Assert.Equal("9ZT3F22", bios.SerialNumber);
                Assert.Equal(new[] { Chassis.Desktop, Chassis.Mini_Tower }, enclosures.Single().ChassisTypes);
            }
            finally
            {
                // The variable is cleared and the temp file removed even when a call or assertion
                // fails, so later tests don't read this machine.
                Environment.SetEnvironmentVariable("TORRITIX_MACHINE", null);
                File.Delete(machine);
            }
        }

        [Fact]
        public void VolumesAndOperatingSystemAnswerAndRebootIsRecorded()
        {
            using (var data = new TestData())
            {
                var machine = Path.Combine(data.Folder, "Machine.xml");
                // Two volumes, one with ProtectionOn true and one with it false, plus an operating
                // system with both Caption and Version.
                File.WriteAllText(machine, "<Machine><EncryptableVolume DriveLetter=\"C:\" ProtectionOn=\"true\" /><EncryptableVolume DriveLetter=\"D:\" ProtectionOn=\"false\" />"
                    + "<OperatingSystem Caption=\"Microsoft Windows 11 Pro\" Version=\"10.0.22631\" /></Machine>");
                Environment.SetEnvironmentVariable("TORRITIX_MACHINE", machine);
                try
                {
                    var principal = ServiceFactoryPool.Get("WindowsManagement.Principal");
                    Win32_EncryptableVolumeModel[] volumes = null, letters = null;
                    Win32_OperatingSystemModel system = null, version = null;
                    Hosted<WindowsManagementService>(() =>
                    {
                        // Get with a property list fills only the named properties: the
                        // DriveLetter-only query leaves ProtectionStatus empty, as the assertion
                        // for letters shows.
                        new ServiceHandler<IWin32_EncryptableVolume>(principal).ExecuteCommand(T => { volumes = T.Get(); letters = T.Get(new[] { "DriveLetter" }); }, 1);
                        // Reboot is called last, after both Get calls, and ends up as an entry in
                        // Reboots.xml, which the assertions below read.
                        new ServiceHandler<IWin32_OperatingSystem>(principal).ExecuteCommand(T => { system = T.Get(); version = T.Get(new[] { "Version" }); T.Reboot(); }, 1);
                    });

                    // ProtectionOn true maps to ProtectionStatus 1 and false to 0.
                    Assert.Equal(new[] { "C:|1", "D:|0" }, volumes.Select(v => v.DriveLetter + "|" + v.ProtectionStatus));
                    Assert.Equal(new[] { "C:|", "D:|" }, letters.Select(v => v.DriveLetter + "|" + v.ProtectionStatus));
                    Assert.Equal("Microsoft Windows 11 Pro|10.0.22631", system.Caption + "|" + system.Version);
                    // Asking only for Version leaves Caption empty, so the joined string starts
                    // with "|".
                    Assert.Equal("|10.0.22631", version.Caption + "|" + version.Version);
                    // Exactly one Reboot element is expected in Reboots.xml under the data folder,
                    // from the single Reboot call.
                    var reboot = Assert.Single(XElement.Load(Path.Combine(data.Folder, "Reboots.xml")).Elements("Reboot"));
                    // Now minus the recorded time must be between zero and one minute, so the time
                    // is neither in the future nor stale.
                    Assert.InRange(DateTime.Now - (DateTime)reboot.Attribute("Time"), TimeSpan.Zero, TimeSpan.FromMinutes(1));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("TORRITIX_MACHINE", null);
                }
            }
        }

        [Fact]
        public void HistoryIsTheActivityLogOldestFirst()
        {
            // The TestData object is kept only for its Dispose, which removes the folder and
            // clears TORRITIX_DATA.
            using (new TestData())
            {
                var log = LogManager.GetLogger(typeof(ServiceTests));
                log.ActivityNormal("Updater", "Check started");
                // The property dictionary comes back as a data element with a Count child, checked
                // below.
                log.ActivityNormal("Updater", "Installed", new LogPropertyDictionary { { "Count", 2 } });
                var cache = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk);
                // Setting data on the Pdk cache gives it the Timestamp that GetLastCheck must
                // report.
                cache.SetData(new ApplicabilityCacheConfig(), new ApplicabilityCacheData(null, null, null, null));
                string xml = null;
                var lastCheck = DateTime.MinValue;
                Hosted<UpdateService>(() => new InstanceHandler(null).ExecuteClient(T =>
                {
                    // The history stream is read as UTF-16, which is what Encoding.Unicode
                    // decodes.
                    using (var reader = new StreamReader(T.GetUpdateHistory(), Encoding.Unicode))
                    {
                        xml = reader.ReadToEnd();
                    }

                    lastCheck = T.GetLastCheck();
                }, 1));

                // Entries must appear in the order they were logged, oldest first.
                var entries = XDocument.Parse(xml).Element("LogEntries").Elements("LogEntry").ToList();
                Assert.Equal(new[] { "Check started", "Installed" }, entries.Select(e => (string)e.Element("message")));
                // ActivityNormal logs at level INFO with the source as it was passed.
                Assert.All(entries, e => Assert.Equal("INFO|Updater", (string)e.Element("level") + "|" + (string)e.Element("source")));
                Assert.True(DateTime.TryParse((string)entries[1].Element("timestamp"), out var timestamp));
                Assert.InRange(DateTime.Now - timestamp, TimeSpan.Zero, TimeSpan.FromMinutes(1));
                Assert.Equal("2", (string)entries[1].Element("data").Element("Count"));
                // Comparing with the cache's own Timestamp, and then with MinValue, shows the
                // value is read back and not a default.
                Assert.Equal(cache.Timestamp, lastCheck);
                Assert.NotEqual(DateTime.MinValue, lastCheck);
            }
        }

        private static void Hosted<TService>(Action calls)
        {
            // The host takes its endpoints from the config for the service type.
            var host = new ServiceHost(typeof(TService));
            host.Open();
            try
            {
                calls();
            }
            finally
            {
                // Closing in finally frees the endpoints even when a call throws, so the next test
                // can open the same service.
                host.Close();
            }
        }
    }
}
