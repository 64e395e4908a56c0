/*
 * Computes press-brake values for one bend step. Setting StepInfo builds a workpiece and tool set
 * and caches bend staples from the library calculator; every other member reads that step, so
 * StepInfo must be assigned first. Springback, bend radius and neutral factor K feed one another
 * and the form-depth, force and angle-sensitivity results, and with Parameters.UseTBS the staples'
 * springback, and in some paths its radius and force, replace the formulas. Beam deflection under
 * a force, or measured angle deviations turned into depth differences, are sampled at three
 * positions, fitted into crowning, slope and offset terms, and converted into left and right
 * encoder values and a crown aim.
 */
using Flux.API;

namespace RightAngle;

using System;
using static System.Math;
using static RightAngle.DoubleExtensions;
using BendCalc = Flux.API.BendCalc;

public class SyvebexBendOpCalc : IBendOpCalc
{
    private BendStaples mStaples;
    private readonly BendCalc mBendCalc;
    private readonly CrowningModel mCwn;
    private readonly MachineModel mMachine;

    public SyvebexBendOpCalc(MachineModel mcModel, CrowningModel cwnModel)
    {
        mBendCalc = RALib.BMC.BendCalc;
        mCwn = cwnModel;
        mMachine = mcModel;
    }

    /// <summary>
    /// Reads mStaples, so it is meaningful only after StepInfo has been set.
    /// </summary>
    public string Source => (Parameters.UseTBS ? "TBS" : "Default") +
                            (mStaples.DINFormula ? " (DIN)" : "");

    private IBendStepInfo mInfo;
    public IBendStepInfo StepInfo
    {
        get => mInfo;
        set
        {
            mInfo = value;

            var workpiece = new Workpiece(mInfo.Material, mInfo.MatlName, Guid.Empty,
                                          mInfo.Thickness);
            // The step angle is converted from degrees to radians for the tool set, and both
            // V-wall angles are passed as zero.
            var gTbls = new ToolSet(mInfo.BendLength,
                                  angle: mInfo.Angle.D2R(),
                                  punchR: mInfo.PunchRadius,
                                  punchLInterlockA: mInfo.PunchAngle,
                                  vWidth: mInfo.DieVWidth,
                                  dieR: mInfo.DieRadius,
                                  dieLInterlockA: mInfo.DieAngle,
                                  getdieVWlAngle: 0,
                                  getdieVWrAngle: 0
                );
            // Staples are recomputed on every assignment and cached, and every UseTBS path below
            // reads this cached result.
            mStaples = mBendCalc.GetBendStaples(workpiece, gTbls, mInfo.BendType);
        }
    }

    public double GetAngleSensitivity()
    {
        // Form depth is sampled at springback ±0.0005 degrees around the step angle, so the
        // difference covers a 0.001 degree window before the scaling by 1000.
        var y1 = GetFormDepth(mInfo.Angle, GetSpringback(mInfo.Angle) - 0.0005).Item1;
        var y2 = GetFormDepth(mInfo.Angle, GetSpringback(mInfo.Angle) + 0.0005).Item1;

        return (y1 - y2) * 1000; // In um
    }

    public double GetBendStroke() => mStaples.BendStroke;

    /// <summary>
    /// sBRA angles in degrees pair index by index with sBRB factors for GetBendRadiusFactor, so
    /// both arrays must keep the same length.
    /// </summary>
    private static readonly double[] sBRA = { 90.0, 105.0, 120.0, 135.0, 150.0, 157, 169 };
    private static readonly double[] sBRB = { 1.0, 1.25, 1.93, 2.32, 3.98, 5.22, 11.19 };
    /// <summary>
    /// GetForceFactor indexes sFB by 5-degree steps past the max-force angle and clamps to the last
    /// entry.
    /// </summary>
    private static readonly double[] sFB = { 1.0, 0.970, 0.968, 0.951, 0.938, 0.918, 0.908, 0.896, 0.860, 0.805, 0.799, 0.773 };

