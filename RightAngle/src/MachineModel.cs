/*
 * Immutable press dimensions that SyvebexBendOpCalc divides by 1000: beam height and thickness
 * feed the deflection formulas, and width and left encoder position place the fitted encoder
 * values.
 */
namespace RightAngle;

public class MachineModel
{
	private readonly double mBeamHeight;

	private readonly double mBeamThickness;

	private readonly double mMachineWidth;

	private readonly double mEncoderLeft;

	public double BeamHeight => mBeamHeight;

	public double BeamThickness => mBeamThickness;

	public double Width => mMachineWidth;

	public double EncoderLeft => mEncoderLeft;

	public MachineModel(double beamHeight, double beamThickness, double width, double encoderLeft)
	{
		mBeamHeight = beamHeight;
		mBeamThickness = beamThickness;
		mMachineWidth = width;
		mEncoderLeft = encoderLeft;
	}
}
