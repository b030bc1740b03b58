/*
 * Read-only side bar data: the system's model name, service tag and type, and when updates were
 * last checked and installed.
 */
using System;
using Torritix.GUI.Core.Constants;

namespace Torritix.DU.ViewModels.Interface
{
    /// <summary>
    /// What the side bar shows.
    /// </summary>
    public interface ISideBarViewModel
    {
        string ModelName { get; }

        string ServiceTag { get; }

        SystemType SystemType { get; }

        DateTime LastCheckForUpdates { get; }

        DateTime LastInstallUpdates { get; }
    }
}
