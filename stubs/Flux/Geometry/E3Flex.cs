// Stand-in for the Flux CAD kernel (outside library): bend zone (flex) of a 3D sheet-metal model.
namespace Flux.API;

/// <summary>A bend zone of a 3D model: its spine, inner radius and K-factor.</summary>
public class E3Flex
{
	public E3Flex(Spine spine, double radius, double kFactor) { Spine = spine; Radius = radius; KFactor = kFactor; }

	public Spine Spine { get; }
	public double Radius { get; set; }
	public double KFactor { get; set; }
}

/// <summary>The axis of a flex; Angle is the interior angle between the flanges (π is flat), in radians.</summary>
public abstract class Spine
{
	protected Spine(double angle) { Angle = angle; }

	public double Angle { get; }
}

/// <summary>Spine of an air bend.</summary>
public class AirBendSpine : Spine
{
	public AirBendSpine(double angle) : base(angle) { }
}
