/*
 * Drives the app end to end through a Phone object: each test types lines into it and waits for or
 * counts the lines it records in Lines, such as "webview:", "dialog:", "browser:", "firebase:" and
 * "notification:" output. Launch builds the phone, applies per-test settings, starts the app,
 * waits for the portal page and then empties Lines, so each test only sees output from its own
 * steps. The tests cover Wi-Fi setup pages with location permission, device pairing, Facebook and
 * Google sign-in, push tokens and topics, and notification taps. Parallel runs are turned off
 * because the tests share static state such as WebViewRenderer.WebView and
 * AccessToken.CurrentAccessToken.
 */
using System.Net;
using System.Net.Sockets;
using System.Web;
using Ixlerex.Droid;
using Plugin.FirebasePushNotification;
using Stubs;
using Xamarin.Facebook;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    /// <summary>
    /// The permission question the default phone asks, and the one expected at SDK 29.
    /// </summary>
    const string Fine = "dialog: Allow android.permission.ACCESS_FINE_LOCATION?";
    const string SmartConfigInit = "https://portal.example/smart-config-init";

    // The phone launches the app as the start does; only what happens after the portal opens is kept.
    static Phone Launch(Action<Phone> settings = null)
    {
        // These Wi-Fi values are what the expected query strings use, such as "ssid=HomeNet".
        var phone = new Phone { WifiSsid = "HomeNet", WifiBssid = "aa:bb:cc:dd:ee:ff", WifiPassword = "secret" };
        // Settings run before Launch, so the SDK level, granted permissions and Wi-Fi state are
        // already in place when the app starts.
        settings?.Invoke(phone);
        phone.Launch(typeof(MyApp).Assembly);
        Expect(phone, "webview: https://portal.example/");
        // Idle lets startup output finish first, so clearing under the lock leaves no late startup
        // lines to disturb later counts.
        phone.Idle();
        lock (phone.Lines)
            phone.Lines.Clear();
        return phone;
    }

    /// <summary>
    /// Each line is awaited in turn with WaitFor; on failure the message lists every recorded line.
    /// </summary>
    static void Expect(Phone phone, params string[] lines)
    {
        foreach (var line in lines)
            Assert.True(phone.WaitFor(line), "missing: " + line + "\n" + string.Join("\n", phone.Lines));
    }

    /// <summary>
    /// Idle comes first so pending output is recorded before counting, and the lock matches the one
    /// Launch uses on Lines.
    /// </summary>
    static int Count(Phone phone, Func<string, bool> match)
    {
        phone.Idle();
        lock (phone.Lines)
            return phone.Lines.Count(match);
    }

    [Fact]
    public void StartShowsThePortalWithTheClient()
    {
        Launch();
        Assert.Equal(MyApp.url, WebViewRenderer.WebView.Url);
        Assert.IsType<CustomWebViewClient>(WebViewRenderer.WebView.WebViewClient);
    }

    [Fact]
    public void AddDevicePageOpensTheAppsOwn()
    {
        var phone = Launch();
        // An add-device ".html" address ends on the app's own page, marked by "?ma=true".
        phone.Type("https://portal.example/add-device.html");
        Expect(phone, "webview: https://portal.example/add-device?ma=true");
    }

    [Fact]
    public void SmartConfigInitGetsTheWifiNameOnceThePermissionIsGiven()
    {
        var phone = Launch();
        phone.Type(SmartConfigInit);
        Expect(phone, Fine);
        phone.Type("yes");
        Expect(phone, "webview: " + SmartConfigInit + "?ssid=HomeNet");
        // On a second visit the permission is already granted, so the wifi name comes back with no
        // dialog: two matching loads but only one dialog in total.
        phone.Type(SmartConfigInit);
        Assert.Equal(2, Count(phone, line => line == "webview: " + SmartConfigInit + "?ssid=HomeNet"));
        Assert.Equal(1, Count(phone, line => line.StartsWith("dialog:")));
    }

    [Theory]
    [InlineData(28, "dialog: Allow android.permission.ACCESS_COARSE_LOCATION?", "yes", "?ssid=HomeNet")]
    [InlineData(29, Fine, "no", "?ssid=")]
    public void SmartConfigInitAsksForThePermissionOfItsSdkLevel(int sdk, string question, string answer, string query)
    {
        var phone = Launch(phone => phone.SdkInt = sdk);
        phone.Type(SmartConfigInit);
        Expect(phone, question);
        phone.Type(answer);
        Expect(phone, "webview: " + SmartConfigInit + query);
    }

    [Fact]
    public void SmartConfigInitMarksFiveGigahertzWifiUnsupported()
    {
        // 5180 is a 5 GHz frequency in MHz, and granting fine location beforehand skips the
        // dialog.
        var phone = Launch(phone => { phone.WifiFrequency = 5180; phone.Granted.Add(Android.Manifest.Permission.AccessFineLocation); });
        phone.Type(SmartConfigInit);
        Expect(phone, "webview: " + SmartConfigInit + "?ssid=HomeNet&unsupported=true");
    }

    [Fact]
    public void SmartConfigInitAsksToTurnLocationOn()
    {
        var phone = Launch(phone => { phone.LocationOn = false; phone.Granted.Add(Android.Manifest.Permission.AccessFineLocation); });
        phone.Type(SmartConfigInit);
        Expect(phone, "dialog: Turn on device location?");
        phone.Type("yes");
        Expect(phone, "webview: " + SmartConfigInit + "?ssid=HomeNet");
    }

    [Theory]
    [InlineData("18fe34a1b2c3", "secret", "secret", "3M67OYTRYM")]
    [InlineData("a4cf12000001", "my pass!", "my%20pass%21", "UXHBGAIBAE")]
    public void SmartConfigPairingGivesTheDevicesSerialNumber(string mac, string password, string pagePassword, string serialNumber)
    {
        var phone = Launch(phone => { phone.EsptouchDevice = mac; phone.WifiPassword = password; phone.Granted.Add(Android.Manifest.Permission.AccessFineLocation); });
        phone.Type("https://portal.example/smart-config-waiting?ssid=HomeNet&password=" + pagePassword);
        Expect(phone, "webview: https://portal.example/smart-config-response?status=success&serial_number=" + serialNumber);
    }

    [Fact]
    public void SmartConfigPairingFailsWithTheWrongPassword()
    {
        // The phone keeps its default password, so the "wrong" password from the page does not
        // match.
        var phone = Launch(phone => { phone.EsptouchDevice = "18fe34a1b2c3"; phone.Granted.Add(Android.Manifest.Permission.AccessFineLocation); });
        phone.Type("https://portal.example/smart-config-waiting?ssid=HomeNet&password=wrong");
        Expect(phone, "webview: https://portal.example/smart-config-response?status=fail");
    }

    [Fact]
    public void FacebookLoginGivesThePortalTheToken()
    {
        var phone = Launch();
        const string oauth = "https://www.facebook.com/dialog/oauth?client_id=1";
        phone.Type(oauth);
        // The oauth address sends the webview back to the portal and asks first; after "no", a
        // second visit asks again, so two dialogs are counted.
        Expect(phone, "webview: https://portal.example/", "dialog: Log in with Facebook?");
        phone.Type("no");
        phone.Type(oauth);
        Assert.Equal(2, Count(phone, line => line == "dialog: Log in with Facebook?"));
        phone.Type("yes");
        // Idle lets the login complete and set the token before the third visit, which is expected
        // to load fb-auth with the token URL-encoded.
        phone.Idle();
        phone.Type(oauth);
        Expect(phone, "webview: https://portal.example/fb-auth?#access_token=" + HttpUtility.UrlEncode(AccessToken.CurrentAccessToken.Token));
    }

    [Fact]
    public void FacebookLoginStartsAgainForAnExpiredToken()
    {
        var phone = Launch();
        // A token that expired a day ago counts as no login: a dialog is shown and fb-auth is
        // never loaded.
        AccessToken.CurrentAccessToken = new AccessToken("old", DateTime.Now.AddDays(-1));
        phone.Type("https://www.facebook.com/dialog/oauth?client_id=1");
        Expect(phone, "dialog: Log in with Facebook?");
        Assert.Equal(0, Count(phone, line => line.Contains("fb-auth")));
    }

    [Fact]
    public void GoogleSignInCompletesThroughTheRedirect()
    {
        var phone = Launch();
        phone.Type("https://accounts.google.com/o/oauth2/v2/auth?client_id=x");
        // The sign-in address is not loaded in the webview: the portal stays, and a browser opens
        // a rebuilt authorize address with the app's redirect scheme.
        Expect(phone, "webview: https://portal.example/", "browser: https://accounts.google.com/o/oauth2/auth?client_id=YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com"
            + "&redirect_uri=com.example.app%3A%2Foauth2redirect&scope=email%20profile&response_type=token");
        // The redirect's fragment is passed through unchanged to the portal's google-auth page.
        phone.Type("com.example.app:/oauth2redirect#access_token=ya29.abc&token_type=Bearer&expires_in=3599");
        Expect(phone, "webview: https://portal.example/google-auth#access_token=ya29.abc&token_type=Bearer&expires_in=3599");
    }

    [Fact]
    public void GoogleSignInErrorLoadsNothing()
    {
        var phone = Launch();
        phone.Type("https://accounts.google.com/o/oauth2/v2/auth?client_id=x");
        // A redirect carrying an error, not a token, leads to no google-auth load.
        phone.Type("com.example.app:/oauth2redirect#error=access_denied");
        Assert.Equal(0, Count(phone, line => line.Contains("google-auth")));
    }

    [Fact]
    public async Task PushTokenReachesThePortalServer()
    {
        var phone = Launch();
        // Binding port 0 makes the system pick a free port, which is then released for the
        // HttpListener to use.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The app answers this address by calling set-token on the same host, so the local
        // listener receives that call.
        phone.Type($"http://127.0.0.1:{port}/firebase/request-token?UserID=7&AccessToken=ab+cd");
        var request = server.GetContextAsync();
        // WhenAny returns the request task only if it finishes within 10 seconds; otherwise the
        // assert fails instead of hanging.
        Assert.Same(request, await Task.WhenAny(request, Task.Delay(10000)));
        var context = await request;
        // StartsWith is used because more parameters follow DeviceType; UserID and AccessToken
        // must come back exactly as sent.
        Assert.StartsWith($"/firebase/set-token?UserID=7&FirebaseToken={CrossFirebasePushNotification.Current.Token}&AccessToken=ab+cd&DeviceType=android&",
            context.Request.RawUrl);
        // Closing the response lets the app's request finish.
        context.Response.Close();
    }

    [Fact]
    public void PortalTopicsAreSubscribed()
    {
        var phone = Launch();
        // An empty topic subscribes nothing, which is why only three subscriptions are counted:
        // news, alerts and Offers.
        phone.Type("https://portal.example/firebase/subcribe-to-topic?topic=");
        phone.Type("https://portal.example/firebase/all-user-topics?topics=news,alerts");
        Expect(phone, "firebase: subscribed news", "firebase: subscribed alerts");
        phone.Type("https://portal.example/firebase/subcribe-to-topic?topic=Offers");
        phone.Type("https://portal.example/firebase/unsubcribe-from-topic?topic=news");
        Expect(phone, "firebase: subscribed Offers", "firebase: unsubscribed news");
        Assert.Equal(3, Count(phone, line => line.StartsWith("firebase: subscribed")));
    }

    [Fact]
    public void TappedNotificationOpensOrReloadsItsLink()
    {
        var phone = Launch();
        phone.Type("push title=Door&body=Opened&redirectUrl=https://portal.example/devices");
        // At the default SDK level the notification uses DefaultChannel, the app icon and black.
        Expect(phone, $"notification: channel DefaultChannel, icon {Resource.Drawable.icon}, colour 0,0,0, \"Door\", \"Opened\"");
        phone.Type("tap");
        Expect(phone, "webview: https://portal.example/devices");
        // The current page now starts with the link but adds a query, so a tap reloads this page
        // rather than loading the link.
        phone.Type("https://portal.example/devices?id=5");
        phone.Type("push title=Again&redirectUrl=https://portal.example/devices");
        phone.Type("tap");
        Expect(phone, "webview: reload https://portal.example/devices?id=5");
        // A sub-page of the link is another page: the tap shows the link itself.
        phone.Type("https://portal.example/devices/5");
        phone.Type("push title=Again&redirectUrl=https://portal.example/devices");
        phone.Type("tap");
        // One load from the first tap and one from this tap make two.
        Assert.Equal(2, Count(phone, line => line == "webview: https://portal.example/devices"));
    }

    [Fact]
    public void NotificationBelowApi26HasNoChannelAndAMailLinkLoadsNothing()
    {
        // SDK 25 is below 26, so the notification has no channel, and a missing body shows as an
        // empty string.
        var phone = Launch(phone => phone.SdkInt = 25);
        phone.Type("push title=Mail&redirectUrl=mailto:a@b.c");
        Expect(phone, $"notification: icon {Resource.Drawable.icon}, colour 0,0,0, \"Mail\", \"\"");
        // A mailto link is not loaded into the webview, so no webview line is recorded.
        phone.Type("tap");
        Assert.Equal(0, Count(phone, line => line.StartsWith("webview:")));
    }
}
