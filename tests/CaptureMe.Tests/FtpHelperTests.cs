/*
 * Runs FtpHelper's upload, download and delete against a real pyftpdlib server that each test
 * instance starts on the loopback address. The constructor picks a free port and starts python3 on
 * it, with a fresh root folder and a user allowed to write. It then waits until the port accepts
 * connections and builds the connection info the tests share. Dispose stops the server before
 * deleting both temporary folders. The tests expect download to return false on a missing file or
 * a rejected login, and expect delete and upload to throw WebException when they fail.
 */
using PublicUtility;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CaptureMe.Tests
{
    /// <summary>
    /// Runs FtpHelper against a pyftpdlib server on 127.0.0.1 that the tests start themselves.
    /// </summary>
    public class FtpHelperTests : IDisposable
    {
        private readonly string _serverFolder = Path.Combine(Path.GetTempPath(), "ftp_server_" + Guid.NewGuid().ToString("N"));
        private readonly string _localFolder = Path.Combine(Path.GetTempPath(), "ftp_local_" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;
        private readonly FtpHelper.FtpConnectionInfo _connectionInfo;

        public FtpHelperTests()
        {
            Directory.CreateDirectory(_serverFolder);
            Directory.CreateDirectory(_localFolder);

            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The -w flag gives the user write access, which upload and delete need; -d makes the
            // temporary folder the server's root.
            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -d \"{1}\" -u kiosk -P secret -w", port, _serverFolder))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            // Standard error is redirected and drained by an empty handler, so the server's log
            // cannot fill the pipe and stall it.
            _server.ErrorDataReceived += (sender, e) => { };
            _server.BeginErrorReadLine();
            WaitForPort(port);

            _connectionInfo = new FtpHelper.FtpConnectionInfo { ServerIP = "127.0.0.1:" + port, Username = "kiosk", Password = "secret" };
        }

        private static void WaitForPort(int port)
        {
            // Up to 100 tries 100 ms apart, about ten seconds in all, before giving up with a
            // TimeoutException.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The FTP server did not start.");
        }

        public void Dispose()
        {
            // The server is killed only if still running, and WaitForExit lets it end before its
            // root folder is deleted.
            if (!_server.HasExited)
            {
                _server.Kill();
            }
            _server.WaitForExit();
            Directory.Delete(_serverFolder, true);
            Directory.Delete(_localFolder, true);
        }

        [Fact]
        public void UploadedFileDownloadsBackUntilDeleted()
        {
            var uploadPath = Path.Combine(_localFolder, "photo.jpg");
            // The bytes include 0, 13 and 10, so a transfer that changed line endings or stopped
            // at a zero byte would fail the comparison below.
            File.WriteAllBytes(uploadPath, new byte[] { 1, 2, 3, 250, 0, 13, 10 });
            var downloadPath = Path.Combine(_localFolder, "downloaded.jpg");

            FtpHelper.Current.UploadFile(uploadPath, "remote.jpg", _connectionInfo);

            Assert.True(FtpHelper.Current.DownloadFile("remote.jpg", _connectionInfo, downloadPath));
            Assert.Equal(File.ReadAllBytes(uploadPath), File.ReadAllBytes(downloadPath));

            FtpHelper.Current.DeleteFile("remote.jpg", _connectionInfo);

            // After the delete, the same download must report false rather than fetch a stale
            // copy.
            Assert.False(FtpHelper.Current.DownloadFile("remote.jpg", _connectionInfo, Path.Combine(_localFolder, "again.jpg")));
        }

        [Fact]
        public void MissingFileGivesFalseAndDeleteThrows()
        {
            var localPath = Path.Combine(_localFolder, "missing.dat");

            // A missing remote file makes the download return false without creating the local
            // file, while the delete of it throws.
            Assert.False(FtpHelper.Current.DownloadFile("missing.dat", _connectionInfo, localPath));
            Assert.False(File.Exists(localPath));
            Assert.Throws<WebException>(() => FtpHelper.Current.DeleteFile("missing.dat", _connectionInfo));
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            // Same server and user with the wrong password, so the login itself is rejected.
            var refused = new FtpHelper.FtpConnectionInfo { ServerIP = _connectionInfo.ServerIP, Username = "kiosk", Password = "wrong" };
            var uploadPath = Path.Combine(_localFolder, "photo.jpg");
            File.WriteAllText(uploadPath, "photo");

            Assert.False(FtpHelper.Current.DownloadFile("photo.jpg", refused, Path.Combine(_localFolder, "refused.jpg")));
            Assert.Throws<WebException>(() => FtpHelper.Current.UploadFile(uploadPath, "photo.jpg", refused));
        }
    }
}
