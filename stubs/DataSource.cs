// Replaces the outside library Racelogic.DataSource: how a time is shown, and a position class that
// converts to and from Racelogic.Geodetics.Geodetic.
namespace Racelogic.DataSource
{
    using System;
    using System.Globalization;

    using Racelogic.Core;

    public enum TimeUnit
    {
        Seconds,
        Microseconds
    }

    public struct TimeSeconds
    {
        private readonly double seconds;

        public TimeSeconds(double seconds)
        {
            this.seconds = seconds;
        }

        /// <summary>
        /// Days, hours and minutes, then the seconds: 119000 s is "01:09:03:20.00".
        /// </summary>
        public string ToString(TimeUnit unit)
        {
            var format = unit == TimeUnit.Microseconds ? "0.000000" : FormatOptions.Instance.Time.Format;

            // Rounded first, so 59.999 s with two decimals becomes the next minute, not "60.00".
            var point = format.IndexOf('.');
            var total = Math.Round(this.seconds, point < 0 ? 0 : format.Length - point - 1);
            var days = Math.Floor(total / 86400);
            var hours = Math.Floor((total - days * 86400) / 3600);
            var minutes = Math.Floor((total - days * 86400 - hours * 3600) / 60);
            var rest = total - days * 86400 - hours * 3600 - minutes * 60;

            // The seconds take two digits, as the other fields do.
            return $"{days:00}:{hours:00}:{minutes:00}:{(rest < 10 ? "0" : "")}{rest.ToString(format, CultureInfo.InvariantCulture)}";
        }
    }

    public class Geodetic
    {
        // Degrees, degrees and metres.
        private readonly double latitude;

        private readonly double longitude;

        private readonly double altitude;

        private Geodetic(double latitude, double longitude, double altitude)
        {
            this.latitude = latitude;
            this.longitude = longitude;
            this.altitude = altitude;
        }

        public static explicit operator Geodetic(Geodetics.Geodetic position) => new Geodetic(position.Latitude, position.Longitude, position.Altitude);

        public static explicit operator Geodetics.Geodetic(Geodetic position) => Geodetics.Geodetic.FromDegrees(position.latitude, position.longitude, position.altitude);
    }
}
