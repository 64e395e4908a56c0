/*
 * Immutable holder of four crowning constants: SyvebexBendOpCalc uses gain and offset for the
 * crown aim, and span and middle in the three-point correction fit.
 */
namespace RightAngle;

public class CrowningModel
{
	private readonly double mCKGain;

	private readonly double mCKOffset;

	private readonly double mCKSpan;

	private readonly double mCKMiddle;

	public double CKGain => mCKGain;

	public double CKOffset => mCKOffset;

	public double CKSpan => mCKSpan;

	public double CKMiddle => mCKMiddle;

	public CrowningModel(double ckGain, double ckOffset, double ckSpan, double ckMiddle)
	{
		mCKGain = ckGain;
		mCKOffset = ckOffset;
		mCKSpan = ckSpan;
		mCKMiddle = ckMiddle;
	}
}
