// Stands in for the vendor's Clarity styled message box: a plain WPF MessageBox.
using System.Windows;

namespace Torritix.Clarity.Controls
{
    public static class Torritix_MessageBox
    {
        /// <summary>
        /// Shows a modal box owned by the main window, with the caption as its title and the message as its text.
        /// </summary>
        public static MessageBoxResult Show(string caption, string message, MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, caption, button, image);
        }
    }
}
