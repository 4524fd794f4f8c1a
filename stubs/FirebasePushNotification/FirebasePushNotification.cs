// Stand-in for Plugin.FirebasePushNotification and the push cloud service: Initialize registers the phone and gets
// a new token, topics are kept on the phone, an arriving message goes to the app's notification handler, and a
// tapped notification's data comes back through ProcessIntent.
using Android.App;
using Android.Content;
using Stubs;

namespace Plugin.FirebasePushNotification
{
    public interface IPushNotificationHandler
    {
        void OnReceived(IDictionary<string, object> parameters);
    }

    public class DefaultPushNotificationHandler : IPushNotificationHandler
    {
        // Shows the message with the icon, colour and default channel that the app set; a tap on it sends its data
        // to the launcher activity.
        public virtual void OnReceived(IDictionary<string, object> parameters)
        {
            string channel = CrossFirebasePushNotification.Current.Channel;
            var color = FirebasePushNotificationManager.Color;
            string Text(string key) => "\"" + (parameters.TryGetValue(key, out var value) ? value : "") + "\"";
            Phone.Current.Notify("notification: " + (channel != null ? "channel " + channel + ", " : "")
                + $"icon {FirebasePushNotificationManager.IconResource}, colour {color.R},{color.G},{color.B}, {Text("title")}, {Text("body")}",
                new Intent(Intent.ActionMain, extras: parameters));
        }
    }

    public class FirebasePushNotificationResponseEventArgs : EventArgs
    {
        public FirebasePushNotificationResponseEventArgs(IDictionary<string, object> data) => Data = data;

        public IDictionary<string, object> Data { get; }
    }

    public static class CrossFirebasePushNotification
    {
        public static FirebasePushNotificationManager Current => Phone.Current.Push;
    }

    public class FirebasePushNotificationManager
    {
        public static int IconResource { get; set; }
        public static Android.Graphics.Color Color { get; set; }
        public static string DefaultNotificationChannelId { get; set; }
        public static string DefaultNotificationChannelName { get; set; }
        public static NotificationImportance DefaultNotificationChannelImportance { get; set; }

        readonly HashSet<string> topics = new();
        internal string Channel;

        public string Token { get; private set; }
        public IPushNotificationHandler NotificationHandler { get; set; }
        public event EventHandler<FirebasePushNotificationResponseEventArgs> OnNotificationOpened;

        public static void Initialize(Context context, bool resetToken, bool createDefaultNotificationChannel = true, bool autoRegistration = true)
        {
            var current = CrossFirebasePushNotification.Current;
            // Notification channels exist from API 26.
            if (createDefaultNotificationChannel && (int)Android.OS.Build.VERSION.SdkInt >= 26)
                current.Channel = DefaultNotificationChannelId;
            // A new token is made on every call whatever resetToken says, and autoRegistration is
            // ignored; the plugin itself keeps the existing token unless resetToken is true.
            current.Token = Guid.NewGuid().ToString("N");
            Phone.Current.Print("firebase: token " + current.Token);
        }

        public static void ProcessIntent(Activity activity, Intent intent)
        {
            if (intent?.Extras?.Count > 0)
                CrossFirebasePushNotification.Current.OnNotificationOpened?.Invoke(CrossFirebasePushNotification.Current, new FirebasePushNotificationResponseEventArgs(intent.Extras));
        }

        public void Subscribe(string[] topics)
        {
            foreach (var topic in topics)
                Subscribe(topic);
        }

        public void Subscribe(string topic)
        {
            // Topics stay in this set on the phone and nothing sends them anywhere, unlike the
            // plugin, which subscribes the device with Firebase Cloud Messaging.
            lock (topics)
                topics.Add(topic);
            Phone.Current.Print("firebase: subscribed " + topic);
        }

        public void Unsubscribe(string topic)
        {
            lock (topics)
                topics.Remove(topic);
            Phone.Current.Print("firebase: unsubscribed " + topic);
        }
    }
}
