// Stand-in for the Facebook SDK's OAuth result (not served by any registry here): what
// FacebookClient.TryParseOAuthCallbackUrl read from the redirect.
namespace Facebook
{
    public class FacebookOAuthResult
    {
        internal FacebookOAuthResult(bool isSuccess, string accessToken, string code, string errorDescription)
        {
            IsSuccess = isSuccess;
            AccessToken = accessToken;
            Code = code;
            ErrorDescription = errorDescription;
        }

        public bool IsSuccess { get; private set; }
        public string AccessToken { get; private set; }
        public string Code { get; private set; }
        public string ErrorDescription { get; private set; }
    }
}
