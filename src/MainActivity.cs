/*
 * Hosts the Forms app whose only page is a web view, and points that web view at ssidUrl plus the
 * current Wi-Fi name when a permission result with request code 0 or an activity result with
 * request code 1000 comes back. OnCreate keeps the activity in a static field, initialises Forms
 * before loading MyApp, and hands the launch intent to the push library, as OnNewIntent does for
 * later intents. Other activity results go to the Facebook callback manager.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Plugin.FirebasePushNotification;
using Xamarin.Facebook;

namespace Ixlerex.Droid
{
    [Activity(Theme = "@style/MainTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        public static MainActivity mainActivity;
        public static string ssidUrl;

        readonly ICallbackManager callbackManager = CallbackManagerFactory.Create();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            mainActivity = this;

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new MyApp());
            FirebasePushNotificationManager.ProcessIntent(this, Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            FirebasePushNotificationManager.ProcessIntent(this, intent);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            if (requestCode == 0)
                LoadSsidUrl();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode == 1000)
                LoadSsidUrl();
            else
                callbackManager.OnActivityResult(requestCode, (int)resultCode, data);
        }

        // After the location questions the page gets the Wi-Fi name, or none while it can't be read.
        void LoadSsidUrl()
        {
            // Android reports a readable SSID inside double quotes, so they are removed: "Home"
            // becomes Home; a missing service or connection gives null.
            var ssid = (GetSystemService(WifiService) as Android.Net.Wifi.WifiManager)?.ConnectionInfo?.SSID?.Trim()?.Replace("\"", string.Empty);
            // An unreadable network reads as <unknown ssid>, so then only ssidUrl is loaded;
            // otherwise the name is escaped, so My Net adds My%20Net.
            MyApp.webView.Source = ssidUrl + (ssid == null || ssid == "<unknown ssid>" ? string.Empty : System.Uri.EscapeDataString(ssid));
        }
    }
}
