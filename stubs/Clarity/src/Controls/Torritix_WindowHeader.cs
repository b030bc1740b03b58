// Stands in for the vendor's Clarity window header: a plain WPF ContentControl.
using System.Windows.Controls;

namespace Torritix.Clarity.Controls
{
    public class Torritix_WindowHeader : ContentControl
    {
    }
}
