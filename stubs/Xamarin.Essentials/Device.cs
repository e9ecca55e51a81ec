// Stand-in for Xamarin.Essentials' device services (display, vibration, launcher, maps,
// geolocation, permissions): what a phone would show or open is printed, the GPS position
// comes from RCLIPOLOG_GPS, and permissions are granted.
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Height of a display.
    /// </summary>
    public readonly struct DisplayInfo
    {
        public DisplayInfo(double height)
        {
            Height = height;
        }

        public double Height { get; }
    }

    /// <summary>
    /// The phone's screen: 1920 pixels high.
    /// </summary>
    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1920);
    }

    /// <summary>
    /// The vibration motor; a text screen cannot vibrate, so nothing happens.
    /// </summary>
    public static class Vibration
    {
        public static void Vibrate(TimeSpan duration)
        {
        }
    }

    /// <summary>
    /// Opens a URI in another app; here it is printed as "OPEN uri".
    /// </summary>
    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Console.Out.WriteLine("OPEN " + uri);
            return Task.CompletedTask;
        }
    }

    public enum NavigationMode { None, Default, Bicycling, Driving, Transit, Walking }

    public class MapLaunchOptions
    {
        public NavigationMode NavigationMode { get; set; }
    }

    /// <summary>
    /// Opens the maps app at a position; here it is printed as "OPEN map lat,long".
    /// </summary>
    public static class Map
    {
        public static Task OpenAsync(Location location, MapLaunchOptions options)
        {
            string text = "OPEN map " + location.Latitude.ToString(CultureInfo.InvariantCulture) + "," + location.Longitude.ToString(CultureInfo.InvariantCulture);
            if (options != null && options.NavigationMode != NavigationMode.None)
                text += " navigation " + options.NavigationMode;
            Console.Out.WriteLine(text);
            return Task.CompletedTask;
        }
    }

    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    /// <summary>
    /// How the position is asked for; the stand-in's position does not depend on it.
    /// </summary>
    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
        }
    }

    /// <summary>
    /// Thrown when a device feature (here the location service) is switched off.
    /// </summary>
    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The GPS: the position is RCLIPOLOG_GPS ("lat,long"); unset means location is off.
    /// </summary>
    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => Fix();

        static Task<Location> Fix()
        {
            string gps = Environment.GetEnvironmentVariable("RCLIPOLOG_GPS");
            string[] parts = string.IsNullOrWhiteSpace(gps) ? new string[0] : gps.Split(',');
            if (parts.Length == 2
                && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                return Task.FromResult(new Location(lat, lon));
            return Task.FromException<Location>(new FeatureNotEnabledException("Location services are not enabled on the device."));
        }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    /// <summary>
    /// Runtime permissions; the phone's user grants every one.
    /// </summary>
    public static class Permissions
    {
        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);

            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
        }

        public class Camera : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().RequestAsync();
    }
}
