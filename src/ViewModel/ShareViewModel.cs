/*
 * Edits a captured photo for sharing, with pen colours, an eraser and movable stickers, then
 * writes it out as JPEG for printing, email, local save and FTP. Each output path first refreshes
 * EditedImage through GetEditImageFunc, so what is shared matches what the view shows at that
 * moment. The tool commands switch the drawing flags, the eraser flag, two panels and the current
 * sticker between modes. LockStickerAction tells the view whether stickers may move. The view is
 * reached only through the injected Action/Func properties, and Close resets the tool state and
 * deletes temporary JPEGs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CaptureMe.Properties;
using CaptureMe.Utilities;
using CaptureMe.View;
using PublicUtility;

namespace CaptureMe.ViewModel
{
    public class ShareViewModel : ShareViewModelBase
    {
        /// <summary>
        /// JPEGs written by SaveTemp for email; Close deletes them.
        /// </summary>
        private readonly List<String> _tempFileList = new List<String>();

        internal ShareViewModel(Action returnAction)
            : base(returnAction)
        {
            try
            {
                // Loads the eraser image from the application's resources, resizes it with factor
                // 1 and puts the cursor hotspot at its centre; a 32×32 image gets hotspot (16,16).
                // If this fails, the error is logged and EraseCursor stays null.
                using var stream = Application.GetResourceStream(new Uri("/CaptureMe;component/Resources/eraser_cursor.png", UriKind.Relative)).Stream;
                using var bitmap = new System.Drawing.Bitmap(stream);

                using var cursorBitmap = CursorHelper.Resize(bitmap, 1);
                this.EraseCursor = CursorHelper.InternalCreateCursor(cursorBitmap, cursorBitmap.Width / 2, cursorBitmap.Height / 2);
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to load eraser cursor due to {0}.", ex);
            }
        }

        #region Data Property

        ShareData Data { get; set; }

        BitmapSource EditedImage { get; set; }

        /// <summary>
        /// The last local save target, which Close must not delete.
        /// </summary>
        string LocalSavedPath { get; set; }

        #endregion

        #region Private Event Handler

        /// <summary>
        /// Stops the timer while the current sticker is being dragged and restarts it on release,
        /// so moving a sticker does not let the screen time out.
        /// </summary>
        private void OnCurrentStickerMoving(Object sender, EventArgs e)
        {
            var sticker = sender as MovableImageView;
            if (sticker == null)
            {
                return;
            }

            if (sticker.IsMoving)
            {
                this.StopTimer();
            }
            else
            {
                this.RestartTimer();
            }
        }

        /// <summary>
        /// Clicking a placed sticker makes it the current one. The setter deselects the previous
        /// sticker, so the reference check avoids deselecting the one just clicked.
        /// </summary>
        private void OnMovableImageSelected(object sender, EventArgs e)
        {
            var sticker = sender as MovableImageView;
            if (sticker == null)
            {
                return;
            }

            if (!Object.ReferenceEquals(this.CurrentSticker, sticker))
            {
                this.CurrentSticker = sticker;
            }
        }

        #endregion

        #region Method

        /// <summary>
        /// If no edit function is attached, the last EditedImage is returned, which is null after
        /// Close.
        /// </summary>
        protected override BitmapSource GetPrintImage()
        {
            if (this.GetEditImageFunc != null)
            {
                this.EditedImage = this.GetEditImageFunc();
            }

            return this.EditedImage;
        }

        protected override string GenerateEmailContent()
        {
            if (this.GetEditImageFunc != null)
            {
                this.EditedImage = this.GetEditImageFunc();
            }

            return this.SaveTemp();
        }

        /// <summary>
        /// Writes the current edit as JPEG into the local save folder and records the path, so
        /// Close skips deleting it. Returns false if saving throws, including when EditedImage is
        /// null.
        /// </summary>
        protected override bool GenerateLocalSave()
        {
            if (this.GetEditImageFunc != null)
            {
                this.EditedImage = this.GetEditImageFunc();
            }

            try
            {
                var targetPath = Path.Combine(SettingManager.Current.LocalSavePath, this.GetFileName(".jpg"));
                this.EditedImage.Save(targetPath, new JpegBitmapEncoder());
                this.LocalSavedPath = targetPath;

                return true;
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to local save image due to {0}.", ex);
            }

            return false;
        }

        /// <summary>
        /// Saves a JPEG in the temp folder and returns (local path, file name). On failure,
        /// isSuccessful stays false and both values are null.
        /// </summary>
        protected override KeyValuePair<string, string> GetFtpFilePath(out Boolean isSuccessful)
        {
            isSuccessful = false;
            if (this.GetEditImageFunc != null)
            {
                this.EditedImage = this.GetEditImageFunc();
            }

            try
            {
                var fileName = GetFileName(".jpg");
                var filePath = Path.Combine(SettingManager.Current.TempFolderPath, fileName);
                this.EditedImage.Save(filePath, new JpegBitmapEncoder());
                isSuccessful = true;

                return new KeyValuePair<string, string>(filePath, fileName);
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to temp save image for ftp due to {0}.", ex);
                return new KeyValuePair<string, string>(null, null);
            }
        }

        protected override Uri GenFacebookDialogUri(string fileName)
        {
            return FacebookManager.Current.GetSharePhotoUrl(this.GenerateQRCodeURL(fileName));
        }

        /// <summary>
        /// Resets every pen flag, the eraser and its colour, both panels and the sticker selection, so the
        /// next session starts with no tool active.
        /// </summary>
        protected override void Close()
        {
            this.EditedImage = null;

            try
            {
                var files = this._tempFileList.ToArray();
                foreach (var file in files)
                {
                    // Empty entries, the recorded local save path and files already gone are
                    // skipped, and a skipped entry stays in the list.
                    if (!String.IsNullOrEmpty(file) && !Object.Equals(file, this.LocalSavedPath) && File.Exists(file))
                    {
                        File.Delete(file);
                        this._tempFileList.Remove(file);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Debug, "Failed to remove temp saved path due to {0}.", ex);
            }

            this.Data = null;
            this.LocalSavedPath = null;

            this.IsDrawBlack = false;
            this.IsDrawGreen = false;
            this.IsDrawBlue = false;
            this.IsDrawRed = false;
            this.CanDraw = false;
            this.CanErase = false;
            this.DrawingColor = Brushes.Transparent;

            this.IsStickerPanelOpen = false;
            this.CurrentSticker = null;

            this.IsPenPanelOpen = false;

            // SelectedSticker is cleared before Stickers, and with null the setter only raises
            // change, so no sticker view is created while closing.
            this.SelectedSticker = null;
            this.Stickers = null;

            base.Close();
        }

        /// <summary>
        /// Writes EditedImage to the temp folder as JPEG and tracks the path for deletion on Close.
        /// Returns null if saving fails.
        /// </summary>
        private String SaveTemp()
        {
            try
            {
                var filePath = Path.Combine(SettingManager.Current.TempFolderPath, this.GetFileName(".jpg"));
                this.EditedImage.Save(filePath, new JpegBitmapEncoder());

                this._tempFileList.Add(filePath);
                return filePath;
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to temp save due to {0}.", ex);
            }

            return null;
        }

        internal void Init(ShareData data)
        {
            this.Data = data;
        }

        /// <summary>
        /// Loads the raw photo and, when ForegroundPath is not null, the overlay. An empty
        /// ForegroundPath still goes to GetBitmap.
        /// </summary>
        internal void GetImage(out BitmapImage background, out BitmapImage foreground)
        {
            background = this.GetBitmap(this.Data.RawPath);
            foreground = this.Data.ForegroundPath == null ? null : this.GetBitmap(this.Data.ForegroundPath);
        }

        /// <summary>
        /// Closes both panels and drops the sticker selection when the base button is pressed.
        /// </summary>
        protected override void OnBaseButtonPressed()
        {
            this.IsStickerPanelOpen = false;
            this.CurrentSticker = null;
            this.IsPenPanelOpen = false;
        }

        /// <summary>
        /// OnLoad caching decodes the whole image during EndInit. The bitmap then stays usable
        /// after the stream is closed, and the file is not left locked.
        /// </summary>
        private BitmapImage GetBitmap(String filePath)
        {
            BitmapImage result = new BitmapImage();
            using (var fs = File.OpenRead(filePath))
            {
                result.BeginInit();
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.StreamSource = fs;
                result.EndInit();
                fs.Close();
            }

            return result;
        }
        #endregion

        #region Erase

        public Cursor EraseCursor { get; set; }

        private bool _canErase;

        public bool CanErase
        {
            get { return _canErase; }
            private set { _canErase = value; OnPropertyChanged("CanErase"); }
        }

        #endregion

        #region Draw

        private bool _isDrawRed;

        public bool IsDrawRed
        {
            get { return _isDrawRed; }
            private set { _isDrawRed = value; OnPropertyChanged("IsDrawRed"); }
        }

        private bool _isDrawBlack;

        public bool IsDrawBlack
        {
            get { return _isDrawBlack; }
            private set { _isDrawBlack = value; OnPropertyChanged("IsDrawBlack"); }
        }

        private bool _isDrawGreen;

        public bool IsDrawGreen
        {
            get { return _isDrawGreen; }
            private set { _isDrawGreen = value; OnPropertyChanged("IsDrawGreen"); }
        }

        private bool _isDrawBlue;

        public bool IsDrawBlue
        {
            get { return _isDrawBlue; }
            private set { _isDrawBlue = value; OnPropertyChanged("IsDrawBlue"); }
        }

        private bool _canDraw;

        public bool CanDraw
        {
            get { return _canDraw; }
            private set { _canDraw = value; OnPropertyChanged("CanDraw"); }
        }


        /// <summary>
        /// Transparent means no pen colour chosen; only the Draw*Command handlers set a visible
        /// colour.
        /// </summary>
        private SolidColorBrush _drawingColor = Brushes.Transparent;

        public SolidColorBrush DrawingColor
        {
            get { return _drawingColor; }
            private set { _drawingColor = value; OnPropertyChanged("DrawingColor"); }
        }

        #endregion

        #region Sticker

        private MovableImageView _currentSticker;

        public MovableImageView CurrentSticker
        {
            get { return this._currentSticker; }
            // Only the current sticker stays subscribed to Moving, so only its drags pause the
            // timer. The previous sticker is also shown as deselected.
            private set
            {
                if (this._currentSticker != null)
                {
                    this._currentSticker.IsSelected = false;
                    this._currentSticker.Moving -= this.OnCurrentStickerMoving;
                }

                this._currentSticker = value;
                if (value != null)
                {
                    this._currentSticker.Moving += this.OnCurrentStickerMoving;
                }
                OnPropertyChanged("CurrentSticker");
            }
        }

        private bool _isStickerPanelOpen;

        public bool IsStickerPanelOpen
        {
            get { return _isStickerPanelOpen; }
            // Each time the panel opens, the sticker list is rebuilt from every file in the
            // sticker folder, the selection is cleared and stickers are unlocked. Closing it
            // changes nothing else.
            private set
            {
                this._isStickerPanelOpen = value;
                if (value)
                {
                    var stampFiles = Directory.GetFiles(SettingManager.Current.StickerFolderPath);
                    this.Stickers = stampFiles.Select(p => new StickerItem(p)).ToArray();
                    this.SelectedSticker = null;

                    if (this.LockStickerAction != null)
                    {
                        this.LockStickerAction(false);
                    }
                }

                OnPropertyChanged("IsStickerPanelOpen");
            }
        }

        private StickerItem[] _stickers;

        public StickerItem[] Stickers
        {
            get { return _stickers; }
            private set { _stickers = value; OnPropertyChanged("Stickers"); }
        }

        private StickerItem _selectedSticker;

        public StickerItem SelectedSticker
        {
            get { return _selectedSticker; }
            // A non-null choice creates a selected MovableImageView at the image's pixel size,
            // makes it current and gives it to DrawStickerAction. The panel then closes, even if
            // that step failed and was only logged.
            set
            {
                _selectedSticker = value;
                if (value != null)
                {
                    try
                    {
                        var stamp = new MovableImageView();
                        stamp.BeginInit();
                        stamp.Source = value.Image;
                        stamp.Width = value.Image.PixelWidth;
                        stamp.Height = value.Image.PixelHeight;
                        stamp.IsSelected = true;

                        stamp.Selected += this.OnMovableImageSelected;

                        stamp.EndInit();

                        this.CurrentSticker = stamp;
                        if (this.DrawStickerAction != null)
                        {
                            this.DrawStickerAction(stamp);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.Current.Log(LogLevel.Debug, "Failed to apply selected sticker due to {0}.", ex);
                    }

                    this.IsStickerPanelOpen = false;
                }

                OnPropertyChanged("SelectedSticker");
            }
        }

        #endregion

        #region Tool

        private bool _isPenPanelOpen;

        public bool IsPenPanelOpen
        {
            get { return _isPenPanelOpen; }
            private set { _isPenPanelOpen = value; OnPropertyChanged("IsPenPanelOpen"); }
        }

        #endregion

        #region Action

        /// <summary>
        /// View callbacks set by the owner; each is checked for null before it is invoked.
        /// </summary>
        internal Action<MovableImageView> DrawStickerAction { get; set; }

        internal Action<MovableImageView> RemoveStampAction { get; set; }

        internal Action ClearDrawingAction { get; set; }

        /// <summary>
        /// Supplies the composited edit; called before every print, email, local save and FTP
        /// output.
        /// </summary>
        internal Func<BitmapSource> GetEditImageFunc { get; set; }

        /// <summary>
        /// true locks stickers against movement while pen or eraser tools are active; false unlocks
        /// them when the sticker panel opens.
        /// </summary>
        internal Action<Boolean> LockStickerAction { get; set; }

        #endregion

        #region Command

        private ICommand _eraseCommand;

        public ICommand EraseCommand
        {
            // Each command is created on first access and reused after that.
            get { return this._eraseCommand ?? (this._eraseCommand = new RelayCommand(this.OnCommandErase)); }
        }

        /// <summary>
        /// Switches to erase mode by closing the pen panel, clearing every colour flag and CanDraw,
        /// closing the sticker panel and dropping the current sticker. Stickers are then locked so
        /// erasing does not move them.
        /// </summary>
        private void OnCommandErase(Object parameter)
        {
            Ping();
            this.CanErase = true;

            this.IsPenPanelOpen = false;

            this.IsDrawRed = false;
            this.IsDrawBlack = false;
            this.IsDrawGreen = false;
            this.IsDrawBlue = false;
            this.CanDraw = false;

            this.IsStickerPanelOpen = false;
            this.CurrentSticker = null;

            if (this.LockStickerAction != null)
            {
                this.LockStickerAction(true);
            }
        }

        private ICommand _clearDrawingCommand;

        public ICommand ClearDrawingCommand
        {
            get { return this._clearDrawingCommand ?? (this._clearDrawingCommand = new RelayCommand(this.OnCommandClearDrawing)); }
        }

        private void OnCommandClearDrawing(Object parameter)
        {
            Ping();
            if (this.ClearDrawingAction != null)
            {
                this.ClearDrawingAction();
            }
        }

        private ICommand _openDrawCommand;
        public ICommand OpenDrawCommand
        {
            get { return this._openDrawCommand ?? (this._openDrawCommand = new RelayCommand(this.OnCommandOpenDraw)); }
        }

        /// <summary>
        /// Opens the pen panel and turns erase off but does not enable drawing. CanDraw only
        /// becomes true when a colour command runs.
        /// </summary>
        private void OnCommandOpenDraw(object parameter)
        {
            Ping();
            this.IsPenPanelOpen = true;

            this.IsStickerPanelOpen = false;
            this.CurrentSticker = null;

            this.CanErase = false;

            if (this.LockStickerAction != null)
            {
                this.LockStickerAction(true);
            }
        }

        private ICommand _drawRedCommand;

        public ICommand DrawRedCommand
        {
            get { return this._drawRedCommand ?? (this._drawRedCommand = new RelayCommand(this.OnCommandDrawRed)); }
        }

        /// <summary>
        /// Each colour command sets the brush, enables drawing and sets exactly one IsDraw* flag,
        /// so the view shows a single active colour.
        /// </summary>
        private void OnCommandDrawRed(Object parameter)
        {
            Ping();
            this.DrawingColor = Brushes.Red;
            this.CanDraw = true;
            this.IsDrawRed = true;
            this.IsDrawBlack = false;
            this.IsDrawGreen = false;
            this.IsDrawBlue = false;

            this.CurrentSticker = null;
        }

        private ICommand _drawBlackCommand;

        public ICommand DrawBlackCommand
        {
            get { return this._drawBlackCommand ?? (this._drawBlackCommand = new RelayCommand(this.OnCommandDrawBlack)); }
        }

        private void OnCommandDrawBlack(Object parameter)
        {
            Ping();
            this.DrawingColor = Brushes.Black;
            this.CanDraw = true;
            this.IsDrawBlack = true;
            this.IsDrawRed = false;
            this.IsDrawGreen = false;
            this.IsDrawBlue = false;
        }

        private ICommand _drawBlueCommand;

        public ICommand DrawBlueCommand
        {
            get { return this._drawBlueCommand ?? (this._drawBlueCommand = new RelayCommand(this.OnCommandDrawBlue)); }
        }

        private void OnCommandDrawBlue(Object parameter)
        {
            Ping();
            this.DrawingColor = Brushes.Blue;
            this.CanDraw = true;
            this.IsDrawBlue = true;
            this.IsDrawRed = false;
            this.IsDrawGreen = false;
            this.IsDrawBlack = false;
        }

        private ICommand _drawGreenCommand;

        public ICommand DrawGreenCommand
        {
            get { return this._drawGreenCommand ?? (this._drawGreenCommand = new RelayCommand(this.OnCommandDrawGreen)); }
        }

        private void OnCommandDrawGreen(Object parameter)
        {
            Ping();
            // LawnGreen is the brush behind the green option.
            this.DrawingColor = Brushes.LawnGreen;
            this.CanDraw = true;
            this.IsDrawGreen = true;
            this.IsDrawRed = false;
            this.IsDrawBlue = false;
            this.IsDrawBlack = false;
        }

        private ICommand _drawStickerCommand;

        public ICommand DrawStickerCommand
        {
            get { return this._drawStickerCommand ?? (this._drawStickerCommand = new RelayCommand(this.OnCommandDrawSticker)); }
        }

        /// <summary>
        /// Opening the sticker panel through its setter reloads stickers and unlocks them. All pen
        /// and eraser state is cleared so no drawing mode stays active.
        /// </summary>
        private void OnCommandDrawSticker(object parameter)
        {
            Ping();
            this.IsStickerPanelOpen = true;

            this.IsPenPanelOpen = false;
            this.CanErase = false;
            this.IsDrawRed = false;
            this.IsDrawBlue = false;
            this.IsDrawBlack = false;
            this.IsDrawGreen = false;
            this.CanDraw = false;
        }

        private ICommand _removeStickerCommand;

        public ICommand RemoveStickerCommand
        {
            get { return this._removeStickerCommand ?? (this._removeStickerCommand = new RelayCommand(this.OnCommandRemoveSticker)); }
        }

        /// <summary>
        /// Passes the current sticker, possibly null, to the view to remove, then clears the
        /// selection.
        /// </summary>
        private void OnCommandRemoveSticker(Object parameter)
        {
            Ping();
            if (this.RemoveStampAction != null)
            {
                this.RemoveStampAction(this.CurrentSticker);
            }
            this.CurrentSticker = null;
        }

        #endregion
    }
}
