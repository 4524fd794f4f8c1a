/*
 * Builds one page holding only a web view opened at url, kept in a static field so MainActivity
 * can change its address.
 */
using Xamarin.Forms;

namespace Ixlerex.Droid
{
    public class MyApp : Application
    {
        public const string url = "https://portal.example/";

        public static WebView webView;

        public MyApp()
        {
            webView = new WebView { Source = url };
            MainPage = new ContentPage { Content = webView };
        }
    }
}
