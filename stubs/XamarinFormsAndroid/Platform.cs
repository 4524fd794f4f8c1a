// Stand-in for the Android part of Xamarin.Forms (Xamarin.Forms.Platform.Android), which can't load off Android:
// Forms.Init, ExportRenderer, FormsAppCompatActivity.LoadApplication and the WebView renderer, on the phone's UI thread.
using System.Reflection;
using Stubs;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        public static Android.Content.Context Context { get; private set; }

        public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices(Phone.Current);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            /// <summary>
            /// System resources are an empty dictionary here, unlike Xamarin.Forms on Android,
            /// which fills it with the device styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        // Only the main thread and the assemblies are needed by the app; the rest is for views that it does not show.
        class PlatformServices(Phone phone) : IPlatformServices
        {
            public bool IsInvokeRequired => !phone.OnUiThread;
            public string RuntimePlatform => Device.Android;
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public void BeginInvokeOnMainThread(Action action) => phone.Post(action);
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public Ticker CreateTicker() => throw new NotSupportedException();
            public string GetHash(string input) => throw new NotSupportedException();
            public string GetMD5Hash(string input) => throw new NotSupportedException();
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => throw new NotSupportedException();
            public Color GetNamedColor(string name) => throw new NotSupportedException();
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            public void OpenUriAction(Uri uri) => throw new NotSupportedException();
            public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
            public void QuitApplication() => throw new NotSupportedException();
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        // Makes the app current and shows its main page's web view through the registered renderer.
        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            var content = ((ContentPage)application.MainPage).Content;
            // Only a ContentPage whose Content is a WebView can be shown: any other page fails
            // these casts, unlike Xamarin.Forms, which renders the whole page tree.
            Registrar.Registered.GetHandlerForObject<WebViewRenderer>(content).SetElement((WebView)content);
        }
    }

    public class WebViewRenderer : IRegisterable
    {
        public global::Android.Webkit.WebView Control { get; private set; }
        public WebView Element { get; private set; }

        internal void SetElement(WebView element)
        {
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<WebView>(null, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            Control = new global::Android.Webkit.WebView(Forms.Context);
            e.NewElement.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == WebView.SourceProperty.PropertyName)
                    Load();
            };
            Load();
        }

        void Load()
        {
            // Any source other than a URL, such as HTML, is never loaded here, unlike the
            // Xamarin.Forms renderer, which loads HTML sources too.
            if (Element.Source is UrlWebViewSource source)
                Control.LoadUrl(source.Url);
        }
    }
}
