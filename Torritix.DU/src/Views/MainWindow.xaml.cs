using System.Windows;

namespace Torritix.DU.Views
{
    /// <summary>
    /// The side bar and the update view; the update view follows its view model's state.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var locator = App.Current.ViewModelLocator;
            DataContext = locator;
            History.ItemsSource = locator.SideBarViewModel.GetHistory();
            locator.UpdateViewModel.PropertyChanged += (sender, e) =>
                VisualStateManager.GoToElementState((FrameworkElement)Update.Content, locator.UpdateViewModel.State, true);
        }
    }
}
