using Plugin.FirebasePushNotification;

namespace Ixlerex.Droid
{
    // Shows push messages as the push library does, with the icon, colour and channel that MainApplication sets.
    public class PushNotificationHandler : DefaultPushNotificationHandler
    {
    }
}
