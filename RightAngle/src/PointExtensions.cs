/*
 * Gives the WPF Point counterparts of the Flux point helpers: angles, distances, side-of-line
 * tests and rotations. It also converts a Point back into a Flux Point2.
 */
using flux = Flux.API;
using System;
using System.Windows;

namespace RightAngle
{
	public static class PointExtensions
	{
		public static double AngleTo(this Point a, Point b)
		{
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            if (dx != 0 || dy != 0)
            {
                var res = Math.Atan2(dy, dx);
                // Maps -π to π so a point straight to the left always reads π. Coincident points
                // fall through to 0.
                if (res.EQ(-Math.PI))
                    res = Math.PI;
                return res;
            }
            else
                return 0;
        }

        public static double DistTo(this Point a, Point b)
		{
			var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public static double DistToSq(this Point a, Point b)
		{
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

		public static bool LeftOf(this Point p, Point a, Point b)
		{
			// A positive cross product means p is counter-clockwise of the line from a to b, and
			// near-zero values within 1e-6 also count as left.
			var aCross = (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);
			return aCross > -1e-6;
		}

		public static Point RadialMove(this Point pt, double radius, double theta)
		{
			return new Point(
				pt.X + radius * Math.Cos(theta),
				pt.Y + radius * Math.Sin(theta));
		}

		/// <summary>
		/// Rotates about the origin by angle in radians.
		/// </summary>
		public static Point Rotate(this Point pt, double angle)
		{
			var cos = Math.Cos(angle);
			var sin = Math.Sin(angle);
			return new Point(pt.X * cos - pt.Y * sin, pt.X * sin + pt.Y * cos);
		}

		/// <summary>
		/// Expects sin before cos, matching the Flux Point2 overload.
		/// </summary>
		public static Point Rotate(this Point pt, double sin, double cos)
		{
			return new Point(pt.X * cos - pt.Y * sin, pt.X * sin + pt.Y * cos);
		}

        public static flux.Point2 ToPoint2(this Point p)
        {
            return new flux.Point2(p.X, p.Y);
        }
    }
}
