namespace RightAngle;

/// <summary>
/// A 4x4 matrix of doubles, given row by row, as the deflection calibrator uses it to find the
/// barycentric weights of a point in a tetrahedron of calibration points.
/// </summary>
internal sealed class Matrix3
{
   readonly double[,] m = new double[4, 4];

   public Matrix3(params double[] rowByRow)
   {
      for (int i = 0; i < 16; i++)
         m[i / 4, i % 4] = rowByRow[i];
   }

   public double M11 => m[0, 0];
   public double M12 => m[0, 1];
   public double M13 => m[0, 2];
   public double M21 => m[1, 0];
   public double M22 => m[1, 1];
   public double M23 => m[1, 2];
   public double M31 => m[2, 0];
   public double M32 => m[2, 1];
   public double M33 => m[2, 2];

   /// <summary>
   /// Gauss-Jordan elimination with partial pivoting. A singular matrix gives NaN entries rather
   /// than an exception, since the caller tests the determinant afterwards.
   /// </summary>
   public Matrix3 GetInverse()
   {
      var a = (double[,])m.Clone();
      var inv = new Matrix3(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
      var b = inv.m;
      for (int col = 0; col < 4; col++) {
         int pivot = col;
         for (int r = col + 1; r < 4; r++)
            if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
         if (a[pivot, col] == 0) {
            for (int i = 0; i < 16; i++) b[i / 4, i % 4] = double.NaN;
            return inv;
         }
         for (int c = 0; c < 4; c++) {
            (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
            (b[col, c], b[pivot, c]) = (b[pivot, c], b[col, c]);
         }
         double d = a[col, col];
         for (int c = 0; c < 4; c++) { a[col, c] /= d; b[col, c] /= d; }
         for (int r = 0; r < 4; r++) {
            if (r == col) continue;
            double f = a[r, col];
            for (int c = 0; c < 4; c++) { a[r, c] -= f * a[col, c]; b[r, c] -= f * b[col, c]; }
         }
      }
      return inv;
   }
}
