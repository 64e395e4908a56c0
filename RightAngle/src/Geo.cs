#region Using directives
using System;
using System.Windows;
using Flux.API;

#endregion

namespace RightAngle
{
    public static class Geo
    {
        #region Defines
        /// <summary>Rounding precision for doubles</summary>
        public const double Delta = 1e-3;
        /// <summary>Epsilon doubles digits</summary>
        public const int EDigits = 6;
        /// <summary>Epsilon tolerance</summary>
        public const double Epsilon = 1e-6;
        /// <summary>Pi / 2 approximation</summary>
        public const double HalfPI = Math.PI / 2;
        /// <summary>Pi (circumference by diameter ratio) between 3.14159265358979323846 and 3.14159265358979323847</summary>
        public const double PI = 3.14159265358979323846;
        /// <summary>2 * PI</summary>
        public const double TwoPI = 2 * Math.PI;
        #endregion

        #region Point2
        public static Point2 P2(double x, double y)
        {
            return new Point2(x, y);
        }
        #endregion

        #region Point3
        public static Point3 P3(double x, double y, double z)
        {
            return new Point3(x, y, z);
        }
        #endregion

        #region Point
        public static Point Pt(double x, double y)
        {
            return new System.Windows.Point(x, y);
        }
        #endregion

        #region Thickness
        public static Thickness Thk(double a)
        {
            return new System.Windows.Thickness(a);
        }
        public static Thickness Thk(double l, double t, double r, double b)
        {
            return new System.Windows.Thickness(l, t, r, b);
        }
        #endregion

        #region Vec3
        public static Vector3 V3(double x, double y, double z)
        {
            return new Vector3(x, y, z);
        }
        #endregion

        #region Math
        /// <summary> -1 if value is &lt; 0, otherwise +1 </summary>
        public static int Sign(double value)
        {
            // Zero counts as positive and gives +1, unlike Math.Sign, which gives 0.
            return value < 0 ? -1 : 1;
        }
        /// <summary>
        /// Adapted from https://www.geeksforgeeks.org/program-for-point-of-intersection-of-two-lines/
        /// </summary>
        public static bool LineXLine(Point2 p1, Point2 p2, Point2 p3, Point2 p4, out Point2 pint)
        {
            // pint is Nil whenever the method returns false.
            pint = Point2.Nil;
            // Line AB represented as a1x + b1y = c1
            double a1 = p1.Y - p2.Y;
            double b1 = p2.X - p1.X;
            // If both points are the same there is no line, so the method returns false.
            if (a1.IsZero() && b1.IsZero()) { return false; }
            // c1 is a1*p1.X + b1*p1.Y written out in expanded form, so each line passes through
            // both of its defining points.
            double c1 = p1.X * (p2.Y - p1.Y) + p1.Y * (p1.X - p2.X);
            // Line CD represented as a2x + b2y = c2
            double a2 = p3.Y - p4.Y;
            double b2 = p4.X - p3.X;
            if (a2.IsZero() && b2.IsZero()) { return false; }
            double c2 = p3.X * (p4.Y - p3.Y) + p3.Y * (p3.X - p4.X);
            double det = a1 * b2 - a2 * b1;
            // A zero determinant means the lines are parallel or identical, so there is no single
            // crossing point. Because the tolerance comes from IsZero, lines that are nearly
            // parallel count as parallel too.
            if (det.IsZero()) { return false; } // The lines are parallel
            // This is Cramer's rule. The result is where the infinite lines cross and need not lie
            // within either segment. For example, (0,0)-(2,2) and (0,2)-(2,0) cross at (1,1).
            pint = new Point2((b1 * c2 - b2 * c1) / det, (c1 * a2 - c2 * a1) / det);
            return true;
        }
        /// <summary>Bend deduction: BD = 2(R+T)·tan(a/2) - a(R+kT). Angles in radians; bendAngle is the supplement of the included angle.</summary>
        public static double GetBendDeduction(double radius, double bendAngle, double thickness, double kFactor)
        {
            return 2 * (radius + thickness) * Math.Tan(bendAngle / 2) - bendAngle * (radius + kFactor * thickness);
        }
        /// <summary>The K-factor that gives the deduction: k = ((2(R+T)·tan(a/2) - BD)/a - R)/T, kept within 0..1 when clamp.</summary>
        public static double GetKFactor(double radius, double bendAngle, double thickness, double deduction, bool clamp = true)
        {
            double k = ((2 * (radius + thickness) * Math.Tan(bendAngle / 2) - deduction) / bendAngle - radius) / thickness;
            return clamp ? Math.Clamp(k, 0, 1) : k;
        }
        #endregion
    }
}
