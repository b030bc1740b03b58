using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Logger;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.Obviria.Update.Plugin
{
    public enum PluginGroup
    {
        Local,
        Global
    }

    /// <summary>
    /// The contract of an update plugin: it asks for files and installs them once they are present.
    /// </summary>
    public interface IUpdatePlugin
    {
        Guid UniqueID { get; }

        /// <summary>
        /// The files the plugin needs, in groups; each group is one update. Null when it needs none.
        /// </summary>
        ComponentRequestInfo GetComponentRequestInfo(PluginContext context);

        Task<PluginUpdateResult> UpdateAsync(ResponseInfo response, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken);
    }

    public class PluginUpdateResult
    {
        public bool RebootSystem { get; set; }
    }

    /// <summary>
    /// What the host tells one plugin: its download folder and the state of its files.
    /// </summary>
    public class PluginContext
    {
        public PluginContext(Guid pluginId)
        {
            DownloadFolder = Path.Combine(Settings.General.PluginDownloadPath, pluginId.ToString("N"));
        }

        public string DownloadFolder { get; }

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public void OnStateChanged(StateChangedEventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }
    }

    public class PluginHood
    {
        public PluginHood(IUpdatePlugin plugin)
        {
            Plugin = plugin;
            PluginContext = new PluginContext(plugin.UniqueID);
        }

        public IUpdatePlugin Plugin { get; }

        public PluginContext PluginContext { get; }
    }

    /// <summary>
    /// Loads the plugins of a group: every public IUpdatePlugin type of each assembly in the
    /// group's folder (LocalPlugins or GlobalPlugins in the data folder).
    /// </summary>
    public class PluginManager
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(PluginManager));

        private readonly PluginGroup _group;

        public PluginManager(PluginGroup group)
        {
            _group = group;
        }

        public IEnumerable<PluginHood> PluginHoodList { get; private set; } = new List<PluginHood>();

        public Task LoadAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var hoods = new List<PluginHood>();
                var folder = XmlStore.DataPath(_group + "Plugins");

                foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dll") : new string[0])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        hoods.AddRange(Assembly.LoadFrom(file).GetExportedTypes()
                            .Where(type => typeof(IUpdatePlugin).IsAssignableFrom(type) && !type.IsAbstract)
                            .Select(type => new PluginHood((IUpdatePlugin)Activator.CreateInstance(type))));
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error($"Loading plugins from '{file}' failed", ex);
                    }
                }

                PluginHoodList = hoods;
            }, cancellationToken);
        }
    }
}
