// Stand-in for the Flux CAD kernel (outside library): 3D point and 3D vector.
namespace Flux.API;

public readonly struct Point3
{
	public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }

	public double X { get; }
	public double Y { get; }
	public double Z { get; }

	public bool EQ(Point3 p) => Math.Abs(X - p.X) < PMath.Epsilon && Math.Abs(Y - p.Y) < PMath.Epsilon && Math.Abs(Z - p.Z) < PMath.Epsilon;

	public string ToS(int decimals) => $"{PMath.ToS(X, decimals)},{PMath.ToS(Y, decimals)},{PMath.ToS(Z, decimals)}";

	public static Point3 operator *(Point3 p, double f) => new(p.X * f, p.Y * f, p.Z * f);
}

public readonly struct Vector3
{
	public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }

	public double X { get; }
	public double Y { get; }
	public double Z { get; }

	public override string ToString() => $"{PMath.ToS(X, 6)},{PMath.ToS(Y, 6)},{PMath.ToS(Z, 6)}";
}
