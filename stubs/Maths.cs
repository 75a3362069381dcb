// Replaces the outside library Racelogic.Maths: smoothing, comparison with a tolerance, headings and
// the distance from a point to a line.
namespace Racelogic.Maths
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public enum ValueIs
    {
        Less,
        Equal,
        Greater
    }

    public struct Point
    {
        internal readonly double X;

        internal readonly double Y;

        public Point(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }
    }

    public static class Maths
    {
        /// <summary>
        /// Each value becomes the mean of the window centred on it. Near the ends the window holds
        /// only the values there are, so the list keeps its length.
        /// </summary>
        public static List<double> WindowSmooth(List<double> values, int window)
        {
            var result = new List<double>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                var first = Math.Max(0, i - window / 2);
                var last = Math.Min(values.Count - 1, i + window / 2);
                result.Add(values.GetRange(first, last - first + 1).Average());
            }

            return result;
        }

        public static ValueIs Compare(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance ? ValueIs.Equal : a < b ? ValueIs.Less : ValueIs.Greater;

        /// <summary>
        /// The heading from point 1 to point 2, in degrees clockwise from north, 0 up to 360.
        /// </summary>
        public static double CalculateAngle(double east1, double north1, double east2, double north2)
        {
            var angle = Math.Atan2(east2 - east1, north2 - north1) * 180 / Math.PI;
            return angle < 0 ? angle + 360 : angle;
        }
    }

    public static class Geometry
    {
        /// <summary>
        /// The square of the distance from the point to the nearest point of the line. fraction
        /// tells where that nearest point lies: 0 at start, 1 at end; off the segment only when the
        /// line is taken as infinite.
        /// </summary>
        public static double GetDistanceSquareBetweenPointAndLineSegment(Point point, Point start, Point end, bool infiniteLine, out double fraction)
        {
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var lengthSquare = dx * dx + dy * dy;

            // A line of no length is its start point.
            fraction = lengthSquare == 0 ? 0 : ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquare;
            if (!infiniteLine)
            {
                fraction = Math.Max(0, Math.Min(1, fraction));
            }

            var x = start.X + fraction * dx - point.X;
            var y = start.Y + fraction * dy - point.Y;
            return x * x + y * y;
        }
    }
}
