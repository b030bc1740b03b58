// Stands in for the window helpers of the vendor's shared GUI library.
using System.ComponentModel;
using System.Windows;

namespace Torritix.GUI.Core.Windows
{
    public static class DesignerMode
    {
        /// <summary>
        /// True inside the XAML designer.
        /// </summary>
        public static bool IsEnabled => DesignerProperties.GetIsInDesignMode(new DependencyObject());
    }
}
