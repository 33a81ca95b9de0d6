/*
 * Backs a settings screen that loads every value from SettingManager.Current once, then writes
 * each later edit straight back and saves it. The constructor fills the properties through their
 * own setters while _isInitialized is false, so loading neither saves nor pings; only after the
 * last assignment does the gate open. Commands open folder dialogs, refresh the camera list from
 * CameraManager, and run Google and Facebook sign-in through GmailManager and two injected
 * actions. Around each modal dialog or asynchronous login the code calls StopTimer first and
 * RestartTimer when the work ends, and many edits call Ping.
 */
using CaptureMe.Properties;
using CaptureMe.Utilities;
using DirectShowLib;
using PublicUtility;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;

namespace CaptureMe.ViewModel
{
    public class SettingViewModel : AutoCloseViewModelBase
    {
        #region [Constant Data]

        /// <summary>
        /// The two choices offered for orientation, each with a label from Resources;
        /// SelectedOrientation is looked up from this array, so it holds one of these two instances
        /// after construction.
        /// </summary>
        private OrientationOption[] _orientationOptions = new OrientationOption[]{new OrientationOption(Orientation.Landscape, Resources.Landscape),
                                                                                  new OrientationOption(Orientation.Portrait, Resources.Portrait)};

        #endregion

        #region [Field]

        /// <summary>
        /// Gate for every persisting setter: false while the constructor copies stored values in,
        /// true afterwards, so only user edits reach SettingManager.Save.
        /// </summary>
        private bool _isInitialized = false;

        private OrientationOption _selectedOrientation;
        private DsDevice[] _captureDeviceOptions;
        private DsDevice _selectedCaptureDevice;

        private string _foregroundPicturePath;
        private string _foregroundAnimationPath;
        private string _qrCodeServerUrl;
        private string _ftpServerIp;
        private string _ftpUsername;
        private string _ftpPassword;
        private string _localSavePath;

        private bool _isGoogleReady = false;
        private string _gmailId;
        private string _emailSubject;
        private string _emailText;

        /// <summary>
        /// Starts true and no shown code assigns the property afterwards.
        /// </summary>
        private bool _isFacebookReady = true;
        private string _facebookId;

        private bool _enablePrintFunction;
        private bool _enableEmailFunction;
        private bool _enableFacebookFunction;
        private bool _enableQrcodeFunction;
        private bool _enableLocalSaveFunction;

        #endregion

        #region [Property]

        public OrientationOption[] OrientationOptions => _orientationOptions;

        public OrientationOption SelectedOrientation
        {
            get { return _selectedOrientation; }
            set
            {
                _selectedOrientation = value;

                // On a later edit the stored flag becomes IsPortrait; Landscape maps to false,
                // Portrait to true.
                if (_isInitialized)
                {
                    Ping();

                    SettingManager.Current.IsPortrait = value.Orientation == Orientation.Portrait;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(SelectedOrientation));
            }
        }

        public DsDevice[] CaptureDeviceOptions
        {
            get { return _captureDeviceOptions; }
            private set
            {
                _captureDeviceOptions = value;

                OnPropertyChanged(nameof(CaptureDeviceOptions));
            }
        }

        public DsDevice SelectedCaptureDevice
        {
            get { return _selectedCaptureDevice; }
            set
            {
                _selectedCaptureDevice = value;

                // A null selection, which can come from the view, is kept in the field but not
                // written to CameraName; the change notice is still raised below.
                if (value != null)
                {
                    if (_isInitialized)
                    {
                        Ping();

                        SettingManager.Current.CameraName = value.Name;
                        SettingManager.Current.Save();
                    }
                }

                OnPropertyChanged(nameof(SelectedCaptureDevice));
            }
        }

        public string ForegroundPicturePath
        {
            get { return _foregroundPicturePath; }
            // The setter is private: after construction only SelectForegroundPicturePathCommand
            // changes this path.
            private set
            {
                _foregroundPicturePath = value;

                if (_isInitialized)
                {
                    SettingManager.Current.ForegroundPicturePath = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(ForegroundPicturePath));
            }
        }

        public string ForegroundAnimationPath
        {
            get { return _foregroundAnimationPath; }
            private set
            {
                _foregroundAnimationPath = value;

                if (_isInitialized)
                {
                    SettingManager.Current.ForegroundAnimationPath = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(ForegroundAnimationPath));
            }
        }

        public string QrCodeServerUrl
        {
            get { return _qrCodeServerUrl; }
            // Only the constructor assigns this property in the shown code, so its save branch
            // runs only if a private caller sets it after initialization.
            private set
            {
                _qrCodeServerUrl = value;

                if (_isInitialized)
                {
                    Ping();

                    SettingManager.Current.QrCodeServerUrl = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(QrCodeServerUrl));
            }
        }

