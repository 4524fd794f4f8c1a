// Stand-in for AndroidX Core: permission checks answer from the phone, and a request asks the person on the phone.
using Android.App;
using Android.Content;
using Android.Content.PM;
using Stubs;

namespace AndroidX.Core.Content
{
    public class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            Phone.Current.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            Phone.Current.Ask("Allow " + string.Join(", ", permissions) + "?", yes =>
            {
                if (yes)
                    Phone.Current.Granted.UnionWith(permissions);
                activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(_ => yes ? Permission.Granted : Permission.Denied).ToArray());
            });
    }
}
