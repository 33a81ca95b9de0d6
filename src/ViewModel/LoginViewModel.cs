/*
 * Activates the application against a product key. The confirm command downloads a comma-separated
 * list of registered MAC addresses, named after the key, from an FTP server. It accepts the
 * machine if its address is listed or there is room for it, then replaces the server copy with the
 * extended list. A local file beside the executable stores the accepted address, so LoginCheck can
 * later compare it with the current one without contacting the server. Network and file work runs
 * on a background task, and results return to the UI thread through the dispatcher before the
 * constructor's callback runs.
 */
using CaptureMe.Utilities;
using PublicUtility;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace CaptureMe.ViewModel
{
    public class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// Local file, stored beside the executable, that holds the last accepted MAC address in
        /// colon form.
        /// </summary>
        private const string LoginFileName = "prk.dat";

        private string _productKey;
        private string _errorMessage;
        private bool _isBusy;

        /// <summary>
        /// Created on the first read of ConfirmCommand and reused after that.
        /// </summary>
        private ICommand _confirmCommand;

        private string LoginFilePath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LoginFileName);
            }
        }

        public string ProductKey
        {
            get
            {
                return _productKey;
            }
            set
            {
                _productKey = value;
                OnPropertyChanged("ProductKey");
            }
        }
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            private set
            {
                _errorMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
        }
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            private set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Server credentials set once in the constructor and passed to every download, delete and
        /// upload.
        /// </summary>
        private FtpHelper.FtpConnectionInfo ConnectionInfo { get; set; }
        /// <summary>
        /// Run on the UI thread, and only after a confirm attempt ends with no error message.
        /// </summary>
        private Action CallbackAction { get; set; }

        public ICommand ConfirmCommand
        {
            get
            {
                if (_confirmCommand == null)
                    _confirmCommand = new RelayCommand(OnCommandConfirm);

                return _confirmCommand;
            }
        }

        private void OnCommandConfirm(object parameter)
        {
            // Clear the previous error and mark busy before the background work starts; both are
            // set again together in the dispatcher callback at the end.
            ErrorMessage = null;
            IsBusy = true;

            Task.Factory.StartNew(() =>
            {
                var errorMessage = string.Empty;

                // The remote file is the key plus .dat, so key ABC123 gives ABC123.dat, which is
                // downloaded into the temp folder under the same name.
                var fileName = string.Format("{0}.dat", ProductKey);

                // Only a key that yields a bare file name is used to build the local path or is
                // sent to the server; otherwise isExist stays false and the key is reported as
                // unsupported.
                var isPlainFileName = IsPlainFileName(fileName);

                var mailAddressFilePath = isPlainFileName ? Path.Combine(SettingManager.Current.TempFolderPath, fileName) : null;

                // Because && short-circuits, DownloadFile is not called for a rejected name.
                var isExist = isPlainFileName && FtpHelper.Current.DownloadFile(fileName, ConnectionInfo, mailAddressFilePath);

                if (!isExist)
                {
                    errorMessage = Properties.Resources.NotSupportedProductKey;
                }
                else
                {
                    string registerMacAddress;
                    bool isFirst;

                    // CheckRegister sets registerMacAddress only when this machine is new and
                    // still fits under the limit; a machine already listed gets no error and
                    // causes no upload.
                    CheckRegister(mailAddressFilePath, out errorMessage, out registerMacAddress, out isFirst);

                    if (!string.IsNullOrEmpty(registerMacAddress))
                    {
                        // Append this machine to the downloaded list, then replace the remote file
                        // by deleting it and uploading the local copy.
                        GenMacAddressFilePath(mailAddressFilePath, registerMacAddress, isFirst);

                        try
                        {
                            // A failed delete is only logged and the upload still runs; only a
                            // failed upload becomes an error shown to the user.
                            FtpHelper.Current.DeleteFile(fileName, ConnectionInfo);
                        }
                        catch (Exception ex)
                        {
                            LogManager.Current.Log(LogLevel.Error, "Failed to delete mac address due to {0}.", ex);
                        }

                        try
                        {
                            FtpHelper.Current.UploadFile(mailAddressFilePath, fileName, ConnectionInfo);
                        }
                        catch (Exception ex)
                        {
                            LogManager.Current.Log(LogLevel.Error, "Failed to register mac address due to {0}.", ex);

                            errorMessage = Properties.Resources.RegisterFailed;
                        }
                    }
                }

                // Property updates and the callback are sent to the UI thread because this lambda
                // runs on a pool thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    IsBusy = false;
                    ErrorMessage = errorMessage;

                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        CallbackAction.Invoke();
                    }
                }));
            });
        }

        public LoginViewModel(Action callbackAction)
        {
            CallbackAction = callbackAction;

            ConnectionInfo = new FtpHelper.FtpConnectionInfo()
            {
                Password = "<FTP_PASSWORD>",
                ServerIP = "203.0.113.10",
                Username = "ftpuser.example#2",
            };
        }

        /// <summary>
        /// Returns true only when the saved file exists and its content exactly equals the current
        /// MAC address; a mismatched file is deleted, so every later check fails until a key is
        /// confirmed again.
        /// </summary>
        public bool LoginCheck()
        {
            if (!File.Exists(LoginFilePath))
                return false;

            var macAddress = GetMacAddress();

            if (string.IsNullOrEmpty(macAddress))
                return false;

            string savedMacAddress;

            using (var stream = new StreamReader(LoginFilePath, Encoding.UTF8))
            {
                savedMacAddress = stream.ReadToEnd();
            }

            if (savedMacAddress != macAddress)
            {
                File.Delete(LoginFilePath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits the downloaded text on commas after trimming trailing whitespace, e.g.
        /// "AA:BB:CC:DD:EE:01,AA:BB:CC:DD:EE:02" gives two entries. If the current address is among
        /// them, the login file is saved and nothing needs registering. Otherwise empty entries are
        /// not counted: five or more entries is an error, while fewer returns the address to
        /// register, with isFirst true when no entries existed so that no leading comma is written.
        /// The login file is saved here, before the server copy is updated.
        /// </summary>
        private bool CheckRegister(string tempMacAddressFilePath, out string errorMessage, out string registerMacAddress, out bool isFirst)
        {
            registerMacAddress = null;
            errorMessage = null;
            isFirst = false;

            var macAddress = GetMacAddress();

            // No Ethernet interface, or an address that is not six bytes, gives null here and the
            // NoMacAddress error.
            if (macAddress == null)
            {
                errorMessage = Properties.Resources.NoMacAddress;

                return false;
            }

            string[] macAddressList;

            using (var fs = new FileStream(tempMacAddressFilePath, FileMode.Open))
            using (var reader = new StreamReader(fs))
            {
                macAddressList = reader.ReadToEnd().TrimEnd().Split(',');
            }

            if (macAddressList.Contains(macAddress))
            {
                SaveLoginFilePath(macAddress);

                return true;
            }

            var registerCount = macAddressList.Count(p => !string.IsNullOrEmpty(p));
            if (registerCount >= 5)
            {
                errorMessage = Properties.Resources.MaxMacAddress;

                return false;
            }

            isFirst = registerCount == 0;
            registerMacAddress = macAddress;

            SaveLoginFilePath(macAddress);

            return true;
        }

        private static bool IsPlainFileName(string fileName)
        {
            // Rejects names containing invalid characters or any directory part, so Path.Combine
            // keeps the result directly inside the temp folder.
            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && Path.GetFileName(fileName) == fileName;
        }

        private void SaveLoginFilePath(string macAddress)
        {
            // Overwrites any earlier content, so the file holds exactly one address with no
            // newline, matching what LoginCheck reads back and compares.
            using (var stream = new StreamWriter(LoginFilePath, false))
            {
                stream.Write(macAddress);
            }
        }

        /// <summary>
        /// Uses the first Ethernet-type interface in enumeration order, whatever its state, and
        /// formats its 12 hex digits as colon-separated pairs, e.g. 001A2B3C4D5E becomes
        /// 00:1A:2B:3C:4D:5E; any other length yields null.
        /// </summary>
        private string GetMacAddress()
        {
            var networkInterfaceList = NetworkInterface.GetAllNetworkInterfaces();

            var networkInterface = networkInterfaceList.FirstOrDefault(p => p.NetworkInterfaceType == NetworkInterfaceType.Ethernet);

            if (networkInterface == null)
                return null;

            var macAddress = networkInterface.GetPhysicalAddress().ToString();

            if (macAddress.Length != 12)
                return null;

            return string.Format(@"{0}:{1}:{2}:{3}:{4}:{5}",
                                    macAddress.Substring(0, 2),
                                    macAddress.Substring(2, 2),
                                    macAddress.Substring(4, 2),
                                    macAddress.Substring(6, 2),
                                    macAddress.Substring(8, 2),
                                    macAddress.Substring(10, 2));
        }

        /// <summary>
        /// Appends to the downloaded list in place, adding a separating comma unless the list was
        /// empty, so "A" plus B becomes "A,B" while an empty file plus B becomes "B".
        /// </summary>
        private void GenMacAddressFilePath(string macAddressFilePath, string macAddress, bool isFirst)
        {
            using (var stream = new StreamWriter(macAddressFilePath, true))
            {
                if (!isFirst)
                    stream.Write(",");

                stream.Write(macAddress);
            }
        }
    }
}
