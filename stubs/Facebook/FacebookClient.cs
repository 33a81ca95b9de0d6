// Stand-in for the Facebook SDK's client (not served by any registry here), with only the members
// that FacebookManager calls: the OAuth dialog, logout and share dialog addresses, the parse of the
// OAuth redirect, and a Graph API GET whose JSON reply is read through dynamic.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Facebook
{
    public class FacebookClient
    {
        private const string WebUrl = "https://www.facebook.com/";
        private const string GraphUrl = "https://graph.facebook.com/";

        public FacebookClient()
        {
        }

        public FacebookClient(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public string AccessToken { get; set; }

        public Uri GetLoginUrl(IDictionary<string, object> parameters)
        {
            return BuildUrl(WebUrl + "dialog/oauth", parameters);
        }

        public Uri GetLogoutUrl(IDictionary<string, object> parameters)
        {
            return BuildUrl(WebUrl + "logout.php", parameters);
        }

        public Uri GetDialogUrl(string dialog, IDictionary<string, object> parameters)
        {
            return BuildUrl(WebUrl + "dialog/" + dialog, parameters);
        }

        /// <summary>
        /// Reads access_token, or error with error_code and error_description, from the query or
        /// fragment of the redirect. Any other address gives a null result and false.
        /// </summary>
        public bool TryParseOAuthCallbackUrl(Uri url, out FacebookOAuthResult facebookOAuthResult)
        {
            var values = ParseParameters(url.Query).Concat(ParseParameters(url.Fragment))
                .GroupBy(p => p.Key).ToDictionary(p => p.Key, p => p.First().Value);

            string accessToken, error;
            values.TryGetValue("access_token", out accessToken);
            values.TryGetValue("error", out error);
            if (accessToken == null && error == null)
            {
                facebookOAuthResult = null;
                return false;
            }

            string code, errorDescription;
            values.TryGetValue("error_code", out code);
            values.TryGetValue("error_description", out errorDescription);
            facebookOAuthResult = new FacebookOAuthResult(accessToken != null && error == null, accessToken, code, errorDescription ?? error);
            return true;
        }

        /// <summary>
        /// Asks the Graph API for the path with the access token; the reply's members are read
        /// through dynamic.
        /// </summary>
        public object Get(string path)
        {
            var url = BuildUrl(GraphUrl + path.TrimStart('/'), new Dictionary<string, object> { { "access_token", AccessToken } });
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                var json = client.DownloadString(url);
                return JsonConvert.DeserializeObject<ExpandoObject>(json, new ExpandoObjectConverter());
            }
        }

        private static Uri BuildUrl(string baseUrl, IDictionary<string, object> parameters)
        {
            var query = string.Join("&", parameters
                .Where(p => p.Value != null)
                .Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value is IEnumerable<string> list ? string.Join(",", list) : p.Value.ToString())));
            return new Uri(query.Length > 0 ? baseUrl + "?" + query : baseUrl);
        }

        private static IEnumerable<KeyValuePair<string, string>> ParseParameters(string text)
        {
            return text.TrimStart('?', '#')
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, string>(Uri.UnescapeDataString(p[0]), p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : string.Empty));
        }
    }
}
