/*
 * Holds the main window's current content and switches it between the login, capture, setting and
 * share view models. The four non-login view models are created once and reused, while a new
 * LoginViewModel is built at startup and after each return to capture. Its saved-login check
 * decides whether capture is shown immediately. Child view models request navigation through
 * callbacks passed to their constructors: ChangeContent for the capture screen and ReturnCapture
 * for the others.
 */
using CaptureMe.Utilities;
using PublicUtility;
using System;

namespace CaptureMe.ViewModel
{
    /// <summary>
    /// Paths handed to a share view model when the window navigates to it.
    /// </summary>
    public class ShareData
    {
        public string ForegroundPath { get; internal set; }
        public string RawPath { get; internal set; }
    }

    public class MainWindowViewModel : ViewModelBase
    {
        private CaptureViewModel CaptureViewModel { get; set; }
        private SettingViewModel SettingViewModel { get; set; }
        private ShareViewModel ShareViewModel { get; set; }
        private ShareVideoViewModel ShareVideoViewModel { get; set; }

        private object _content;
        public object Content
        {
            get
            {
                return _content;
            }
            private set
            {
                _content = value;
                OnPropertyChanged("Content");
            }
        }

        public MessageManager MessageManager
        {
            get
            {
                return MessageManager.Current;
            }
        }

        public MainWindowViewModel()
        {
            SettingViewModel = new SettingViewModel(ReturnCapture);
            CaptureViewModel = new CaptureViewModel(ChangeContent);
            ShareViewModel = new ShareViewModel(ReturnCapture);
            ShareVideoViewModel = new ShareVideoViewModel(ReturnCapture);

            var loginViewModel = new LoginViewModel(() =>
            {
                Content = this.CaptureViewModel;
            });

            if (loginViewModel.LoginCheck())
            {
                Content = CaptureViewModel;
            }
            else
            {
                Content = loginViewModel;
            }
        }

        /// <summary>
        /// Selects by the type's simple name; any other type leaves content null, which empties the
        /// window. The share screens are initialised with the data before being shown.
        /// </summary>
        private void ChangeContent(Type type, ShareData data)
        {
            object content = null;

            switch (type.Name)
            {
                case "SettingViewModel":
                    content = SettingViewModel;
                    break;
                case "ShareViewModel":
                    ShareViewModel.Init(data);
                    content = ShareViewModel;
                    break;
                case "ShareVideoViewModel":
                    ShareVideoViewModel.Init(data);
                    content = ShareVideoViewModel;
                    break;
            }

            Content = content;
        }

        /// <summary>
        /// Resets capture, then shows the login screen unless the saved MAC check passes, so a
        /// machine whose address changed must confirm its key again before reaching capture.
        /// </summary>
        private void ReturnCapture()
        {
            CaptureViewModel.Init();

            var loginViewModel = new LoginViewModel(() =>
            {
                Content = this.CaptureViewModel;
            });

            Content = loginViewModel;

            if (loginViewModel.LoginCheck())
            {
                Content = CaptureViewModel;
            }
        }
    }
}