    /// <summary>
    /// Gets the bending force of plate (V-die)
    /// </summary>
    ///<param name="dieR">Bender Die circle r</param>
    ///<param name="dieA">Bender Die Interior Angle</param>
    ///<param name="dieVWidth">Bender V Slot Width</param>
    ///<param name="thick">plate thick</param>
    ///<param name="bendAngle">Bend angle</param>
    ///<param name="punR">Punch Circle r</param>
    ///<param name="bendLen">Bend length</param>
    ///<param name="kFactor">Neutral factor</param>
    ///<param name="tensile">Material tensile</param>
    private static double GetForceImp(double dieR, double dieA, double dieVWidth,
                                      double thick, double bendAngle, double punR, double bendLen,
                                      double kFactor, double tensile, bool maxForce)
    {
        // Effective die opening: for a 90 degree die with radius 2 and V width 16, the half-angle
        // term is 22.5 degrees, tan ≈ 0.4142, so v1 ≈ 1.657 + 16 = 17.657.
        var v1 = 2 * dieR * Tan((PI / 2 - (dieA / 2).D2R()) / 2) + dieVWidth;
        var th = dieR + punR + thick;
        // Half of the supplement of the bend angle in radians, e.g. 90 degrees gives 0.785.
        var ba2 = ((180 - bendAngle) / 2).D2R();
        // With v1 = 17.657 and th = 2 + 1 + 2 = 5, sqrt(311.77 - 100) ≈ 14.552 and atan2(3.105, 5)
        // ≈ 0.556 rad (31.8 degrees), giving a correction angle of about 116.3 degrees. When v1 <
        // 2·th the square root is NaN, which the check below excludes from capping.
        var maxForceAngle = Atan2(v1 - Sqrt(v1 * v1 - 4 * th * th), th);
        var maxForceCorrectionAngle = PI - 2 * maxForceAngle;

        var forceCorrectionFactor = GetForceFactor(bendAngle, maxForceCorrectionAngle.R2D());

        // With maxForce, the half-angle is capped at the angle where the force peaks, so bends
        // further closed than that use the peak geometry.
        if (!maxForceAngle.IsNaN() && maxForce)
        {
            ba2 = Min(ba2, maxForceAngle);
        }

        var material = 1.2; // if the material was not heat tereated
        var friction = 0.4; // assumed that little oil is available
        var K = kFactor; // Unit
        var M = 1.0;
        // The K term (1 - 2K + 2K²) is 0.52 for K = 0.4; the force grows with bend length, tensile
        // value and the square of thickness.
        var force = 2.0 * bendLen * material * thick * thick
                    * (Cos(ba2) + friction * Sin(ba2)) * (1 - 2 * K + 2 * K * K)
                    * M * tensile * 9.8;

        // Arm length is the half-span along the flange minus the tangent lengths taken up by punch
        // radius plus thickness and by the die radius; a negative arm means the geometry cannot
        // fit and NaN is returned.
        var halfSpan = v1 / 2 / Cos(ba2);
        var x2 = (punR + thick) * Tan(ba2);
        var x3 = dieR * Tan(ba2);
        var armLen = halfSpan  - (x2 + x3);
        if (armLen < 0)
            return double.NaN;
        var armLenDivForce = 2 * armLen + (1 + 2 * K) * thick * friction;
        // The bending moment is divided by the lever term (twice the arm plus a friction term),
        // then scaled by the interior-angle force factor.
        return force / armLenDivForce * forceCorrectionFactor;
    }

    public static double GetForceImp2(double dieR, double dieA, double dieVWidth,
                                      double thick, double bendAngle, double punR, double bendLen,
                                      double kFactor, double tensile)
    {
        // Same model as GetForceImp without the max-force cap and the correction factor, so it
        // matches GetForceImp when maxForce is false and that factor is 1.
        var dieHalfAngleRad = PI / 2 - (dieA / 2).D2R();
        var v1 = 2 * dieR * Tan(dieHalfAngleRad / 2) + dieVWidth;
        var ba2 = ((180 - bendAngle) / 2).D2R();

        var material = 1.2; // if the material was not heat tereated
        var friction = 0.4; // assumed that little oil is available
        var K = kFactor; // Unit
        var M = 1.0;
        var force = 2.0 * bendLen * material * thick * thick
                    * (Cos(ba2) + friction * Sin(ba2)) * (1 - 2 * K + 2 * K * K)
                    * M * tensile * 9.8;

        var halfSpan = v1 / 2 / Cos(ba2);
        var x2 = (punR + thick) * Tan(ba2);
        var x3 = dieR * Tan(ba2);
        var armLen = halfSpan - (x2 + x3);
        if (armLen < 0)
            return double.NaN;
        var armLenDivForce = 2 * armLen + (1 + 2 * K) * thick * friction;
        return force / armLenDivForce;
    }

