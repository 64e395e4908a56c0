// Stand-in for the Flux CAD kernel (outside library): 2D affine transform.
namespace Flux.API;

/// <summary>
/// Affine 2D transform applied to row vectors, as in WPF: x' = x*M11 + y*M21 + DX,
/// y' = x*M12 + y*M22 + DY. A * B applies A first, then B.
/// </summary>
public sealed class Matrix2
{
	public Matrix2(double m11, double m12, double m21, double m22, double dx, double dy)
	{
		M11 = m11; M12 = m12; M21 = m21; M22 = m22; DX = dx; DY = dy;
	}

	public double M11 { get; }
	public double M12 { get; }
	public double M21 { get; }
	public double M22 { get; }
	public double DX { get; }
	public double DY { get; }

	/// <summary>Negative when the transform mirrors.</summary>
	internal double Determinant => M11 * M22 - M12 * M21;

	public static readonly Matrix2 Identity = new(1, 0, 0, 1, 0, 0);
	/// <summary>Mirror about the Y axis (x becomes -x).</summary>
	public static readonly Matrix2 HMirror = new(-1, 0, 0, 1, 0, 0);
	/// <summary>Mirror about the X axis (y becomes -y).</summary>
	public static readonly Matrix2 VMirror = new(1, 0, 0, -1, 0, 0);

	public static Matrix2 Translation(double dx, double dy) => new(1, 0, 0, 1, dx, dy);

	/// <summary>Counter-clockwise rotation by angle (radians) about cen.</summary>
	public static Matrix2 Rotation(Point2 cen, double angle)
	{
		double c = Math.Cos(angle), s = Math.Sin(angle);
		return Translation(-cen.X, -cen.Y) * new Matrix2(c, s, -s, c, 0, 0) * Translation(cen.X, cen.Y);
	}

	/// <summary>Scaling by sx, sy about cen.</summary>
	public static Matrix2 Scaling(Point2 cen, double sx, double sy) =>
		new(sx, 0, 0, sy, cen.X * (1 - sx), cen.Y * (1 - sy));

	public Matrix2 GetInverse()
	{
		double d = Determinant;
		if (d == 0) throw new InvalidOperationException("Matrix2 is not invertible");
		return new(M22 / d, -M12 / d, -M21 / d, M11 / d, (M21 * DY - M22 * DX) / d, (M12 * DX - M11 * DY) / d);
	}

	public static Matrix2 operator *(Matrix2 a, Matrix2 b) => new(
		a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
		a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
		a.DX * b.M11 + a.DY * b.M21 + b.DX, a.DX * b.M12 + a.DY * b.M22 + b.DY);
}
