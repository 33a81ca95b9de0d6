/*
 * Plays a video inside the view and opens Facebook share dialogs for the share view model. On load
 * the control gives the view model a Play delegate and a ShowFacebookDialog delegate. Play builds
 * a fresh MediaElement for each URI, places it in MediaPlacement and loops it. ShowFacebookDialog
 * opens the dialog address outside the application and restarts the view model's timer again when
 * the main window is next activated. Mouse and touch presses and releases also restart that timer,
 * and unloading takes both delegates back and clears any Facebook window state.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace CaptureMe.View
{
    /// <summary>
    /// Interaction logic for ShareVideoView.xaml
    /// </summary>
    public partial class ShareVideoView : UserControl
    {
        #region Fields

        #endregion

        #region Private Properties

        /// <summary>
        /// A new element is created on each Play call and replaces the one before. It is released
        /// when it leaves the visual tree.
        /// </summary>
        private MediaElement MediaPlayer { get; set; }

        /// <summary>
        /// A lazily created window and browser pair, as in the settings view; ResetFacebookWindow
        /// sets both back to null.
        /// </summary>
        private Window FacebookWindow { get; set; }
        private WebBrowser FacebookWebBrowser { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ShareVideoView() : base()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(OnLoaded);
            this.Unloaded += new RoutedEventHandler(OnUnloaded);

            // Every pointer press or release on the control restarts the view model's timer
            // through Ping.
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
            // Null when the DataContext is unset or of another type, in which case nothing
            // happens.
            ViewModel.ShareVideoViewModel vm = this.DataContext as ViewModel.ShareVideoViewModel;

            if (vm != null)
            {
                vm.RestartTimer();
            }
        }

        /// <summary>
        /// Handles the UnloadEvent of the control
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Routed Event Arguments</param>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ViewModel.ShareVideoViewModel vm = this.DataContext as ViewModel.ShareVideoViewModel;
            if (vm != null)
            {
                // Clearing the delegates stops the view model from calling Play or
                // ShowFacebookDialog on an unloaded view.
                vm.PlayAction = null;
                vm.ShowFacebookDialog = null;
            }

            ResetFacebookWindow();
        }

        /// <summary>
        /// Handles the LoadedEvent of the control
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Routed Event Arguments</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ViewModel.ShareVideoViewModel vm = this.DataContext as ViewModel.ShareVideoViewModel;
            if (vm != null)
            {
                vm.PlayAction = Play;
                vm.ShowFacebookDialog = ShowFacebookDialog;
            }
        }

        private void Play(Uri videoUri)
        {
            // Each call builds a new element with its own handlers; OnMediaUnloaded removes them
            // when that element leaves the tree.
            MediaPlayer = new MediaElement();
            MediaPlayer.MediaOpened += OnMediaOpened;
            MediaPlayer.MediaEnded += OnMediaEnded;
            MediaPlayer.MediaFailed += OnMediaFailed;
            MediaPlayer.Loaded += OnMediaLoaded;
            MediaPlayer.Unloaded += OnMediaUnloaded;

            MediaPlayer.Width = this.Width;
            MediaPlayer.Height = this.Height;
            // With Manual behaviour the element does not start by itself; OnMediaLoaded calls Play
            // once it is in the visual tree.
            MediaPlayer.LoadedBehavior = System.Windows.Controls.MediaState.Manual;
            MediaPlayer.Stretch = System.Windows.Media.Stretch.Uniform;
            MediaPlayer.Source = videoUri;

            // The earlier element leaves the tree, so its Unloaded stops it and detaches its handlers.
            this.MediaPlacement.Children.Clear();
            this.MediaPlacement.Children.Add(MediaPlayer);
        }

        private void OnMediaLoaded(object sender, RoutedEventArgs e)
        {
            ((MediaElement)sender).Play();
        }

        private void OnMediaOpened(object sender, RoutedEventArgs e)
        {
        }

        private void OnMediaEnded(object sender, RoutedEventArgs e)
        {
            // Stop rewinds to the start before Play, so the video repeats until the element is
            // unloaded.
            var mediaPlayer = (MediaElement)sender;
            mediaPlayer.Stop();
            mediaPlayer.Play();
        }

        private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // The failure is logged with its exception and a message is shown; the element stays
            // in place and no retry is made.
            Utilities.LogManager.Current.Log(Utilities.LogLevel.Error, "Failed to play media due to {0}", e.ErrorException);

            Utilities.MessageManager.Current.Show(Properties.Resources.PlayVideoFailed);
        }

        /// <summary>
        /// Runs when the element leaves the visual tree. Playback stops and every handler is
        /// detached before the reference is dropped. The sender is used, since MediaPlayer may
        /// already be a newer element or null.
        /// </summary>
        private void OnMediaUnloaded(object sender, RoutedEventArgs e)
        {
            var mediaPlayer = (MediaElement)sender;
            mediaPlayer.Stop();

            mediaPlayer.MediaOpened -= OnMediaOpened;
            mediaPlayer.MediaEnded -= OnMediaEnded;
            mediaPlayer.MediaFailed -= OnMediaFailed;
            mediaPlayer.Loaded -= OnMediaLoaded;
            mediaPlayer.Unloaded -= OnMediaUnloaded;
            // Only the element still referenced is dropped, so an older element unloading after
            // Play has replaced MediaPlayer leaves the property alone.
            if (MediaPlayer == mediaPlayer)
            {
                MediaPlayer = null;
            }
        }

        private void CheckFacebookWindow()
        {
            // The window and browser are created only when none exists, and Closed is hooked so
            // that the pair is dropped once the window closes.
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

                this.FacebookWindow.Closed += OnFacebookWindowClosed;
                this.FacebookWindow.Content = this.FacebookWebBrowser;
            }
        }

        private void ResetFacebookWindow()
        {
            if (this.FacebookWebBrowser != null)
            {
                // The dialog navigation handler is removed before the browser reference is
                // dropped.
                this.FacebookWebBrowser.Navigated -= OnFacebookBrowserNavigated;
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
            this.ResetFacebookWindow();
        }

        private void ShowFacebookDialog(Uri dialogUrl)
        {
            // Process.Start opens the dialog address with the system's default handler outside
            // this application. The Activated hook restarts the timer when the user returns to the
            // main window and removes itself after the first activation.
            Application.Current.MainWindow.Activated += OnWindowActivated;
            Process.Start(dialogUrl.AbsoluteUri);
            this.Ping();
        }

        private void OnWindowActivated(object sender, EventArgs e)
        {
            this.Ping();
            Application.Current.MainWindow.Activated -= OnWindowActivated;
        }

        private void OnFacebookBrowserNavigated(object sender, NavigationEventArgs e)
        {
            // The manager decides from each navigated URI whether the dialog has finished; only
            // then is the window closed and the timer restarted.
            bool hasResult = Utilities.FacebookManager.Current.ParseDialogCallback(e.Uri);
            if (hasResult)
            {
                this.FacebookWindow.Close();
                this.Ping();
            }
        }
        #endregion
    }
}
