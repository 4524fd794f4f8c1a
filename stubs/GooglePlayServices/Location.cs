// Stand-in for Google Play services location: the location settings check answers from the phone, and the
// resolution asks the person on the phone to turn location on.
using Android.App;
using Android.Gms.Common.Apis;
using Stubs;

namespace Android.Gms.Location
{
    public class LocationRequest
    {
        public const int PriorityHighAccuracy = 100;

        public int Priority { get; private set; }

        public LocationRequest SetPriority(int priority)
        {
            Priority = priority;
            return this;
        }
    }

    public class LocationSettingsRequest
    {
        public class Builder
        {
            public Builder AddLocationRequest(LocationRequest request) => this;

            public LocationSettingsRequest Build() => new LocationSettingsRequest();
        }
    }

    public class LocationSettingsResponse { }

    public class SettingsClient
    {
        /// <summary>
        /// The request is never read, so only whether location is on decides; Play services checks
        /// the settings that the request asks for.
        /// </summary>
        public Task<LocationSettingsResponse> CheckLocationSettingsAsync(LocationSettingsRequest request) => Phone.Current.LocationOn
            ? Task.FromResult(new LocationSettingsResponse())
            : Task.FromException<LocationSettingsResponse>(new ResolvableApiException());
    }

    public static class LocationServices
    {
        public static SettingsClient GetSettingsClient(Activity activity) => new SettingsClient();
    }
}

namespace Android.Gms.Common.Apis
{
    public static class CommonStatusCodes
    {
        public const int ResolutionRequired = 6;
    }

    public class ApiException : Exception
    {
        public ApiException(int statusCode) => StatusCode = statusCode;

        public int StatusCode { get; }
    }

    public class ResolvableApiException : ApiException
    {
        public ResolvableApiException() : base(CommonStatusCodes.ResolutionRequired) { }

        public void StartResolutionForResult(Activity activity, int requestCode) =>
            Phone.Current.Ask("Turn on device location?", yes =>
            {
                Phone.Current.LocationOn |= yes;
                activity.ActivityResult(requestCode, yes ? Result.Ok : Result.Canceled, null);
            });
    }
}
