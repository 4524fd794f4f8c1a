// Stand-in for the Android phone that hosts the app: it launches the app from its [Application] class and its
// MainLauncher activity on its own UI thread, runs what is posted there in order, shows dialogs and notifications,
// opens intents, takes typed lines as a person's actions, and prints what a person would see, one line each.
using System.Collections.Concurrent;
using System.Reflection;
using System.Web;
using Android.App;
using Android.Content;
using Android.Runtime;
using Plugin.FirebasePushNotification;

namespace Stubs
{
    public class Phone
    {
        public static Phone Current { get; private set; }

        public int SdkInt = 29;
        public string WifiSsid, WifiBssid, WifiPassword, EsptouchDevice;
        public int WifiFrequency = 2437;
        public bool LocationOn = true;
        public readonly HashSet<string> Granted = new();
        public readonly List<string> Lines = new();

        internal Android.Webkit.WebView WebView;
        internal FirebasePushNotificationManager Push = new();
        internal Xamarin.Facebook.AccessToken FacebookToken;

        readonly Action<string> output;
        readonly BlockingCollection<Action> queue = new();
        readonly Thread uiThread;
        readonly List<Intent> notifications = new();
        Assembly app;
        Activity launcher;
        volatile Action<bool> dialog;

        public Phone(Action<string> output = null)
        {
            this.output = output;
            Current = this;
            uiThread = new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    // A crash is printed and the loop goes on with the next action, unlike
                    // Android, where an uncaught exception on the main thread ends the app's
                    // process.
                    try { action(); }
                    catch (Exception e) { Print("crash: " + e); }
                }
            }) { IsBackground = true };
            uiThread.Start();
        }

        public bool OnUiThread => Thread.CurrentThread == uiThread;

        public void Launch(Assembly app)
        {
            this.app = app;
            Post(() =>
            {
                var application = app.GetTypes().Single(type => type.IsDefined(typeof(ApplicationAttribute)));
                ((Application)Activator.CreateInstance(application, IntPtr.Zero, JniHandleOwnership.DoNotTransfer)).OnCreate();
                launcher = Start(app.GetTypes().Single(type => type.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true), new Intent(Intent.ActionMain));
            });
        }

        // One typed line is one action of the person holding the phone.
        public void Type(string line)
        {
            if (line == "yes" || line == "no")
            {
                SpinWait.SpinUntil(() => dialog != null, 5000);
                Post(() =>
                {
                    var answer = dialog;
                    dialog = null;
                    answer?.Invoke(line == "yes");
                });
            }
            else if (line.StartsWith("push "))
            {
                var values = HttpUtility.ParseQueryString(line.Substring(5));
                var data = values.AllKeys.ToDictionary(key => key, key => (object)values[key]);
                Post(() => CrossFirebasePushNotification.Current.NotificationHandler?.OnReceived(data));
            }
            else if (line == "tap")
                Post(() =>
                {
                    if (notifications.Count == 0)
                        return;
                    var tapped = notifications[^1];
                    notifications.RemoveAt(notifications.Count - 1);
                    launcher.NewIntent(tapped);
                });
            else if (line.StartsWith("http://") || line.StartsWith("https://"))
                WebView.LoadUrl(line);
            else
                StartActivity(new Intent(Intent.ActionView, line));
        }

        // Returns once the UI thread has run all that was posted to it, and all that posted in turn.
        public void Idle()
        {
            var idle = new ManualResetEventSlim();
            void Check()
            {
                if (queue.Count == 0)
                    idle.Set();
                else
                    Post(Check);
            }
            Post(Check);
            idle.Wait();
        }

        public bool WaitFor(string line, int milliseconds = 10000) =>
            SpinWait.SpinUntil(() => { lock (Lines) return Lines.Contains(line); }, milliseconds);

        internal void Post(Action action) => queue.Add(action);

        internal void Print(string line)
        {
            lock (Lines)
                Lines.Add(line);
            output?.Invoke(line);
        }

        internal void Ask(string question, Action<bool> answer) => Post(() =>
        {
            dialog = answer;
            Print("dialog: " + question);
        });

        internal void Notify(string line, Intent tap)
        {
            notifications.Add(tap);
            Print(line);
        }

        // An http(s) address opens in the browser; another goes to the app's activity whose filter takes it.
        internal void StartActivity(Intent intent) => Post(() =>
        {
            var uri = new Uri(intent.DataString);
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                Print("browser: " + intent.DataString);
                return;
            }
            var activity = app.GetTypes().FirstOrDefault(type => type.GetCustomAttributes<IntentFilterAttribute>().Any(filter =>
                filter.Actions.Contains(intent.Action) && filter.DataSchemes.Contains(uri.Scheme) && (filter.DataPath == null || filter.DataPath == uri.AbsolutePath)));
            if (activity != null)
                Start(activity, intent);
        });

        /// <summary>
        /// Each start makes a new activity whatever its LaunchMode; on Android an intent for a
        /// SingleTop activity already on top goes to its OnNewIntent instead.
        /// </summary>
        static Activity Start(Type type, Intent intent)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Create(intent);
            return activity;
        }
    }
}
