using System.Windows.Controls;

namespace CaptureMe.View
{
    /// <summary>
    /// LoginView.xaml の相互作用ロジック
    /// </summary>
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// Loads the product key form declared in the XAML.
        /// </summary>
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