        public string FtpServerIp
        {
            get { return _ftpServerIp; }
            set
            {
                _ftpServerIp = value;

                // FTP host, user name and password are stored separately, so each keystroke-driven
                // change saves one field at a time.
                if (_isInitialized)
                {
                    SettingManager.Current.FtpServerIp = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(FtpServerIp));
            }
        }

        public string FtpUsername
        {
            get { return _ftpUsername; }
            set
            {
                _ftpUsername = value;

                if (_isInitialized)
                {
                    Ping();

                    SettingManager.Current.FtpUsername = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(FtpUsername));
            }
        }

        public string FtpPassword
        {
            get { return _ftpPassword; }
            set
            {
                _ftpPassword = value;

                if (_isInitialized)
                {
                    Ping();

                    SettingManager.Current.FtpPassword = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(FtpPassword));
            }
        }

        public string LocalSavePath
        {
            get { return _localSavePath; }
            private set
            {
                _localSavePath = value;

                if (_isInitialized)
                {
                    SettingManager.Current.LocalSavePath = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(LocalSavePath));
            }
        }

        public string GmailId
        {
            get { return _gmailId; }
            // Display only: nothing here writes the Gmail account to SettingManager; it is filled
            // from GmailManager callbacks.
            private set
            {
                _gmailId = value;

                OnPropertyChanged(nameof(GmailId));
            }
        }

        public bool IsGoogleReady
        {
            get { return _isGoogleReady; }
            private set
            {
                _isGoogleReady = value;

                OnPropertyChanged(nameof(IsGoogleReady));
            }
        }

        public string EmailSubject
        {
            get { return _emailSubject; }
            set
            {
                _emailSubject = value;

                if (_isInitialized)
                {
                    Ping();

                    SettingManager.Current.EmailSubject = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(EmailSubject));
            }
        }

        public string EmailText
        {
            get { return _emailText; }
            set
            {
                _emailText = value;

                if (_isInitialized)
                {
                    Ping();

                    SettingManager.Current.EmailText = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(EmailText));
            }
        }

        /// <summary>
        /// Display only, like GmailId; it follows FacebookManager.Current.Username through the
        /// login callback and the PropertyChanged handler.
        /// </summary>
        public string FacebookId
        {
            get { return _facebookId; }
            private set
            {
                _facebookId = value;

                OnPropertyChanged(nameof(FacebookId));
            }
        }

        public bool IsFacebookReady
        {
            get { return _isFacebookReady; }
            private set
            {
                _isFacebookReady = value;

                OnPropertyChanged(nameof(IsFacebookReady));
            }
        }

        /// <summary>
        /// The five Enable flags map one to one onto CanPrint, CanEmail, CanFacebook, CanQRCode and
        /// CanLocalSave, and unlike most text settings they do not call Ping.
        /// </summary>
        public bool EnablePrintFunction
        {
            get { return _enablePrintFunction; }
            set
            {
                _enablePrintFunction = value;

                if (_isInitialized)
                {
                    SettingManager.Current.CanPrint = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(EnablePrintFunction));
            }
        }

        public bool EnableEmailFunction
        {
            get { return _enableEmailFunction; }
            set
            {
                _enableEmailFunction = value;

                if (_isInitialized)
                {
                    SettingManager.Current.CanEmail = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(EnableEmailFunction));
            }

        }

        public bool EnableFacebookFunction
        {
            get { return _enableFacebookFunction; }
            set
            {
                _enableFacebookFunction = value;

                if (_isInitialized)
                {
                    SettingManager.Current.CanFacebook = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(EnableFacebookFunction));
            }
        }

        public bool EnableQrcodeFunction
        {
            get { return _enableQrcodeFunction; }
            set
            {
                _enableQrcodeFunction = value;

                if (_isInitialized)
                {
                    SettingManager.Current.CanQRCode = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(EnableQrcodeFunction));
            }
        }

        public bool EnableLocalSaveFunction
        {
            get { return _enableLocalSaveFunction; }
            set
            {
                _enableLocalSaveFunction = value;

                if (_isInitialized)
                {
                    SettingManager.Current.CanLocalSave = value;
                    SettingManager.Current.Save();
                }

                OnPropertyChanged(nameof(EnableLocalSaveFunction));
            }
        }

        /// <summary>
        /// Supplied by other code; each is handed a callback that must be invoked with the success
        /// result, since RestartTimer only runs inside that callback.
        /// </summary>
        internal Action<Action<bool>> FacebookLoginAction { get; set; }

        internal Action<Action<bool>> FacebookLogoutAction { get; set; }

        /// <summary>
        /// Set once in the constructor from the same delegate that is also handed to the base
        /// class.
        /// </summary>
        private Action ReturnCaptureAction { get; set; }