    public double GetForce(bool maxForce)
    {
        // Flat steps (180 degrees) need no force.
        if (IsFlatBend)
            return 0;

        var sb = GetSpringback(mInfo.Angle);
        // Under RA.Testing the formula uses the step angle without springback.
        if (RA.Testing)
            sb = 0;

        // Library staples force is used only when it is finite, and is scaled by 1000.
        if (Parameters.UseTBS && !float.IsInfinity(mStaples.Force))
            return mStaples.Force * 1000f;

        var angle = mInfo.Angle;
        var dieVWidth = mInfo.DieVWidth;

        // Force bends are evaluated as if bent to 90 degrees regardless of the step angle.
        if (mInfo.IsForceBend)
            angle = 90;

        // A zero V width defaults to eight times the thickness, e.g. 2 mm gives 16.
        if (dieVWidth.IsZero())
            dieVWidth = mInfo.Thickness * 8.0;

        // The angle passed is the target less springback, e.g. 90 with 2 degrees of springback
        // gives 88.
        return GetForceImp(mInfo.DieRadius, mInfo.DieAngle, dieVWidth, mInfo.Thickness, angle - sb, mInfo.PunchRadius,
                           mInfo.BendLength, GetK(), mInfo.Tensile, maxForce);
    }

    // Return Y1Value, Y2Value, CrownAim
    public Tuple<double, double, double> GetDeflectionY1Y2CrownAim(double givenForce, double ym, double pr, bool forDecompression)
    {
        var bendLength = mInfo.BendLength;
        var bendPos = mInfo.BendPosition;
        // The force is kept between 0.1 and Parameters.MaxForce × 1000, so zero or overlarge
        // forces never reach the beam formulas unclamped.
        var c_Force = givenForce.Clamp(0.1, Parameters.MaxForce * 1000);
        var stiffnessFactor = Parameters.CrownStiffnessFactor;
        var rigitidyFactor = Parameters.CrownRigitidyFactor;

        // Samples sit at the left end, centre and right end of the bend: position 1000 with length
        // 600 gives 700, 1000 and 1300.
        var pos1 = bendPos - 1 / 2.0 * bendLength;
        var deltay1Ch = GetTotalDeflection(bendLength, bendPos, pos1, c_Force, ym, pr, stiffnessFactor, rigitidyFactor);

        var pos2 = bendPos;
        var deltay2Ch = GetTotalDeflection(bendLength, bendPos, pos2, c_Force, ym, pr, stiffnessFactor, rigitidyFactor);
        var pos3 = bendPos + 1 / 2.0 * bendLength;
        var deltay3Ch = GetTotalDeflection(bendLength, bendPos, pos3, c_Force, ym, pr, stiffnessFactor, rigitidyFactor);

        var ret = GetRawAngleCorrection(deltay1Ch, deltay2Ch, deltay3Ch, pos1, pos2, pos3); // min_diff_ch:  Encoder Method
        // Only the crown aim of this first pass, built with the Parameters crown factors, is kept;
        // every branch below returns it unchanged.
        var min_diff_ch = GetY1Y2CrownAimFromRaw(ret.Item1, ret.Item2, ret.Item3).Item3;
        try
        {
            // NoDeflection zeroes Y1 and Y2 unless the call is for decompression, which instead
            // takes the linear branch below.
            if (Parameters.NoDeflection && !forDecompression)
            {
                return Tuple.Create(0.0, 0.0, min_diff_ch);
            }
            else if (Parameters.UseCalibrationForDeflection)
            {
                var calib = DeflectionCalibrator.Create();
                if (calib != null)
                {
                    // When no calibration data is found, a warning is logged and control falls
                    // through to the default formula.
                    var ensC = calib.GetCorrection(c_Force / 9800, bendPos, bendLength);
                    var y1Value = ensC.Item1;
                    var y2Value = ensC.Item2;
                    return Tuple.Create(y1Value, y2Value, min_diff_ch);
                }
                else
                    PLog.OutL(ELog.Warning, $"Calibration data not found");
            }
            else if (Parameters.UserLinearDeflection || Parameters.NoDeflection && forDecompression)
            {
                // Linear model: force / 9800 × 2 × RelaxationStiffness, negated and scaled per
                // axis; a force of 98000 with stiffness 0.05 gives -1 times each axis factor.
                var LinearFactor = 2 * Parameters.RelaxationStiffness; 
                return Tuple.Create(-c_Force / 9800 * LinearFactor * mInfo.Y1ForceFactor, -c_Force / 9800 * LinearFactor  * mInfo.Y2ForceFactor, min_diff_ch);
            }
        }
        catch
        {
            // Any exception in the branches above is logged and the default formula is used
            // instead.
            PLog.OutL(ELog.Warning, $"Using default deflection formula");
        }

        pos1 = bendPos - 1 / 2.0 * bendLength;
        // The default pass repeats the three-point fit with the library default program's
        // stiffness and rigidity factors; only its Y1 and Y2 are returned.
        stiffnessFactor = MLib.Default.BendPgm.StiffnessFactor;
        rigitidyFactor = MLib.Default.BendPgm.RigitidyFactor;
        var deltay1 = GetTotalDeflection(bendLength, bendPos, pos1, c_Force, ym, pr, stiffnessFactor, rigitidyFactor);

        pos2 = bendPos;
        var deltay2 = GetTotalDeflection(bendLength, bendPos, pos2, c_Force, ym, pr, stiffnessFactor, rigitidyFactor);
        pos3 = bendPos + 1 / 2.0 * bendLength;
        var deltay3 = GetTotalDeflection(bendLength, bendPos, pos3, c_Force, ym, pr, stiffnessFactor, rigitidyFactor);

        ret = GetRawAngleCorrection(deltay1, deltay2, deltay3, pos1, pos2, pos3); 
        var y1y2crwn = GetY1Y2CrownAimFromRaw(ret.Item1, ret.Item2, ret.Item3);

        return Tuple.Create(y1y2crwn.Item1, y1y2crwn.Item2, min_diff_ch);
    }

