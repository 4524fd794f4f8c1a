using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Ixlerex.Droid
{
    // Takes the Google sign-in redirect from the browser back to the authenticator that CustomWebViewClient started.
    [Activity(NoHistory = true, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataSchemes = new[] { "com.example.app" }, DataPath = "/oauth2redirect")]
    public class OAuthRedirectActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            CustomWebViewClient.auth?.OnPageLoading(new Uri(Intent.DataString));
            Finish();
        }
    }
}
