/*
 * Code-behind for the update view that initializes the shared UpdateViewModel from the
 * ViewModelLocator the first time the control loads. WPF can raise Loaded again when the control
 * re-enters the visual tree, so _isLoaded limits Initialize to one call per view instance. A
 * logger is only created outside designer mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Torritix.Obviria.Logger;

namespace Torritix.DU.Views
{
    /// <summary>
    /// Interaction logic for UpdateView.xaml
    /// </summary>
    public partial class UpdateView : UserControl
    {
        private readonly ILog _logger;
        private bool _isLoaded;

        public UpdateView()
        {
            if (Torritix.GUI.Core.Windows.DesignerMode.IsEnabled == false)
                _logger = LogManager.GetLogger(typeof(UpdateView));

            InitializeComponent();
            Loaded += UpdateView_Loaded;
        }

        private void UpdateView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The event is marked handled before the guard, so repeated Loaded events are also
                // marked handled even though they do nothing else.
                e.Handled = true;

                if (_isLoaded)
                    return;
                _isLoaded = true;

                // This runs only on the first load; an exception here is logged, and _isLoaded is
                // already true, so it is not retried.
                App.Current.ViewModelLocator.UpdateViewModel.Initialize();
                _logger.Info("UpdateView Loaded");
            }
            catch (Exception ex)
            {
                _logger.Error("Exception Occurred.", ex);
            }
        }
    }
}
