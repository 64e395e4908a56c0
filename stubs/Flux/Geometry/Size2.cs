// Stand-in for the Flux CAD kernel (outside library): 2D and 3D extents.
namespace Flux.API;

public readonly struct Size2
{
	public Size2(double x, double y) { X = x; Y = y; }

	public double X { get; }
	public double Y { get; }

	public string ToS(int decimals) => $"{PMath.ToS(X, decimals)} x {PMath.ToS(Y, decimals)}";

	public static Size2 operator *(Size2 s, double f) => new(s.X * f, s.Y * f);
}

public readonly struct Size3
{
	public Size3(double x, double y, double z) { X = x; Y = y; Z = z; }

	public double X { get; }
	public double Y { get; }
	public double Z { get; }
}
