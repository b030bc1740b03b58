/*
 * Main view model that exposes a short version string, the main window state held as text, and a
 * routine for reporting application errors. ApplicationError looks up localized strings in the
 * application resources and shows them in a message box only when a main window exists. Its
 * finally block shuts the application down with exit code 2 for FATAL errors, so shutdown still
 * happens when the resource lookup or the message box throws. Exceptions from either step are
 * logged and not rethrown.
 */
using System;
using Torritix.Obviria.Logger;
using Torritix.Clarity.Controls;
using Torritix.Clarity.MVVM;
using Torritix.DU.ViewModels.Interface;
using Torritix.GUI.Core.Constants;
using System.Windows;
using System.Reflection;

using WindowsWindowState = System.Windows.WindowState;

namespace Torritix.DU.ViewModels
{
    public class MainViewModel : ViewModel, IMainViewModel
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof (MainViewModel));

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public string Version
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("v {0}.{1}", version.Major.ToString(), version.Minor.ToString());
            }
        }

        /// <summary>
        /// The state is kept as the name of a System.Windows.WindowState member rather than the
        /// enum itself, starting as "Normal". Any value assigned must match one of those names
        /// wherever it is converted back.
        /// </summary>
        private string _windowState = WindowsWindowState.Normal.ToString();
        public string MainWindowState
        {
            get
            {
                return _windowState;
            }
            set
            {
                SetProperty(ref _windowState, value);
            }
        }
       
        public MainViewModel()
        {
        }
       
       
       /// <summary>
        /// Reports an application error and shuts down on a fatal error.
        /// </summary>
        public void ApplicationError(ApplicationErrorType type = ApplicationErrorType.NORMAL, bool alert = true)
        {
            try
            {
                // FindResource throws when the key is missing, and the cast fails if the resource
                // is not a string. Either case skips the dialog and goes to the catch, but a FATAL
                // error is still shut down in the finally block.
                string logMessage = (string)App.Current.FindResource((type == ApplicationErrorType.FATAL) ? "localLogApplicationFatalError" : "localLogApplicationError");

                // A FATAL error always tries to show the dialog, even when the caller passes alert
                // as false.
                if (alert || type == ApplicationErrorType.FATAL)
                {
                    // Without a main window, for example early in startup, nothing is displayed
                    // and the error is not logged here either.
                    if (App.Current.MainWindow != null)
                    {
                        string message = (string)App.Current.FindResource((type == ApplicationErrorType.FATAL) ? "localFatalApplicationError" : "localApplicationActionError");
                        Torritix_MessageBox.Show(logMessage, message, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Application Error exception", ex);
            }
            finally
            {
                if (type == ApplicationErrorType.FATAL)
                {
                    try
                    {
                        // Exit code 2 marks a fatal shutdown; a failure during shutdown is only
                        // logged.
                        App.Current.Shutdown(2);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Application Error exception", ex);
                    }
                }
            }

        }
    }
}