    //Calculate Value
    public double GetCentralAngleCorrection(double centralAngle, double measurePos, double springback)
    {
        // One measured angle is applied at three points: 0, measurePos and the machine width.
        // measurePos must differ from both ends, since the fit divides by products of position
        // differences. Only the left encoder value is returned.
        var rAngle = centralAngle;
        var lPos = measurePos;
        var a = rAngle;
        var c = 0.0;
        var b = rAngle;
        var rPos = mMachine.Width;
        var ret = AngleCorrect(a, rAngle, b, c, lPos, rPos, springback);
        return GetY1Y2CrownAimFromRaw(ret.Item1, ret.Item2, ret.Item3).Item1;
    }

    public Tuple<double, double> GetEndAngleCorrection(double leftAngle, double measurePosLeft, double rightAngle, double measurePosRight, double springback)
    {
        var a_l = leftAngle;
        var l_l = measurePosLeft;
        var b_l = rightAngle;
        var r_l = measurePosRight;
        // The missing middle point is the average of both angles at the midpoint of both
        // positions: 90.5 at 200 and 89.5 at 2800 give 90 at 1500.
        var phi_l = (a_l + b_l) / 2;
        var pos_l = (l_l + r_l) / 2;
        var ret = AngleCorrect(a_l, phi_l, b_l, l_l, pos_l, r_l, springback);
        var y1y2crwn = GetY1Y2CrownAimFromRaw(ret.Item1, ret.Item2, ret.Item3);
        return Tuple.Create(y1y2crwn.Item1, y1y2crwn.Item2);
    }

    //Three Point Measure Correction X6F,X6I use
    public Tuple<double, double, double> GetThreeAngleCorrection(double leftAngle, double measurePosLeft, double centralAngle, double measureposCenter, double rightAngle, double measurePosRight, double springback)
    {
        var a_l = leftAngle;
        var l_l = measurePosLeft;
        var b_l = rightAngle;
        var r_l = measurePosRight;
        var phi_l = centralAngle;
        var pos_l = measureposCenter;
        // The three measurements are used as given; their positions must all differ for the fit.
        var ret = AngleCorrect(a_l, phi_l, b_l, l_l, pos_l, r_l, springback);
        return GetY1Y2CrownAimFromRaw(ret.Item1, ret.Item2, ret.Item3);
    }

