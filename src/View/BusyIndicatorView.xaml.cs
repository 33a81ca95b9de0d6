/*
 * Code-behind for a busy indicator control that only loads its XAML-declared content.
 */
using System.Windows;
using System.Windows.Controls;

namespace CaptureMe.View
{
    public partial class BusyIndicatorView : UserControl
    {
        public BusyIndicatorView()
        {
            InitializeComponent();
        }
    }
}
