/*
 * Drives the camera screen. It picks and starts a camera, offers lists of PNG overlays and GIF
 * animations to lay over the image, and runs the countdowns for a snapshot or a timed recording.
 * Countdowns tick on System.Timers threads and hand their last step to the WPF dispatcher. When a
 * capture ends, the result path and the chosen overlay go to ChangeContentAction as ShareData and
 * the chosen item is kept. Close then clears every overlay list and selection, and Init rebuilds
 * the camera and the lists and restores the kept item.
 */
using CaptureMe.Properties;
using CaptureMe.Utilities;
using DirectShowLib;
using PublicUtility;
using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CaptureMe.ViewModel
{
    /// <summary>
    /// One entry in an overlay list. An entry built with a null path keeps a null Image and stands
    /// for the no-overlay choice at the top of each list.
    /// </summary>
    public class ForegroundItem : ViewModelBase
    {
        internal ForegroundItem(string filePath)
        {
            FilePath = filePath;
            if (filePath != null)
            {
                Image = new BitmapImage(new Uri(string.Format(@"file:\\\{0}", filePath)));
                // Freezing makes the bitmap read-only, which lets WPF use it from threads other
                // than the one that loaded it.
                Image.Freeze();
            }
        }

        public string FilePath { get; private set; }
        public BitmapImage Image { get; private set; }
    }

    public class CaptureViewModel : ViewModelBase
    {
        /// <summary>
        /// Called with the view model type to show next and the data it needs. Settings passes null
        /// data, while captures pass the raw file and the overlay path.
        /// </summary>
        private readonly Action<Type, ShareData> ChangeContentAction;

        private string _errorMessage;
        private bool _isForegroundPanelOpen;
        private ForegroundItem[] _foregroundPictures;
        private BitmapImage _currentForegroundPicture;
        private ForegroundItem _selectedForegroundPicture;
        private ForegroundItem[] _foregroundAnimations;
        private BitmapImage _currentForegroundAnimation;
        private ForegroundItem _selectedForegroundAnimation;
        private int _snapshotCountDown;
        private bool _isBusy;
        private int _recordCountDown;

        private ICommand _snapshotCommand;
        private ICommand _recordCommand;
        private ICommand _addForegroundCommand;
        private ICommand _settingCommand;

        internal CaptureViewModel(Action<Type, ShareData> changeContentAction)
        {
            ChangeContentAction = changeContentAction;

            // When settings are not loaded yet, camera setup waits for the IsReady change
            // notification instead of reading an empty camera name now.
            if (SettingManager.Current.IsReady)
            {
                InitCamera();
            }
            else
            {
                SettingManager.Current.PropertyChanged += OnSettingManagerPropertyChanged;
            }

            InitForeground();
        }

        private void OnSettingManagerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SettingManager.Current.IsReady))
            {
                // The notification may arrive off the UI thread, so camera setup is queued on the
                // dispatcher.
                Application.Current.Dispatcher.BeginInvoke(new Action(InitCamera));
            }
        }

        private void InitForeground()
        {
            // A folder setting that is empty or names a missing folder leaves its list null rather
            // than empty.
            ForegroundItem[] pictureArray = null, animationArray = null;

            if (!string.IsNullOrEmpty(SettingManager.Current.ForegroundPicturePath) && Directory.Exists(SettingManager.Current.ForegroundPicturePath))
            {
                // Matching is a case-insensitive substring test on the whole path, so for example
                // Frame.PNG is kept.
                var files = Directory.GetFiles(SettingManager.Current.ForegroundPicturePath).Where(p => p.ToLower().Contains(".png"));

                // The null-path entry is put first, so index 0 of each list always clears the
                // overlay when chosen.
                pictureArray = new ForegroundItem[] { new ForegroundItem(null) }.Concat(files.Select(p => new ForegroundItem(p))).ToArray();
            }

            if (!string.IsNullOrEmpty(SettingManager.Current.ForegroundAnimationPath) && Directory.Exists(SettingManager.Current.ForegroundAnimationPath))
            {
                var files = Directory.GetFiles(SettingManager.Current.ForegroundAnimationPath).Where(p => p.ToLower().Contains(".gif"));

                animationArray = new ForegroundItem[] { new ForegroundItem(null) }.Concat(files.Select(p => new ForegroundItem(p))).ToArray();
            }

            ForegroundPictures = pictureArray;
            ForegroundAnimations = animationArray;
        }

        /// <summary>
        /// Runs when the screen is shown again after Close. The kept item always has a file path,
        /// because it is only stored while its Image, and so its path, is set. Its extension
        /// decides which list's selection it goes back to.
        /// </summary>
        internal void Init()
        {
            InitCamera();
            InitForeground();

            if (CacheForegroundItem != null)
            {
                if (Path.GetExtension(CacheForegroundItem.FilePath).ToLower() == ".gif")
                {
                    SelectedForegroundAnimation = CacheForegroundItem;
                }
                else
                {
                    SelectedForegroundPicture = CacheForegroundItem;
                }
                // Cleared so a later Init without a new capture starts with no overlay.
                CacheForegroundItem = null;
            }
        }

        private void InitCamera()
        {
            // Reset first so an error from an earlier attempt disappears when a camera now works.
            ErrorMessage = string.Empty;
            var devices = CameraManager.Current.GetDevices();
            if (devices != null && devices.Any())
            {
                var captureDevice = devices.FirstOrDefault(p => p.Name == SettingManager.Current.CameraName);
                if (captureDevice == null)
                {
                    LogManager.Current.Log(LogLevel.Info, "Assigned camera device not found. Using default camera.");
                }
                // The camera named in settings is preferred. Without a match, the first device
                // found is used.
                CaptureDevice = captureDevice ?? devices[0];
                // The callback sets the unsupported-camera message, which replaces the empty
                // message set above.
                CameraManager.Current.Init(CaptureDevice, () => ErrorMessage = Resources.UnsupportedCamera);
            }
            else ErrorMessage = Resources.NoCamera;
        }

        /// <summary>
        /// Set by the view to grab the current camera frame. While it is null, Snapshot does
        /// nothing.
        /// </summary>
        internal Func<ImageSource> GetSnapshotFunc { get; set; }

        internal DsDevice CaptureDevice { get; private set; }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        public bool IsForegroundPanelOpen
        {
            get => _isForegroundPanelOpen;
            set
            {
                _isForegroundPanelOpen = value;
                OnPropertyChanged(nameof(IsForegroundPanelOpen));
            }
        }

        public ForegroundItem[] ForegroundPictures
        {
            get => _foregroundPictures;
            private set
            {
                _foregroundPictures = value;
                OnPropertyChanged(nameof(ForegroundPictures));
            }
        }

        public BitmapImage CurrentForegroundPicture
        {
            get => _currentForegroundPicture;
            private set
            {
                _currentForegroundPicture = value;
                OnPropertyChanged(nameof(CurrentForegroundPicture));
            }
        }

        public ForegroundItem SelectedForegroundPicture
        {
            get => _selectedForegroundPicture;
            // Choosing a picture clears the animation and closes the panel. Setting the other
            // selection to null does not call back here, because the null branch changes nothing
            // else, so the two setters do not loop.
            set
            {
                _selectedForegroundPicture = value;
                if (value != null)
                {
                    // For the no-overlay entry, Image is null, so this removes the current
                    // picture.
                    CurrentForegroundPicture = value.Image;
                    CurrentForegroundAnimation = null;
                    SelectedForegroundAnimation = null;
                    IsForegroundPanelOpen = false;
                }
                OnPropertyChanged(nameof(SelectedForegroundPicture));
            }
        }

        public ForegroundItem[] ForegroundAnimations
        {
            get => _foregroundAnimations;
            private set
            {
                _foregroundAnimations = value;
                OnPropertyChanged(nameof(ForegroundAnimations));
            }
        }

        public BitmapImage CurrentForegroundAnimation
        {
            get => _currentForegroundAnimation;
            private set
            {
                _currentForegroundAnimation = value;
                OnPropertyChanged(nameof(CurrentForegroundAnimation));
            }
        }

        public ForegroundItem SelectedForegroundAnimation
        {
            get => _selectedForegroundAnimation;
            // Mirror of SelectedForegroundPicture: choosing an animation removes any picture
            // overlay, and the no-overlay entry leaves neither shown.
            set
            {
                _selectedForegroundAnimation = value;
                if (value != null)
                {
                    CurrentForegroundAnimation = value.Image;
                    CurrentForegroundPicture = null;
                    SelectedForegroundPicture = null;
                    IsForegroundPanelOpen = false;
                }
                OnPropertyChanged(nameof(SelectedForegroundAnimation));
            }
        }

        /// <summary>
        /// Holds the overlay used by the last capture so that Init can select it again after Close
        /// has emptied the lists.
        /// </summary>
        private ForegroundItem CacheForegroundItem { get; set; }

        public int SnapshotCountDown
        {
            get => _snapshotCountDown;
            private set
            {
                _snapshotCountDown = value;
                OnPropertyChanged(nameof(SnapshotCountDown));
            }
        }

        private bool _isHideControlPanel = true;
        public bool IsHideControlPanel
        {
            get => _isHideControlPanel;
            internal set
            {
                _isHideControlPanel = value;
                OnPropertyChanged(nameof(IsHideControlPanel));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public int RecordCountDown
        {
            get => _recordCountDown;
            private set
            {
                _recordCountDown = value;
                OnPropertyChanged(nameof(RecordCountDown));
            }
        }

        public ICommand SnapshotCommand => _snapshotCommand ?? (_snapshotCommand = new RelayCommand(OnCommandSnapshot));

        private void OnCommandSnapshot(object param)
        {
            IsForegroundPanelOpen = false;

            // A new timer is made for each command and disposed of on its last tick. Elapsed runs
            // on a thread-pool thread.
            Timer timer = new Timer(1000);

            timer.Elapsed += (object sender,ElapsedEventArgs args) =>
            {
                SnapshotCountDown -= 1;
                if (SnapshotCountDown <= 0)
                {
                    timer.Stop();
                    timer.Dispose();

                    // Snapshot reads the view's frame and changes bound state, so it is run
                    // synchronously on the UI thread.
                    Application.Current.Dispatcher.Invoke(new Action(Snapshot));
                }
            };

            IsHideControlPanel = true;
            // Whole seconds: 3500 ms gives 3, so the capture happens on the third tick; under
            // 1000 ms gives 0, and it happens on the first.
            SnapshotCountDown = SettingManager.Current.SnapshotCountdownTimeMillisecond / 1000;
            timer.Start();
        }

        public ICommand RecordCommand => _recordCommand ?? (_recordCommand = new RelayCommand(OnCommandRecord));

        private void OnCommandRecord(object param)
        {
            IsForegroundPanelOpen = false;
            IsHideControlPanel = true;

            Timer timer = new Timer(1000);

            // Uses the same pre-countdown value as a snapshot, then starts the recording itself
            // from this timer thread.
            timer.Elapsed += (object sender,ElapsedEventArgs args) =>
            {
                SnapshotCountDown -= 1;
                if (SnapshotCountDown <= 0)
                {
                    StartRecord();
                    timer.Stop();
                    timer.Dispose();
                }
            };

            IsHideControlPanel = true;
            SnapshotCountDown = SettingManager.Current.SnapshotCountdownTimeMillisecond / 1000;
            timer.Start();
        }

        private void StartRecord()
        {
            Timer timer = new Timer(1000);
            // Whole seconds of recording. For example, 10000 ms gives 10, which ticks down to 0
            // and ends after about ten seconds.
            var countDown = SettingManager.Current.RecordingTimeMillisecond / 1000;

            timer.Elapsed += (object sender,ElapsedEventArgs args) =>
            {
                countDown--;
                // RecordCountDown is bound, so its update is queued on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    RecordCountDown = countDown;
                }));
                // The order here is: end the recording, stop this timer, then queue the move to
                // the share screen.
                if (countDown <= 0)
                {
                    RecordManager.Current.RequestEndRecord();
                    timer.Stop();
                    timer.Close();
                    OnRecordFinished();
                }
            };
            // Shows the full length before the first tick. RequestRecord starts the recording only
            // after that.
            RecordCountDown = countDown;

            RecordManager.Current.RequestRecord();
            timer.Start();
        }

        public ICommand AddForegroundCommand => _addForegroundCommand ?? (_addForegroundCommand = new RelayCommand(OnCommandAddForeground));

        private void OnCommandAddForeground(object param)
        {
            IsForegroundPanelOpen = !IsForegroundPanelOpen;
        }

        public ICommand SettingCommand => _settingCommand ?? (_settingCommand = new RelayCommand(OnCommandSetting));

        private void OnCommandSetting(object param)
        {
            ChangeContentAction(typeof(SettingViewModel),null);
            Close();
        }

        /// <summary>
        /// Saves the frame as a JPEG to the raw snapshot path, then moves to the video share screen
        /// when an animation is shown, or otherwise to the photo share screen.
        /// </summary>
        private void Snapshot()
        {
            if (GetSnapshotFunc != null)
            {
                BitmapSource snapshot = GetSnapshotFunc() as BitmapSource;

                snapshot.Save(CameraManager.Current.RawSnapshotPath, new JpegBitmapEncoder());
                try
                {
                    if (ChangeContentAction != null)
                    {
                        if (CurrentForegroundAnimation != null)
                        {
                            ChangeContentAction(typeof(ShareVideoViewModel), new ShareData
                            {
                                RawPath = CameraManager.Current.RawSnapshotPath,
                                ForegroundPath = SelectedForegroundAnimation.FilePath
                            });

                            // Kept before Close runs, because Close clears both selections.
                            CacheForegroundItem = SelectedForegroundAnimation;
                        }
                        else
                        {
                            ChangeContentAction(typeof(ShareViewModel), new ShareData
                            {
                                RawPath = CameraManager.Current.RawSnapshotPath,
                                ForegroundPath = CurrentForegroundPicture != null ? SelectedForegroundPicture.FilePath : null
                            });

                            CacheForegroundItem = CurrentForegroundPicture != null ? SelectedForegroundPicture : null;
                        }
                    }

                    Close();
                }
                catch (Exception e)
                {
                    MessageManager.Current.Show(Resources.SnapshotFailed);
                    // The failure is shown to the user and logged, and the screen keeps its
                    // overlays because Close is skipped.
                    LogManager.Current.Log(LogLevel.Error, "Failed to snapshot due to {0}.", e);
                }
            }
        }

        private void OnRecordFinished()
        {
            // Called from the recording timer's thread, so the screen change is queued on the UI
            // thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ChangeContentAction != null)
                {
                    // Priority is animation, then picture, then none. For example, with only a
                    // picture chosen, its file path is sent.
                    string foregroundPath = CurrentForegroundAnimation != null ? SelectedForegroundAnimation.FilePath : (CurrentForegroundPicture != null ? SelectedForegroundPicture.FilePath : null);

                    ChangeContentAction(typeof(ShareVideoViewModel), new ShareData
                    {
                        RawPath = FFMpegManager.Current.EditVideoPath,
                        ForegroundPath = foregroundPath
                    });

                    CacheForegroundItem = CurrentForegroundAnimation != null ? SelectedForegroundAnimation : (CurrentForegroundPicture != null ? SelectedForegroundPicture : null);
                }

                Close();
            }));
        }

        /// <summary>
        /// Resets the screen for leaving. The lists are nulled as well, so Init must run before
        /// overlays can be chosen again.
        /// </summary>
        private void Close()
        {
            IsForegroundPanelOpen = false;
            // Each selection is set to null. The setters only react to non-null values, so they do
            // not undo the clearing of the others.
            SelectedForegroundPicture = null;
            CurrentForegroundPicture = null;
            ForegroundPictures = null;
            SelectedForegroundAnimation = null;
            CurrentForegroundAnimation = null;
            ForegroundAnimations = null;

            IsHideControlPanel = true;
        }
    }
}
