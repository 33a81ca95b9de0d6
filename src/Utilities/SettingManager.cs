/*
 * Holds the application's settings as one shared instance, read from and written to a key=value
 * text file at cnf\Setting.txt in the folder above the application. The first use of the instance
 * runs the constructor. It loads the file if one exists. Otherwise it fills in defaults from the
 * primary screen and the first camera found, then writes them out. Other code in the assembly
 * changes the properties through their internal setters and calls Save, which rewrites the whole
 * file. The class also supplies fixed timing values and folder paths, some of which are created
 * when read, and raises a property-change notification through IsReady.
 */
using CaptureMe.Properties;
using DirectShowLib;
using PublicUtility;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace CaptureMe.Utilities
{
    public class SettingManager : ViewModelBase
    {
        /// <summary>
        /// The constructor, with its file and camera access, runs once when the type's statics are
        /// initialized, no later than the first read of Current.
        /// </summary>
        private static readonly SettingManager Instance = new SettingManager();

        /// <summary>
        /// Each key is written as key=value, one per line. Load finds a key by substring, not by
        /// position.
        /// </summary>
        private const string OrientationHeader = "orientation";
        private const string CameraNameHeader = "camera.name";
        private const string ForegroundPicturePathHeader = "foreground.pic";
        private const string ForegroundAnimationPathHeader = "foreground.ani";
        private const string EmailSubjectHeader = "email.subject";
        private const string EmailTextHeader = "email.text";
        private const string QrCodeServerUrlHeader = "qrcode.server";

        private const string FtpServerIpHeader = "qrcode.ftp.ip";
        private const string FtpUsernameHeader = "qrcode.ftp.username";
        private const string FtpPasswordHeader = "qrcode.ftp.password";
        private const string LocalSavePathHeader = "local.save";

        private const string PrintFunctionHeader = "print.enabled";
        private const string EmailFunctionHeader = "email.enabled";
        private const string FacebookFunctionHeader = "facebook.enabled";
        private const string QRCodeFunctionHeader = "qrcode.enabled";
        private const string LocalSaveFunctionHeader = "download.enabled";

        public static SettingManager Current
        {
            get { return Instance; }
        }

        public string SettingFolderPath
        {
            // The ".." segment stays in the string, since Path.Combine does not normalize it.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "cnf"); }
        }

        public string SettingFilePath
        {
            get { return Path.Combine(SettingFolderPath, "Setting.txt"); }
        }


        /// <summary>
        /// Fixed values that are never read from or saved to the file. 5000 ms is 5 seconds.
        /// </summary>
        public int RecordingTimeMillisecond
        {
            get { return 5000; }
        }

        public int SnapshotCountdownTimeMillisecond
        {
            get { return 5000; }
        }

        public int RestartTimeMillisecond
        {
            get { return 30000; }
        }

        public int QRCodeCountDownSecond
        {
            get { return 30; }
        }

        public string StickerFolderPath
        {
            get
            {
                // GetFullPath resolves "..". The folder is created on each read where it is
                // missing.
                var stickerPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "res", "sticker"));
                if (!Directory.Exists(stickerPath))
                {
                    Directory.CreateDirectory(stickerPath);
                }
                return stickerPath;
            }
        }

        public string TempFolderPath
        {
            get
            {
                var tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                return tempPath;
            }
        }

        /// <summary>
        /// Used by Init as the starting value and by Load as the fallback when the saved folder no
        /// longer exists.
        /// </summary>
        private string DefaultForegroundPicPath
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "res", "foreground_pic")); }
        }

        private string DefaultForegroundAniPath
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "res", "foreground_ani")); }
        }

        private string DefaultLocalSavePath
        {
            get
            {
                return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "download"));
            }
        }

        /// <summary>
        /// Changes made here reach the file only when Save is called.
        /// </summary>
        public bool IsPortrait { get; internal set; }
        public string CameraName { get; internal set; }
        public string ForegroundPicturePath { get; internal set; }
        public string ForegroundAnimationPath { get; internal set; }

        public string EmailSubject { get; internal set; }
        public string EmailText { get; internal set; }

        public string QrCodeServerUrl { get; internal set; }
        public string FtpServerIp { get; internal set; }
        public string FtpUsername { get; internal set; }
        public string FtpPassword { get; internal set; }

        public bool CanPrint { get; internal set; }
        public bool CanEmail { get; internal set; }
        public bool CanLocalSave { get; internal set; }
        public bool CanFacebook { get; internal set; }
        public bool CanQRCode { get; internal set; }

        public bool CanGenQrCode
        {
            // Only the URL, IP and user name must be non-empty; the password is not checked.
            get { return !string.IsNullOrEmpty(QrCodeServerUrl) && !string.IsNullOrEmpty(FtpServerIp) && !string.IsNullOrEmpty(FtpUsername); }
        }

        private string _localSavePath;
        public string LocalSavePath
        {
            get
            {
                // Creates the folder as a side effect of reading. A null path is returned as it
                // is.
                if (_localSavePath != null && !Directory.Exists(_localSavePath))
                {
                    Directory.CreateDirectory(_localSavePath);
                }
                return _localSavePath;
            }
            internal set { _localSavePath = value; }
        }

        private bool _isReady;
        public bool IsReady
        {
            get { return _isReady; }
            // Raises the "IsReady" change so bound views update. It is set only once, at the end
            // of the constructor, even when Load failed.
            private set
            {
                _isReady = value;
                OnPropertyChanged("IsReady");
            }
        }

        private SettingManager()
        {
            // A missing file means first run: Init builds defaults and writes the file, so later
            // starts go through Load.
            if (!File.Exists(SettingFilePath))
            {
                Init();
            }
            else
            {
                Load();
            }
            IsReady = true;
        }

        private void CheckExist()
        {
            // Only the folder needs creating, because the StreamWriter below creates or truncates
            // the file itself.
            if (!Directory.Exists(SettingFolderPath))
            {
                Directory.CreateDirectory(SettingFolderPath);
            }
        }

        /// <summary>
        /// Overwrites the whole file. Null strings are written as empty values and flags as "1" or
        /// "0". The e-mail text keeps to its one line: its backslashes and line breaks are written
        /// as \\, \r and \n. Failures are logged and shown to the user rather than thrown.
        /// </summary>
        internal void Save()
        {
            try
            {
                CheckExist();
                using (var file = new StreamWriter(SettingFilePath, false))
                {
                    // Line order does not matter to Load, which matches each line by key.
                    file.WriteLine("{0}={1}", OrientationHeader, IsPortrait ? "1" : "0");
                    file.WriteLine("{0}={1}", CameraNameHeader, CameraName ?? string.Empty);
                    file.WriteLine("{0}={1}", ForegroundPicturePathHeader, ForegroundPicturePath ?? string.Empty);
                    file.WriteLine("{0}={1}", ForegroundAnimationPathHeader, ForegroundAnimationPath ?? string.Empty);
                    file.WriteLine("{0}={1}", QrCodeServerUrlHeader, QrCodeServerUrl ?? string.Empty);
                    file.WriteLine("{0}={1}", FtpServerIpHeader, FtpServerIp ?? string.Empty);
                    file.WriteLine("{0}={1}", FtpUsernameHeader, FtpUsername ?? string.Empty);
                    file.WriteLine("{0}={1}", FtpPasswordHeader, FtpPassword ?? string.Empty);

                    file.WriteLine("{0}={1}", EmailSubjectHeader, EmailSubject ?? string.Empty);
                    // Backslashes are doubled before CR and LF are replaced. Otherwise the
                    // backslashes added for \r and \n would be doubled too. A text "a" + line
                    // break + "b" becomes a\nb on disk.
                    file.WriteLine("{0}={1}", EmailTextHeader, (EmailText ?? string.Empty).Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"));

                    // Reading LocalSavePath creates that folder if it is missing.
                    file.WriteLine("{0}={1}", LocalSavePathHeader, LocalSavePath ?? string.Empty);

                    file.WriteLine("{0}={1}", PrintFunctionHeader, CanPrint ? "1" : "0");
                    file.WriteLine("{0}={1}", EmailFunctionHeader, CanEmail ? "1" : "0");
                    file.WriteLine("{0}={1}", FacebookFunctionHeader, CanFacebook ? "1" : "0");
                    file.WriteLine("{0}={1}", QRCodeFunctionHeader, CanQRCode ? "1" : "0");
                    file.WriteLine("{0}={1}", LocalSaveFunctionHeader, CanLocalSave ? "1" : "0");
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to save settings due to {0}", ex);
                MessageManager.Current.Show(Resources.SaveFailed);
            }
        }

        /// <summary>
        /// Reads line by line and skips empty lines. Keys absent from the file leave their property
        /// at null or false, and lines matching no key are ignored. Errors are logged and shown,
        /// not thrown.
        /// </summary>
        private void Load()
        {
            try
            {
                using (var file = new StreamReader(SettingFilePath))
                {
                    while (!file.EndOfStream)
                    {
                        var text = file.ReadLine();
                        if (string.IsNullOrEmpty(text))
                        {
                            continue;
                        }

                        // A line is assigned to the first key in this chain that appears anywhere
                        // in it, so the order of the checks decides ambiguous lines.
                        if (text.Contains(CameraNameHeader))
                        {
                            CameraName = TrimSettingText(text, CameraNameHeader);
                        }
                        else if (text.Contains(ForegroundPicturePathHeader))
                        {
                            var imagePath = TrimSettingText(text, ForegroundPicturePathHeader);
                            // If the saved folder is gone, the default is used if it exists. If
                            // neither exists, the property stays null. The fallback is not written
                            // back.
                            if (Directory.Exists(imagePath))
                            {
                                ForegroundPicturePath = imagePath;
                            }
                            else if (Directory.Exists(DefaultForegroundPicPath))
                            {
                                ForegroundPicturePath = DefaultForegroundPicPath;
                            }
                        }
                        else if (text.Contains(ForegroundAnimationPathHeader))
                        {
                            var imagePath = TrimSettingText(text, ForegroundAnimationPathHeader);
                            if (Directory.Exists(imagePath))
                            {
                                ForegroundAnimationPath = imagePath;
                            }
                            else if (Directory.Exists(DefaultForegroundAniPath))
                            {
                                ForegroundAnimationPath = DefaultForegroundAniPath;
                            }
                        }
                        else if (text.Contains(QrCodeServerUrlHeader))
                        {
                            QrCodeServerUrl = TrimSettingText(text, QrCodeServerUrlHeader);
                        }
                        else if (text.Contains(FtpServerIpHeader))
                        {
                            FtpServerIp = TrimSettingText(text, FtpServerIpHeader);
                        }
                        else if (text.Contains(FtpUsernameHeader))
                        {
                            FtpUsername = TrimSettingText(text, FtpUsernameHeader);
                        }
                        else if (text.Contains(FtpPasswordHeader))
                        {
                            FtpPassword = TrimSettingText(text, FtpPasswordHeader);
                        }
                        else if (text.Contains(LocalSavePathHeader))
                        {
                            var path = TrimSettingText(text, LocalSavePathHeader);
                            if (Directory.Exists(path))
                            {
                                LocalSavePath = path;
                            }
                            else if (Directory.Exists(DefaultLocalSavePath))
                            {
                                LocalSavePath = DefaultLocalSavePath;
                            }
                        }
                        else if (text.Contains(EmailSubjectHeader))
                        {
                            EmailSubject = TrimSettingText(text, EmailSubjectHeader);
                        }
                        else if (text.Contains(EmailTextHeader))
                        {
                            // Reverses Save's escaping, reading left to right. A stored C:\\new
                            // becomes C:\new, because the \\ pair is consumed before "n" is seen.
                            // A stored a\nb becomes "a", a line break, then "b".
                            EmailText = Regex.Replace(TrimSettingText(text, EmailTextHeader), @"\\([\\rn])", m => m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "n" ? "\n" : "\\");
                        }
                        else if (text.Contains(PrintFunctionHeader))
                        {
                            var canPrint = TrimSettingText(text, PrintFunctionHeader);
                            // Only the exact text "1" counts as enabled. Anything else, including
                            // an empty value, is false.
                            CanPrint = (canPrint == "1");
                        }
                        else if (text.Contains(EmailFunctionHeader))
                        {
                            var canEmail= TrimSettingText(text, EmailFunctionHeader);
                            CanEmail = (canEmail == "1");
                        }
                        else if (text.Contains(FacebookFunctionHeader))
                        {
                            var canFacebook= TrimSettingText(text, FacebookFunctionHeader);
                            CanFacebook = (canFacebook == "1");
                        }
                        else if (text.Contains(QRCodeFunctionHeader))
                        {
                            var canQrCode = TrimSettingText(text, QRCodeFunctionHeader);
                            CanQRCode = (canQrCode == "1");
                        }
                        else if (text.Contains(LocalSaveFunctionHeader))
                        {
                            var canLocalSave = TrimSettingText(text, LocalSaveFunctionHeader);
                            CanLocalSave= (canLocalSave == "1");
                        }
                        else if (text.Contains(OrientationHeader))
                        {
                            // The last check, so a line containing any other key is never read as
                            // the orientation.
                            IsPortrait = TrimSettingText(text, OrientationHeader) == "1";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to save settings due to {0}", ex);
                MessageManager.Current.Show(Resources.SaveFailed);
            }
        }

        private void Init()
        {
            // A 1920×1080 screen gives landscape. A square screen falls to portrait.
            if (SystemParameters.PrimaryScreenWidth > SystemParameters.PrimaryScreenHeight)
            {
                IsPortrait = false;
            }
            else
            {
                IsPortrait = true;
            }

            var devices = CameraManager.Current.GetDevices();
            if (devices != null && devices.Any())
            {
                // Stores the device name, which the capture and settings screens match on. With no
                // device, CameraName stays null and is saved as an empty value.
                CameraName = devices.First().Name;
            }

            EmailSubject = "CaptureMe";

            // These defaults fill all three values CanGenQrCode checks, so it is true after first
            // run.
            QrCodeServerUrl = "http://www.qrcode-host.example";
            FtpServerIp = "203.0.113.10";
            FtpUsername = "<FTP_USERNAME>";
            FtpPassword = "<FTP_PASSWORD>";

            ForegroundPicturePath = DefaultForegroundPicPath;
            ForegroundAnimationPath = DefaultForegroundAniPath;

            // Only the field is set here. The folder is created when Save reads the property.
            LocalSavePath = DefaultLocalSavePath;

            // Every function starts enabled.
            CanPrint = true;
            CanEmail = true;
            CanFacebook = true;
            CanQRCode = true;
            CanLocalSave = true;

            // Writes the defaults so the next start finds the file and loads it.
            Save();
        }

        private string TrimSettingText(string settingText, string header)
        {
            // Removes every match of the key followed by "=", anywhere in the line, and leaves the
            // rest untouched. "camera.name=USB Cam" gives "USB Cam". The key is used as a regex
            // pattern, so its dots match any character.
            return Regex.Replace(settingText, string.Format("{0}=", header), string.Empty);
        }
    }
}
