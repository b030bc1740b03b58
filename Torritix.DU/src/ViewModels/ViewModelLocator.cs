namespace Torritix.DU.ViewModels
{
    /// <summary>
    /// The app's view models, built once at start.
    /// </summary>
    public class ViewModelLocator
    {
        public MainViewModel MainViewModel { get; } = new MainViewModel();

        public SideBarViewModel SideBarViewModel { get; } = new SideBarViewModel();

        public UpdateViewModel UpdateViewModel { get; } = new UpdateViewModel();
    }
}
