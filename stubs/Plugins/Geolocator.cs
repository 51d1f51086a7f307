// Stands in for Plugin.Geolocator (+ .Abstractions): the phone's GPS, setting PHONE_GPS ("lat,lon,alt" in
// invariant culture, default "48.8566,2.3522,35"; "off" = GPS switched off).
using System;
using System.Globalization;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }

        bool IsGeolocationEnabled { get; }

        Task<Position> GetPositionAsync(TimeSpan? timeout = null);
    }

    public class Position
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Altitude { get; set; }
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new GeolocatorImplementation();
    }

    class GeolocatorImplementation : IGeolocator
    {
        public double DesiredAccuracy { get; set; } = 100;

        public bool IsGeolocationEnabled
        {
            get { return !string.Equals(Gps().Trim(), "off", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The timeout is ignored and the position comes back at once from the setting, unlike
        /// Plugin.Geolocator, which waits for a fix and gives up after the timeout; DesiredAccuracy
        /// is stored but has no effect here.
        /// </summary>
        public Task<Position> GetPositionAsync(TimeSpan? timeout = null)
        {
            if (!IsGeolocationEnabled)
            {
                throw new InvalidOperationException("Position unavailable: the GPS is switched off");
            }
            var fix = Gps().Split(',');
            return Task.FromResult(new Position
            {
                Latitude = double.Parse(fix[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(fix[1], CultureInfo.InvariantCulture),
                Altitude = double.Parse(fix[2], CultureInfo.InvariantCulture)
            });
        }

        static string Gps()
        {
            var gps = Environment.GetEnvironmentVariable("PHONE_GPS");
            return string.IsNullOrEmpty(gps) ? "48.8566,2.3522,35" : gps;
        }
    }
}
