// Stand-in for the Flux CAD/bend-technology kernel (outside library): bend allowance arithmetic (K-factor, bend deduction).
namespace Flux;

/// <summary>Bend allowance arithmetic. Angles in radians; bendAngle is the supplement of the included angle.</summary>
public static class Geo
{
	/// <summary>Bend deduction: BD = 2(R+T)·tan(a/2) - a(R+kT).</summary>
	public static double GetBendDeduction(double radius, double bendAngle, double thickness, double kFactor) =>
		2 * (radius + thickness) * Math.Tan(bendAngle / 2) - bendAngle * (radius + kFactor * thickness);

	/// <summary>The K-factor that gives the deduction: k = ((2(R+T)·tan(a/2) - BD)/a - R)/T, kept within 0..1 when clamp.</summary>
	public static double GetKFactor(double radius, double bendAngle, double thickness, double deduction, bool clamp = true)
	{
		double k = ((2 * (radius + thickness) * Math.Tan(bendAngle / 2) - deduction) / bendAngle - radius) / thickness;
		return clamp ? Math.Clamp(k, 0, 1) : k;
	}
}
