/*
 * Shows a live camera preview and feeds the same frames to recording. When loaded with a capture
 * view model that has a device, it gives the model a snapshot callback and starts the camera,
 * waiting for the camera manager's Initialized event if needed. The camera callback skips warm-up
 * frames and leaves the others in LastBitmap. A background loop takes each stored frame, converts
 * it to a frozen image, posts it to the UI thread as PreviewImageSource and enqueues it while
 * recording. Unloading ends the loop, stops the camera and removes the callback.
 */
using CaptureMe.Utilities;
using PublicUtility;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CaptureMe.View
{
    /// <summary>
    /// CaptureView.xaml の相互作用ロジック
    /// </summary>
    public partial class CaptureView : UserControl, INotifyPropertyChanged
    {
        private ImageSource _previewImageSource;

        /// <summary>
        /// Number of frames ignored right after the camera starts, before any frame is stored.
        /// </summary>
        private const int InitDropCount = 20;
        /// <summary>
        /// Each frame that brings the running count to this value is not stored.
        /// </summary>
        private const int DropCount = 3;
        private const int DropFrameCount = 10;

        public ImageSource PreviewImageSource
        {
            get { return _previewImageSource; }
            private set
            {
                _previewImageSource = value;
                OnPropertyChanged(nameof(PreviewImageSource));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _isDisplaying = false;


        public CaptureView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the flag makes the background display loop end after its current pass.
            _isDisplaying = false;
            // A camera that is still starting must not start for this view once it is unloaded.
            CameraManager.Current.Initialized -= OnCameraManagerInitialized;

            // The camera is stopped only if it got initialized.
            if (CameraManager.Current.IsInitialized)
                CameraManager.Current.Stop();

            var viewModel = DataContext as ViewModel.CaptureViewModel;
            if (viewModel != null)
                viewModel.GetSnapshotFunc = null;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ViewModel.CaptureViewModel;
            if (viewModel != null && viewModel.CaptureDevice != null)
            {
                // Set before the camera starts, so a snapshot request can read the latest preview.
                viewModel.GetSnapshotFunc = GetSnapshot;

                if (CameraManager.Current.IsInitialized)
                    StartCamera();
                else
                    CameraManager.Current.Initialized += OnCameraManagerInitialized;
            }
        }

        private void OnCameraManagerInitialized(object sender, EventArgs e)
        {
            // Unsubscribes first, so a repeated event starts the camera only once. StartCamera
            // reads DataContext, so it is posted to the UI dispatcher.
            CameraManager.Current.Initialized -= OnCameraManagerInitialized;
            Application.Current.Dispatcher.BeginInvoke(new Action(StartCamera));
        }

        /// <summary>
        /// Handoff slot, written by the camera callback and read and cleared by the display loop. A
        /// newer frame overwrites one that was not yet taken.
        /// </summary>
        private System.Drawing.Bitmap LastBitmap { get; set; }

        private void StartCamera()
        {
            var viewModel = DataContext as ViewModel.CaptureViewModel;
            if (viewModel != null)
                viewModel.IsHideControlPanel = false;

            int currentFrameCount = 0;
            int currentCount = 0;
            int initDropCount = 0;
            _isDisplaying = true;
            // With InitDropCount 20 and DropCount 3, frames 1 to 20 are skipped. Frames 21 and 22
            // are stored and 23 is not, then 24 and 25 are stored and 26 is not, and so on.
            CameraManager.Current.Start(bitmap =>
            {
                if (initDropCount < InitDropCount)
                {
                    initDropCount++;
                    return;
                }

                if (++currentCount != DropCount)
                {
                    LastBitmap = bitmap;
                    return;
                }

                // Every DropCount-th frame is dropped, not only the first.
                currentCount = 0;
                if (++currentFrameCount != DropFrameCount) return;

                currentFrameCount = 0;
            });

            // Runs on a pool thread, so converting frames to image sources stays off the UI
            // thread. It keeps looping while _isDisplaying is true.
            Task.Factory.StartNew(() =>
            {
                while (_isDisplaying)
                {
                    try
                    {
                        // Takes one local copy, so the same frame is both displayed and queued for
                        // recording, and clears it, so each frame is shown and queued once.
                        var lastBitmap = LastBitmap;
                        if (lastBitmap == null) continue;
                        LastBitmap = null;

                        System.Windows.Media.Imaging.BitmapImage imageSource = lastBitmap.ToImageSource();
                        if (imageSource == null) continue;

                        // Freezing lets the UI thread use an image that was created on this
                        // thread.
                        imageSource.Freeze();
                        // The loop ends once no application is left.
                        if (Application.Current == null) return;

                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            PreviewImageSource = imageSource;
                        }));
                        // Frames are queued only while recording; otherwise they are just shown.
                        if (RecordManager.Current.IsRecording)
                            RecordManager.Current.Enqueue(lastBitmap);
                    }
                    catch (Exception ex)
                    {
                        // An error is logged and the loop goes on to the next frame.
                        LogManager.Current.Log(LogLevel.Error, "Failed to show camera frame due to {0}.", ex);
                    }
                   
                }
            });
        }

        internal ImageSource GetSnapshot()
        {
            // Returns the frame most recently set on the UI thread, or null before the first frame
            // arrives.
            return PreviewImageSource;
        }

        private void OnPreviewImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Console.WriteLine(e);
        }
    }
}
