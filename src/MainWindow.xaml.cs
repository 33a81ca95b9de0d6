using System.Windows;

namespace CaptureMe
{
    /// <summary>
    /// The kiosk window: shows MainWindowViewModel.Content through one template per screen, and
    /// the current message above it.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