    /// <summary>
    /// quick calc function for delta_y = f(technology parameter).
    /// </summary>
    /// <param name="targetAngle">target angle for sideguages (degrees)</param>
    /// <param name="springback">effective springback with material (degrees)</param> 
    /// <returns type="double"></returns>
    public Tuple<double, double> GetFormDepth(double targetAngle, double springBack)
    {
        // A 180 degree target is a flat step with zero depth in both results.
        if (targetAngle.EQ(180))
            return Tuple.Create(0.0, 0.0);

        var vWidth = mInfo.DieVWidth;
        var alpha2 = mInfo.DieAngle.D2R();
        // Half of the supplement in radians; a target of 90 degrees gives π/4 ≈ 0.785.
        var beta = AlphaToBeta(targetAngle);
        var dieRadius = mInfo.DieRadius;
        var tbl = mInfo.Thickness;
        // Ratio of the half-angle at the target to the half-angle at the target less springback;
        // it is 1 with zero springback.
        var sbCof = beta / AlphaToBeta(targetAngle - springBack);
        var bendRadius = GetBendRadius(0, targetAngle);
        // Effective opening adds the die radius contribution to the V width, as in GetBendRadius.
        var c_ovEff = vWidth + 2 * (dieRadius * Tan((PI - alpha2) / 4));

        // The first result accounts for springback through sbCof; the second uses the same formula
        // with a coefficient of 1.
        var deltaY = DeltayPPtoBDC(beta, c_ovEff, bendRadius, tbl, dieRadius, sbCof);
        var deltaY2 = DeltayPPtoRP(beta, c_ovEff, bendRadius, tbl, dieRadius);

        return Tuple.Create(deltaY, deltaY2);

        double DeltayPPtoBDC(double BD_BETA, double BD_TW, double BD_RI, double GM_TH, double die_R, double sbcf) =>
            PenetrationDetphRiRO(BD_BETA / sbcf, BD_TW,
                                 BD_RI * sbcf + GM_TH + die_R);

        double DeltayPPtoRP(double BD_BETA, double BD_TW, double BD_RI, double GM_TH, double die_R) =>
            DeltayPPtoBDC(BD_BETA, BD_TW, BD_RI, GM_TH, die_R, 1);

        // Example: φ = 0.785, c = 17.66 and radius sum 5 give 5 × 0.4142 - 8.83 ≈ -6.76; at φ = 0
        // the result is 0.
        double PenetrationDetphRiRO(double phi, double c_v_ov, double bdRiRshTh) =>
            bdRiRshTh * (1 / Cos(phi) - 1) - 0.5 * c_v_ov * Tan(phi);
    }

    //Calculation of neutral fiver coefficient
    public double GetK()
    {
        // Radius over thickness is clamped to 0.08–5 before log10, so K stays between about 0.05
        // and 0.5; a ratio of 1 gives K = 0.325.
        return (0.65 + 0.5 * Log10(Max(0.08, Min(5, GetBendRadius(GetSpringback(mInfo.Angle), mInfo.Angle) / mInfo.Thickness)))) / 2;
    }

    //Calculation of springback angle in DEG
    public double GetSpringback(double angle)
    {
        // Library springback replaces the whole calculation, with no dependence on the angle
        // argument.
        if (Parameters.UseTBS)
            return mStaples.SpringbackD;

        var e_mod = mInfo.EModulus * 1.0e6; // Unit Mpa
        var fy = mInfo.Tensile * 10.0 * 1.0e6; //flow strength in Pa, tensile
        var n = mInfo.HardeningExponent;

        var bendRadius = GetBendRadius(0, angle);  // neutral fiber radius
        // Example: radius 2 and thickness 2 give 2 / ln 2 ≈ 2.885.
        var neutralFibreRadius = mInfo.Thickness / Log((bendRadius + mInfo.Thickness) / bendRadius); // neutral fiber up
        double lambda0 = 0.99, lambda1 = 0.99;
        // Fixed-point iteration of the springback ratio, stopping early once two successive values
        // are equal within EQ's tolerance or after 20 passes.
        for (var i = 0; i < 20; ++i)
        {
            var d = neutralFibreRadius / mInfo.Thickness;
            var dd = d * lambda0;
            lambda1 = 1 - 1 / (2 + n) * 11 * Pow(3, -0.5 * (1 + n)) * Pow(fy / e_mod, 1 - n) * Pow(dd, 1 - n);
            if (lambda1.EQ(lambda0))
                break;
            lambda0 = lambda1;
        }

        var releasedRadius = neutralFibreRadius * lambda1;

        // When the released radius falls below the punch radius, the ratio is recomputed from the
        // punch radius over thickness plus 0.4867 instead of the iterated value.
        if (releasedRadius < mInfo.PunchRadius)
        {
            var dd = 0.4867 + mInfo.PunchRadius / mInfo.Thickness;
            lambda0 = 1 - 1 / (2 + n) * 11 * Pow(3, -0.5 * (1 + n)) * Pow(fy / e_mod, 1 - n) * Pow(dd, 1 - n);
        }
        else
        {
            lambda0 = lambda1;
        }

        // Equals (180 - angle) × (1 - ratio): angle 90 with a ratio of 0.98 gives 1.8 degrees.
        return 180 - 2 * (lambda0 * ((180 - angle) / 2)) - angle;
    }

