/*
 * Edits a photo inside a Canvas whose size equals the photo's pixel count. The caller loads the
 * photo and overlay with InitImage, switches drawing and erasing through the dependency
 * properties, adds and removes stickers, reads the flattened result with GetImage, and empties the
 * canvas with Release. Every ink-related property change goes to UpdateInk, which rebuilds the
 * InkCanvas mode, color and cursor from all four values at once.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CaptureMe.View
{
    /// <summary>
    /// The photo editor: the photo, an ink layer, the overlay and the stickers, in that order, sized
    /// to the photo's pixels. Stickers are direct children, since MovableImageView moves within its
    /// parent Canvas.
    /// </summary>
    public class PaintCanvas : Canvas
    {
        public static readonly DependencyProperty CanDrawProperty = DependencyProperty.Register(nameof(CanDraw), typeof(bool),
                typeof(PaintCanvas), new PropertyMetadata(false, OnInkPropertyChanged));

        public static readonly DependencyProperty CanEraseProperty = DependencyProperty.Register(nameof(CanErase), typeof(bool),
                typeof(PaintCanvas), new PropertyMetadata(false, OnInkPropertyChanged));

        public static readonly DependencyProperty DrawingColorProperty = DependencyProperty.Register(nameof(DrawingColor), typeof(SolidColorBrush),
                typeof(PaintCanvas), new PropertyMetadata(Brushes.Transparent, OnInkPropertyChanged));

        public static readonly DependencyProperty EraseCursorProperty = DependencyProperty.Register(nameof(EraseCursor), typeof(Cursor),
                typeof(PaintCanvas), new PropertyMetadata(null, OnInkPropertyChanged));

        private static void OnInkPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PaintCanvas)d).UpdateInk();
        }

        private readonly Image _photo = new Image { Stretch = Stretch.Fill };
        /// <summary>
        /// Starts in None, so no strokes can be made until CanDraw or CanErase turns on.
        /// </summary>
        private readonly InkCanvas _ink = new InkCanvas { Background = Brushes.Transparent, EditingMode = InkCanvasEditingMode.None };
        /// <summary>
        /// Not hit-testable, so pointer input passes through the overlay to the ink layer beneath
        /// it.
        /// </summary>
        private readonly Image _foreground = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };

        public PaintCanvas()
        {
            // Keeps stickers dragged past the edges from showing outside the photo.
            ClipToBounds = true;
            // Child order is drawing order: the photo at the bottom, then the ink, then the
            // overlay; stickers added later land above all three.
            Children.Add(_photo);
            Children.Add(_ink);
            Children.Add(_foreground);
            _ink.DefaultDrawingAttributes.Width = 6;
            _ink.DefaultDrawingAttributes.Height = 6;
        }

        public bool CanDraw
        {
            get { return (bool)GetValue(CanDrawProperty); }
            set { SetValue(CanDrawProperty, value); }
        }

        public bool CanErase
        {
            get { return (bool)GetValue(CanEraseProperty); }
            set { SetValue(CanEraseProperty, value); }
        }

        public SolidColorBrush DrawingColor
        {
            get { return (SolidColorBrush)GetValue(DrawingColorProperty); }
            set { SetValue(DrawingColorProperty, value); }
        }

        public Cursor EraseCursor
        {
            get { return (Cursor)GetValue(EraseCursorProperty); }
            set { SetValue(EraseCursorProperty, value); }
        }

        private void UpdateInk()
        {
            // Drawing wins when both flags are on; with neither, the ink layer ignores input.
            _ink.EditingMode = CanDraw ? InkCanvasEditingMode.Ink : (CanErase ? InkCanvasEditingMode.EraseByStroke : InkCanvasEditingMode.None);
            // DrawingColor must not be null, since its Color is read on every update; its default,
            // Transparent, gives invisible strokes.
            _ink.DefaultDrawingAttributes.Color = DrawingColor.Color;
            _ink.UseCustomCursor = CanErase && EraseCursor != null;
            // The eraser cursor is used only while erasing with a cursor set; otherwise the
            // InkCanvas keeps its own.
            _ink.Cursor = _ink.UseCustomCursor ? EraseCursor : null;
        }

        public void InitImage(BitmapImage photo, BitmapImage foreground)
        {
            // These are device-independent units set to the pixel counts, which GetImage depends
            // on when it renders at 96 DPI.
            Width = photo.PixelWidth;
            Height = photo.PixelHeight;
            foreach (FrameworkElement layer in new FrameworkElement[] { _photo, _ink, _foreground })
            {
                layer.Width = Width;
                layer.Height = Height;
            }
            _photo.Source = photo;
            _foreground.Source = foreground;
        }

        /// <summary>
        /// Photo, ink, overlay and stickers at the photo's pixel size.
        /// </summary>
        public BitmapSource GetImage()
        {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Painting the canvas through a VisualBrush into a rectangle at the origin puts it
                // at the bitmap's top-left corner, wherever the canvas sits in the window.
                context.DrawRectangle(new VisualBrush(this), null, new Rect(0, 0, Width, Height));
            }
            // At 96 DPI one unit is one pixel, so a 1920×1080 photo yields a 1920×1080 bitmap.
            var bitmap = new RenderTargetBitmap((int)Width, (int)Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        public void DrawSticker(MovableImageView sticker)
        {
            // Centers the sticker, so its Width and Height must already be set: a 200-wide sticker
            // on a 1000-wide photo gets a left of 400.
            SetLeft(sticker, (Width - sticker.Width) / 2);
            SetTop(sticker, (Height - sticker.Height) / 2);
            Children.Add(sticker);
        }

        public void RemoveSticker(MovableImageView sticker)
        {
            if (sticker != null)
            {
                Children.Remove(sticker);
            }
        }

        public void ClearDrawing()
        {
            _ink.Strokes.Clear();
        }

        public void Release()
        {
            // ToArray takes a copy first, because removing children while enumerating Children
            // would change the collection under the loop.
            foreach (var sticker in Children.OfType<MovableImageView>().ToArray())
            {
                sticker.Finish();
                Children.Remove(sticker);
            }
            ClearDrawing();
            _photo.Source = null;
            _foreground.Source = null;
        }
    }
}
