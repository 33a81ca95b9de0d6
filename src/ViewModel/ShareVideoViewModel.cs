/*
 * Prepares a recorded or photo capture as a playable video clip and shares it by email, local
 * save, FTP and a Facebook link. Init either starts the clip build at once or waits for the
 * recorder's Finished event, and InitPostEdit chooses which FFMpegManager build to run from the
 * raw and foreground paths. The build callback sets EditVideoUri and IsReady, which the share
 * methods then read from. Close removes the temporary copies listed in _tempFileList, deletes the
 * built clip and clears Data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaptureMe.Properties;
using CaptureMe.Utilities;
using PublicUtility;
using System.Windows.Documents;
using System.Windows;

namespace CaptureMe.ViewModel
{
    public class ShareVideoViewModel : ShareViewModelBase
    {
        /// <summary>
        /// Copies made for email, deleted and removed from this list by Close.
        /// </summary>
        private readonly List<String> _tempFileList = new List<String>();

        internal ShareVideoViewModel(Action returnAction) : base(returnAction)
        {
        }

        #region Data Property

        ShareData Data { get; set; }

        Uri EditVideoUri { get; set; }

        private bool _isReady;

        public bool IsReady
        {
            get { return _isReady; }
            private set { _isReady = value; OnPropertyChanged("IsReady"); }
        }

        #endregion

        #region Action

        internal Action<Uri> PlayAction { get; set; }

        #endregion

        #region Method

        /// <summary>
        /// Copies the built clip to the temp folder under a generated .mp4 name, so the file handed
        /// on is separate from the edit file. If the copy fails, the edit file's own path is
        /// returned instead.
        /// </summary>
        protected override string GenerateEmailContent()
        {
            try
            {
                var name = GetFileName(".mp4");
                var copyPath = Path.Combine(SettingManager.Current.TempFolderPath, name);
                File.Copy(this.EditVideoUri.LocalPath, copyPath, true);
                this._tempFileList.Add(copyPath);

                return copyPath;
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to temp save video due to {0}.", ex);

                return this.EditVideoUri.LocalPath;
            }
        }


        /// <summary>
        /// Copies the built clip into the local save folder, overwriting any file with the same
        /// name. Returns false and logs if the copy throws.
        /// </summary>
        protected override bool GenerateLocalSave()
        {
            try
            {
                var name = GetFileName(".mp4");
                var targetPath = Path.Combine(SettingManager.Current.LocalSavePath, name);
                File.Copy(this.EditVideoUri.LocalPath, targetPath, true);

                return true;
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to local save video due to {0}.", ex);

                return false;
            }
        }

        protected override void Close()
        {
            try
            {
                // Loops over a snapshot, because entries are removed from the list inside the
                // loop. Both deletions share one try, so the first exception stops every later
                // deletion.
                var files = this._tempFileList.ToArray();
                foreach (var file in files)
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                        this._tempFileList.Remove(file);
                    }
                }

                if (File.Exists(FFMpegManager.Current.EditVideoPath))
                {
                    File.Delete(FFMpegManager.Current.EditVideoPath);
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Debug, "Failed to delete edit video path due to {0}.", ex);
            }

            // Unsubscribed, so a later Init subscribes once. With Data null, a render that is
            // still running when Close comes is not shown.
            RecordManager.Current.Finished -= this.OnRecordFinished;
            this.EditVideoUri = null;
            this.Data = null;
            this.IsReady = false;

            base.Close();
        }

        /// <summary>
        /// A photo capture (RawPath containing ".jpg") or a finished recording builds the clip at
        /// once. Otherwise the build waits for the recorder's Finished event.
        /// </summary>
        internal void Init(ShareData data)
        {
            this.Data = data;
            if (RecordManager.Current.IsFinished || this.Data.RawPath.Contains(".jpg"))
            {
                this.InitPostEdit();
            }
            else
            {
                RecordManager.Current.Finished += this.OnRecordFinished;
            }
        }

        private void OnRecordFinished(object sender, EventArgs e)
        {
            // Unsubscribed first, so the handler runs once per Init.
            RecordManager.Current.Finished -= this.OnRecordFinished;
            this.InitPostEdit();
        }

        private void InitPostEdit()
        {
            if (this.Data == null)
            {
                return;
            }

            // Kept to compare against Data when the build completes, so a stale result can be
            // recognised.
            var data = this.Data;
            Action<bool> action = isSuccessful =>
                {
                    // The screen was closed, or opened for another capture, while the clip rendered.
                    // A closed screen leaves no clip behind.
                    if (this.Data != data)
                    {
                        if (this.Data == null)
                        {
                            File.Delete(FFMpegManager.Current.EditVideoPath);
                        }
                        return;
                    }

                    if (isSuccessful)
                    {
                        // Marks the clip ready only after a successful build, and restarts the
                        // timer for this screen. PlayAction is queued on the application
                        // dispatcher.
                        this.EditVideoUri = new Uri(String.Format("file:///{0}", FFMpegManager.Current.EditVideoPath));
                        if (this.PlayAction != null)
                        {
                            Application.Current.Dispatcher.BeginInvoke(this.PlayAction, EditVideoUri);
                        }

                        this.IsReady = true;
                        this.RestartTimer();
                    }
                    else
                    {
                        MessageManager.Current.Show(Resources.GenVideoFailed);
                    }
                };
            
            // Build choice: no foreground builds from the raw path alone. A ".gif" foreground (any
            // case) over a ".jpg" raw calls MakeAnimatedClip with EditVideoPath as output. A gif
            // over other raw input calls MakeAnimatedClipWithImages. Any other foreground calls
            // MakeClipWithImages(foreground, raw).
            if (String.IsNullOrEmpty(this.Data.ForegroundPath))
            {
                FFMpegManager.Current.MakeClipWithImages(this.Data.RawPath, action);
                return;
            }

            if (this.Data.ForegroundPath.ToLower().Contains(".gif"))
            {
                if (this.Data.RawPath.Contains(".jpg"))
                {
                    FFMpegManager.Current.MakeAnimatedClip(this.Data.RawPath, this.Data.ForegroundPath, FFMpegManager.Current.EditVideoPath, action);
                    return;
                }
                FFMpegManager.Current.MakeAnimatedClipWithImages(this.Data.ForegroundPath, this.Data.RawPath, action);
                return;
            }

            FFMpegManager.Current.MakeClipWithImages(this.Data.ForegroundPath, this.Data.RawPath, action);
        }

        /// <summary>
        /// Gives FTP the built clip as the local source and a new .mp4 name as the remote name.
        /// Success is reported without any file check.
        /// </summary>
        protected override KeyValuePair<string, string> GetFtpFilePath(out bool isSuccessful)
        {
            var fileName = this.GetFileName(".mp4");
            isSuccessful = true;

            return new KeyValuePair<string, string>(FFMpegManager.Current.EditVideoPath, fileName);
        }

        protected override Uri GenFacebookDialogUri(string fileName)
        {
            return FacebookManager.Current.GetShareVideoUrl(this.GenerateQRCodeURL(fileName));
        }

        #endregion
    }
}
