// Stand-in for the Esptouch smart-config library and the device that waits for it: the device joins the phone's
// Wi-Fi and answers with its MAC only when the name and password sent are that Wi-Fi's.
using Android.Content;
using Stubs;

namespace Com.Espressif.Iot.Esptouch
{
    public interface IEsptouchResult
    {
        bool IsSuc { get; }
        string Bssid { get; }
    }

    public class EsptouchTask
    {
        readonly string ssid, password;

        public EsptouchTask(string apSsid, string apBssid, string apPassword, Context context)
        {
            ssid = apSsid;
            password = apPassword;
        }

        public IEsptouchResult ExecuteForResult()
        {
            var phone = Phone.Current;
            bool paired = phone.EsptouchDevice != null && ssid == phone.WifiSsid && password == phone.WifiPassword;
            return new Result(paired, paired ? phone.EsptouchDevice : null);
        }

        record Result(bool IsSuc, string Bssid) : IEsptouchResult;
    }
}