    //Calculation of bend radius factor
    public double GetBendRadiusFactor(double vWidth, double punchRadius, double a, double interiorAngle)
    {
        // Input is radians; the clamped value is in degrees.
        var angle = Clamp(interiorAngle.R2D(), 30.1, 168.9); // constraint to the allowable angle ranges (30.1-168.9 degrees assumes little or no overbend or hemming operations). 
        var v2 = vWidth / mInfo.VRRatio; // v_ow / r_v

        int i;
        double x1, x2, y1;

        // From 90 degrees up, the loop walks the table downward to find neighbouring sBRA angles
        // that bracket the angle and maps it onto the matching sBRB factors through LieOn and
        // Along.
        if (angle >= 90)
        {
            for (i = sBRB.Length - 1; i >= 1; i--)
            {
                x1 = sBRA[i - 1];
                x2 = sBRA[i];
                if ((angle >= x1) && (angle <= x2))
                {
                    y1 = angle.LieOn(x1, x2);
                    return y1.Along(sBRB[i - 1], sBRB[i]);
                }
            }
            return 1;
        }
        else
        {
            // Below 90 degrees, the angle's place between 30 and 90 maps to a radius between punch
            // radius and v2, returned as a fraction of v2.
            var y = angle.LieOn(30, 90);

            var maxBendRadius = y.Along(punchRadius, v2);
            return maxBendRadius / v2;
        }
    }

    // Max force factor based on interior angle 
    public static double GetForceFactor(double angle, double maxForceAngle)
    {
        // At or below the max-force angle there is no reduction.
        if (angle <= maxForceAngle) return 1;
        // Steps of 5 degrees, rounded to nearest: angle 130 with max 116.3 gives 2.74 + 0.5, index
        // 3, factor 0.951; beyond the table the last entry is used.
        var x = (angle - maxForceAngle) / 5;
        return sFB[IntExtensions.Clamp((int)(x + 0.5), 0, sFB.Length - 1)];
    }

    //Calculation of bend radius(mm)
    public double GetBendRadius(double springBack, double angle)
    {
        // Full effective opening less twice the die radius times sin(beta).
        double V1ToVEff(double betaAngle,
                        double v1Width, double dieRadius, double dieAngleR)
        {
            var full = v1Width + 2 * (dieRadius * Tan((PI - dieAngleR) / 4));
            return full - 2 * dieRadius * Sin(betaAngle);
        }

        if (IsFlatBend)
            return 0;

        // Library radius is used only for the zero-springback case; other calls fall through to
        // the formula.
        if (springBack.EQ(0) && Parameters.UseTBS)
            return mStaples.ActualRadius;

        var punchRadius = mInfo.PunchRadius;
        var springbackRatio = AlphaToBeta(angle) / AlphaToBeta(angle - springBack);

        var k = 1d / mInfo.VRRatio;
        // At 90 degrees or more, the opening is taken at 90 degrees with the table factor; below
        // 90, it uses the actual angle with factor 1.
        var betaForVEff = AlphaToBeta(90.0);
        var factor = GetBendRadiusFactor(mInfo.DieVWidth, mInfo.PunchRadius, mInfo.Thickness, angle.D2R());
        if (angle < 90.0)
        {
            betaForVEff = AlphaToBeta(angle);
            factor = 1.0;
        }

        var v1Eff = V1ToVEff(betaForVEff, mInfo.DieVWidth, mInfo.DieRadius, mInfo.DieAngle.D2R());

        // The radius is the larger of the opening-based value and punch radius over the springback
        // ratio: opening 16 with VRRatio 8 gives 2 × factor against a punch radius of 1.
        return Max(v1Eff * k * factor, punchRadius / springbackRatio);
    }

    //Convert the angle from (180-)(degree) to half angle in radian
    private static double AlphaToBeta(double angle) => (180 - angle) * PI / 360;

    /// <summary>
    /// Public Function for calculating total deflection along bending line position
    /// </summary>    
    /// <param name="bendLen">bend Length</param>
    /// <param name="partPos">sleeve Position</param>
    /// <param name="measurePos">measure Position to evaluate total deflection</param>
    /// <param name="force">bending Force</param>
    /// <param name="youngsmodulus">elastic modulus of machine steel</param>
    /// <param name="poissonratio">Poisson ratio of machine steel</param>
    /// <returns>total deflection</returns>
    private double GetTotalDeflection(double bendLen, double partPos, double measurePos,
                                  double force, double youngsmodulus, double poissonratio,
                                  double flexRatio = 1.0, double shearRatio = 1.0)
    {
        // Note that all based in 'um' for error angle calculation
        var flex = GetFlexDeflection(bendLen, partPos, measurePos, force, youngsmodulus);
        var shear = GetShearDeflection(bendLen, partPos, measurePos, force, youngsmodulus, poissonratio);
        // Both parts are scaled by 1000, the flexural part weighted by flexRatio and the shear
        // part by shearRatio, which callers fill with stiffness and rigidity factors.
        return flex * 1000.0 * flexRatio + shear * 1000.0 * shearRatio;
    }

