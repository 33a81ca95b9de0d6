/*
 * Drives the share buttons of a result screen, while the derived screen supplies the content
 * through the abstract and virtual hooks: the image to print, the file to attach, the local save,
 * the file to upload and the Facebook dialog address. Print, save and e-mail run directly. The QR
 * code and Facebook paths both go through Upload, which sends the file over FTP on a worker thread
 * and hands the remote name back on the UI thread. A one-second timer counts the QR code down, and
 * Close clears the share state before the base class closes the screen.
 */
using CaptureMe.Properties;
using CaptureMe.Utilities;
using PublicUtility;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CaptureMe.ViewModel
{
    /// <summary>
    /// The share jobs of the photo and video screens: print, local save, e-mail, QR code, Facebook
    /// and return. Each is offered while SettingManager's flag for it is on, closes the screen's
    /// tools first and restarts the idle countdown.
    /// </summary>
    public abstract class ShareViewModelBase : AutoCloseViewModelBase
    {
        /// <summary>
        /// Repeats every second until stopped, raising Elapsed on a thread-pool thread, so the QR
        /// properties change off the UI thread.
        /// </summary>
        private readonly Timer _qrCodeTimer = new Timer(1000);

        private string _emailAddress;
        private UploadState _uploadState;
        private byte[] _qrCodeImage;
        private int _qrCodeCountDown;

        private ICommand _printCommand;
        private ICommand _localSaveCommand;
        private ICommand _emailCommand;
        private ICommand _qrCodeCommand;
        private ICommand _facebookCommand;
        private ICommand _returnCommand;

        internal ShareViewModelBase(Action returnAction) : base(returnAction)
        {
            _qrCodeTimer.Elapsed += OnQRCodeTimerElapsed;
        }

        internal Action<Uri> ShowFacebookDialog { get; set; }

        public bool CanPrint => SettingManager.Current.CanPrint;
        public bool CanLocalSave => SettingManager.Current.CanLocalSave;
        public bool CanEmail => SettingManager.Current.CanEmail;
        /// <summary>
        /// The QR button needs both settings flags on.
        /// </summary>
        public bool CanQRCode => SettingManager.Current.CanQRCode && SettingManager.Current.CanGenQrCode;
        public bool CanFacebook => SettingManager.Current.CanFacebook;

        public string EmailAddress
        {
            get => _emailAddress;
            set
            {
                _emailAddress = value;
                OnPropertyChanged(nameof(EmailAddress));
            }
        }

        public UploadState UploadState
        {
            get => _uploadState;
            private set
            {
                _uploadState = value;
                OnPropertyChanged(nameof(UploadState));
            }
        }

        /// <summary>
        /// The QR code as PNG bytes, shown while QRCodeCountDown runs; null otherwise.
        /// </summary>
        public byte[] QRCodeImage
        {
            get => _qrCodeImage;
            private set
            {
                _qrCodeImage = value;
                OnPropertyChanged(nameof(QRCodeImage));
            }
        }

        public int QRCodeCountDown
        {
            get => _qrCodeCountDown;
            private set
            {
                _qrCodeCountDown = value;
                OnPropertyChanged(nameof(QRCodeCountDown));
            }
        }

        protected virtual BitmapSource GetPrintImage()
        {
            // Null by default, which makes printing do nothing on screens that don't override
            // this.
            return null;
        }

        /// <summary>
        /// The path of the file to attach, or null.
        /// </summary>
        protected abstract string GenerateEmailContent();

        protected abstract bool GenerateLocalSave();

        /// <summary>
        /// The local path of the file to upload and its remote file name.
        /// </summary>
        protected abstract KeyValuePair<string, string> GetFtpFilePath(out bool isSuccessful);

        protected abstract Uri GenFacebookDialogUri(string fileName);

        protected virtual void OnBaseButtonPressed()
        {
        }

        protected string GetFileName(string extension)
        {
            // Local time down to the millisecond as 17 digits, then the extension; two calls
            // within the same millisecond give the same name.
            return DateTime.Now.ToString("yyyyMMddHHmmssfff") + extension;
        }

        protected string GenerateQRCodeURL(string fileName)
        {
            // Trimming both sides leaves exactly one slash between them: a base of root/ and a
            // name of /a.jpg give root/a.jpg.
            return SettingManager.Current.QrCodeServerUrl.TrimEnd('/') + "/" + fileName.TrimStart('/');
        }

        public ICommand PrintCommand => _printCommand ?? (_printCommand = new RelayCommand(OnCommandPrint));

        /// <summary>
        /// Prints on the default printer, the picture fitted to the page.
        /// </summary>
        private void OnCommandPrint(object param)
        {
            OnBaseButtonPressed();
            Ping();

            var image = GetPrintImage();
            if (image == null)
            {
                return;
            }
            try
            {
                var printDialog = new PrintDialog();
                // Fits the whole image on the page and keeps its shape: with a 768×1056 printable
                // area and a 1920×1080 image the ratios are 0.4 and about 0.98, so 0.4 gives a
                // 768×432 print.
                var scale = Math.Min(printDialog.PrintableAreaWidth / image.Width, printDialog.PrintableAreaHeight / image.Height);
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    context.DrawImage(image, new Rect(0, 0, image.Width * scale, image.Height * scale));
                }
                // PrintVisual sends the visual to the dialog's printer without showing the dialog.
                printDialog.PrintVisual(visual, "CaptureMe");
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to print due to {0}.", ex);
                MessageManager.Current.Show(Resources.PrintFailed);
            }
        }

        public ICommand LocalSaveCommand => _localSaveCommand ?? (_localSaveCommand = new RelayCommand(OnCommandLocalSave));

        private void OnCommandLocalSave(object param)
        {
            OnBaseButtonPressed();
            Ping();

            MessageManager.Current.Show(GenerateLocalSave() ? Resources.SaveSucceeded : Resources.SaveFailed);
        }

        public ICommand EmailCommand => _emailCommand ?? (_emailCommand = new RelayCommand(OnCommandEmail));

        /// <summary>
        /// Sends the file to EmailAddress from the Gmail account signed in on the settings screen.
        /// </summary>
        private void OnCommandEmail(object param)
        {
            OnBaseButtonPressed();
            Ping();

            // A blank address skips building the attachment and is reported as a failed e-mail.
            var attachmentPath = string.IsNullOrWhiteSpace(EmailAddress) ? null : GenerateEmailContent();
            if (attachmentPath == null)
            {
                MessageManager.Current.Show(Resources.EmailFailed);
                return;
            }
            // The callback runs on a worker thread once the send finishes, so the result message
            // appears later, not at once.
            GmailManager.Current.SendAsync(EmailAddress.Trim(), SettingManager.Current.EmailSubject, SettingManager.Current.EmailText, attachmentPath,
                isSuccessful => MessageManager.Current.Show(isSuccessful ? Resources.EmailSent : Resources.EmailFailed));
        }

        public ICommand QRCodeCommand => _qrCodeCommand ?? (_qrCodeCommand = new RelayCommand(OnCommandQRCode));

        /// <summary>
        /// Uploads the file, then shows the QR code of its address for QRCodeCountDownSecond.
        /// </summary>
        private void OnCommandQRCode(object param)
        {
            OnBaseButtonPressed();
            Ping();

            Upload(fileName =>
            {
                // Runs on the UI thread after the upload; if encoding fails, no code is shown and
                // no message is given.
                var qrCode = QRCodeManager.Current.Encode(GenerateQRCodeURL(fileName));
                if (qrCode == null)
                {
                    return;
                }
                // With a setting of 30, the code disappears on the thirtieth tick, about 30
                // seconds later; a setting of zero or less hides it on the first tick.
                QRCodeCountDown = SettingManager.Current.QRCodeCountDownSecond;
                QRCodeImage = qrCode;
                _qrCodeTimer.Start();
            });
        }

        private void OnQRCodeTimerElapsed(object sender, ElapsedEventArgs e)
        {
            QRCodeCountDown -= 1;
            if (QRCodeCountDown <= 0)
            {
                _qrCodeTimer.Stop();
                QRCodeImage = null;
            }
        }

        public ICommand FacebookCommand => _facebookCommand ?? (_facebookCommand = new RelayCommand(OnCommandFacebook));

        private void OnCommandFacebook(object param)
        {
            OnBaseButtonPressed();
            Ping();

            // If no dialog handler is set, the upload still takes place but nothing is shown
            // afterwards.
            Upload(fileName => ShowFacebookDialog?.Invoke(GenFacebookDialogUri(fileName)));
        }

        public ICommand ReturnCommand => _returnCommand ?? (_returnCommand = new RelayCommand(OnCommandReturn));

        private void OnCommandReturn(object param)
        {
            OnBaseButtonPressed();
            Ping();

            // The return action runs before Close resets this screen's state.
            ReturnAction.Invoke();
            Close();
        }

        /// <summary>
        /// Uploads GetFtpFilePath's file to the FTP server in the settings, then hands its remote
        /// name to uploaded on the UI thread.
        /// </summary>
        private void Upload(Action<string> uploaded)
        {
            // The out flag, not the returned pair, tells whether a file is ready to upload.
            var file = GetFtpFilePath(out bool isSuccessful);
            if (!isSuccessful)
            {
                UploadState = UploadState.Failed;
                MessageManager.Current.Show(Resources.UploadFailed);
                return;
            }

            UploadState = UploadState.Running;
            // The settings are read here on the calling thread, before the worker starts.
            var connectionInfo = new FtpHelper.FtpConnectionInfo
            {
                ServerIP = SettingManager.Current.FtpServerIp,
                Username = SettingManager.Current.FtpUsername,
                Password = SettingManager.Current.FtpPassword,
            };
            // Captured before the task starts, so the worker can post the result back to the UI
            // thread.
            var dispatcher = Application.Current.Dispatcher;
            Task.Run(() =>
            {
                try
                {
                    FtpHelper.Current.UploadFile(file.Key, file.Value, connectionInfo);
                    // UploadState changes on the worker thread, so bound views receive
                    // PropertyChanged off the UI thread.
                    UploadState = UploadState.Completed;
                    // BeginInvoke queues the callback without waiting for it, so the worker
                    // finishes right after posting.
                    dispatcher.BeginInvoke(new Action(() => uploaded(file.Value)));
                }
                catch (Exception ex)
                {
                    // A failed upload is logged and reported, and the callback is never called.
                    LogManager.Current.Log(LogLevel.Error, "Failed to upload {0} due to {1}.", file.Key, ex);
                    UploadState = UploadState.Failed;
                    MessageManager.Current.Show(Resources.UploadFailed);
                }
            });
        }

        protected override void Close()
        {
            // Stops the countdown and clears the code, upload state and address, so the next visit
            // to the screen starts empty.
            _qrCodeTimer.Stop();
            QRCodeImage = null;
            QRCodeCountDown = 0;
            UploadState = UploadState.Waiting;
            EmailAddress = null;

            base.Close();
        }
    }
}
