/*
 * Hosts the share screen and connects its paint canvas to a ShareViewModel. On load, the view
 * model gets delegates into the canvas and this control, the canvas receives the images from the
 * view model, and the timer starts; on unload, those delegates are cleared and the canvas is
 * released. Every mouse or touch press and release, and any return to the main window after a
 * Facebook URL is opened, calls Ping to restart the view model's timer.
 */
using CaptureMe.Utilities;
using CaptureMe.ViewModel;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace CaptureMe.View
{
	/// <summary>
	/// Interaction logic for ShareView.xaml
	/// </summary>
	public partial class ShareView : UserControl
	{

		private Window FacebookWindow { get; set; }

		private WebBrowser FacebookWebBrowser { get; set; }

		public ShareView()
		{
			InitializeComponent();
			// Loaded and Unloaded form a pair: one attaches the view model's delegates and the
			// other detaches them, so the control can be loaded again.
			Loaded += OnLoaded;
			Unloaded += OnUnloaded;
			MouseDown += OnMouseDown;
			MouseUp += OnMouseUp;
			TouchDown += OnTouchDown;
			TouchUp += OnTouchUp;
		}

		private void OnTouchUp(object sender, TouchEventArgs e)
		{
			Ping();
		}

		private void OnTouchDown(object sender, TouchEventArgs e)
		{
			Ping();
		}

		private void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			Ping();
		}

		private void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			Ping();
		}

		private void Ping()
		{
			// Nothing happens while the DataContext is not a ShareViewModel.
			if (DataContext is ShareViewModel viewModel) 
			{
				viewModel.RestartTimer();	
			}
		}


		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			if (DataContext is ShareViewModel viewModel)
			{
				// Clearing the delegates stops the view model from reaching this control's canvas
				// once it has left the tree.
				viewModel.GetEditImageFunc = null;
				viewModel.DrawStickerAction = null;
				viewModel.RemoveStampAction = null;
				viewModel.ShowFacebookDialog = null;
				viewModel.LockStickerAction = null;
				viewModel.ClearDrawingAction = null;
			}

			PaintCanvas.Release();

			ResetFacebookWindow();
		}

		private void LockStickers(bool isLocked)
		{
			// ToArray takes a snapshot of the MovableImageView children before any of them change.
			// Unlocking also deselects each sticker, while locking leaves selection as it is.
			foreach (MovableImageView sticker in PaintCanvas.Children.OfType<MovableImageView>().ToArray())
			{
				if (isLocked is false)
				{
					sticker.IsSelected = false;
				}
				sticker.IsFixed = isLocked;
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			if (DataContext is ShareViewModel viewModel)
			{
				viewModel.GetEditImageFunc = PaintCanvas.GetImage;
				viewModel.DrawStickerAction = PaintCanvas.DrawSticker;
				viewModel.RemoveStampAction = PaintCanvas.RemoveSticker;
				viewModel.ShowFacebookDialog = ShowFacebookDialog;
				viewModel.LockStickerAction = LockStickers;
				viewModel.ClearDrawingAction = PaintCanvas.ClearDrawing;

				// GetImage supplies both the full image and the preview image, and InitImage hands
				// them to the canvas.
				viewModel.GetImage(out BitmapImage image, out BitmapImage previewImage);
				PaintCanvas.InitImage(image, previewImage);

				viewModel.RestartTimer();
			}

			// Each load starts with no Facebook window or browser held.
			ResetFacebookWindow();
		}


		private void CheckFacebookWindow()
		{
			if (FacebookWindow is null)
			{
				FacebookWebBrowser = new WebBrowser();
				FacebookWindow = new Window
				{
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					WindowState = WindowState.Normal,
					WindowStyle =  WindowStyle.ToolWindow,
					Width = 900,
					Height = 700,
				};
				FacebookWindow.Closed += OnFacebookWindowClosed;
				FacebookWindow.Content = FacebookWebBrowser;
			}
		}

		private void ResetFacebookWindow()
		{
			// Handlers are detached before the references are dropped, so an old window or browser
			// no longer calls back into this control.
			if (FacebookWebBrowser is not null)
			{
				FacebookWebBrowser.Navigated -= OnFacebookBrowserNavigated;
			}

			if (FacebookWindow is not null)
			{
				FacebookWindow.Closed -= OnFacebookWindowClosed;
			}

			FacebookWindow = null;
			FacebookWebBrowser = null;
		}

		private void OnFacebookWindowClosed(object sender, EventArgs e)
		{
			ResetFacebookWindow();
		}

		private void ShowFacebookDialog(Uri dialogUrl)
		{
			// The subscription comes before Process.Start, so the next activation of the main
			// window also restarts the timer.
			Application.Current.MainWindow.Activated += OnWindowActivated;
			Process.Start(dialogUrl.AbsoluteUri);
			Ping();
		}

		private void OnWindowActivated(object sender, EventArgs e)
		{
			Ping();
			// The handler removes itself, so it runs once for each dialog opened.
			Application.Current.MainWindow.Activated -= OnWindowActivated;
		}

		private void OnFacebookBrowserNavigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			if (FacebookManager.Current.ParseDialogCallback(e.Uri))
			{
				// Closing the window raises Closed, and OnFacebookWindowClosed then resets both
				// references.
				FacebookWindow.Close();
				Ping();
			}
		}
	}
}
