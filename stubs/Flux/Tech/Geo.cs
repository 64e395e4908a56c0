// Stand-in for the Flux CAD/bend-technology kernel (outside library): the K-factor from a bend deduction.
namespace Flux;

/// <summary>Bend allowance arithmetic. Angles in radians; bendAngle is the supplement of the included angle.</summary>
public static class Geo
{
	/// <summary>The K-factor that gives the deduction BD = 2(R+T)·tan(a/2) - a(R+kT): k = ((2(R+T)·tan(a/2) - BD)/a - R)/T, kept within 0..1.</summary>
	public static double GetKFactor(double radius, double bendAngle, double thickness, double deduction) =>
		Math.Clamp(((2 * (radius + thickness) * Math.Tan(bendAngle / 2) - deduction) / bendAngle - radius) / thickness, 0, 1);
}
