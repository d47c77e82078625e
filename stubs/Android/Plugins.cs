// Stand-in for Plugin.Battery, Plugin.Geolocator and Plugin.CurrentActivity: battery and position values
// set by the device program; the position request honours its timeout and the location permission.
namespace Plugin.Battery.Abstractions
{
    using System;

    /// <summary>
    /// Only Charging and Discharging exist in this stub; the plugin's enum also has Full,
    /// NotCharging and Unknown.
    /// </summary>
    public enum BatteryStatus { Charging = 0, Discharging }

    public interface IBattery : IDisposable
    {
        int RemainingChargePercent { get; }
        BatteryStatus Status { get; }
    }
}

namespace Plugin.Battery
{
    using Plugin.Battery.Abstractions;

    public static class CrossBattery
    {
        public static IBattery Current { get; } = new Battery();

        /// <summary>The charge the device reports (default 100).</summary>
        public static int DeviceChargePercent { get; set; } = 100;

        /// <summary>The charging state the device reports (default Discharging).</summary>
        public static BatteryStatus DeviceStatus { get; set; } = BatteryStatus.Discharging;

        private sealed class Battery : Java.Lang.Object, IBattery
        {
            public int RemainingChargePercent => DeviceChargePercent;
            public BatteryStatus Status => DeviceStatus;
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public enum GeolocationError { PositionUnavailable = 0, Unauthorized = 1 }

    public class GeolocationException : Exception
    {
        public GeolocationException(GeolocationError error) : base("A geolocation error occured: " + error) { this.Error = error; }

        public GeolocationError Error { get; }
    }

    public class Position
    {
        public Position(double latitude, double longitude)
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false);
    }
}

namespace Plugin.Geolocator
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Android;
    using Android.App;
    using Plugin.Geolocator.Abstractions;

    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new Geolocator();

        /// <summary>Where the device is; null = location off (no position available).</summary>
        public static Position DevicePosition { get; set; }

        /// <summary>How long the device takes to get a fix.</summary>
        public static TimeSpan DeviceFixDelay { get; set; } = TimeSpan.Zero;

        private sealed class Geolocator : IGeolocator
        {
            public double DesiredAccuracy { get; set; } = 100;

            /// <summary>No permission: Unauthorized; location off: PositionUnavailable; no fix within the timeout (or cancelled): TaskCanceledException.</summary>
            public async Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
            {
                if (!ActivityHost.IsPermissionGranted(Manifest.Permission.AccessFineLocation) && !ActivityHost.IsPermissionGranted(Manifest.Permission.AccessCoarseLocation))
                {
                    throw new GeolocationException(GeolocationError.Unauthorized);
                }

                Position position = DevicePosition;
                if (position == null)
                {
                    throw new GeolocationException(GeolocationError.PositionUnavailable);
                }

                using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(token ?? CancellationToken.None))
                {
                    // The stub ignores DesiredAccuracy and includeHeading. The plugin uses
                    // DesiredAccuracy to choose how precise a fix it asks for.
                    if (timeout.HasValue && timeout.Value < DeviceFixDelay)
                    {
                        cancel.CancelAfter(timeout.Value);
                    }

                    await Task.Delay(DeviceFixDelay, cancel.Token).ConfigureAwait(false);
                    cancel.Token.ThrowIfCancellationRequested();
                }

                return new Position(position.Latitude, position.Longitude);
            }
        }
    }
}

namespace Plugin.CurrentActivity
{
    using Android.App;
    using Android.OS;

    public interface ICurrentActivity
    {
        void Init(Activity activity, Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivity();

        private sealed class CurrentActivity : ICurrentActivity
        {
            /// <summary>
            /// The stub records nothing. The plugin's Init stores the activity and tracks later
            /// activities through lifecycle callbacks.
            /// </summary>
            public void Init(Activity activity, Bundle bundle) { }
        }
    }
}