        #endregion

        #region [Command]

        #region RefreshCameraCommand

        private ICommand _refreshCameraCommand;
        public ICommand RefreshCameraCommand => _refreshCameraCommand ?? (_refreshCameraCommand = new RelayCommand(OnCommandRefreshCamera));
        private void OnCommandRefreshCamera(object param)
        {
            // 타이머 리부트
            Ping();

            // When this runs after construction, the selection it makes is saved as CameraName, so
            // a fallback to the first device replaces the stored name.
            InitCameraSetting();
        }

        #endregion

        #region SelectForegroundPicturePathCommand

        private ICommand _selectForegroundPicturePathCommand;
        public ICommand SelectForegroundPicturePathCommand => _selectForegroundPicturePathCommand ?? (_selectForegroundPicturePathCommand = new RelayCommand(OnCommandSelectForegroundPicturePath));
        private void OnCommandSelectForegroundPicturePath(object param)
        {
            try
            {
                StopTimer();
                // Cancelling keeps the stored path.
                ForegroundPicturePath = SelectFolder() ?? ForegroundPicturePath;
                RestartTimer();
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to select foreground picture path due to ", ex);
            }
        }

        #endregion

        #region SelectForegroundAnimationPathCommand

        private ICommand _selectForegroundAnimationPathCommand;
        public ICommand SelectForegroundAnimationPathCommand => _selectForegroundAnimationPathCommand ?? (_selectForegroundAnimationPathCommand = new RelayCommand(OnCommandSelectForegroundAnimationPath));
        private void OnCommandSelectForegroundAnimationPath(object param)
        {
            try
            {
                StopTimer();
                // Cancelling keeps the stored path, the same as for the picture folder.
                ForegroundAnimationPath = SelectFolder() ?? ForegroundAnimationPath;
                RestartTimer();
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to select foreground picture path due to ", ex);
            }
        }

        #endregion

        #region SelectLocalSavePathCommand

        private ICommand _selectLocalSavePathCommand;
        public ICommand SelectLocalSavePathCommand => _selectLocalSavePathCommand ?? (_selectLocalSavePathCommand = new RelayCommand(OnCommandSelectLocalSavePath));
        private void OnCommandSelectLocalSavePath(object param)
        {
            try
            {
                StopTimer();
                // Cancelling keeps the stored path, the same as for the picture folder.
                LocalSavePath = SelectFolder() ?? LocalSavePath;
                RestartTimer();
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to select local save path due to ", ex);
            }
        }

        #endregion

        #region ReturnCommand

        private ICommand _returnCommand;
        public ICommand ReturnCommand => _returnCommand ?? (_returnCommand = new RelayCommand(OnCommandReturn));
        private void OnCommandReturn(object param)
        {
            // Close is reached only when a return action was supplied; without one the command
            // does nothing.
            if (ReturnCaptureAction != null)
            {
                ReturnCaptureAction.Invoke();
                Close();
            }
        }

        #endregion

        #region LoginGoogleCommand

        private ICommand _loginGoogleCommand;
        public ICommand LoginGoogleCommand => _loginGoogleCommand ?? (_loginGoogleCommand = new RelayCommand(OnCommandLoginGoogle));
        private void OnCommandLoginGoogle(object param)
        {
            // The timer stays stopped until GmailManager calls back, whatever result it returns;
            // GmailId is set to that result as is.
            StopTimer();
            GmailManager.Current.LoginAsync(result =>
            {
                GmailId = result;
                RestartTimer();
            });
        }

        #endregion

        #region ChangeGoogleCommand

        private ICommand _changeGoogleCommand;
        public ICommand ChangeGoogleCommand => _changeGoogleCommand ?? (_changeGoogleCommand = new RelayCommand(OnCommandChangeGoogle));
        private void OnCommandChangeGoogle(object param)
        {
            StopTimer();
            // Same flow as login: the new account id from the callback replaces GmailId, then the
            // timer restarts.
            GmailManager.Current.ChangeUserAsync(result =>
            {
                GmailId = result;
                RestartTimer();
            });
        }

        #endregion

        #region LoginFacebookCommand

        private ICommand _loginFacebookCommand;
        public ICommand LoginFacebookCommand => _loginFacebookCommand ?? (_loginFacebookCommand = new RelayCommand(OnCommandLoginFacebook));
        private void OnCommandLoginFacebook(object param)
        {
            Ping();

            // With no login action attached the command only pings and leaves the timer running.
            if (FacebookLoginAction != null)
            {
                StopTimer();

                FacebookLoginAction.Invoke(isSuccessful =>
                {
                    // On failure FacebookId keeps its old value, but the timer is restarted either
                    // way.
                    if (isSuccessful)
                    {
                        FacebookId = FacebookManager.Current.Username;
                    }

                    RestartTimer();
                });
            }
        }

