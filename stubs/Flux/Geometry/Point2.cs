// Stand-in for the Flux CAD kernel (outside library): 2D point and 2D vector.
namespace Flux.API;

public readonly struct Point2
{
	public Point2(double x, double y) { X = x; Y = y; }

	public double X { get; }
	public double Y { get; }

	public static readonly Point2 Zero = new(0, 0);
	/// <summary>The "no point" value (both coordinates NaN).</summary>
	public static readonly Point2 Nil = new(double.NaN, double.NaN);

	public bool EQ(Point2 p) => Math.Abs(X - p.X) < PMath.Epsilon && Math.Abs(Y - p.Y) < PMath.Epsilon;

	/// <summary>Where this point projects on the line a-b: 0 at a, 1 at b.</summary>
	public double LieOn(Point2 a, Point2 b)
	{
		Vector2 d = b - a, v = this - a;
		return (v.X * d.X + v.Y * d.Y) / (d.X * d.X + d.Y * d.Y);
	}

	public string ToS(int decimals) => $"{PMath.ToS(X, decimals)},{PMath.ToS(Y, decimals)}";

	public static Point2 operator *(Point2 p, double f) => new(p.X * f, p.Y * f);
	public static Point2 operator *(Point2 p, Matrix2 m) =>
		new(p.X * m.M11 + p.Y * m.M21 + m.DX, p.X * m.M12 + p.Y * m.M22 + m.DY);
	public static Point2 operator +(Point2 p, Vector2 v) => new(p.X + v.X, p.Y + v.Y);
	public static Vector2 operator -(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);
}

public readonly struct Vector2
{
	public Vector2(double x, double y) { X = x; Y = y; }

	public double X { get; }
	public double Y { get; }

	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
}
