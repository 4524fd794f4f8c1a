/*
 * Renders every Forms WebView in the app. When a Forms element is attached, it installs a
 * CustomWebViewClient bound to that element so page navigation can trigger native work.
 */
using System.Web;
using Xamarin.Forms.Platform.Android;
using Ixlerex.Droid;
using Xamarin.Facebook.Login;
using Xamarin.Facebook;
using Xamarin.Forms;
using Xamarin.Auth;

[assembly: ExportRenderer(typeof(WebView), typeof(Ixlerex.Droid.WebViewRenderer))]
namespace Ixlerex.Droid
{
    public class WebViewRenderer : Xamarin.Forms.Platform.Android.WebViewRenderer
    {
        WebView formsWebView;

        public static Android.Webkit.WebView WebView;

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                formsWebView = e.NewElement;
                Control.SetWebViewClient(new CustomWebViewClient(formsWebView));
            }

            // Set even when NewElement is null, so the static field follows the latest native
            // control.
            WebView = Control;
        }
    }
}
