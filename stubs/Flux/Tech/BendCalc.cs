// Stand-in for the Flux CAD/bend-technology kernel (outside library): air-bend calculation (force, stroke, radius, deduction).
namespace Flux.API;

/// <summary>The sheet being bent.</summary>
public class Workpiece
{
	public Workpiece(Material material, string matlName, Guid guid, double thickness)
	{
		Material = material;
		MatlName = matlName;
		Guid = guid;
		Thickness = thickness;
	}

	public Material Material { get; }
	public string MatlName { get; }
	public Guid Guid { get; }
	public double Thickness { get; }
}

/// <summary>The bend and the tools it is made with. The bend angle (the interior angle) in radians, tool angles in degrees.</summary>
public class ToolSet
{
	public ToolSet(double bendLength, double angle, double punchR, double punchLInterlockA, double vWidth, double dieR,
		double dieLInterlockA, double getdieVWlAngle = 0, double getdieVWrAngle = 0)
	{
		BendLength = bendLength;
		Angle = angle;
		PunchRadius = punchR;
		PunchAngle = punchLInterlockA;
		VWidth = vWidth;
		DieRadius = dieR;
		DieAngle = dieLInterlockA;
	}

	public double BendLength { get; }
	public double Angle { get; }
	public double PunchRadius { get; }
	public double PunchAngle { get; }
	public double VWidth { get; }
	public double DieRadius { get; }
	public double DieAngle { get; }
}

/// <summary>Results of a bend calculation. Force in kN, lengths in mm, springback in degrees.</summary>
public class BendStaples
{
	public float Force { get; init; }
	public double BendStroke { get; init; }
	public double ActualRadius { get; init; }
	public double Deduction { get; init; }
	public double SpringbackD { get; init; }
	/// <summary>The force comes from the DIN 6935 air-bend formula.</summary>
	public bool DINFormula { get; init; }
}

/// <summary>The air-bend calculator of a machine.</summary>
public class BendCalc
{
	internal BendCalc(BendMachine machine) => Machine = machine;

	public BendMachine Machine { get; }

	/// <summary>
	/// Air bending in a V die: force F = 1.33·Rm·L·t²/V (DIN 6935), inner radius the larger of the punch radius and
	/// V/6.4 (the free-bend radius of steel), punch stroke below the die top where the legs
	/// meet at the interior angle, bend deduction from the K-factor of the material, springback from its springback factor.
	/// </summary>
	public BendStaples GetBendStaples(Workpiece wp, ToolSet ts, EBendKind kind = EBendKind.Air)
	{
		double t = wp.Thickness, v = ts.VWidth, L = ts.BendLength;
		double rm = (wp.Material?.Tensile ?? 0) / 10 * 9.80665;     // N/mm², stored ×10 in kg/mm²
		double force = v > 0 ? 1.33 * rm * L * t * t / v / 1000 : double.PositiveInfinity;
		double radius = Math.Max(ts.PunchRadius, v / 6.4);
		double interior = ts.Angle;
		double bend = Math.PI - interior;
		// The sheet, resting on the die shoulders V/2 from the middle, is pushed down until its two legs meet at the
		// interior angle.
		double stroke = interior > 0 && interior < Math.PI ? v / 2 / Math.Tan(interior / 2) : 0;
		double k = wp.Material?.GetKFactor(t, radius) ?? 0.5;
		double ks = wp.Material?.SpringbackFactor > 0 ? wp.Material.SpringbackFactor : 1;
		return new BendStaples
		{
			Force = (float)force,
			BendStroke = Math.Max(stroke, 0),
			ActualRadius = radius,
			Deduction = 2 * (radius + t) * Math.Tan(bend / 2) - bend * (radius + k * t),
			SpringbackD = bend * 180 / Math.PI * (1 / ks - 1),
			DINFormula = v > 0,
		};
	}
}