    /////// Public Function for calculating flexual deflection for CD machines and cb beam section
    private double GetFlexDeflection(double bendLen, double partPos, double measurePos, double force, double youngsmodulus)
    {
        //Machine dimension (m)
        var BH = mMachine.BeamHeight / 1000.0;
        var BT = mMachine.BeamThickness / 1000.0;
        //Control loading
        var con_load = force / bendLen * 1000.0;  //uniformly distributed loading

        //Inertia of the beam section        
        var I = 12.0 / (Pow(BH, 3) * BT * youngsmodulus);

        //Working dimension (boundary)
        var reL = bendLen / mMachine.Width;  //q1
        // Left end of the bend as a fraction of machine width: position 1000, length 600 and width
        // 3000 give 700 / 3000 ≈ 0.233.
        var relP = (partPos - 1 / 2.0 * bendLen) / mMachine.Width; //q2
        var relM = measurePos / mMachine.Width; //point horizontal axis      //q3

        //The relative angular difference of the deflection line on the bending position and shearing position
        var y = Pow(relP, 4) + relM * (4 * Pow(reL, 2) - 4 * Pow(reL, 3) + Pow(reL, 4) + 8 * reL * relP - 12 * Pow(reL, 2) * relP + 4 * Pow(reL, 3) * relP -
                                        12 * reL * Pow(relP, 2) + 6 * Pow(reL, 2) * Pow(relP, 2) - 4 * Pow(relP, 3) + 4 * reL * Pow(relP, 3) + relM * (6 *
                                        Pow(relP, 2) + relM * (relM - 4 * reL + 2 * Pow(reL, 2) - 4 * relP + 4 * reL * relP)));

        // Total deflection of the c-stand
        return -Pow(mMachine.Width / 1000, 4) * I * con_load / 24.0 * y;
    }

    /// <summary>
    /// Public Function for calculating shearing deflection for CD machines and cb beam section
    /// </summary>     
    /// <param name="bendLen">bend Length</param>
    /// <param name="partPos">sleeve Position</param>
    /// <param name="measurePos">measure Position to evaluate total deflection</param>
    /// <param name="force">bending Force</param>
    /// <param name="youngsmodulus">elastic modulus of machine steel</param>
    /// <param name="poissonratio">Poisson ratio of machine steel</param>
    /// <returns>shearing deflection</returns>
    private double GetShearDeflection(double bendLen, double partPos, double measurePos,
                                  double force, double youngsmodulus, double poissonratio)
    {
        //Machine dimension (m)
        var BH = mMachine.BeamHeight / 1000.0;
        var BT = mMachine.BeamThickness / 1000.0;
        //Control loading
        var con_load = force / bendLen * 1000.0;  //uniformly distributed loading

        //Units transformation mm=>m       
        var width = mMachine.Width / 1000.0;
        // Shear coefficient grows with Poisson ratio and falls with beam section area and modulus.
        var CC = (12.0 + 11.0 * poissonratio) / (5.0 * BH * BT * youngsmodulus);

        //Working dimension (boundary)
        var reL = bendLen / mMachine.Width;  //q1
        // Same relative positions as the flexural formula, so both parts describe the same
        // loading.
        var relP = (partPos - 1 / 2.0 * bendLen) / mMachine.Width; //q2
        var relM = measurePos / mMachine.Width; //point horizontal axis //q3

        //The relative angular difference of the deflection line on the bending position and shearing position
        var y = Pow(relM, 2) + relM * (Pow(reL, 2) + 2 * reL * (-1 + relP) - 2 * relP) + Pow(relP, 2);

        /////CD machine  C bed combining beam and shear deflection        
        return y * CC * Pow(width, 2) * con_load / 2.0;
    }

    private Tuple<double, double, double> AngleCorrect(double angle1, double angle2, double angle3,
                                                      double length1, double length2, double length3,
                                                      double springBack)
    {
        // Reference angle for the correction; baseDepth is the depth at that angle with the given
        // springback, and each result is measured from it.
        var forceAngle = mInfo.AngleForCorrection;
        var baseDepth = GetFormDepth(forceAngle, springBack).Item1;
        var a1 = angle1;
        var a2 = angle2;
        var a3 = angle3;
        var asf = Parameters.AngleSensitivityFactor;
        // Deviations from the reference are scaled by the factor: 0.8 turns 91 against 90 into
        // 90.8.
        if (!asf.EQ(1))
        {
            a1 = (a1 - forceAngle) * asf + forceAngle;
            a2 = (a2 - forceAngle) * asf + forceAngle;
            a3 = (a3 - forceAngle) * asf + forceAngle;
        }

        // Each angle's deviation is added to springback, so a point bent 0.5 degrees under gets
        // the depth of 0.5 degrees more springback.
        var delta1 = GetFormDepth(forceAngle, springBack + (a1 - forceAngle)).Item1;
        var delta2 = GetFormDepth(forceAngle, springBack + (a2 - forceAngle)).Item1;
        var delta3 = GetFormDepth(forceAngle, springBack + (a3 - forceAngle)).Item1;
        return GetRawAngleCorrection(delta1 - baseDepth, delta2 - baseDepth, delta3 - baseDepth, length1, length2, length3);
    }

