/*
 * Starts the WPF desktop app. On startup it hooks unhandled UI-thread exceptions, builds the view
 * model locator, and then creates and shows the main window. The order matters because the
 * MainWindow constructor reads App.Current.ViewModelLocator. An unhandled exception is logged and
 * marked handled, then passed to the main view model as a fatal application error.
 */
using System.Windows;
using System.Windows.Threading;
using Torritix.DU.ViewModels;
using Torritix.DU.Views;
using Torritix.GUI.Core.Constants;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update;

namespace Torritix.DU
{
    public partial class App : Application
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(App));

        /// <summary>
        /// This application, as the update service calls name it.
        /// </summary>
        public static ApplicationInfo AppInfo { get; } = new ApplicationInfo { Name = "Torritix.DU" };

        /// <summary>
        /// Hides Application.Current with an App-typed version so callers reach ViewModelLocator
        /// without casting.
        /// </summary>
        public static new App Current => (App)Application.Current;

        public ViewModelLocator ViewModelLocator { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // Must run before the MainWindow is built, since its constructor uses the locator.
            ViewModelLocator = new ViewModelLocator();
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// An exception nothing caught is fatal: the error box, then exit code 2.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _logger.Error("Unhandled exception.", e.Exception);
            // Marking the exception handled stops WPF's default shutdown, leaving the outcome to
            // the main view model.
            e.Handled = true;
            ViewModelLocator.MainViewModel.ApplicationError(ApplicationErrorType.FATAL);
        }
    }
}
