using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Navigation;
using Facebook;
using PublicUtility;

namespace CaptureMe.Utilities
{
	/// <summary>
	/// 페이스북을 관리합니다.
	/// </summary>
	public class FacebookManager : ViewModelBase
	{
		private const string AppId = "YOUR_FACEBOOK_APP_ID";
		private const string AppSecret = "YOUR_FACEBOOK_APP_SECRET";
		private const string RedirectUrl = "https://www.facebook.com/connect/login_success.html";

		private static FacebookManager Instance = new FacebookManager();

		#region Properties

		private string _username;

		public readonly string[] Scopes = new string[0];

		/// <summary>
		/// 자신의 인스턴스를 가져옵니다.
		/// </summary>
		public static FacebookManager Current
		{
			get { return Instance; }
		}

		private FacebookClient Client { get; set; }
		private WebBrowser FacebookWebBrowser { get; set; }
		private System.Timers.Timer _loginTimer = new System.Timers.Timer(3000);

		public string Username
		{
			get { return _username; }
			private set
			{
				_username = value;
				OnPropertyChanged("Username");
			}
		}

		#endregion

		#region Constructor/Destructor

		private FacebookManager()
		{
			Client = new FacebookClient
			{
				AppId = AppId,
				AppSecret = AppSecret
			};

			CheckLoginFacebook();
		}

		#endregion

		#region Private Functions

		private void CheckLoginFacebook()
		{
			FacebookWebBrowser = new WebBrowser();
			FacebookWebBrowser.Navigated += OnFacebookWebBrowserNavigated;
			var loginUri = GetLoginUri();
			FacebookWebBrowser.Navigate(loginUri);

			_loginTimer.Start();
			// The hidden browser is watched for 3 seconds only. After that the handlers are
			// dropped, and later navigations no longer reach ParseLoginCallback.
			_loginTimer.Elapsed += OnLoginTimerElapsed;
		}

		private void OnLoginTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			_loginTimer.Stop();
			_loginTimer.Elapsed -= OnLoginTimerElapsed;
			// Once this is null, CheckLoginFacebook cannot start the timer again.
			_loginTimer = null;

			if (FacebookWebBrowser != null)
			{
				FacebookWebBrowser.Navigated -= OnFacebookWebBrowserNavigated;
				FacebookWebBrowser = null;
			}
		}

		private void OnFacebookWebBrowserNavigated(object sender, NavigationEventArgs e)
		{
			ParseLoginCallback(e.Uri);
		}

		#endregion

		#region Methods

		/// <summary>
		/// 로그인 페이지의 주소를 가져옵니다.
		/// </summary>
		public Uri GetLoginUri()
		{
			// The "token" response type makes the redirect carry the access token, which
			// ParseLoginCallback reads.
			var parameters = new Dictionary<string, object>
			{
				{ "client_id", AppId },
				{ "response_type", "token" },
				{ "display", "page" },
				{ "redirect_uri", RedirectUrl },
				{ "scope", Scopes },
			};

			return Client.GetLoginUrl(parameters);
		}

		/// <summary>
		/// 로그아웃 페이지의 주소를 가져옵니다.
		/// </summary>
		public Uri GetLogoutUri()
		{
			var parameters = new Dictionary<string, object>
			{
				{"next", RedirectUrl},
				{"access_token", Client.AccessToken}
			};

			return Client.GetLogoutUrl(parameters);
		}

		/// <summary>
		/// 로그인 페이지의 주소를 파싱합니다.
		/// </summary>
		public bool ParseLoginCallback(Uri callbackUri)
		{
			FacebookOAuthResult oauthResult;
			// The out value stays null when the address is not an OAuth callback at all. That case
			// returns false without logging, unlike a failed login.
			Client.TryParseOAuthCallbackUrl(callbackUri, out oauthResult);

			if (oauthResult == null)
			{
				return false;
			}

			if (oauthResult.IsSuccess)
			{
				// The client is replaced so that the Get below and later logout links carry the
				// new token.
				Client = new FacebookClient(oauthResult.AccessToken)
				{
					AppId = AppId,
					AppSecret = AppSecret
				};

				// This is a synchronous request that blocks until the profile comes back. A failed
				// request is logged and leaves the name unset; the login itself stands.
				try
				{
					dynamic me = Client.Get("me");
					Username = me.name;
				}
				catch (Exception ex)
				{
					LogManager.Current.Log(LogLevel.Error, "Failed to get facebook profile due to {0}.", ex);
				}
			}
			else
			{
				LogManager.Current.Log(LogLevel.Error, "Failed to login facebook. Code = {0}, Message = {1}", oauthResult.Code, oauthResult.ErrorDescription);
			}

			return oauthResult.IsSuccess;
		}

		/// <summary>
		/// 로그아웃 페이지의 주소를 파싱합니다.
		/// </summary>
		public bool ParseLogoutCallback(Uri callbackUri)
		{
			// Only an exact match of the redirect address counts as a finished logout. Any added
			// query or fragment fails it.
			if (callbackUri.AbsoluteUri == RedirectUrl)
			{
				Username = null;
				Client = new FacebookClient
				{
					AppId = AppId,
					AppSecret = AppSecret
				};

				var cachePath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
				if (System.IO.Directory.Exists(cachePath))
				{
					// Only files at the top of the cache folder are deleted; subfolders are left, and so
					// is a file in use, which is logged.
					string[] files = System.IO.Directory.GetFiles(cachePath);
					foreach (string file in files)
					{
						try
						{
							System.IO.File.Delete(file);
						}
						catch (Exception ex)
						{
							LogManager.Current.Log(LogLevel.Debug, "Failed to delete cache file {0} due to {1}.", file, ex);
						}
					}
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// 페이스북을 통해 공유된 주소를 파싱합니다.
		/// </summary>
		public bool ParseDialogCallback(Uri callbackUri)
		{
			// This is a prefix match because the dialog appends a query to the redirect address.
			return callbackUri.OriginalString.StartsWith(RedirectUrl);
		}

		/// <summary>
		/// 사진 공유를 위한 주소를 가져옵니다.
		/// </summary>
		public Uri GetSharePhotoUrl(string photoUrl)
		{
			var parameters = new Dictionary<string, object>
			{
				{ "app_id", AppId },
				{ "display", "page" },
				{ "redirect_uri", RedirectUrl },
				{ "picture", photoUrl },
			};

			return Client.GetDialogUrl("feed", parameters);
		}

		/// <summary>
		/// 영상 공유를 위한 주소를 가져옵니다.
		/// </summary>
		public Uri GetShareVideoUrl(string videoUrl)
		{
			var parameters = new Dictionary<string, object>
			{
				{ "app_id", AppId },
				{ "display", "page" },
				{ "redirect_uri", RedirectUrl },
				{ "link", videoUrl },
			};

			return Client.GetDialogUrl("feed", parameters);
		}

		#endregion
	}
}
