/*
 * A WPF user control that shows an image on its parent Canvas and lets the user drag it, resize it
 * from its corners, or rotate it, by mouse or by touch. Each gesture follows one pattern: a down
 * handler records LastPoint (and LastTag for resize and rotate), subscribes the matching move and
 * up handlers, sets IsMoving and captures the device. Move handlers apply the change since
 * LastPoint and then advance it, and up handlers unsubscribe, clear IsMoving and release capture.
 * Resizing pins the corner opposite the grabbed handle by switching Canvas attached properties,
 * then restores Left/Top pinning when it ends. Move, Resize and Rotate do nothing unless Parent is
 * a Canvas.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CaptureMe.Utilities;

namespace CaptureMe.View
{
    /// <summary>
    /// Interaction logic for MovableImageView.xaml
    /// </summary>
    public partial class MovableImageView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Cursor shown while rotating from the RT handle; defaults to null, and a null value here
        /// leaves the control with no own cursor during that rotation.
        /// </summary>
        public static readonly DependencyProperty RotateRTCursorProperty =
            DependencyProperty.Register("RotateRTCursor", typeof (Cursor), typeof (MovableImageView),
                new PropertyMetadata(null));

        public Cursor RotateRTCursor
        {
            get { return (Cursor)GetValue(RotateRTCursorProperty); }
            set { SetValue(RotateRTCursorProperty, value); }
        }

        public static readonly DependencyProperty RotateRBCursorProperty =
            DependencyProperty.Register("RotateRBCursor", typeof(Cursor), typeof(MovableImageView),
                new PropertyMetadata(null));
        
        public Cursor RotateRBCursor
        {
            get { return (Cursor)GetValue(RotateRBCursorProperty); }
            set { SetValue(RotateRBCursorProperty, value); }
        }

        public static readonly DependencyProperty RotateLTCursorProperty =
            DependencyProperty.Register("RotateLTCursor", typeof(Cursor), typeof(MovableImageView),
                new PropertyMetadata(null));

        public Cursor RotateLTCursor
        {
            get { return (Cursor)GetValue(RotateLTCursorProperty); }
            set { SetValue(RotateLTCursorProperty, value); }
        }

        public static readonly DependencyProperty RotateLBCursorProperty =
            DependencyProperty.Register("RotateLBCursor", typeof(Cursor), typeof(MovableImageView),
                new PropertyMetadata(null));

        public Cursor RotateLBCursor
        {
            get { return (Cursor)GetValue(RotateLBCursorProperty); }
            set { SetValue(RotateLBCursorProperty, value); }
        }

        /// <summary>
        /// The only rotate cursor filled in by the control itself, in the constructor; the other
        /// four stay null unless set from outside.
        /// </summary>
        public static readonly DependencyProperty RotateTCursorProperty =
            DependencyProperty.Register("RotateTCursor", typeof(Cursor), typeof(MovableImageView),
                new PropertyMetadata(null));

        public Cursor RotateTCursor
        {
            get { return (Cursor)GetValue(RotateTCursorProperty); }
            set { SetValue(RotateTCursorProperty, value); }
        }

        /// <summary>
        /// Rotation in degrees, changed by Rotate. If it starts in [0, 360), Rotate keeps it there,
        /// because each step adds at most 180 degrees in either direction and one wrap is then
        /// enough.
        /// </summary>
        public static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register("Angle", typeof (double), typeof (MovableImageView),
                new PropertyMetadata(0.0));

        public double Angle
        {
            get { return (double) GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value); }
        }

        /// <summary>
        /// When true, mouse and touch presses on the body do not start a drag or selection. The
        /// resize and rotate handlers do not check it.
        /// </summary>
        public static readonly DependencyProperty IsFixedProperty =
            DependencyProperty.Register("IsFixed", typeof(bool), typeof(MovableImageView),
                new PropertyMetadata(false));

        public bool IsFixed
        {
            get { return (bool)GetValue(IsFixedProperty); }
            set { SetValue(IsFixedProperty, value); }
        } 

        /// <summary>
        /// The change callback raises Moving on every change, so subscribers hear both the start
        /// (true) and the end (false) of each drag, resize or rotation. Setting the same value
        /// twice raises nothing, because WPF calls the callback only on a real change.
        /// </summary>
        public static readonly DependencyProperty IsMovingProperty =
            DependencyProperty.Register("IsMoving", typeof (bool), typeof (MovableImageView),
                new PropertyMetadata(false, OnIsMovingPropertyChangedCallback));

        public event EventHandler Moving;

        /// <summary>
        /// Raised only by a mouse press that starts a drag; touch presses do not raise it or set
        /// IsSelected.
        /// </summary>
        public event EventHandler Selected;

        private static void OnIsMovingPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var movableImage = d as MovableImageView;
            if (movableImage != null && movableImage.Moving != null)
            {
                movableImage.Moving(movableImage, EventArgs.Empty);
            }
        }

        public bool IsMoving
        {
            get { return (bool)GetValue(IsMovingProperty); }
            set { SetValue(IsMovingProperty, value); }
        }

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof (ImageSource), typeof (MovableImageView),
                new PropertyMetadata(null));

        public ImageSource Source
        {
            get { return (ImageSource) GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof (bool), typeof (MovableImageView),
                new PropertyMetadata(false));

        public bool IsSelected
        {
            get { return (bool) GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Last pointer position in the parent Canvas's coordinates. Every move step measures its
        /// delta against this and then overwrites it.
        /// </summary>
        private Point LastPoint { get; set; }
        /// <summary>
        /// Tag of the handle that started the current resize or rotation; Resize uses it to pick
        /// the direction of the size change.
        /// </summary>
        private string LastTag { get; set; }

        public MovableImageView()
        {
            // Press handlers are attached on Loaded and removed on Unloaded, so the control reacts
            // only while it is in the visual tree and does not keep handlers across reloads.
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            try
            {
                // Builds the top rotate cursor from a packaged image at half size, with the
                // hotspot at its centre. On any failure the error is logged and RotateTCursor
                // stays null, so the control is still created.
                using (var stream = Application.GetResourceStream(new Uri("/CaptureMe;component/Resources/rotate_t_icon.png", UriKind.Relative)).Stream)
                {
                    using var rotateBitmap = new System.Drawing.Bitmap(stream);
                    using var resizedRotate = CursorHelper.Resize(rotateBitmap, 0.5);
                    RotateTCursor = CursorHelper.InternalCreateCursor(resizedRotate, resizedRotate.Width / 2, resizedRotate.Height / 2);
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to load rotate cursor due to {0}.", e);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            MouseDown -= OnMouseDown;
            TouchDown -= OnTouchDown;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            MouseDown += OnMouseDown;
            TouchDown += OnTouchDown;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {

            // Presses that begin on a Rectangle or Ellipse inside the control are not treated as a
            // drag start, so they can be handled by the resize and rotate handlers instead.
            if ((e.OriginalSource is Rectangle || e.OriginalSource is Ellipse))
            {
                return;
            }
            if (IsFixed)
            {
                return;
            }
            IsSelected = true;
            if (Selected != null)
            {
                Selected(this, EventArgs.Empty);
            }
            // The position is taken relative to the parent, not to this control. A
            // control-relative point would shift as the control itself moves, which would distort
            // every later delta.
            LastPoint = e.GetPosition(Parent as IInputElement);
            IsMoving = true;
            // Move and up handlers live only for this gesture and are removed in OnMouseUp. The
            // mouse capture keeps them receiving input even when the pointer leaves the control's
            // bounds.
            MouseMove += OnMouseMove;
            MouseUp += OnMouseUp;
            Cursor = System.Windows.Input.Cursors.Hand;
            CaptureMouse();
        }

        /// <summary>
        /// Ends a drag. Clearing IsMoving raises Moving once more so listeners see the end.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsMoving = false;
            MouseMove -= OnMouseMove;
            MouseUp -= OnMouseUp;
            Cursor = null;
            ReleaseMouseCapture();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            Move(e.GetPosition(Parent as IInputElement));
        }

        /// <summary>
        /// Touch drag start. Unlike the mouse path it neither filters the touched element nor
        /// selects the control.
        /// </summary>
        private void OnTouchDown(object sender, TouchEventArgs e)
        {
            if (IsFixed)
            {
                return;
            }
            LastPoint = e.GetTouchPoint(Parent as IInputElement).Position;
            TouchMove += OnTouchMove;
            TouchUp += OnTouchUp;
            IsMoving = true;
            CaptureTouch(e.TouchDevice);
        }

        /// <summary>
        /// Ends a touch drag and releases only the device that started it.
        /// </summary>
        private void OnTouchUp(object sender, TouchEventArgs e)
        {
            IsMoving = false;
            TouchMove -= OnTouchMove;
            TouchUp -= OnTouchUp;
            ReleaseTouchCapture(e.TouchDevice);
        }

        private void OnTouchMove(object sender, TouchEventArgs e)
        {
            Move(e.GetTouchPoint(Parent as IInputElement).Position);
        }

        /// <summary>
        /// Moves the control by the pointer delta and clamps it inside the parent. Example: parent
        /// 800 wide, control 200 wide, Left 550, delta +100 gives 650, clamped to 600. LastPoint
        /// still becomes the raw pointer position, so after hitting an edge, pulling back moves the
        /// control at once.
        /// </summary>
        private void Move(Point newPoint)
        {
            var parent = Parent as Canvas;
            if (parent == null)
            {
                return; 
            }
            var deltaX = newPoint.X - LastPoint.X;
            var deltaY = newPoint.Y - LastPoint.Y;
            var left = Canvas.GetLeft(this);
            var top = Canvas.GetTop(this);
            var newLeft = left + deltaX;
            var newTop = top + deltaY;
            if (newLeft < 0.0)
            {
                newLeft = 0.0;
            }
            // The upper clamp runs after the lower one. If the control is wider than the parent,
            // this one wins and Left ends up negative.
            if (newLeft > parent.ActualWidth - this.ActualWidth)
            {
                newLeft = parent.ActualWidth -this.ActualWidth;
            }
            if (newTop < 0.0)
            {
                newTop = 0.0;
            }
            if (newTop > parent.ActualHeight - this.ActualHeight)
            {
                newTop = parent.ActualHeight - this.ActualHeight;
            }
            Canvas.SetLeft(this, newLeft);
            Canvas.SetTop(this, newTop);
            LastPoint = newPoint;
        }

        /// <summary>
        /// Starts a corner resize. The tag of the pressed rectangle chooses which corner is pinned:
        /// the opposite one gets Right/Bottom or Left/Top distances, so the grabbed corner moves
        /// while the far corner stays put.
        /// </summary>
        private void OnResizeMouseDown(object sender, MouseButtonEventArgs e)
        {
            var rectangle = sender as Rectangle;
            if (rectangle != null)
            {
                MouseMove += OnResizeMouseMove;
                MouseUp += OnResizeMouseUp;
                var parent= Parent as Canvas;
                if (parent == null)
                {
                    return;
                }
                LastPoint = e.GetPosition(parent);
                // Tag must be non-null here. A tag outside the four values pins nothing and keeps
                // the current cursor, and Resize then changes nothing for it.
                switch (rectangle.Tag.ToString())
                {
                    case "LT":
                        Cursor = System.Windows.Input.Cursors.SizeNWSE;
                        FixLeftTop(parent);
                        break;
                    case "RB":
                        Cursor = System.Windows.Input.Cursors.SizeNWSE;
                        FixRightBottom(parent);
                        break;
                    case "LB":
                        Cursor = System.Windows.Input.Cursors.SizeNWSE;
                        FixLeftBottom(parent);
                        break;
                    case "RT":
                        Cursor = System.Windows.Input.Cursors.SizeNESW;
                        FixRightTop(parent);
                        break;
                }
                LastTag = rectangle.Tag.ToString();
                IsMoving = true;
                CaptureMouse();
            }
        }

        /// <summary>
        /// Converting back to Left/Top pinning is needed because Move and Rotate read
        /// Canvas.GetLeft and GetTop, which are NaN while the control is pinned by Right or Bottom.
        /// </summary>
        private void OnResizeMouseUp(object sender, MouseButtonEventArgs e)
        {
            MouseMove -= OnResizeMouseMove;
            MouseUp -= OnResizeMouseUp;
            FixRightBottom(Parent as Canvas);
            IsMoving = false;
            Cursor = null;
            ReleaseMouseCapture();
        }

        /// <summary>
        /// Pointer positions are read relative to the parent, the same frame as LastPoint.
        /// </summary>
        private void OnResizeMouseMove(object sender, MouseEventArgs e)
        {
            Resize(e.GetPosition(Parent as IInputElement), LastTag);
        }

        /// <summary>
        /// Touch counterpart of OnResizeMouseDown, with the same tag-to-corner mapping; the cursor
        /// changes only matter when a mouse is also present.
        /// </summary>
        private void OnResizeTouchDown(object sender, TouchEventArgs e)
        {
            var rectangle = sender as Rectangle;
            if (rectangle != null)
            {
                TouchMove += OnResizeTouchMove;
                TouchUp += OnResizeTouchUp;
                var parent = Parent as Canvas;
                if (parent == null)
                {
                    return;
                }
                LastPoint = e.GetTouchPoint(parent).Position;
                switch (rectangle.Tag.ToString())
                {
                    case "LT":
                        Cursor = System.Windows.Input.Cursors.SizeNWSE;
                        FixLeftTop(parent);
                        break;
                    case "RB":
                        Cursor = System.Windows.Input.Cursors.SizeNWSE;
                        FixRightBottom(parent);
                        break;
                    case "LB":
                        Cursor = System.Windows.Input.Cursors.SizeNWSE;
                        FixLeftBottom(parent);
                        break;
                    case "RT":
                        Cursor = System.Windows.Input.Cursors.SizeNESW;
                        FixRightTop(parent);
                        break;
                }
                LastTag = rectangle.Tag.ToString();
                IsMoving = true;
                CaptureTouch(e.TouchDevice);
            }
        }

        /// <summary>
        /// Same ending as OnResizeMouseUp. It restores Left/Top pinning before clearing IsMoving,
        /// so Moving listeners see the final layout.
        /// </summary>
        private void OnResizeTouchUp(object sender, TouchEventArgs e)
        {
            TouchMove -= OnResizeTouchMove;
            TouchUp -= OnResizeTouchUp;
            FixRightBottom(Parent as Canvas);
            IsMoving = false;
            Cursor = null;
            ReleaseTouchCapture(e.TouchDevice);
        }

        private void OnResizeTouchMove(object sender, TouchEventArgs e)
        {
            Resize(e.GetTouchPoint(Parent as IInputElement).Position, LastTag);
        }

        /// <summary>
        /// Changes width and height by the same amount, the average of the pointer's movement along
        /// the handle's outward diagonal. Example RB: deltaX 10, deltaY 6 gives +8 to each. For LT
        /// the signs flip, so moving (-10, -6) also grows both by 8. Because equal amounts are
        /// added, the difference between width and height stays fixed rather than their ratio. It
        /// reads Width and Height, so it expects explicit values rather than auto sizing.
        /// </summary>
        private void Resize(Point newPoint, string tag)
        {
            var parent = Parent as Canvas;
            if (parent == null)
            {
                return;
            }
            var deltaX = newPoint.X - LastPoint.X;
            var deltaY = newPoint.Y - LastPoint.Y;
            var newWidth = Width;
            var newHeight = Height;
            if (tag == "RB")
            {
                newWidth += (deltaX + deltaY)/2;
                newHeight += (deltaX + deltaY)/2;
            }
            else if (tag == "LB")
            {
                newWidth += (-deltaX + deltaY)/2;
                newHeight += (-deltaX + deltaY)/2;
            }
            else if (tag == "LT")
            {
                newWidth -= (deltaX + deltaY)/2;
                newHeight -= (deltaX + deltaY)/2;
            }
            else if (tag == "RT")
            {
                newWidth += (deltaX - deltaY)/2;
                newHeight += (deltaX - deltaY)/2;
            }
            // A shrink past zero in either dimension collapses both to zero.
            if (newWidth < 0.0 || newHeight < 0.0)
            {
                newWidth = 0.0;
                newHeight = 0.0;
            }
            // A step that would exceed the parent in either dimension is rejected entirely, but
            // LastPoint still advances below, so that pointer motion is not applied later.
            if (newWidth > parent.ActualWidth || newHeight > parent.ActualHeight)
            {
                newWidth = Width;
                newHeight = Height;
            }
            Width = newWidth;
            Height = newHeight;
            LastPoint = newPoint;
        }

        /// <summary>
        /// Used for the LT handle: pins the right and bottom edges. Missing distances are derived
        /// from Left/Top. Example: canvas 800 wide, Left 100, Width 200 gives Right 500. Top and
        /// Left are cleared because Canvas uses Left over Right, and Top over Bottom, when both are
        /// set.
        /// </summary>
        private void FixLeftTop(Canvas canvas)
        {
            var right = Canvas.GetRight(this);
            var bottom = Canvas.GetBottom(this);
            if (double.IsNaN(right))
            {
                right = canvas.ActualWidth - Canvas.GetLeft(this) - Width;
            }
            if (double.IsNaN(bottom))
            {
                bottom = canvas.ActualHeight - Canvas.GetTop(this) - Height;
            }
            Canvas.SetTop(this, double.NaN);
            Canvas.SetLeft(this, double.NaN);
            Canvas.SetRight(this, right);
            Canvas.SetBottom(this, bottom);
        }

        /// <summary>
        /// Used for the LB handle: pins the right and top edges, deriving each from the opposite
        /// side when it is unset, then clears Bottom and Left so the pinned pair takes effect.
        /// </summary>
        private void FixLeftBottom(Canvas canvas)
        {
            var right = Canvas.GetRight(this);
            var top = Canvas.GetTop(this);
            if (double.IsNaN(right))
            {
                right = canvas.ActualWidth - Canvas.GetLeft(this) - Width;
            }
            if (double.IsNaN(top))
            {
                top = canvas.ActualHeight - Canvas.GetBottom(this) - Height;
            }
            Canvas.SetBottom(this, double.NaN);
            Canvas.SetLeft(this, double.NaN);
            Canvas.SetRight(this, right);
            Canvas.SetTop(this, top);
        }

        /// <summary>
        /// Restores the default Left/Top pinning, turning any Right/Bottom distance back into a
        /// Left/Top position. It runs at the start of an RB resize and at the end of every resize.
        /// </summary>
        private void FixRightBottom(Canvas canvas)
        {
            var left = Canvas.GetLeft(this);
            var top = Canvas.GetTop(this);
            if (double.IsNaN(left))
            {
                left = canvas.ActualWidth - Canvas.GetRight(this) - Width;
            }
            if (double.IsNaN(top))
            {
                top = canvas.ActualHeight - Canvas.GetBottom(this) - Height;
            }
            Canvas.SetBottom(this, double.NaN);
            Canvas.SetRight(this, double.NaN);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
        }

        /// <summary>
        /// Used for the RT handle: pins the left and bottom edges and clears Top and Right so those
        /// pinned edges govern layout.
        /// </summary>
        private void FixRightTop(Canvas canvas)
        {
            var left = Canvas.GetLeft(this);
            var bottom = Canvas.GetBottom(this);
            if (double.IsNaN(left))
            {
                left = canvas.ActualWidth - Canvas.GetRight(this) - Width;
            }
            if (double.IsNaN(bottom))
            {
                bottom = canvas.ActualHeight - Canvas.GetTop(this) - Height;
            }
            Canvas.SetTop(this, double.NaN);
            Canvas.SetRight(this, double.NaN);
            Canvas.SetLeft(this, left);
            Canvas.SetBottom(this, bottom);
        }

        /// <summary>
        /// Drops every Selected and Moving subscriber and clears the image. The Loaded/Unloaded
        /// press hooks stay in place, so a control still in the tree keeps accepting gestures
        /// afterwards.
        /// </summary>
        internal void Finish()
        {
            Selected = null;
            Moving = null;
            Source = null;
        }

        /// <summary>
        /// Starts a rotation from a Grid handle; its tag only chooses which rotate cursor to show,
        /// since Rotate ignores LastTag.
        /// </summary>
        private void OnRotateMouseDown(object sender, MouseButtonEventArgs e)
        {
            var grid = sender as Grid;
            if (grid != null)
            {
                MouseMove += OnRotateMouseMove;
                MouseUp += OnRotateMouseUp;
                var parent = Parent as Canvas;
                if (parent == null)
                {
                    return;
                }
                LastPoint = e.GetPosition(parent);
                LastTag = grid.Tag.ToString();
                switch (LastTag)
                {
                    case "LT":
                        Cursor = RotateLTCursor;
                        break;
                    case "RT":
                        Cursor = RotateRTCursor;
                        break;
                    case "LB":
                        Cursor = RotateLBCursor;
                        break;
                    case "RB":
                        Cursor = RotateRBCursor;
                        break;
                    case "T":
                        Cursor = RotateTCursor;
                        break;
                }
                IsMoving = true;
                CaptureMouse();
            }
        }

        private void OnRotateMouseUp(object sender, MouseButtonEventArgs e)
        {
            MouseMove -= OnRotateMouseMove;
            MouseUp -= OnRotateMouseUp;
            IsMoving = false;
            Cursor = null;
            ReleaseMouseCapture();
        }

        private void OnRotateMouseMove(object sender, MouseEventArgs e)
        {
            Rotate(e.GetPosition(Parent as IInputElement));
        }
        /// <summary>
        /// Rotates around the control's centre, found from Canvas Left/Top plus half of
        /// Width/Height, so it relies on Left/Top pinning. Vector.AngleBetween gives the signed
        /// angle in degrees, in (-180, 180], between the old and new pointer vectors from that
        /// centre. Example: centre (100,100), last (200,100), new (100,200) gives +90, so Angle 300
        /// becomes 390 and wraps to 30.
        /// </summary>
        private void Rotate(Point newPoint)
        {
            var parent = Parent as Canvas;
            if (parent == null)
            {
                return;
            }
            var centerX = Canvas.GetLeft(this) + Width/2;
            var centerY = Canvas.GetTop(this) + Height/2;
            var v1 = new Vector(LastPoint.X - centerX, LastPoint.Y - centerY);
            var v2 = new Vector(newPoint.X - centerX, newPoint.Y - centerY);
            var deltaAngle = Vector.AngleBetween(v1, v2);
            var newAngle = Angle + deltaAngle;
            if (newAngle < 0)
            {
                newAngle = 360 + newAngle;
            }
            if (newAngle >= 360)
            {
                newAngle -= 360;
            }
            Angle = newAngle;
            LastPoint = newPoint;
        }

        /// <summary>
        /// Touch counterpart of OnRotateMouseDown. It captures only the touching device, which
        /// OnRotateTouchUp later releases.
        /// </summary>
        private void OnRotateTouchDown(object sender, TouchEventArgs e)
        {
            var grid = sender as Grid;
            if (grid != null)
            {
                TouchMove += OnRotateTouchMove;
                TouchUp += OnRotateTouchUp;
                var parent = Parent as Canvas;
                if (parent == null)
                {
                    return;
                }
                LastPoint = e.GetTouchPoint(parent).Position;
                LastTag = grid.Tag.ToString();
                switch (LastTag)
                {
                    case "LT":
                        Cursor = RotateLTCursor;
                        break;
                    case "RT":
                        Cursor = RotateRTCursor;
                        break;
                    case "LB":
                        Cursor = RotateLBCursor;
                        break;
                    case "RB":
                        Cursor = RotateRBCursor;
                        break;
                    case "T":
                        Cursor = RotateTCursor;
                        break;
                }
                IsMoving = true;
                CaptureTouch(e.TouchDevice);
            }
        }

        /// <summary>
        /// Ends a touch rotation; Angle keeps its last value.
        /// </summary>
        private void OnRotateTouchUp(object sender, TouchEventArgs e)
        {
            TouchMove -= OnRotateTouchMove;
            TouchUp -= OnRotateTouchUp;
            IsMoving = false;
            Cursor = null;
            ReleaseTouchCapture(e.TouchDevice);
        }

        /// <summary>
        /// Positions are read relative to the parent, matching the frame used for LastPoint and for
        /// the centre in Rotate.
        /// </summary>
        private void OnRotateTouchMove(object sender, TouchEventArgs e)
        {
            Rotate(e.GetTouchPoint(Parent as IInputElement).Position);
        }
    }
}
