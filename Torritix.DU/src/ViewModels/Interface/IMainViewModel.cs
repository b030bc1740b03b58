namespace Torritix.DU.ViewModels.Interface
{
    /// <summary>
    /// What the main window shows.
    /// </summary>
    public interface IMainViewModel
    {
        string Version { get; }

        string MainWindowState { get; }
    }
}
