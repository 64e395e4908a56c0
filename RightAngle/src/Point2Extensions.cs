/*
 * Gives plane geometry helpers for Flux points: direction angles, distances, side-of-line tests,
 * rotation, midpoints and the nearest point on a segment. DistToLineSeg combines SnapToLineSeg
 * with DistTo. All angles are in radians.
 */
using flux = Flux.API;
using System;
using System.Windows;

namespace RightAngle
{
	public static class Point2Extensions
	{
		/// <summary>
		/// Atan2 returns values from -π to π, and -π is mapped to π. So a point straight to the
		/// left gives π whatever the sign of a zero dy. Coincident points return 0.
		/// </summary>
		public static double AngleTo(this flux.Point2 a, flux.Point2 b)
		{
			// CCW from horizontal
			var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            if (dx != 0 || dy != 0)
            {
                var res = Math.Atan2(dy, dx);
                if (res.EQ(-Math.PI))
                    res = Math.PI;
                return res;
            }
            else
                return 0;
        }

        public static double DistTo(this flux.Point2 a, flux.Point2 b)
		{
			var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

		/// <summary>
		/// Avoids the square root for callers that only compare distances.
		/// </summary>
		public static double DistToSq(this flux.Point2 a, flux.Point2 b)
		{
			var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        public static double DistToLineSeg(this flux.Point2 p, flux.Point2 a, flux.Point2 b)
        {
            var snap = p.SnapToLineSeg(a, b);
            return p.DistTo(snap);
        }

        // See p 265, The Visualization Toolkit (VTK)
        public static bool LeftOf(this flux.Point2 p, flux.Point2 a, flux.Point2 b)
		{
			// The cross product of (b - a) and (p - a) is positive when p lies counter-clockwise
			// of the line from a to b. For example, a(0,0), b(1,0), p(0.5,1) gives 1 and returns
			// true.
			var aCross = (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);
			// The -1e-6 tolerance counts points on the line, or a hair to its other side, as left.
			return aCross > -1e-6;
		}

		public static flux.Point2 Midpoint(this flux.Point2 a, flux.Point2 b)
		{
			return new flux.Point2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
		}

		/// <summary>
		/// Moves the point by radius in direction theta, measured from the positive x axis.
		/// </summary>
		public static flux.Point2 RadialMove(this flux.Point2 pt, double radius, double theta)
		{
            return new flux.Point2(
				pt.X + radius * Math.Cos(theta),
				pt.Y + radius * Math.Sin(theta));
        }

		/// <summary>
		/// Rotates about the origin by angle, taking +x towards +y.
		/// </summary>
		public static flux.Point2 Rotate(this flux.Point2 pt, double angle)
		{
			var cos = Math.Cos(angle);
			var sin = Math.Sin(angle);
            return new flux.Point2(pt.X * cos - pt.Y * sin, pt.X * sin + pt.Y * cos);
		}

		public static flux.Point2 Rotate(this flux.Point2 pt, flux.Point2 cen, double angle)
		{
			var d = new flux.Point2(pt.X - cen.X, pt.Y - cen.Y);
			d = d.Rotate(angle);
			return new flux.Point2(d.X + cen.X, d.Y + cen.Y);
		}

		// Precalculated sin and cos
		public static flux.Point2 Rotate(this flux.Point2 pt, double sin, double cos)
		{
			return new flux.Point2(pt.X * cos - pt.Y * sin, pt.X * sin + pt.Y * cos);
		}

		public static flux.Point2 SnapToLineSeg(this flux.Point2 p, flux.Point2 a, flux.Point2 b)
		{
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
			// Holds the reciprocal of the squared segment length, which becomes infinite when a
			// equals b.
			var dotSq = 1.0 / (dx * dx + dy * dy);

			// Degenerate segment
			if (double.IsInfinity(dotSq))
				return a;

			// t is where p projects along a to b, with 0 at a and 1 at b. For a(0,0), b(10,0),
			// p(4,3), t is 0.4 and the result is (4,0). For p(-2,5), t is -0.2, so the result is
			// clamped to a.
			var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) * dotSq;

			if (t < 0)
				return a;
			else if (t > 1)
				return b;
			else
				return new flux.Point2(a.X + t * dx, a.Y + t * dy);
		}

		public static Point ToPoint(this flux.Point2 pt)
		{
			return new Point(pt.X, pt.Y);
		}
	}
}
