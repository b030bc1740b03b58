/*
 * Gathers machine details and update dates for the side bar once, when the view model is
 * constructed. The model name, serial number and chassis type each come from a separate query
 * through a ServiceHandler on the "WindowsManagement.Principal" factory. The model name and
 * chassis type are then combined into a SystemType. The last check date and the last install date
 * come from the update service through InstanceHandler. Each query catches its own exceptions,
 * logs them and returns null, or sets DateTime.MaxValue as a failure marker for the dates. An
 * empty install history gives DateTime.MinValue instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.UpdateClient;
using Torritix.Obviria.WindowsManagement;
using Torritix.Clarity.MVVM;
using Torritix.DU.ViewModels.Interface;
using Torritix.GUI.Core.Constants;
using Torritix.GUI.Core.Extensions;
using Torritix.GUI.Core.Service;
using Torritix.GUI.Core.Converters;
using System.Text.RegularExpressions;


namespace Torritix.DU.ViewModels
{
    public class SideBarViewModel : ViewModel, ISideBarViewModel
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SideBarViewModel));

        private bool _isLinksEnabled = true;
        /// <summary>
        /// Matched case-insensitively anywhere in the model name: "venue" followed later by "pro",
        /// so a model named "Venue 11 Pro" counts as a tablet.
        /// </summary>
        private const string REGEX_TABLET = @"(venue.*pro.*)";   
        public string ModelName { get; protected set; }
        public string ServiceTag { get; protected set; }
        public DateTime LastCheckForUpdates { get; protected set; }
        public DateTime LastInstallUpdates { get; protected set; }
        public SystemType SystemType { get; protected set; }

        public bool IsLinksEnabled
        {
            get { return _isLinksEnabled; }
            set { SetProperty(ref _isLinksEnabled, value); }
        }

        /// <summary>
        /// The three steps are independent, and each one handles its own failures. A failed service
        /// therefore leaves its own properties at their fallback values without stopping the
        /// others.
        /// </summary>
        public SideBarViewModel()
        {
            _logger.Info("SideBarViewModel Initialized");
            GetSystemDetails();
            RefreshLastCheckDate();
            RefreshLastUpdateDate();
        }

        private void GetSystemDetails()
        {
            _logger.Info("Get System Details");
            // This stays Undefined when the enclosure query fails or when none of the reported
            // chassis values exists in SystemChassisType.
            SystemChassisType systemChassisType = SystemChassisType.Undefined;
            ComputerSystemModel computerSystemModel = GetComputerSystemModelDetails();
            if (computerSystemModel != null)
            {
                _logger.Info("ComputerSystemModel is not null");
                ModelName = computerSystemModel.Model;
                _logger.Info("Model Name: " + ModelName);
            }
            else
            {
                _logger.Info("ComputerSystemModel is null");
            }

            Win32_BIOSModel win32BIOSModel = GetWin32BIOSModelDetails();
            if (win32BIOSModel != null)
            {
                _logger.Info("Win32BIOSModel is not null");
                ServiceTag = win32BIOSModel.SerialNumber;
                _logger.Info("Serial Number: " + ServiceTag);
            }
            else
            {
                _logger.Info("Win32BIOSModel is null");
            }

            Win32_SystemEnclosureModel[] win32SystemEnclosureModelArray = GetWin32SystemEnclosureModelDetails();
            if (win32SystemEnclosureModelArray != null)
            {
                _logger.Info("Win32SystemEnclosureModel is not null");
                // Every chassis value of every enclosure is visited and the last defined one wins.
                // For example, the values [undefined code, Laptop] give Laptop, while values
                // missing from SystemChassisType are skipped.
                foreach (Win32_SystemEnclosureModel win32SystemEnclosureModel in win32SystemEnclosureModelArray)
                {
                    foreach (Win32_SystemEnclosureModel.ChassisTypesValues chassisType in win32SystemEnclosureModel.ChassisTypes)
                    {
                        if (Enum.IsDefined(typeof(SystemChassisType), ((int)chassisType)))
                            systemChassisType = (SystemChassisType)chassisType;
                    }
                }
                _logger.Info("System Chassis Type: " + systemChassisType);
            }
            else
            {
                _logger.Info("Win32SystemEnclosureModel is null");
            }

            try
            {
                // Without a model name, SystemType is never assigned and keeps its default enum
                // value rather than going through GetSystemType.
                if (string.IsNullOrEmpty(ModelName) == false)
                {
                    _logger.Info("Model Name: " + ModelName + "System Chassis Type: " + systemChassisType);
                    SystemType = GetSystemType(ModelName, systemChassisType);
                    _logger.Info("System Type: " + SystemType.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred while getting SystemType.", ex);
            }
        }

        /// <summary>
        /// Classifies the machine in two steps. A model name matching REGEX_TABLET returns Tablet
        /// at once, whatever the chassis. Otherwise the chassis decides: Portable or Laptop gives
        /// Portable, Mini_Tower, Tower or Space_Saving gives Tower, All_in_One gives AllInOne, and
        /// Desktop or Low_Profile_Desktop gives Desktop. An empty name, Undefined, or any other
        /// chassis falls back to Portable.
        /// </summary>
        private SystemType GetSystemType(string modelName, SystemChassisType systemChassisType)
        {
            _logger.Info("Model Name: " + modelName);
            SystemType systemType = SystemType.Portable;

            if (string.IsNullOrEmpty(modelName) == false)
            {
                if (Regex.IsMatch(modelName, REGEX_TABLET, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                {
                    systemType = SystemType.Tablet;
                    return systemType;
                }

                switch (systemChassisType)
                {
                    case SystemChassisType.Portable:
                    case SystemChassisType.Laptop:
                        systemType = SystemType.Portable;
                        break;
                    case SystemChassisType.Mini_Tower:
                    case SystemChassisType.Tower:
                    case SystemChassisType.Space_Saving:
                        systemType = SystemType.Tower;
                        break;
                    case SystemChassisType.All_in_One:
                        systemType = SystemType.AllInOne;
                        break;
                    case SystemChassisType.Desktop:
                    case SystemChassisType.Low_Profile_Desktop:
                        systemType = SystemType.Desktop;
                        break;
                    default:
                        systemType = SystemType.Portable;
                        break;
                }
            }
            _logger.Info("Result of System Type: " + systemType);
            return systemType;
        }

        /// <summary>
        /// Returns null rather than throwing when the service or the XML fails.
        /// </summary>
        public List<LogEntry> GetHistory()
        {
            _logger.Info("Entering GetHistory()");

            // When the document has a LogEntries root but no LogEntry children, an empty list is
            // returned. Callers use this to tell "no history" apart from a failure, which returns
            // null.
            List<LogEntry> historyList = new List<LogEntry>();
            try
            {
                string xmlHistoryContent = string.Empty;
                var instanceHandler = new InstanceHandler(App.AppInfo);
                // The stream is decoded as UTF-16 (Encoding.Unicode), and the text reaches the
                // outer scope only through the captured variable. If the callback never assigns
                // it, the empty string makes XDocument.Parse throw, and the method returns null.
                instanceHandler.ExecuteClient(service =>
                {
                    using (System.IO.Stream result = service.GetUpdateHistory())
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(result, System.Text.Encoding.Unicode))
                        {
                            xmlHistoryContent = sr.ReadToEnd();
                        }
                    }
                }, 3);

                XDocument document = XDocument.Parse(xmlHistoryContent);

                // A missing LogEntries root makes Element return null and throws, which ends up in
                // the catch.
                var data = from h in document.Element("LogEntries").Elements("LogEntry")
                           select h;

                foreach (var item in data)
                {
                    LogLevel level;
                    // A missing level element becomes an empty string. The comparison with the
                    // enum names is exact and case-sensitive, so "info" also falls through to
                    // WARN.
                    string levelValue = (string)item.Element("level") ?? string.Empty;

                    if (levelValue.Equals(LogLevel.INFO.ToString()))
                        level = LogLevel.INFO;
                    else if (levelValue.Equals(LogLevel.WARN.ToString()))
                        level = LogLevel.WARN;
                    else
                        level = LogLevel.WARN; // Don't assume 'Error' or 'Fatal'

                    DateTime timestamp;
                    // A missing or unparsable timestamp is not treated as an error. TryParse
                    // leaves it as DateTime.MinValue, and the string is parsed with the current
                    // culture.
                    DateTime.TryParse((string)item.Element("timestamp"), out timestamp);
                    LogEntry h = new LogEntry()
                    {
                        Level = level,
                        Timestamp = timestamp,
                        Source = (string)item.Element("source"),
                        Message = (string)item.Element("message"),
                        Data = XmlToDictionaryConverter.XElementToDictionaryString(item.Element("data")),
                    };

                    historyList.Add(h);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred.", ex);
                historyList = null;
            }
            return historyList;
        }

        /// <summary>
        /// Translates the result of GetHistory into a single date. Null (failure) gives MaxValue,
        /// an empty list gives MinValue, and otherwise the date is the timestamp of the entry that
        /// comes last in document order.
        /// </summary>
        private void RefreshLastUpdateDate()
        {
            try
            {
                var history = GetHistory();
                if (history == null)
                    LastInstallUpdates = DateTime.MaxValue;
                else if (history.Count == 0)
                    LastInstallUpdates = DateTime.MinValue;
                else
                {
                    // The last entry is taken by position, not by comparing timestamps, so the
                    // result depends on the order in which the service writes entries.
                    var lastHistory = history[history.Count - 1];
                    LastInstallUpdates = lastHistory.Timestamp;
                }
                _logger.Info("Last Install Updates: " + LastInstallUpdates.ToLongDateString());
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred.", ex);
                LastInstallUpdates = DateTime.MaxValue;
            }
        }

        /// <summary>
        /// The date is set inside the callback. If the callback never runs and nothing throws,
        /// LastCheckForUpdates keeps default(DateTime), which is MinValue, not the MaxValue failure
        /// marker.
        /// </summary>
        private void RefreshLastCheckDate()
        {
            try
            {
                var instanceHandler = new InstanceHandler(App.AppInfo);

                instanceHandler.ExecuteClient(service =>
                {
                    LastCheckForUpdates = service.GetLastCheck();
                    _logger.Info("Last Check for Updates: " + LastCheckForUpdates.ToLongDateString());
                }, 3);
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred.", ex);
                LastCheckForUpdates = DateTime.MaxValue;
            }
        }

        /// <summary>
        /// Same pattern as the BIOS and enclosure queries: the result is captured from the callback
        /// and returned, and it is null if the callback never assigns it or if any exception
        /// occurs.
        /// </summary>
        private ComputerSystemModel GetComputerSystemModelDetails()
        {
            _logger.Info("Entering GetComputerSystemModelDetails method");
            ComputerSystemModel computerSystemDetails = null;

            try
            {
                var wmiHandler = new ServiceHandler<Torritix.Obviria.WindowsManagement.IComputerSystem>(Obviria.ServiceShell.Core.ServiceFactoryPool.Get("WindowsManagement.Principal"));
                wmiHandler.ExecuteCommand(service =>
                {
                    computerSystemDetails = service.Get();
                }, 3);
                return computerSystemDetails;
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred in GetComputerSystemModelDetails method.", ex);
                return null;
            }
        }

        private Win32_BIOSModel GetWin32BIOSModelDetails()
        {
            _logger.Info("Entering GetWin32BIOSModelDetails method");
            Win32_BIOSModel win32BIOSDetails = null;

            try
            {
                var wmiHandler = new ServiceHandler<Torritix.Obviria.WindowsManagement.IWin32_BIOS>(Obviria.ServiceShell.Core.ServiceFactoryPool.Get("WindowsManagement.Principal"));
                wmiHandler.ExecuteCommand(service =>
                {
                    win32BIOSDetails = service.Get();
                }, 3);
                return win32BIOSDetails;
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred in GetWin32BIOSModelDetails method.", ex);
                return null;
            }
        }

        private Win32_SystemEnclosureModel[] GetWin32SystemEnclosureModelDetails()
        {
            _logger.Info("Entering GetWin32SystemEnclosureModelDetails method");
            Win32_SystemEnclosureModel[] win32SystemEnclosureDetails = null;

            try
            {
                var wmiHandler = new ServiceHandler<IWin32_SystemEnclosure>(Obviria.ServiceShell.Core.ServiceFactoryPool.Get("WindowsManagement.Principal"));
                wmiHandler.ExecuteCommand(service =>
                {
                    win32SystemEnclosureDetails = service.Get();
                }, 3);
                return win32SystemEnclosureDetails;
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred in GetWin32SystemEnclosureModelDetails method.", ex);
                return null;
            }
        }
    }
}
