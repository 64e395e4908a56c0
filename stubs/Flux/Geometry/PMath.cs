// Stand-in for the Flux CAD kernel (outside library): math constants and the static helper classes.
using System.Globalization;

namespace Flux.API;

public static class PMath
{
	public const double TwoPI = 2 * Math.PI;
	/// <summary>Tolerance for comparing coordinates.</summary>
	internal const double Epsilon = 1e-6;

	/// <summary>Rounded, culture-invariant text of a number (what ToS of the geometry types uses).</summary>
	internal static string ToS(double v, int decimals) =>
		Math.Round(v, Math.Clamp(decimals, 0, 15)).ToString(CultureInfo.InvariantCulture);

	/// <summary>Angle brought into [0, 2π).</summary>
	internal static double Norm(double angle)
	{
		angle %= TwoPI;
		return angle < 0 ? angle + TwoPI : angle;
	}
}

/// <summary>Imported with `using static` by the program; none of its members is called.</summary>
public static class Global { }

/// <summary>Imported with `using static` by the program; none of its members is called.</summary>
public static class Globals { }
