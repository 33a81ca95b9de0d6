using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CaptureMe.Utilities
{
    /// <summary>
    /// The Gmail account that sends the guests' e-mails. It is signed in once in the user's
    /// browser; the token is kept in a folder beside the settings.
    /// </summary>
    public class GmailManager
    {
        private const string ClientId = "YOUR_GOOGLE_CLIENT_ID";
        private const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        private const string UserKey = "user";
        private const string ProfileUrl = "https://gmail.googleapis.com/gmail/v1/users/me/profile";
        private static readonly string[] Scopes = { "https://mail.google.com/" };

        private static readonly GmailManager Instance = new GmailManager();

        public static GmailManager Current
        {
            get { return Instance; }
        }

        private UserCredential Credential { get; set; }

        private FileDataStore DataStore
        {
            get { return new FileDataStore(Path.Combine(SettingManager.Current.SettingFolderPath, "gmail"), true); }
        }

        /// <summary>
        /// True while a token is stored.
        /// </summary>
        public bool IsReady
        {
            get { return DataStore.GetAsync<TokenResponse>(UserKey).Result != null; }
        }

        private GmailManager()
        {
        }

        /// <summary>
        /// Signs in (in the browser, unless a token is stored) and calls back with the account's
        /// address, or null on failure.
        /// </summary>
        public void LoginAsync(Action<string> callback)
        {
            Run(SignInAsync, callback);
        }

        /// <summary>
        /// Forgets the stored account, then signs in again.
        /// </summary>
        public void ChangeUserAsync(Action<string> callback)
        {
            Run(async () =>
            {
                Credential = null;
                await DataStore.ClearAsync();
                return await SignInAsync();
            }, callback);
        }

        public void GetUserIdAsync(Action<string> callback)
        {
            Run(SignInAsync, callback);
        }

        /// <summary>
        /// Sends the file from the signed-in account over Gmail's SMTP; calls back false when no
        /// account is signed in or the send fails.
        /// </summary>
        public void SendAsync(string address, string subject, string text, string attachmentPath, Action<bool> callback)
        {
            Run(async () =>
            {
                if (!IsReady)
                {
                    return null;
                }
                var userId = await SignInAsync();

                var message = new MimeMessage();
                message.From.Add(MailboxAddress.Parse(userId));
                message.To.Add(MailboxAddress.Parse(address));
                message.Subject = subject ?? string.Empty;
                var body = new BodyBuilder { TextBody = text ?? string.Empty };
                body.Attachments.Add(attachmentPath);
                message.Body = body.ToMessageBody();

                using (var client = new SmtpClient())
                {
                    await client.ConnectAsync("smtp.gmail.com", 587, SecureSocketOptions.StartTls);
                    await client.AuthenticateAsync(new SaslMechanismOAuth2(userId, await Credential.GetAccessTokenForRequestAsync()));
                    await client.SendAsync(message);
                    await client.DisconnectAsync(true);
                }
                return userId;
            }, userId => callback(userId != null));
        }

        private async Task<string> SignInAsync()
        {
            if (Credential == null)
            {
                Credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                    Scopes, UserKey, CancellationToken.None, DataStore);
            }

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Credential.GetAccessTokenForRequestAsync());
                var profile = JObject.Parse(await client.GetStringAsync(ProfileUrl));
                return (string)profile["emailAddress"];
            }
        }

        private void Run(Func<Task<string>> work, Action<string> callback)
        {
            Task.Run(async () =>
            {
                string result = null;
                try
                {
                    result = await work();
                }
                catch (Exception ex)
                {
                    LogManager.Current.Log(LogLevel.Error, "Failed to use gmail due to {0}.", ex);
                }
                callback(result);
            });
        }
    }
}
