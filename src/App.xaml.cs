/*
 * Starts the app by creating and showing the main window and listening on it for Ctrl+Q to shut
 * down. On exit it unhooks that handler, stops the camera, deletes the temp folder and only then
 * runs the base exit.
 */
using CaptureMe.Utilities;
using System;
using System.Windows;
using System.Windows.Input;

namespace CaptureMe
{
    /// <summary>
    /// App.xaml に対するインタラクション ロジック
    /// </summary>
    public partial class App : Application
    {
        protected override void OnExit(ExitEventArgs e)
        {
            if (MainWindow != null)
                MainWindow.KeyUp -= OnKeyUp;

            try
            {
                // The camera is stopped before the folder is deleted, and a failure in either step
                // is only logged, so exit still goes on.
                CameraManager.Current.Stop();
                if (System.IO.Directory.Exists(SettingManager.Current.TempFolderPath))
                    System.IO.Directory.Delete(SettingManager.Current.TempFolderPath, true);
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to delete temp folder due to {0}", ex);
            }

            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new MainWindow();
            MainWindow.Show();
            if (MainWindow != null)
                MainWindow.KeyUp += OnKeyUp;
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            // Ctrl+Q shuts down even while other modifiers such as Shift are also held.
            if ((Keyboard.Modifiers & ModifierKeys.Control) > 0
                && e.Key == Key.Q)
                Current.Shutdown();
        }
    }
}
