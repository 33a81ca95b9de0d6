/*
 * Connects the settings view model to a Facebook sign-in and sign-out window that the view hosts.
 * When the control loads, it gives the view model two delegates. Each opens a tool window
 * containing a WebBrowser, navigates it to the login or logout address from FacebookManager and
 * watches every navigation until the manager recognises the result. It then closes the window and
 * reports success through the stored callback. Mouse and touch presses and releases are forwarded
 * to the view model's Ping, and unloading takes the delegates back and drops the window state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace CaptureMe.View
{
    /// <summary>
    /// Interaction logic for SettingView.xaml
    /// </summary>
    public partial class SettingView : UserControl
    {
        #region Fields

        #endregion

        #region Properties

        /// <summary>
        /// Set by each login or logout request and cleared once its callback has run; each
        /// navigation handler acts only while its own callback is non-null.
        /// </summary>
        private Action<bool> LoginCallbackAction { get; set; }
        private Action<bool> LogoutCallbackAction { get; set; }
        /// <summary>
        /// Created lazily by CheckFacebookWindow and set back to null by ResetFacebookWindow when
        /// the window closes, since a closed WPF window cannot be shown again; FacebookWebBrowser
        /// is its content and shares that lifetime.
        /// </summary>
        private Window FacebookWindow { get; set; }
        private WebBrowser FacebookWebBrowser { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public SettingView() : base()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(OnLoaded);
            this.Unloaded += new RoutedEventHandler(OnUnloaded);

            // All four pointer events lead to the same Ping, so any press or release on the
            // control counts as activity for the view model.
            this.MouseDown += new MouseButtonEventHandler(OnMouseDown);
            this.MouseUp += new MouseButtonEventHandler(OnMouseUp);
            this.TouchDown += new EventHandler<TouchEventArgs>(OnTouchDown);
            this.TouchUp += new EventHandler<TouchEventArgs>(OnTouchUp);
        }

        #endregion

        #region Event Handlers
        private void OnTouchUp(object sender, TouchEventArgs e)
        {
            Ping();
        }

        private void OnTouchDown(object sender, TouchEventArgs e)
        {
            Ping();
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            Ping();
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Ping();
        }

        private void Ping()
        {
            // The DataContext may be unset or of another type; the as cast then gives null and the
            // activity is ignored.
            ViewModel.SettingViewModel vm = this.DataContext as ViewModel.SettingViewModel;

            if (vm != null)
            {
                vm.Ping();
            }
        }

        /// <summary>
        /// Handles the UnloadEvent of the control
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Routed Event Arguments</param>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ViewModel.SettingViewModel vm = this.DataContext as ViewModel.SettingViewModel;
            if (vm != null)
            {
                // Taking the delegates back keeps the view model from reaching into this unloaded
                // view through LoginFacebook or LogoutFacebook.
                vm.FacebookLoginAction = null;
                vm.FacebookLogoutAction = null;
            }

            // An open login or logout window is closed with the view rather than left behind.
            this.FacebookWindow?.Close();
            // Reset tolerates properties that are already null, so it does nothing further if the
            // Closed handler has already reset them during Close.
            ResetFacebookWindow();
        }

        /// <summary>
        /// Handles the LoadedEvent of the control
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Routed Event Arguments</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ViewModel.SettingViewModel vm = this.DataContext as ViewModel.SettingViewModel;
            if (vm != null)
            {
                // The view model starts login and logout only through these delegates, so they
                // must be assigned before any request can open a window; RestartTimer then runs
                // once per load.
                vm.FacebookLoginAction = LoginFacebook;
                vm.FacebookLogoutAction = LogoutFacebook;

                vm.RestartTimer();
            }
        }

        private void CheckFacebookWindow()
        {
            // An open window is reused, so a logout requested while a login is still showing
            // navigates the same browser instead of opening a second window.
            if (this.FacebookWindow == null)
            {
                this.FacebookWebBrowser = new WebBrowser();
                this.FacebookWindow = new Window()
                {  
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    WindowState = WindowState.Normal,
                    WindowStyle = WindowStyle.ToolWindow,
                    Width = 900.0,
                    Height = 700.0,
                };

                // The Closed hook is what brings FacebookWindow back to null, letting the next
                // request build a fresh window.
                this.FacebookWindow.Closed += OnFacebookWindowClosed;
                this.FacebookWindow.Content = this.FacebookWebBrowser;
            }
        }

        private void ResetFacebookWindow()
        {
            if (this.FacebookWebBrowser != null)
            {
                // Both navigation handlers are removed because either one may be attached, or both
                // when a login and a logout were requested on one open window.
                this.FacebookWebBrowser.Navigated -= OnFacebookWebBrowserLogoutNavigated;
                this.FacebookWebBrowser.Navigated -= OnFacebookWebBrowserLoginNavigated;
            }

            if (this.FacebookWindow != null)
            {
                this.FacebookWindow.Closed -= OnFacebookWindowClosed;
            }

            this.FacebookWindow = null;
            this.FacebookWebBrowser = null;
        }

        private void OnFacebookWindowClosed(object sender, EventArgs e)
        {
            ResetFacebookWindow();
        }

        private void LoginFacebook(Action<bool> callbackAction)
        {
            CheckFacebookWindow();

            // A new request replaces any callback still pending from an earlier one, and the
            // earlier callback then never runs.
            this.LoginCallbackAction = callbackAction;
            // The window must exist before the handler is attached, which is why
            // CheckFacebookWindow runs first. A window still open from an earlier request already
            // has it, so it is detached first and attached once.
            this.FacebookWebBrowser.Navigated -= OnFacebookWebBrowserLoginNavigated;
            this.FacebookWebBrowser.Navigated += OnFacebookWebBrowserLoginNavigated;

            // Navigate starts the request and Show displays the window; the result arrives only
            // through the Navigated handler, so this method returns before login finishes.
            Uri loginUri = Utilities.FacebookManager.Current.GetLoginUri();
            FacebookWebBrowser.Navigate(loginUri);
            FacebookWindow.Show();
        }

        private void LogoutFacebook(Action<bool> callbackAction)
        {
            CheckFacebookWindow();

            this.LogoutCallbackAction = callbackAction;
            // Detaching before attaching keeps a single handler when logout is requested again on
            // a window that is still open.
            this.FacebookWebBrowser.Navigated -= OnFacebookWebBrowserLogoutNavigated;
            this.FacebookWebBrowser.Navigated += OnFacebookWebBrowserLogoutNavigated;

            Uri logoutUri = Utilities.FacebookManager.Current.GetLogoutUri();
            FacebookWebBrowser.Navigate(logoutUri);
            FacebookWindow.Show();
        }

        private void OnFacebookWebBrowserLoginNavigated(object sender, NavigationEventArgs e)
        {
            // Every navigation, including intermediate pages, is passed to the manager, and only
            // one it recognises as the login result closes the window. The callback only ever
            // receives true here.
            bool hasResult = Utilities.FacebookManager.Current.ParseLoginCallback(e.Uri);
            if (hasResult)
            {
                if (this.LoginCallbackAction != null)
                {
                    // The work is queued on the dispatcher and runs after this Navigated event
                    // returns. The callback is cleared after it runs, so a repeated result
                    // navigation cannot report twice.
                    InvokeOnUIThread(() =>
                    {
                        this.FacebookWindow.Close();
                        this.LoginCallbackAction(true);
                        this.LoginCallbackAction = null;
                    });
                }
            }
        }

        private void OnFacebookWebBrowserLogoutNavigated(object sender, NavigationEventArgs e)
        {
            bool hasResult = Utilities.FacebookManager.Current.ParseLogoutCallback(e.Uri);
            if (hasResult)
            {
                if (this.LogoutCallbackAction != null)
                {
                    // Same sequence as the login handler, applied to the logout callback.
                    InvokeOnUIThread(() =>
                    {
                        this.FacebookWindow.Close();
                        this.LogoutCallbackAction(true);
                        this.LogoutCallbackAction = null;
                    });
                }
            }
        }

        private void InvokeOnUIThread(Action action)
        {
            // BeginInvoke queues the action and returns at once; the caller does not wait for it
            // to run.
            Application.Current.Dispatcher.BeginInvoke(action);
        }

        #endregion
    }
}
