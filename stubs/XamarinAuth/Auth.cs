// Stand-in for Xamarin.Auth's OAuth2 authenticator with the native UI: the UI is a browser intent for the authorize
// address, and the redirect that comes back completes the sign-in with its parameters, or fails on an error.
using System.Web;
using Android.Content;

namespace Xamarin.Auth
{
    public class Account
    {
        public Account(Dictionary<string, string> properties) => Properties = properties;

        public Dictionary<string, string> Properties { get; }
    }

    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account) => Account = account;

        public Account Account { get; }
    }

    public class AuthenticatorErrorEventArgs : EventArgs
    {
        public AuthenticatorErrorEventArgs(string message) => Message = message;

        public string Message { get; }
    }

    public class OAuth2Authenticator
    {
        readonly string clientId, scope;
        readonly Uri authorizeUrl, redirectUrl;

        /// <summary>
        /// clientSecret, accessTokenUrl and getUsernameAsync are ignored, and GetUI always asks for
        /// response_type=token; Xamarin.Auth exchanges a code at accessTokenUrl when one is given.
        /// </summary>
        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl,
            Func<IDictionary<string, string>, Task<string>> getUsernameAsync = null, bool isUsingNativeUI = false)
        {
            this.clientId = clientId;
            this.scope = scope;
            this.authorizeUrl = authorizeUrl;
            this.redirectUrl = redirectUrl;
        }

        public bool AllowCancel { get; set; }

        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;
        public event EventHandler<AuthenticatorErrorEventArgs> Error;

        public Intent GetUI(Context context) => new Intent(Intent.ActionView, authorizeUrl.AbsoluteUri
            + "?client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUrl.OriginalString)
            + "&scope=" + Uri.EscapeDataString(scope)
            + "&response_type=token");

        public void OnPageLoading(Uri url)
        {
            var parameters = HttpUtility.ParseQueryString(url.Query);
            parameters.Add(HttpUtility.ParseQueryString(url.Fragment.TrimStart('#')));
            if (parameters["error"] != null)
                Error?.Invoke(this, new AuthenticatorErrorEventArgs(parameters["error"]));
            else
                Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(new Account(parameters.AllKeys.ToDictionary(key => key, key => parameters[key]))));
        }
    }
}
