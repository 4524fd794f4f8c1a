// Stand-in for the Facebook sign-in service: the login asks the person on the phone, and the callback manager
// that the activity hands the result to keeps a new access token on the phone for a yes.
using Android.App;
using Android.Content;
using Stubs;

namespace Xamarin.Facebook
{
    public class AccessToken
    {
        public AccessToken(string token, DateTime expires)
        {
            Token = token;
            Expires = expires;
        }

        public static AccessToken CurrentAccessToken
        {
            get => Phone.Current.FacebookToken;
            set => Phone.Current.FacebookToken = value;
        }

        public string Token { get; }
        public DateTime Expires { get; }
        public bool IsExpired => DateTime.Now >= Expires;
    }

    public interface ICallbackManager
    {
        bool OnActivityResult(int requestCode, int resultCode, Intent data);
    }

    public static class CallbackManagerFactory
    {
        public static ICallbackManager Create() => new CallbackManager();

        class CallbackManager : ICallbackManager
        {
            public bool OnActivityResult(int requestCode, int resultCode, Intent data)
            {
                if (requestCode != Login.LoginManager.RequestCode)
                    return false;
                if (resultCode == (int)Result.Ok)
                    AccessToken.CurrentAccessToken = new AccessToken("EAA" + Guid.NewGuid().ToString("N"), DateTime.Now.AddDays(60));
                return true;
            }
        }
    }
}

namespace Xamarin.Facebook.Login
{
    public class LoginManager
    {
        internal const int RequestCode = 64206;

        public static LoginManager Instance { get; } = new LoginManager();

        public void LogInWithReadPermissions(Activity activity, ICollection<string> permissions) =>
            Phone.Current.Ask("Log in with Facebook?", yes => activity.ActivityResult(RequestCode, yes ? Result.Ok : Result.Canceled, null));
    }
}
