// Stands in for the vendor's Clarity styled button: a plain WPF Button.
using System.Windows.Controls;

namespace Torritix.Clarity.Controls
{
    public class Torritix_Button : Button
    {
    }
}
