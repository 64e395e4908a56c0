// Stand-in for the Flux CAD kernel (outside library): closed range of doubles.
namespace Flux.API;

public readonly struct DRange
{
	/// <summary>Range between a and b, given in any order.</summary>
	public DRange(double a, double b) { Min = Math.Min(a, b); Max = Math.Max(a, b); }

	public double Min { get; }
	public double Max { get; }

	public bool Contains(double v) => v >= Min && v <= Max;

	/// <summary>True when the two ranges share a length (touching ends do not count).</summary>
	public bool Overlaps(DRange r) => OverlapDist(r) > 0;

	/// <summary>Length shared by the two ranges (0 when apart).</summary>
	public double OverlapDist(DRange r) => Math.Max(0, Math.Min(Max, r.Max) - Math.Max(Min, r.Min));
}
