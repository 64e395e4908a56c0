/*
 * Pairs a position with a correction value as two plain read-write doubles, with no checks or
 * change notification.
 */
using Flux.API;

namespace RightAngle
{
	public class AxisCorrection
	{
		public double Position
		{
			get { return mPosition; }
			set { mPosition = value; }
		}

		public double Correction
		{
			get { return mCorrection; }
			set { mCorrection = value; }
		}

		double mPosition;
		double mCorrection;
	}
}
