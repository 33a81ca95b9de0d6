/*
 * Moves single files between a local path and an FTP server through FtpWebRequest, with the host,
 * user name and password that a FtpConnectionInfo carries. Each public call builds a fresh request
 * through CreateRequest, so no connection state is kept between calls and the one shared instance
 * holds nothing. Download reports failure as false, while delete and upload let their exceptions
 * reach the caller.
 */
using System.IO;
using System.Net;

namespace PublicUtility
{
    /// <summary>
    /// Transfers single files to and from ftp://{ServerIP}/{fileName}.
    /// </summary>
    public class FtpHelper
    {
        public class FtpConnectionInfo
        {
            public string ServerIP { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }

        private static readonly FtpHelper Instance = new FtpHelper();

        public static FtpHelper Current
        {
            get { return Instance; }
        }

        private FtpHelper()
        {
        }

        private FtpWebRequest CreateRequest(string fileName, FtpConnectionInfo connectionInfo, string method)
        {
            // fileName is inserted as given after a single slash, so a name that starts with a
            // slash yields a doubled slash in the address.
            var request = (FtpWebRequest)WebRequest.Create(string.Format("ftp://{0}/{1}", connectionInfo.ServerIP, fileName));
            request.Method = method;
            request.Credentials = new NetworkCredential(connectionInfo.Username, connectionInfo.Password);
            // Binary mode keeps image and video bytes unchanged; ASCII mode could rewrite line
            // endings.
            request.UseBinary = true;
            return request;
        }

        /// <summary>
        /// Returns false, without creating the local file, when the server refuses or has no such file.
        /// </summary>
        public bool DownloadFile(string fileName, FtpConnectionInfo connectionInfo, string localPath)
        {
            try
            {
                using (var response = CreateRequest(fileName, connectionInfo, WebRequestMethods.Ftp.DownloadFile).GetResponse())
                using (var stream = response.GetResponseStream())
                using (var file = File.Create(localPath))
                {
                    stream.CopyTo(file);
                }
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public void DeleteFile(string fileName, FtpConnectionInfo connectionInfo)
        {
            // GetResponse sends the command and throws WebException if the server refuses it;
            // Close frees the response.
            CreateRequest(fileName, connectionInfo, WebRequestMethods.Ftp.DeleteFile).GetResponse().Close();
        }

        public void UploadFile(string localPath, string fileName, FtpConnectionInfo connectionInfo)
        {
            var request = CreateRequest(fileName, connectionInfo, WebRequestMethods.Ftp.UploadFile);
            using (var file = File.OpenRead(localPath))
            using (var stream = request.GetRequestStream())
            {
                file.CopyTo(stream);
            }
            // The request stream has to be closed before GetResponse, which waits for the server
            // to confirm the stored file; a refusal surfaces here as a WebException.
            request.GetResponse().Close();
        }
    }
}
