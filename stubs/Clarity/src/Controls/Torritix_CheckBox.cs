// Stands in for the vendor's Clarity styled check box: a plain WPF CheckBox.
using System.Windows.Controls;

namespace Torritix.Clarity.Controls
{
    public class Torritix_CheckBox : CheckBox
    {
    }
}
