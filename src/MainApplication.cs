/*
 * Sets up Firebase push notifications when the Android application process starts, and reacts when
 * the user opens a notification. OnCreate assigns the handler, icon and color, adds a default
 * high-importance channel on Android 8.0 (API 26) and later, then initializes the manager and
 * subscribes to the notification-opened event. When an opened notification carries a redirectUrl
 * that is an absolute http or https address, the shared WebView either reloads or loads that
 * address on the main thread.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;

using Plugin.FirebasePushNotification;
using Xamarin;
using Android.App;
using Xamarin.Forms;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Ixlerex.Droid
{
    [Application(Label = "IXLEREX\nB Series", Icon = "@drawable/icon", Theme = "@style/MainTheme", UsesCleartextTraffic = true, Debuggable = false)]
	public class MainApplication : Android.App.Application
	{
		public MainApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}
        public override void OnCreate()
        {
            base.OnCreate();

            CrossFirebasePushNotification.Current.NotificationHandler = new PushNotificationHandler();
            FirebasePushNotificationManager.IconResource = Resource.Drawable.icon;
            FirebasePushNotificationManager.Color = new Android.Graphics.Color(0, 0, 0);
            
            // Notification channels exist only from API 26, so the channel settings are skipped on
            // older versions.
            if ((int)Build.VERSION.SdkInt >= 26)
            {
                FirebasePushNotificationManager.DefaultNotificationChannelId = "DefaultChannel";
                FirebasePushNotificationManager.DefaultNotificationChannelName = "General";
                FirebasePushNotificationManager.DefaultNotificationChannelImportance = NotificationImportance.High;
            }

            // Called only after the handler, icon, color and channel settings above have been
            // assigned.
            FirebasePushNotificationManager.Initialize(this, false, true, true);
            
            CrossFirebasePushNotification.Current.OnNotificationOpened += (s, p) =>
            {
                // The checks short-circuit left to right, so the key is read only when Data exists
                // and contains it; a null value fails IsWebLink.
                if ((p != null) && (p.Data != null) && (p.Data.ContainsKey("redirectUrl")) && IsWebLink(p.Data["redirectUrl"]?.ToString()))
                {
                    // Android WebView methods must run on the UI thread, and the event may arrive
                    // on another thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // If the current page's address is the link, or the link plus a query string
                        // or fragment, the page reloads in place; any other page, a sub-page of the
                        // link among them, navigates to the link.
                        if(WebViewRenderer.WebView?.Url is string current && Regex.IsMatch(current, "^" + Regex.Escape(p.Data["redirectUrl"].ToString()) + "([?&#]|$)"))
                        {
                            WebViewRenderer.WebView?.Reload();
                        }
                        else
                        {
                            // When WebView is null, the pattern test above fails and this call
                            // does nothing because of the null-conditional operator.
                            WebViewRenderer.WebView?.LoadUrl(p.Data["redirectUrl"].ToString());
                        }
                    });
                }
            };
        }

        private static bool IsWebLink(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
	}
}
