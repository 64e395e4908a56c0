// Stand-in for the Flux CAD kernel (outside library): one segment (line or arc) of a Pline.
namespace Flux.API;

/// <summary>
/// A line from A to B, or an arc about Center turning by Sweep radians (positive is counter-clockwise;
/// ±2π with A = B is a full circle). Sweep 0 is a line.
/// </summary>
public readonly struct Segment
{
	internal Segment(Point2 a, Point2 b, Point2 center, double sweep)
	{
		A = a; B = b; Center = center; Sweep = sweep;
	}

	public Point2 A { get; }
	public Point2 B { get; }
	public Point2 Center { get; }
	internal double Sweep { get; }

	public bool IsCurved => Sweep != 0;
	public bool IsCircle => Math.Abs(Sweep) >= PMath.TwoPI - PMath.Epsilon;
	public bool IsMajorArc => Math.Abs(Sweep) > Math.PI;
	public bool IsCCW => Sweep > 0;
	internal double Radius => IsCurved ? Dist(Center, A) : 0;
	public double Length => IsCurved ? Math.Abs(Sweep) * Radius : Dist(A, B);

	public Point2 GetPointAt(double lie)
	{
		if (!IsCurved) return new(A.X + (B.X - A.X) * lie, A.Y + (B.Y - A.Y) * lie);
		double ang = Angle(Center, A) + Sweep * lie, r = Radius;
		return new(Center.X + r * Math.Cos(ang), Center.Y + r * Math.Sin(ang));
	}

	/// <summary>Direction of travel (radians, in (-π, π]) at the given lie.</summary>
	public double GetSlopeAt(double lie)
	{
		double ang = IsCurved ? Angle(Center, A) + Sweep * lie + (IsCCW ? Math.PI / 2 : -Math.PI / 2) : Angle(A, B);
		ang = PMath.Norm(ang);
		return ang > Math.PI ? ang - PMath.TwoPI : ang;
	}

	/// <summary>Where p lies along the segment: 0 at A, 1 at B (an arc goes by angle about Center).</summary>
	public double GetLie(Point2 p)
	{
		if (!IsCurved) return p.LieOn(A, B);
		double d = PMath.Norm(IsCCW ? Angle(Center, p) - Angle(Center, A) : Angle(Center, A) - Angle(Center, p));
		// Points just before A count as a little below 0 rather than near a full turn.
		if (d > Math.PI + Math.Abs(Sweep) / 2) d -= PMath.TwoPI;
		return d / Math.Abs(Sweep);
	}

	/// <summary>Distance from p to the nearest point of the segment.</summary>
	internal double DistTo(Point2 p)
	{
		double lie = GetLie(p);
		if (lie <= 0) return Dist(p, A);
		if (lie >= 1) return Dist(p, B);
		return IsCurved ? Math.Abs(Dist(p, Center) - Radius) : Dist(p, GetPointAt(lie));
	}

	public static Segment operator *(Segment s, Matrix2 m) =>
		new(s.A * m, s.B * m, s.IsCurved ? s.Center * m : Point2.Nil, m.Determinant < 0 ? -s.Sweep : s.Sweep);

	internal static double Angle(Point2 from, Point2 to) => Math.Atan2(to.Y - from.Y, to.X - from.X);
	internal static double Dist(Point2 a, Point2 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
