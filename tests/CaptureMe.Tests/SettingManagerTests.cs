/*
 * Loads the file written by SettingFile.Write through the SettingManager singleton, checks each
 * property against it, then saves and compares the rewritten file line by line.
 */
using CaptureMe.Utilities;
using System.IO;
using Xunit;

namespace CaptureMe.Tests
{
    public class SettingManagerTests
    {
        public SettingManagerTests()
        {
            // Write acts only on its first call, so SettingManager.Current finds the file before
            // first use whichever test class runs first.
            SettingFile.Write();
        }

        [Fact]
        public void LoadsEveryKeyAndSaveWritesThemBack()
        {
            var settings = SettingManager.Current;

            Assert.True(settings.IsReady);
            Assert.True(settings.IsPortrait);
            Assert.Equal("Virtual Camera", settings.CameraName);
            Assert.Equal(SettingFile.PictureFolder, settings.ForegroundPicturePath);
            // The file names missing_folder, which does not exist, yet the expected value is the
            // res/foreground_ani folder that Write creates.
            Assert.Equal(SettingFile.DefaultAnimationFolder, settings.ForegroundAnimationPath);
            Assert.Equal("http://127.0.0.1/qr", settings.QrCodeServerUrl);
            Assert.Equal("127.0.0.1", settings.FtpServerIp);
            Assert.Equal("kiosk", settings.FtpUsername);
            Assert.Equal("secret", settings.FtpPassword);
            Assert.Equal("Hello", settings.EmailSubject);
            // The file holds the two-character sequences \r\n and \\ literally; loading turns them
            // into a line break and one backslash.
            Assert.Equal("Dear guest,\r\nyour picture from C:\\booth", settings.EmailText);
            Assert.Equal(SettingFile.SaveFolder, settings.LocalSavePath);
            Assert.True(settings.CanPrint);
            Assert.False(settings.CanEmail);
            // The file has facebook.enabled=yes and an empty download.enabled; both load as false
            // here and are saved back as 0 below.
            Assert.False(settings.CanFacebook);
            Assert.True(settings.CanQRCode);
            Assert.False(settings.CanLocalSave);
            Assert.True(settings.CanGenQrCode);

            settings.Save();

            // Save writes the keys in its own order with orientation first, unlike the order Write
            // used, and turns the email text back into its escaped form.
            Assert.Equal(new[]
            {
                "orientation=1",
                "camera.name=Virtual Camera",
                "foreground.pic=" + SettingFile.PictureFolder,
                "foreground.ani=" + SettingFile.DefaultAnimationFolder,
                "qrcode.server=http://127.0.0.1/qr",
                "qrcode.ftp.ip=127.0.0.1",
                "qrcode.ftp.username=kiosk",
                "qrcode.ftp.password=secret",
                "email.subject=Hello",
                @"email.text=Dear guest,\r\nyour picture from C:\\booth",
                "local.save=" + SettingFile.SaveFolder,
                "print.enabled=1",
                "email.enabled=0",
                "facebook.enabled=0",
                "qrcode.enabled=1",
                "download.enabled=0",
            }, File.ReadAllLines(SettingFile.FilePath));
        }
    }
}
