// The start: reads the phone's settings from the environment, launches the app on the phone, and hands the phone
// each typed line until the input ends.
using System.Reflection;
using Stubs;

string Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

var phone = new Phone(Console.WriteLine)
{
    SdkInt = int.Parse(Setting("ANDROID_SDK_INT") ?? "29"),
    WifiSsid = Setting("WIFI_SSID"),
    WifiBssid = Setting("WIFI_BSSID"),
    WifiFrequency = int.Parse(Setting("WIFI_FREQUENCY") ?? "2437"),
    WifiPassword = Setting("WIFI_PASSWORD"),
    LocationOn = Setting("LOCATION") != "off",
    EsptouchDevice = Setting("ESPTOUCH_DEVICE"),
};
phone.Launch(Assembly.Load("App"));
phone.Idle();

string line;
while ((line = Console.ReadLine()) != null)
    if (line.Trim().Length > 0)
    {
        phone.Type(line.Trim());
        phone.Idle();
    }
