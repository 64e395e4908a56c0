// Stand-in for the Flux CAD kernel (outside library): 2D and 3D bounding boxes.
using System.Globalization;

namespace Flux.API;

/// <summary>Axis-aligned box; the kernel keeps its coordinates as floats.</summary>
public readonly struct Bound2
{
	/// <summary>Box of two corners given in any order; +∞..-∞ (as in Empty) stays empty.</summary>
	public Bound2(double x1, double y1, double x2, double y2)
	{
		(XMin, XMax) = Order(x1, x2);
		(YMin, YMax) = Order(y1, y2);
	}

	public Bound2(IEnumerable<Point2> pts) : this(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity)
	{
		foreach (var p in pts)
			(XMin, YMin, XMax, YMax) = ((float)Math.Min(XMin, p.X), (float)Math.Min(YMin, p.Y), (float)Math.Max(XMax, p.X), (float)Math.Max(YMax, p.Y));
	}

	public Bound2(IEnumerable<Bound2> bounds) : this(bounds.Where(b => !b.IsEmpty).SelectMany(b => new[] { new Point2(b.XMin, b.YMin), new Point2(b.XMax, b.YMax) })) { }

	public static readonly Bound2 Empty = new(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);

	public float XMin { get; }
	public float YMin { get; }
	public float XMax { get; }
	public float YMax { get; }
	public float Width => XMax - XMin;
	public float Height => YMax - YMin;
	public bool IsEmpty => XMin > XMax || YMin > YMax;

	public bool Contains(Point2 p) => p.X >= XMin && p.X <= XMax && p.Y >= YMin && p.Y <= YMax;

	/// <summary>The box scaled by factor f about its centre.</summary>
	public Bound2 InflatedF(double f)
	{
		if (IsEmpty) return this;
		double dx = Width * (f - 1) / 2, dy = Height * (f - 1) / 2;
		return new(XMin - dx, YMin - dy, XMax + dx, YMax + dy);
	}

	internal static (float, float) Order(double a, double b) =>
		a > b && double.IsFinite(a) && double.IsFinite(b) ? ((float)b, (float)a) : ((float)a, (float)b);
}

/// <summary>Axis-aligned 3D box; coordinates kept as floats like Bound2.</summary>
public readonly struct Bound3
{
	public Bound3(double x1, double y1, double z1, double x2, double y2, double z2)
	{
		(XMin, XMax) = Bound2.Order(x1, x2);
		(YMin, YMax) = Bound2.Order(y1, y2);
		(ZMin, ZMax) = Bound2.Order(z1, z2);
	}

	/// <summary>Reads the text form written by ToString: "xmin,ymin,zmin,xmax,ymax,zmax".</summary>
	public Bound3(string s) : this(Parse(s, 0), Parse(s, 1), Parse(s, 2), Parse(s, 3), Parse(s, 4), Parse(s, 5)) { }

	public float XMin { get; }
	public float YMin { get; }
	public float ZMin { get; }
	public float XMax { get; }
	public float YMax { get; }
	public float ZMax { get; }
	public DRange YSpan => new(YMin, YMax);
	public DRange ZSpan => new(ZMin, ZMax);

	public override string ToString() => string.Join(",", new[] { XMin, YMin, ZMin, XMax, YMax, ZMax }.Select(a => PMath.ToS(a, 6)));

	static double Parse(string s, int n) => double.Parse(s.Split(',')[n], CultureInfo.InvariantCulture);
}
