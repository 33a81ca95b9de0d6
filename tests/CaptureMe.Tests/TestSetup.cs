/*
 * Shared setup for the test assembly: parallel test runs are turned off, and SettingFile writes
 * the setting file that SettingManager reads and exposes the folder paths the tests compare
 * against. Write is guarded by a lock and a flag, so within one process the file is written at
 * most once, by whichever test calls it first.
 */
using System;
using System.IO;
using Xunit;

// The singletons and the temp/record folder are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaptureMe.Tests
{
    /// <summary>
    /// Writes ../cnf/Setting.txt before SettingManager's first use (its defaults need WPF).
    /// </summary>
    internal static class SettingFile
    {
        /// <summary>
        /// The base folder is the parent of the test output folder, so cnf/Setting.txt and the test
        /// folders sit beside it rather than inside it.
        /// </summary>
        internal static readonly string BaseFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        internal static readonly string PictureFolder = Path.Combine(BaseFolder, "test_pictures");
        internal static readonly string SaveFolder = Path.Combine(BaseFolder, "test_download");
        /// <summary>
        /// Write creates this folder so it exists, while the file itself points foreground.ani at
        /// missing_folder.
        /// </summary>
        internal static readonly string DefaultAnimationFolder = Path.Combine(BaseFolder, "res", "foreground_ani");
        internal static readonly string FilePath = Path.Combine(BaseFolder, "cnf", "Setting.txt");

        private static readonly object SyncLock = new object();
        private static bool _isWritten;

        internal static void Write()
        {
            lock (SyncLock)
            {
                // Later calls return at once and never rewrite a file that SettingManager may
                // already have loaded.
                if (_isWritten)
                {
                    return;
                }
                Directory.CreateDirectory(PictureFolder);
                Directory.CreateDirectory(SaveFolder);
                Directory.CreateDirectory(DefaultAnimationFolder);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The lines hold literal backslash escapes in email.text, a flag set to yes, an
                // empty flag and orientation last; SettingManagerTests expects each of these in
                // its loaded and saved form.
                File.WriteAllLines(FilePath, new[]
                {
                    "camera.name=Virtual Camera",
                    "foreground.pic=" + PictureFolder,
                    "foreground.ani=" + Path.Combine(BaseFolder, "missing_folder"),
                    "qrcode.server=http://127.0.0.1/qr",
                    "qrcode.ftp.ip=127.0.0.1",
                    "qrcode.ftp.username=kiosk",
                    "qrcode.ftp.password=secret",
                    "email.subject=Hello",
                    @"email.text=Dear guest,\r\nyour picture from C:\\booth",
                    "local.save=" + SaveFolder,
                    "print.enabled=1",
                    "email.enabled=0",
                    "facebook.enabled=yes",
                    "qrcode.enabled=1",
                    "download.enabled=",
                    "orientation=1",
                });
                // The flag is set only after the write succeeds, so an exception leaves it false
                // and a later call tries again.
                _isWritten = true;
            }
        }
    }
}