        #endregion

        #region ChangeFacebookCommand

        private ICommand _changeFacebookCommand;
        public ICommand ChangeFacebookCommand => _changeFacebookCommand ?? (_changeFacebookCommand = new RelayCommand(OnCommandChangeFacebook));
        private void OnCommandChangeFacebook(object param)
        {
            Ping();

            if (FacebookLogoutAction != null)
            {
                StopTimer();

                FacebookLogoutAction.Invoke(isSuccessful =>
                {
                    // FacebookId is cleared whatever isSuccessful reports; a later Username change
                    // from FacebookManager can set it again through the event handler.
                    FacebookId = null;

                    RestartTimer();
                });
            }
        }

        #endregion

        #endregion

        #region [Init]

        internal SettingViewModel(Action returnCaptureAction) : base(returnCaptureAction)
        {
            // Subscribing before anything else lets Username changes from FacebookManager update
            // FacebookId for the life of this view model.
            FacebookManager.Current.PropertyChanged += OnFacebookManagerPropertyChanged;

            ReturnCaptureAction = returnCaptureAction;

            // IsPortrait true picks the Portrait option, false picks Landscape; the gate is still
            // closed, so nothing is saved here.
            SelectedOrientation = _orientationOptions.FirstOrDefault(p => p.Orientation == (SettingManager.Current.IsPortrait ? Orientation.Portrait : Orientation.Landscape));
            // The Gmail id is fetched only when GmailManager reports ready, and may arrive after
            // the constructor returns; GmailId does not persist, so the timing does not matter for
            // saving.
            if (GmailManager.Current.IsReady)
            {
                GmailManager.Current.GetUserIdAsync(result =>
                {
                    GmailId = result;
                });
            }

            IsGoogleReady = true;

            // The camera list is loaded before the gate opens, so the initial selection does not
            // overwrite CameraName.
            InitCameraSetting();

            ForegroundPicturePath = SettingManager.Current.ForegroundPicturePath;
            ForegroundAnimationPath = SettingManager.Current.ForegroundAnimationPath;
            QrCodeServerUrl = SettingManager.Current.QrCodeServerUrl;
            FtpServerIp = SettingManager.Current.FtpServerIp;
            FtpUsername = SettingManager.Current.FtpUsername;
            FtpPassword = SettingManager.Current.FtpPassword;
            LocalSavePath = SettingManager.Current.LocalSavePath;
            EmailSubject = SettingManager.Current.EmailSubject;
            EmailText = SettingManager.Current.EmailText;

            EnablePrintFunction = SettingManager.Current.CanPrint;
            EnableEmailFunction = SettingManager.Current.CanEmail;
            EnableFacebookFunction = SettingManager.Current.CanFacebook;
            EnableQrcodeFunction = SettingManager.Current.CanQRCode;
            EnableLocalSaveFunction = SettingManager.Current.CanLocalSave;

            // Must stay the last step: moving it earlier would make the assignments above call
            // Save and, for several of them, Ping.
            _isInitialized = true;
        }

        private void OnFacebookManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof yields "Username", so only that property's change notices are acted on.
            if (e.PropertyName == nameof(FacebookManager.Current.Username))
            {
                FacebookId = FacebookManager.Current.Username;
            }
        }

        /// <summary>
        /// Picks the device whose Name equals the stored CameraName, else the first one. Example:
        /// stored "CamB" with devices [CamA, CamB] selects CamB; stored "CamC" selects CamA.
        /// </summary>
        private void InitCameraSetting()
        {
            var devices = CameraManager.Current.GetDevices();
            CaptureDeviceOptions = devices;

            // A null or empty list still replaces CaptureDeviceOptions but leaves
            // SelectedCaptureDevice at its previous value.
            if (devices != null && devices.Any())
            {
                var selectDevice = devices.FirstOrDefault(p => p.Name == SettingManager.Current.CameraName);
                SelectedCaptureDevice = selectDevice ?? devices[0];
            }
        }

        #endregion

        #region [Function]

        /// <summary>
        /// Returns null when the dialog is not confirmed or the chosen path is blank. Callers
        /// then keep the path they had.
        /// </summary>
        private string SelectFolder()
        {
            // The using disposes the dialog on both paths, including after SelectedPath has been
            // read for the return.
            using (var fdb = new FolderBrowserDialog())
            {
                var result = fdb.ShowDialog();
                if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(fdb.SelectedPath))
                {
                    return fdb.SelectedPath;
                }
            }

            // Reached on Cancel, on any other dialog result, and on a blank path, so every
            // caller's ?? keeps its current value.
            return null;
        }

        #endregion
    }
}
