/*
 * Runs native Android work that pages in the app's web view ask for through the URLs they visit or
 * request. These tasks are Wi-Fi smart-config provisioning with Esptouch, Facebook and Google
 * sign-in, and registering the Firebase push token and topics. DoUpdateVisitedHistory handles the
 * smart-config pages. It gets location access and the current SSID, then reloads the start page
 * with the SSID. For the waiting page it runs the Esptouch broadcast on a worker thread and loads
 * a response page, using a serial number built by ToBase32String. ShouldInterceptRequest matches
 * request URLs for sign-in and Firebase. Results go back to the page by setting the Source of the
 * Forms web view held in formsWebView, or of MyApp.webView in Auth_Completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using AndroidX.Core.Content;
using Com.Espressif.Iot.Esptouch;
using Plugin.FirebasePushNotification;
using Xamarin.Auth;
using Xamarin.Facebook;
using Xamarin.Facebook.Login;
using Xamarin.Forms;

namespace Ixlerex.Droid
{
    /// <summary>
    /// One instance is made per Forms web view, and it keeps that view so native results can be
    /// loaded into it.
    /// </summary>
    public class CustomWebViewClient : Android.Webkit.WebViewClient
    {
        /// <summary>
        /// Assigned only by the constructor, and used to navigate the page once native work
        /// finishes.
        /// </summary>
        WebView formsWebView;

        /// <summary>
        /// Only two URL shapes are acted on: the smart-config start page without an ssid query, and
        /// the waiting page with a password query. Every other URL goes straight to the base call
        /// at the end.
        /// </summary>
        public override void DoUpdateVisitedHistory(Android.Webkit.WebView view, string url, bool isReload)
        {
            // The ssid= test stops a loop, because the page this branch loads back has ?ssid= and
            // no longer matches.
            if (url.EndsWith("/smart-config-init") && !url.Contains("ssid="))
            {
                // Coarse location is requested on API levels 27 and 28, fine location from 29 on,
                // and none below 27. Without the grant, the SSID read below comes back as unknown.
                if ((int)Android.OS.Build.VERSION.SdkInt >= 27 && (int)Android.OS.Build.VERSION.SdkInt <= 28 && ContextCompat.CheckSelfPermission(view.Context, Android.Manifest.Permission.AccessCoarseLocation) != Android.Content.PM.Permission.Granted)
                {
                    // Stores the start URL with an empty ssid parameter in shared state before the
                    // permission dialog opens. The method then returns without calling base.
                    MainActivity.ssidUrl = url + "?ssid=";
                    AndroidX.Core.App.ActivityCompat.RequestPermissions(MainActivity.mainActivity, new string[] { Android.Manifest.Permission.AccessCoarseLocation }, 0);
                    return;
                }
                else if ((int)Android.OS.Build.VERSION.SdkInt >= 29 && ContextCompat.CheckSelfPermission(view.Context, Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted)
                {
                    MainActivity.ssidUrl = url + "?ssid=";
                    AndroidX.Core.App.ActivityCompat.RequestPermissions(MainActivity.mainActivity, new string[] { Android.Manifest.Permission.AccessFineLocation }, 0);
                    return;
                }

                // Quotes that Android puts around the SSID are removed; a null anywhere along the
                // chain gives null.
                var ssid = (view.Context.GetSystemService(Android.Content.Context.WifiService) as Android.Net.Wifi.WifiManager)?.ConnectionInfo?.SSID?.Trim()?.Replace("\"", string.Empty);

                // Android reports "<unknown ssid>" when the name can't be read, so it is handled
                // like a missing SSID.
                if (string.IsNullOrWhiteSpace(ssid) || ssid == "<unknown ssid>")
                {
                    // From API 27, a high-accuracy location request is used to check whether
                    // device location settings allow it.
                    if ((int)Android.OS.Build.VERSION.SdkInt >= 27)
                    {
                        var req = new Android.Gms.Location.LocationRequest();
                        req.SetPriority(Android.Gms.Location.LocationRequest.PriorityHighAccuracy);
                        var builder = new Android.Gms.Location.LocationSettingsRequest.Builder();
                        builder.AddLocationRequest(req);
                        // The check blocks on .Result, so it runs on a worker thread. .Result can
                        // wrap the ApiException in an AggregateException, which is why both catch
                        // blocks look for ResolutionRequired.
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            try
                            {
                                var s = Android.Gms.Location.LocationServices.GetSettingsClient(MainActivity.mainActivity).CheckLocationSettingsAsync(builder.Build()).Result;
                            }
                            catch (Android.Gms.Common.Apis.ApiException exc)
                            {
                                // ResolutionRequired means location settings need changing. The
                                // start URL is stored in shared state, then the system dialog is
                                // started with request code 1000.
                                if (exc.StatusCode == Android.Gms.Common.Apis.CommonStatusCodes.ResolutionRequired)
                                {
                                    try
                                    {
                                        MainActivity.ssidUrl = url + "?ssid=";
                                        var resolvable = (Android.Gms.Common.Apis.ResolvableApiException)exc;
                                        resolvable.StartResolutionForResult(MainActivity.mainActivity, 1000);
                                    }
                                    catch (Android.Content.IntentSender.SendIntentException sendException)
                                    {
                                    }
                                }
                            }
                            catch (AggregateException aggregateException)
                            {
                                Android.Gms.Common.Apis.ApiException exc = null;
                                // Only the first inner exception is examined; any other exception
                                // type is ignored.
                                if (aggregateException.InnerExceptions?.Count > 0 && aggregateException.InnerExceptions.First() is Android.Gms.Common.Apis.ApiException)
                                {
                                    exc = aggregateException.InnerExceptions.First() as Android.Gms.Common.Apis.ApiException;
                                    if (exc.StatusCode == Android.Gms.Common.Apis.CommonStatusCodes.ResolutionRequired)
                                    {
                                        try
                                        {
                                            MainActivity.ssidUrl = url + "?ssid=";
                                            var resolvable = (Android.Gms.Common.Apis.ResolvableApiException)exc;
                                            resolvable.StartResolutionForResult(MainActivity.mainActivity, 1000);
                                        }
                                        catch (Android.Content.IntentSender.SendIntentException sendException)
                                        {
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                    // With no readable SSID, the page stays where it is and no ssid query is
                    // added.
                    base.DoUpdateVisitedHistory(view, url, isReload);
                    return;
                }
                else if ((int)Android.OS.Build.VERSION.SdkInt >= 21 && (view.Context.GetSystemService(Android.Content.Context.WifiService) as Android.Net.Wifi.WifiManager)?.ConnectionInfo?.Frequency >= 2500)
                    formsWebView.Source = url + "?ssid=" + Uri.EscapeDataString(ssid) + "&unsupported=true";
                else
                    formsWebView.Source = url + "?ssid=" + Uri.EscapeDataString(ssid);
                // Once an SSID is found, the method returns here, so the base call is skipped for
                // the start page.
                return;
            }
            else if (url.Contains("/smart-config-waiting") && url.Contains("password="))
            {
                // Unlike the start page, quotes are removed before trimming. The BSSID of the
                // current access point is read too, for Esptouch.
                var ssid = (view.Context.GetSystemService(Android.Content.Context.WifiService) as Android.Net.Wifi.WifiManager)?.ConnectionInfo?.SSID?.Replace("\"", string.Empty)?.Trim();
                var bssid = (view.Context.GetSystemService(Android.Content.Context.WifiService) as Android.Net.Wifi.WifiManager)?.ConnectionInfo?.BSSID;
                // Everything after "password=" (9 characters) to the end of the URL is taken and
                // unescaped, so password must be the last parameter. Example: ?password=a%26b
                // gives a&b.
                var password = Uri.UnescapeDataString(url.Substring(url.IndexOf("password=") + 9, url.Length - url.IndexOf("password=") - 9));

                // The Esptouch broadcast blocks until it gets a result, so it runs off the UI
                // thread.
                System.Threading.Tasks.Task.Run(() =>
                {
                    IEsptouchResult esptouchResult = null;
                    string serialNumber = string.Empty;
                    try
                    {
                        var esptouchTask = new EsptouchTask(ssid, bssid, password, view.Context);
                        esptouchResult = esptouchTask.ExecuteForResult();
                        // Each pair of hex characters in the result's Bssid becomes one byte. A
                        // Bssid that is too short, not hex or null throws, and the catch leaves
                        // the serial empty.
                        var b1 = Convert.ToByte(esptouchResult.Bssid.Substring(0, 2), 16);
                        var b2 = Convert.ToByte(esptouchResult.Bssid.Substring(2, 2), 16);
                        var b3 = Convert.ToByte(esptouchResult.Bssid.Substring(4, 2), 16);
                        var b4 = Convert.ToByte(esptouchResult.Bssid.Substring(6, 2), 16);
                        var b5 = Convert.ToByte(esptouchResult.Bssid.Substring(8, 2), 16);
                        var b6 = Convert.ToByte(esptouchResult.Bssid.Substring(10, 2), 16);
                        // The first five bytes are each XORed with the sixth, and the sixth is
                        // kept as it is. Example: 01 02 03 04 05 06 becomes 07 04 05 02 03 06,
                        // which encodes to ten base32 characters.
                        serialNumber = ToBase32String(new byte[] { (byte)(b6 ^ b1), (byte)(b6 ^ b2), (byte)(b6 ^ b3), (byte)(b6 ^ b4), (byte)(b6 ^ b5), b6 });
                    }
                    catch { serialNumber = string.Empty; }
                    // The response page has to be loaded on the UI thread, so it is posted there
                    // from the worker.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var uri = new Uri(url);
                        // Keeps the scheme and host of the waiting URL. A null result or IsSuc
                        // false gives status=fail, even if a serial was computed.
                        string newurl = uri.Scheme + "://" + uri.Host + "/smart-config-response?status=" + ((esptouchResult?.IsSuc ?? false) ? ("success&serial_number=" + serialNumber) : "fail");
                        formsWebView.Source = newurl;
                    });
                });
            }
            // Reached by the waiting page and by every URL outside both branches.
            base.DoUpdateVisitedHistory(view, url, isReload);
        }

        /// <summary>
        /// Encodes bytes with the RFC 4648 base32 alphabet at five bits per character, with no '='
        /// padding. Null input gives null and an empty array gives an empty string.
        /// </summary>
        string ToBase32String(byte[] bytes)
        {
            int InByteSize = 8;
            int OutByteSize = 5;
            string RfcBase32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            if (bytes == null)
            {
                return null;
            }
            if (bytes.Length == 0)
            {
                return string.Empty;
            }
            // The capacity is an estimate that rounds down: six bytes give 48 / 5 = 9, and the
            // builder grows for the tenth character.
            System.Text.StringBuilder builder = new System.Text.StringBuilder(bytes.Length * InByteSize / OutByteSize);
            // bytesIndex and bytesSubIndex track the current byte and how many of its bits are
            // used. outputBits and outputBitsCount hold the 5-bit group being built.
            int bytesIndex = 0;
            int bytesSubIndex = 0;
            byte outputBits = 0;
            int outputBitsCount = 0;
            while (bytesIndex < bytes.Length)
            {
                // Takes as many bits as both remain in the byte and are missing from the group.
                // Example: with 3 bits of the byte used and an empty group, 5 are taken; with 2
                // already in the group, 3 are taken.
                int bitsAdded = Math.Min(InByteSize - bytesSubIndex, OutByteSize - outputBitsCount);
                outputBits <<= bitsAdded;
                // The shift right brings the next unread bits to the bottom. Bits already used
                // from the same byte come along above them and are cleared by the mask before
                // output.
                outputBits |= (byte)(bytes[bytesIndex] >> (InByteSize - (bytesSubIndex + bitsAdded)));

                bytesSubIndex += bitsAdded;
                if (bytesSubIndex >= InByteSize)
                {
                    bytesIndex++;
                    bytesSubIndex = 0;
                }

                outputBitsCount += bitsAdded;
                if (outputBitsCount >= OutByteSize)
                {
                    // Keeps the low five bits, dropping stale bits pushed up from earlier steps,
                    // so the index stays within 0–31.
                    outputBits &= (byte)(0xFF >> (InByteSize - OutByteSize));
                    builder.Append(RfcBase32Alphabet[outputBits]);
                    outputBitsCount = 0;
                }
            }

            // Emit left-over bits if needed
            if (outputBitsCount > 0)
            {
                // Left-over bits move to the top of a final group, with zero fill below. Example:
                // 48 bits give nine characters using 45 bits, and the last 3 bits are shifted left
                // by 2 to form a tenth.
                outputBits <<= (OutByteSize - outputBitsCount);
                outputBits &= (byte)(0xFF >> (InByteSize - OutByteSize));
                builder.Append(RfcBase32Alphabet[outputBits]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Replaced on each Google sign-in request, and shared by every instance of this class
        /// because it is static.
        /// </summary>
        public static OAuth2Authenticator auth;

        void Auth_Error(object sender, AuthenticatorErrorEventArgs e)
        {
        }

        /// <summary>
        /// Joins the account properties into escaped key=value pairs separated by &amp;, drops the
        /// final &amp;, and loads them as the fragment of the portal's Google page in
        /// MyApp.webView. Example: access_token "a b" and expires_in 3600 give
        /// #access_token=a%20b&amp;expires_in=3600.
        /// </summary>
        void Auth_Completed(object sender, AuthenticatorCompletedEventArgs e)
        {
            if (e.Account != null && e.Account.Properties != null)
            {
                string accountResult = string.Empty;
                foreach (var account in e.Account.Properties)
                    accountResult += Uri.EscapeDataString(account.Key) + "=" + Uri.EscapeDataString(account.Value) + "&";

                accountResult = "https://portal.example/google-auth#" + accountResult.Substring(0, accountResult.Length - 1);
                MyApp.webView.Source = accountResult;
            }
        }

        public CustomWebViewClient(WebView webView)
        {
            this.formsWebView = webView;
        }

        /// <summary>
        /// Android calls this off the UI thread, which is why each Source change in this method is
        /// posted with BeginInvokeOnMainThread. Returning null lets the request load normally.
        /// </summary>
        public override Android.Webkit.WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView view, string url)
        {
            // Facebook's OAuth dialog is handled natively. Without a valid token, the page returns
            // to MyApp.url and the Facebook login screen opens. With a valid token, the
            // URL-encoded token goes to the portal page in the fragment.
            if (url.ToLower().StartsWith("https://www.facebook.com/dialog/oauth?"))
            {
                Xamarin.Facebook.AccessToken accessToken = AccessToken.CurrentAccessToken;
                if (accessToken == null || accessToken.IsExpired) 
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        formsWebView.Source = MyApp.url;
                    });
                    LoginManager.Instance.LogInWithReadPermissions(MainActivity.mainActivity, new List<string> { "public_profile" });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                            formsWebView.Source = "https://portal.example/fb-auth?#access_token=" + HttpUtility.UrlEncode(accessToken.Token);
                    });
                }
                return null;
            }
            else if (url.ToLower().Contains("firebase/request-token?userid=") && url.ToLower().Contains("accesstoken="))
            {
                try
                {
                    var handler = new HttpClientHandler();

                    var urlparams = HttpUtility.ParseQueryString(new System.Uri(url).Query);
                    // Query parsing decodes + as a space, so spaces are turned back into + to
                    // restore the token's original characters.
                    string accessToken = urlparams.Get("AccessToken").Replace(" ", "+");
                    string userId = urlparams.Get("UserID");

                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            // Polls every 200 ms until Firebase has a device token, with no upper
                            // limit on the wait.
                            while (string.IsNullOrWhiteSpace(CrossFirebasePushNotification.Current.Token))
                                System.Threading.Thread.Sleep(200);
                            using (var client = new HttpClient(handler))
                            {
                                // Cuts the URL at request-token to keep scheme, host and path
                                // prefix. Example: …/firebase/request-token?UserID=5&AccessToken=x
                                // becomes …/firebase/set-token?UserID=5&FirebaseToken=… with the
                                // other fields.
                                var setTokenUrl = url.Substring(0, url.IndexOf("request-token")) + "set-token?UserID=" + userId +
                                        "&FirebaseToken=" + CrossFirebasePushNotification.Current.Token +
                                        "&AccessToken=" + accessToken +
                                        "&DeviceType=android" +
                                        "&Brand=ixlerex";
                                // The response body is read and then not used.
                                var result = client
                                    .SendAsync(new HttpRequestMessage(HttpMethod.Get, setTokenUrl)).Result.Content.ReadAsStringAsync().Result;
                            }
                        }
                        catch (Exception exc)
                        {
                        }
                    });
                }
                catch (Exception exc)
                {
                }
            }
            else if (url.ToLower().Contains("firebase/all-user-topics?topics="))
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        while (string.IsNullOrWhiteSpace(CrossFirebasePushNotification.Current.Token))
                            System.Threading.Thread.Sleep(200);

                        // Topics are the comma-separated text after the last '=' in the URL, with
                        // empty entries dropped. Example: topics=news,,sales subscribes to news
                        // and sales.
                        CrossFirebasePushNotification.Current.Subscribe(url.Substring(url.LastIndexOf("=") + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    catch (Exception exc)
                    {
                    }
                });
            }
            else if (url.ToLower().Contains("firebase/subcribe-to-topic"))
            {
                try
                {
                    // Reads and trims the topic value. A missing topic makes Trim throw, and the
                    // empty catch absorbs it.
                    string topic = HttpUtility.ParseQueryString((new Uri(url).Query)).Get("topic");
                    if (!string.IsNullOrWhiteSpace(topic.Trim()))
                        CrossFirebasePushNotification.Current.Subscribe(topic.Trim());
                }
                catch { }
            }
            else if (url.ToLower().Contains("firebase/unsubcribe-from-topic"))
            {
                try
                {
                    string topic = HttpUtility.ParseQueryString((new Uri(url).Query)).Get("topic");
                    if (!string.IsNullOrWhiteSpace(topic.Trim()))
                        CrossFirebasePushNotification.Current.Unsubscribe(topic.Trim());
                }
                catch { }
            }
            else if (url.Contains("/add-device.html") && !url.Contains("ma=true"))
            {
                try { Device.BeginInvokeOnMainThread(() => { formsWebView.Source = MyApp.url.Substring(0, MyApp.url.LastIndexOf("/") + 1) + "add-device?ma=true"; }); }
                catch (Exception exc) { }
                return null;
            }
            else if (url.StartsWith("https://accounts.google.com/o/oauth2/v2/"))
            {
                try { Device.BeginInvokeOnMainThread(() => { formsWebView.Source = MyApp.url; }); }
                catch (Exception exc) { }

                var clientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
                var scope = "email profile";
                var authorizeUri = new Uri("https://accounts.google.com/o/oauth2/auth");
                var accessTokenUri = new Uri("https://www.googleapis.com/oauth2/v4/token");
                var redirectUri = new Uri("com.example.app:/oauth2redirect");

                auth = new OAuth2Authenticator(
                            clientId: clientId,
                            clientSecret: null,
                            scope: scope,
                            authorizeUrl: authorizeUri,
                            redirectUrl: redirectUri,
                            accessTokenUrl: accessTokenUri,
                            getUsernameAsync: null,
                            isUsingNativeUI: true);

                auth.AllowCancel = true;

                auth.Completed += Auth_Completed;
                auth.Error += Auth_Error;

                var authIntent = auth.GetUI(view.Context);

                // NoHistory keeps the sign-in activity out of the back stack, and ClearTop removes
                // activities above an existing instance of it.
                authIntent.SetFlags(Android.Content.ActivityFlags.NoHistory);
                authIntent.AddFlags(Android.Content.ActivityFlags.ClearTop);
                view.Context.StartActivity(authIntent);

                // Answers the intercepted Google request with the base result for MyApp.url
                // instead of the original URL.
                return base.ShouldInterceptRequest(view, MyApp.url);
            }

            return base.ShouldInterceptRequest(view, url);
        }
    }
}
