// Replaces the outside library Racelogic.Geodetics: positions on the WGS84 ellipsoid, and points
// north, east and down of a reference.
namespace Racelogic.Geodetics
{
    using System;

    public struct Geodetic
    {
        // Degrees, degrees and metres.
        internal readonly double Latitude;

        internal readonly double Longitude;

        internal readonly double Altitude;

        private Geodetic(double latitude, double longitude, double altitude)
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
            this.Altitude = altitude;
        }

        public static Geodetic FromDegrees(double latitude, double longitude, double altitude) => new Geodetic(latitude, longitude, altitude);

        /// <summary>
        /// This point north, east and down of the reference, in metres.
        /// </summary>
        public LocalTangentPlane ToNed(ref Geodetic reference)
        {
            // A flat-earth step: over the few kilometres of a test lane the WGS84 radii of
            // curvature at the reference are close enough.
            const double SemiMajorAxis = 6378137.0;
            const double EccentricitySquare = 6.69437999014e-3;
            var latitude = reference.Latitude * Math.PI / 180;
            var w = 1 - EccentricitySquare * Math.Sin(latitude) * Math.Sin(latitude);
            var meridianRadius = SemiMajorAxis * (1 - EccentricitySquare) / (w * Math.Sqrt(w));
            var primeVerticalRadius = SemiMajorAxis / Math.Sqrt(w);

            return new LocalTangentPlane(
                (this.Latitude - reference.Latitude) * Math.PI / 180 * (meridianRadius + reference.Altitude),
                (this.Longitude - reference.Longitude) * Math.PI / 180 * (primeVerticalRadius + reference.Altitude) * Math.Cos(latitude),
                reference.Altitude - this.Altitude);
        }
    }

    public struct LocalTangentPlane
    {
        public LocalTangentPlane(double north, double east, double down)
        {
            this.North = north;
            this.East = east;
            this.Down = down;
        }

        public double North { get; }

        public double East { get; }

        public double Down { get; }

        public double Distance2DFrom(ref LocalTangentPlane other)
        {
            var north = this.North - other.North;
            var east = this.East - other.East;
            return Math.Sqrt(north * north + east * east);
        }
    }
}