    private Tuple<double, double, double> GetRawAngleCorrection(double delta1, double delta2, double delta3, double zPos1, double zPos2, double zPos3)
    {
        // Positions and depth differences go from millimetres to metres before the closed-form
        // fit.
        zPos1 /= 1000.0;
        zPos2 /= 1000.0;
        zPos3 /= 1000.0;
        delta1 /= 1000.0;
        delta2 /= 1000.0;
        delta3 /= 1000.0;

        var sp = mCwn.CKSpan / 1000.0;
        var mid = mCwn.CKMiddle / 1000.0;

        //1. Crowning Model
        var conslope = sp * sp * (zPos1 * (delta2 - delta3) + zPos2 * delta3 - delta2 * zPos3 + delta1 * (-zPos2 + zPos3));
        var dd = 4.0 * (zPos1 - zPos2) * (zPos1 - zPos3) * (zPos2 - zPos3);
        var min_diff1 = conslope / dd;

        //2. Control Slope
        conslope = zPos1 * zPos1 * (delta2 - delta3) - 2.0 * mid * zPos2 * delta3 + zPos2 * zPos2 * delta3 + 2.0 * mid * zPos1 * (-delta2 + delta3) + delta1 * (2.0 * mid - zPos2 - zPos3) * (zPos2 - zPos3) + 2.0 * mid * delta2 * zPos3
                    - delta2 * zPos3 * zPos3;

        dd = (zPos1 - zPos2) * (zPos1 - zPos3) * (zPos2 - zPos3);
        var min_diff2 = conslope / dd;

        //3. Control Offset
        conslope = -(sp * sp - 4 * mid * mid) * (zPos2 * delta3 - delta2 * zPos3) + 4 * zPos1 * zPos1 * (zPos2 * delta3 - delta2 * zPos3) + delta1 * (zPos2 - zPos3) * (sp * sp - 4 * mid * mid + 4 * zPos2 * zPos3) +
                    zPos1 * ((sp * sp - 4 * mid * mid - 4 * zPos2 * zPos2) * delta3 + delta2 * (-sp * sp + 4 * mid * mid + 4 * zPos3 * zPos3));
        dd = 4.0 * (zPos1 - zPos2) * (zPos1 - zPos3) * (zPos2 - zPos3);
        var min_diff = conslope / dd;

        return Tuple.Create(min_diff1, min_diff2, min_diff);
    }

    //return Encoder left, Encoder right, CrownAim
    private Tuple<double, double, double> GetY1Y2CrownAimFromRaw(double ckdeltayMidl, double ycSlope, double ycOffset)
    {
        //---------------------------------X6F----------------------------------------------------            
        double crownAim, encoderLeft, encoderRight;

        var g_ch = mCwn.CKGain;
        var off_ch = mCwn.CKOffset / 1000.0;
        var machineWidth = mMachine.Width / 1000.0;
        var encoderLeftPos = mMachine.EncoderLeft / 1000.0;

        ckdeltayMidl *= g_ch;
        // Gain scales the crowning term before the offset is added, and the sum is scaled by 10⁶.
        crownAim = (off_ch + ckdeltayMidl) * 1000.0 * 1000.0;
        // Both encoders lie on the fitted line offset + slope × position: offset 0.0001, slope
        // 0.00001, width 3 and left encoder 0.1 give 0.101 left and 0.131 right after the ×1000.
        encoderRight = ycOffset + ycSlope * machineWidth + ycSlope * encoderLeftPos;
        encoderLeft = ycOffset + ycSlope * encoderLeftPos;
        encoderRight *= 1000.0;
        encoderLeft *= 1000.0;

        return Tuple.Create(encoderLeft, encoderRight, crownAim);
    }

    /// <summary>
    /// False when StepInfo is unset.
    /// </summary>
    private bool IsFlatBend => StepInfo?.Angle.EQ(180) == true;    
}
