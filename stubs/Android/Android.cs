// Stand-in for the Android platform (Mono.Android): only the members that the app calls. What a device would do
// runs on the phone in stubs/Phone.
using Stubs;

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Runtime;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool UsesCleartextTraffic { get; set; }
        public bool Debuggable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string[] DataSchemes { get; set; }
        public string DataPath { get; set; }
    }

    public enum Result { Canceled = 0, Ok = -1 }

    public enum NotificationImportance { High = 4 }

    public class Application : Context
    {
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        protected virtual void OnNewIntent(Intent intent) { }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        // The phone keeps no back stack, so a finished activity is simply no longer used.
        public void Finish() { }

        internal void Create(Intent intent)
        {
            Intent = intent;
            OnCreate(null);
        }

        internal void NewIntent(Intent intent) => OnNewIntent(intent);

        internal void ActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string WifiService = "wifi";

        /// <summary>
        /// Only "wifi" gives a service in this stub, a new WifiManager on each call, and any other
        /// name gives null; Android returns the matching system service for its other names too.
        /// </summary>
        public object GetSystemService(string name) => name == WifiService ? new Net.Wifi.WifiManager() : null;

        /// <summary>
        /// The phone drops an intent that no app activity's filter takes, unlike Android, which
        /// throws ActivityNotFoundException when nothing on the device can handle it.
        /// </summary>
        public void StartActivity(Intent intent) => Phone.Current.StartActivity(intent);
    }

    [Flags]
    public enum ActivityFlags { ClearTop = 0x4000000, NoHistory = 0x40000000 }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        internal Intent(string action, string dataString = null, IDictionary<string, object> extras = null)
        {
            Action = action;
            DataString = dataString;
            Extras = extras;
        }

        public string Action { get; }
        public string DataString { get; }
        public ActivityFlags Flags { get; private set; }
        internal IDictionary<string, object> Extras { get; }

        /// <summary>
        /// The flags are only stored: the phone never reads them, so ClearTop and NoHistory change
        /// nothing here as they would on Android.
        /// </summary>
        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags) => SetFlags(Flags | flags);
    }

    public class IntentSender
    {
        public class SendIntentException : Exception { }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1 }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Phone.Current.SdkInt;
        }
    }

    public class Bundle { }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }

    public static class ResourceIdManager
    {
        // Only library resource ids need updating, and the app uses no library resources.
        public static void UpdateIdValues() { }
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager
    {
        public WifiInfo ConnectionInfo => new WifiInfo(Phone.Current);
    }

    public class WifiInfo
    {
        internal WifiInfo(Phone phone)
        {
            // From API 27 the network reads as unknown without a location permission or while location is off.
            bool readable = phone.WifiSsid != null && (phone.SdkInt < 27 || phone.LocationOn
                && (phone.Granted.Contains(Manifest.Permission.AccessCoarseLocation) || phone.Granted.Contains(Manifest.Permission.AccessFineLocation)));
            SSID = readable ? "\"" + phone.WifiSsid + "\"" : "<unknown ssid>";
            BSSID = readable ? phone.WifiBssid : "02:00:00:00:00:00";
            Frequency = phone.WifiSsid != null ? phone.WifiFrequency : -1;
        }

        public string SSID { get; }
        public string BSSID { get; }
        public int Frequency { get; }
    }
}

namespace Android.Webkit
{
    using Android.Content;

    public class WebResourceResponse { }

    public class WebViewClient
    {
        public virtual void DoUpdateVisitedHistory(WebView view, string url, bool isReload) { }

        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url) => null;
    }

    public class WebView
    {
        readonly Phone phone = Phone.Current;

        public WebView(Context context)
        {
            Context = context;
            phone.WebView = this;
        }

        public Context Context { get; }
        public string Url { get; private set; }
        public WebViewClient WebViewClient { get; private set; } = new WebViewClient();

        public void SetWebViewClient(WebViewClient client) => WebViewClient = client;

        public void LoadUrl(string url) => phone.Post(() => Load(url, false));

        public void Reload() => phone.Post(() => Load(Url, true));

        /// <summary>
        /// The response from ShouldInterceptRequest is ignored, and a load calls only it and
        /// DoUpdateVisitedHistory in this stub; Android would use a returned response in place of
        /// the network and also calls OnPageStarted and OnPageFinished.
        /// </summary>
        void Load(string url, bool isReload)
        {
            WebViewClient.ShouldInterceptRequest(this, url);
            Url = url;
            phone.Print((isReload ? "webview: reload " : "webview: ") + url);
            WebViewClient.DoUpdateVisitedHistory(this, url, isReload);
        }
    }
}
