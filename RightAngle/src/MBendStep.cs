/*
 * Turns one bend step of a bending program, at a chosen bump and repeat, into the per-cycle values
 * the press brake needs: Y1/Y2 targets, pinch, slow-down, decompression and opening positions,
 * backgauge X/R/Z targets, crowning, tonnage, delays and speeds. Most axis values are a base taken
 * from the step, tooling and machine, plus a step adjust and a program-wide adjust; the stored
 * step adjust holds only the difference from the program-wide part. Physics values such as force,
 * springback, form depth, deflection and angle sensitivity come from an IBendOpCalc bound to this
 * instance. Several of them are cached under one static lock, and changing BumpNo clears those
 * caches so the next read recomputes them for the new bump.
 */
using System;
using static Flux.API.Global;
using Flux.API;
using System.Linq;

namespace RightAngle
{
    /// <summary>
    /// Each instance wraps one BendStep. Setting BumpNo shows the same step at a different bump.
    /// RepeatNo only affects neighbour lookup and ToString.
    /// </summary>
    public sealed class MBendStep : IBendStepInfo
    {
        /// <summary>
        /// Cached (Y1, Y2, mid) deflection built from the force-factored force and used for force
        /// bends and decompression. Null means not yet computed; BumpNo resets it to null.
        /// </summary>
        Tuple<double, double, double> mDeflectionCompensationWithForceFactor;

        /// <summary>
        /// Cached (Y1, Y2, mid) deflection built from the unscaled force, with Y1 and Y2 scaled by
        /// a frame or calibration factor. Null means not yet computed.
        /// </summary>
        Tuple<double, double, double> mDeflectionCompensation;

        private readonly MBendPgm mMiddleWarePgm;
        internal BendStep mStep;

        private readonly BendProgram mPgm;
        private readonly BendMaterial mMaterial;
        private readonly BDie mDie;
        private readonly BPunch mPunch;
        private readonly PressBrake mBrake;
        private readonly IBendOpCalc mBendOpCalc;

        /// <summary>
        /// NaN marks each of these caches as not yet computed. Changing BumpNo resets the force and
        /// form-depth caches and the angle sensitivity (declared as mAngleSensitivity), but not the
        /// die side width.
        /// </summary>
        double mForce = double.NaN;
        double mAngleSensitivity = double.NaN;
        double _dieSideWidth = double.NaN;
        double mFormDepth = double.NaN;
        /// <summary>
        /// Current bump index, running from 0 to BumpCnt-1, and the current repeat index. Both
        /// start at 0.
        /// </summary>
        int mBumpNo = 0;
        int mRepeatNo = 0;

        public MBendStep(MBendPgm mpgm, BendStep step)
        {
            this.mStep = step;
            this.mPgm = step.Pgm;
            MatlSettings matlSettings = mPgm.MtlSettings;
            // For seaming steps the thickness is doubled, and PinchPosition, FormDepth and the
            // tonnage calculation read this doubled value through Thickness. GetFlatWidth reads
            // the program thickness directly instead.
            this.mThickness = step.BendType == EBendKind.Seaming ? 2 * mPgm.Thickness : mPgm.Thickness;
            this.mMaterial = matlSettings.Material;
            this.mDie = step.Die;
            this.mPunch = step.Punch;

            this.mMiddleWarePgm = mpgm;
            mBrake = RUtils.Brake;
            // The calculator gets this instance as StepInfo, so its results follow the current
            // Angle, Thickness, tooling and bump. BumpNo assigns it again after a bump change.
            mBendOpCalc = new SyvebexBendOpCalc(mBrake.MachineModel, mBrake.CwnModel) { StepInfo = this };
        }

        public string TBSSource => mBendOpCalc.Source;

        public double Springback => mBendOpCalc.GetSpringback(Angle);

        /// <summary>
        /// Uses the force without the force factor and converts it to tonnes by dividing by 9800,
        /// the same factor ForceError names tonnesPerNewton.
        /// </summary>
        public double TonnageDeflection => mBendOpCalc.GetForce(false) / 9800;

        public double DeflectionY1 => DeflectionCompensation.Item1;
        public double DeflectionY2 => DeflectionCompensation.Item2;
        public double DeflectionMid => DeflectionCompensation.Item3;
        /// <summary>
        /// These force-factored values become the release distance in ZRelease1 and ZRelease2 when
        /// the step gives no ZRelease.
        /// </summary>
        public double DeflectionY1ForDecompression => DeflectionCompensationWithForceFactor.Item1;
        public double DeflectionY2ForDecompression => DeflectionCompensationWithForceFactor.Item2;
        /// <summary>
        /// Hemming, closed hemming and bottom hemming use the library's hemming factor; all other
        /// kinds use the air-bend factor. A configured zero is replaced by 1, so an unset factor
        /// leaves the force unchanged.
        /// </summary>
        public double ForceFactor
        {
            get
            {
                double forceFactor = MLib.Default.BendPgm.AirBendForceFactor;
                if (BendType == EBendKind.Hemming || BendType == EBendKind.HemmingClose || BendType == EBendKind.BottomHemming)
                {
                    forceFactor = MLib.Default.BendPgm.HemmingForceFactor;
                }
                if(forceFactor.EQ(0))
                {
                    forceFactor = 1;
                }
                return forceFactor;
            }
        }
        public double Radius => mBendOpCalc.GetBendRadius(0, Angle);
        /// <summary>
        /// Lazily computed from GetForce(true) times ForceFactor. Each item passes through
        /// ToValidNumber and is then negated, so Y1 and Y2 can add it directly to the closing
        /// position. Y1 and Y2 use these values only for force bends.
        /// </summary>
        Tuple<double, double, double> DeflectionCompensationWithForceFactor
        {
            get
            {
                lock (sCacheObj)
                {

                    if (mDeflectionCompensationWithForceFactor == null)
                    {
                        double force = mBendOpCalc.GetForce(true) * ForceFactor;
                        var dc = mBendOpCalc.GetDeflectionY1Y2CrownAim(force, 207E9, 0.29, true);
                        mDeflectionCompensationWithForceFactor = Tuple.Create(-dc.Item1.ToValidNumber(), -dc.Item2.ToValidNumber(), -dc.Item3.ToValidNumber());
                    }
                    return mDeflectionCompensationWithForceFactor;
                }
            }
        }
        /// <summary>
        /// Computed like the force-factored version, but from GetForce(false), and Y1 and Y2 are
        /// multiplied by u. The mid item is only negated. u is 1 by default, the frame stiffness
        /// factor when linear deflection is on, and the calibration factor when calibration is on;
        /// calibration wins if both are set. Example: a raw Y1 of 0.2 with DeflectionFactor 0.9
        /// gives -0.18.
        /// </summary>
        Tuple<double, double, double> DeflectionCompensation
        {
            get
            {
                lock (sCacheObj)
                {
                    if (mDeflectionCompensation == null)
                    {
                        double u = 1.0;
                        if (Parameters.UserLinearDeflection)
                        {
                            u = Parameters.StiffnessOfFrameFactor;
                        }
                        if (Parameters.UseCalibrationForDeflection)
                        {
                            u = Parameters.DeflectionFactor;
                        }
                        var dc = mBendOpCalc.GetDeflectionY1Y2CrownAim(mBendOpCalc.GetForce(false), 207E9, 0.29, false);
                        mDeflectionCompensation = Tuple.Create(-dc.Item1.ToValidNumber() * u, -dc.Item2.ToValidNumber() * u, -dc.Item3.ToValidNumber());
                    }
                    return mDeflectionCompensation;
                }
            }
        }

        /// <summary>
        /// Bending force in newtons: GetForce(true) times ForceFactor, cached until the bump
        /// changes. TonnageWithoutAdjust divides it by 9800.
        /// </summary>
        public double Force
        {
            get
            {
                lock (sCacheObj)
                {
                    if (double.IsNaN(mForce))
                    {
                        mForce = mBendOpCalc.GetForce(true).ToValidNumber() * ForceFactor;
                    }
                    return mForce;
                }
            }
        }

        /// <summary>
        /// The total adjust is the step adjust plus the program-wide adjust, and it is NaN only
        /// when both are NaN. The setter stores the step part only. Example: setting 3 with a
        /// program adjust of 1 stores 2, which reads back as 3.
        /// </summary>
        public double ForceAdjust
        {
            get
            {
                if (double.IsNaN(mStep.ForceAdjust) && double.IsNaN(GeneralForceAdjust))
                {
                    return double.NaN;
                }
                return mStep.ForceAdjust.ToValidNumber() + GeneralForceAdjust.ToValidNumber();
            }
            set
            {
                mStep.ForceAdjust = value - GeneralForceAdjust.ToValidNumber();
            }
        }

        public double GeneralForceAdjust => mPgm.ForceAdjust;

        /// <summary>
        /// Compares the total tonnage with four limits and ORs in one flag per limit exceeded, so
        /// several errors can be reported together. The limits are the punch and die load ratings
        /// over this bend length, the machine maximum, and tonnage per length against the maximum
        /// spread over the table width.
        /// </summary>
        public EForceError ForceError
        {
            get
            {
                var brake = PressBrake.It;
                var errors = EForceError.None;
                var t = this.Tonnage;

                //punch max load
                double tonnesPerNewton = 1 / 9800d;
                if (t > mPunch.MaxLoad * mStep.BendLength * tonnesPerNewton)
                {
                    errors |= EForceError.Punch;
                }
                //die max load
                if (t > mDie.MaxLoad * mStep.BendLength * tonnesPerNewton)
                {
                    errors |= EForceError.Die;
                }
                //tonnage
                if (t > PressBrake.MaxTonnage + 1e-6)
                {
                    errors |= EForceError.MaxTonnage;
                }
                //tonnage per meter
                var tonnagePerMeter = t / mStep.BendLength;
                var maxtonPerMeter = PressBrake.MaxTonnage / brake.TableWidth;
                if (tonnagePerMeter > maxtonPerMeter + 1e-6)
                {
                    errors |= EForceError.MaxTonnagePerMeter;
                }
                return errors;
            }
        }

        /// <summary>
        /// The adjusted tonnage is floored at 0.1, so a large negative adjust cannot give zero or
        /// negative tonnage. This value drives the load checks and the Y1/Y2 split.
        /// </summary>
        public double Tonnage
        {
            get
            {
                var t = TonnageWithoutAdjust + ForceAdjust.ToValidNumber();
                t = Math.Max(t, 0.1);
                return t;
            }
        }

        public double TonnageWithoutAdjust => Math.Max(Force / 9800, 0.1);

        public double Y1Tonnage => Tonnage * Y1ForceFactor;
        public double Y1Pressure => PressBrake.ToPressure(Y1Tonnage);
        /// <summary>
        /// Splits tonnage between the cylinders by the bend's position. The Y1 share falls linearly
        /// from 1 at the left cylinder to 0 at the right one and is clamped outside them.
        /// Y2ForceFactor mirrors it, so the two shares always sum to 1. Example: table 3000 and
        /// inter-axial distance 2000 put the cylinders at 500 and 2500; a bend centred at 1000
        /// gives Y1 0.75 and Y2 0.25.
        /// </summary>
        public double Y1ForceFactor
        {
            get
            {
                return ((RightCylinderAxialDist - mStep.XPosition) / PressBrake.InterAxialDistance).Clamp(0, 1);
            }
        }

        public double Y2Tonnage => Tonnage * Y2ForceFactor;
        public double Y2Pressure => PressBrake.ToPressure(Y2Tonnage);
        public Flux.API.EBGTransition StepChange2 => mStep.StepChange2;
        public double Y2ForceFactor
        {
            get
            {
                return ((mStep.XPosition - LeftCylinderAxialDist) / PressBrake.InterAxialDistance).Clamp(0, 1);
            }
        }

        /// <summary>
        /// The cylinders sit symmetrically about the table centre, half the inter-axial distance to
        /// each side.
        /// </summary>
        static double LeftCylinderAxialDist => RUtils.Brake.TableWidth / 2 - PressBrake.InterAxialDistance / 2;

        static double RightCylinderAxialDist => RUtils.Brake.TableWidth / 2 + PressBrake.InterAxialDistance / 2;

        public bool DirectY => mStep.DirectY;

        /// <summary>
        /// Ram angle correction applies only to steps that are neither force bends nor given direct
        /// Y targets.
        /// </summary>
        public bool IsRamCorrAng => !IsForceBend && !DirectY;

        /// <summary>
        /// Takes the slow-down distance from the step's ZCommutation if set, else the global
        /// default, and never lets it fall below MinimumMute. The position is the unadjusted pinch
        /// point minus that distance. A negative pinch adjust is added as well; a positive or NaN
        /// adjust is ignored. Example: pinch 200, distance 10 and adjust -2 give 188. With direct Y
        /// targets, the smaller target minus the distance replaces this when it is smaller, floored
        /// at the Y1 axis minimum.
        /// </summary>
        public double SlowDownPosition
        {
            get
            {
                var slowDownDistance = Parameters.SlowDownFromPinchPoint;
                if (!double.IsNaN(mStep.ZCommutation))
                {
                    slowDownDistance = mStep.ZCommutation;
                }
                slowDownDistance = Math.Max(Parameters.MinimumMute, slowDownDistance);
                double decompressionFromPinch = double.IsNaN(this.PinchAdjust) || (this.PinchAdjust > 0) ? 0 : this.PinchAdjust;
                double slowDownPos = this.PinchPositionWithoutAdjust - slowDownDistance + decompressionFromPinch;
                if (mStep.DirectY)
                {
                    double zY1 = this.MinYTarget - slowDownDistance;
                    if (zY1 < slowDownPos)
                    {
                        slowDownPos = Math.Max(RUtils.Brake["Y1"].MinPos, zY1);//never roll back
                    }
                }
                return slowDownPos;
            }
        }

        /// <summary>
        /// Adds the step pinch adjust to YReference minus Thickness. With direct Y targets the
        /// result is capped at min(Y1, Y2), so it never exceeds either target.
        /// </summary>
        public double PinchPosition
        {
            get
            {
                double pinchPos = this.PinchPositionWithoutAdjust + mStep.PinchAdjust.ToValidNumber();
                if (mStep.DirectY)
                {
                    double zY1 = this.MinYTarget;
                    if (zY1 < pinchPos)
                    {
                        pinchPos = zY1;
                    }
                }
                return pinchPos;
            }
        }

        private double MinYTarget => Math.Min(Y1, Y2);

        private double PinchPositionWithoutAdjust => YReference - Thickness;
        public double PinchAdjust => mStep.PinchAdjust;

        /// <summary>
        /// Scaled by 1000; an unset (NaN) delay counts as 0.
        /// </summary>
        public double PinchDelay => (double.IsNaN(mStep.PinchDelay) ? 0 : mStep.PinchDelay) * 1000;

        /// <summary>
        /// With direct Y and a set Y1Target, returns that target plus the adjust. Otherwise it is
        /// YReference plus form depth plus the adjust plus deflection compensation: force-factored
        /// for force bends, unscaled otherwise, and 0 when the PLC handles deflection. The adjust
        /// depends on the bump, as GetY1Adjust shows.
        /// </summary>
        public double Y1
        {
            get
            {
                double y1Adjust = Y1Adjust.ToValidNumber();
                //计算Y1
                if (mStep.DirectY && !double.IsNaN(mStep.Y1Target))
                {
                    return mStep.Y1Target + y1Adjust;
                }
                else
                {
                    double y1_ramc = IsForceBend ? DeflectionCompensationWithForceFactor.Item1 : DeflectionCompensation.Item1;
                    y1_ramc = Parameters.DeflectionDoneByPLC ? 0 : y1_ramc;
                    return GetClosingPosition(y1Adjust) + y1_ramc;
                }
            }
        }

        double GetClosingPosition(double correction) => ClosingPositionWithoutCorrection + correction;
        /// <summary>
        /// FormDepth is -Thickness for flat bends, so there the closing position equals the pinch
        /// position.
        /// </summary>
        double ClosingPositionWithoutCorrection => YReference + FormDepth;

        public double Y1Adjust
        {
            get
            {
                return GetY1Adjust(mBumpNo);
            }
            set
            {
                SetY1Adjust(value, mBumpNo);
            }
        }
        /// <summary>
        /// On a multi-bump step the first and last bumps turn half a share of the angle (see
        /// GetBumpAngle), so they take half the stored step adjust; the program-wide part is always
        /// added in full. Example: stored 0.04 and general 0.01 give 0.03 on bump 0 and 0.05 on a
        /// middle bump.
        /// </summary>
        double GetY1Adjust(int bumpNo)
        {
            var y1 = mStep.Y1Adjust;
            if (IsBump)
            {
                if (bumpNo == 0 || bumpNo == BumpCnt - 1)
                {
                    y1 = mStep.Y1Adjust * 0.5;
                }
            }
            if (double.IsNaN(y1) && double.IsNaN(GeneralY1Adjust))
            {
                return double.NaN;
            }
            return y1.ToValidNumber() + GeneralY1Adjust.ToValidNumber();
        }
        /// <summary>
        /// On the first or last bump of a multi-bump step the value is doubled. The program-wide
        /// adjust is then subtracted before storing.
        /// </summary>
        void SetY1Adjust(double value, int bumpNo)
        {
            var v = value;
            if (IsBump)
            {
                if (bumpNo == 0 || bumpNo == BumpCnt - 1)
                {
                    v = value * 2;
                }
            }
            mStep.Y1Adjust = v - GeneralY1Adjust.ToValidNumber();
        }

        /// <summary>
        /// The program-wide Y1 adjust is given as an angle and turned into a Y offset with the sign
        /// flipped, using angle sensitivity. It applies only to angle bends that are not flat.
        /// Example: sensitivity 0.02 and Y1AdjustAngle 1 give -0.02.
        /// </summary>
        double GeneralY1Adjust
        {
            get
            {
                if (double.IsNaN(mPgm.Y1AdjustAngle) || !IsAngleBend || IsFlatBend)
                {
                    return double.NaN;
                }
                return AngleSensitivity * -mPgm.Y1AdjustAngle;
            }
        }

        /// <summary>
        /// Shows the Y1 adjust as an angle, using the same sensitivity and sign. Setting it goes
        /// through Y1Adjust, so the bump halving and program-wide split still apply.
        /// </summary>
        public double Y1AngleCorrection
        {
            get
            {
                return -Y1Adjust.ToValidNumber() / AngleSensitivity;
            }
            set
            {
                Y1Adjust = -value * AngleSensitivity;
            }
        }

        /// <summary>
        /// Built the same way as Y1, from the Y2 target, adjust and deflection items.
        /// </summary>
        public double Y2
        {
            get
            {
                double y2Adjust = Y2Adjust.ToValidNumber();
                //计算Y2
                if (mStep.DirectY && !double.IsNaN(mStep.Y2Target))
                {
                    return mStep.Y2Target + y2Adjust;
                }
                else
                {
                    double y2_ramc = IsForceBend ? DeflectionCompensationWithForceFactor.Item2 : DeflectionCompensation.Item2;
                    y2_ramc = Parameters.DeflectionDoneByPLC ? 0 : y2_ramc;
                    return GetClosingPosition(y2Adjust) + y2_ramc;
                }
            }
        }

        public double Y2Adjust
        {
            get
            {
                return GetY2Adjust(mBumpNo);
            }
            set
            {
                SetY2Adjust(value, mBumpNo);
            }
        }
        /// <summary>
        /// Uses the same end-bump halving as GetY1Adjust.
        /// </summary>
        double GetY2Adjust(int bumpNo)
        {
            var y2 = mStep.Y2Adjust;
            if (IsBump)
            {
                if (bumpNo == 0 || bumpNo == BumpCnt - 1)
                {
                    y2 = mStep.Y2Adjust * 0.5;
                }
            }
            if (double.IsNaN(y2) && double.IsNaN(GeneralY2Adjust))
            {
                return double.NaN;
            }
            return y2.ToValidNumber() + GeneralY2Adjust.ToValidNumber();
        }
        void SetY2Adjust(double value, int bumpNo)
        {
            var v = value;
            if (IsBump)
            {
                if (bumpNo == 0 || bumpNo == BumpCnt - 1)
                {
                    v = value * 2;
                }
            }
            mStep.Y2Adjust = v - GeneralY2Adjust.ToValidNumber();
        }
        double GeneralY2Adjust
        {
            get
            {
                if (double.IsNaN(mPgm.Y2AdjustAngle) || !IsAngleBend || IsFlatBend)
                {
                    return double.NaN;
                }
                return AngleSensitivity * -mPgm.Y2AdjustAngle;
            }
        }

        public double Y2AngleCorrection
        {
            get
            {
                return -Y2Adjust.ToValidNumber() / AngleSensitivity;
            }
            set
            {
                Y2Adjust = -value * AngleSensitivity;
            }
        }

        /// <summary>
        /// The step dwell is used only when it is longer than the global dwell. The result is
        /// scaled by 1000 like the other delays.
        /// </summary>
        public double DwellTime => (Math.Max(Parameters.DwellTime, mStep.DwellTime.ToValidNumber()) * 1000);

        public double DecompressionPosition => DecompressionPosition1;

        /// <summary>
        /// The target is Y1 minus the release distance, and that distance is never less than
        /// MinDecompression. Example: Y1 100, a deflection-based release of 0.15 and a minimum of
        /// 0.5 give 99.5.
        /// </summary>
        public double DecompressionPosition1
        {
            get
            {
                return Y1 - Math.Max(Parameters.MinDecompression, ZRelease1);
            }
        }

        public double DecompressionPosition2
        {
            get
            {
                return Y2 - Math.Max(Parameters.MinDecompression, ZRelease2);
            }
        }

        double ZRelease1
        {
            get
            {
                // An explicit step release distance replaces the deflection value for both sides.
                if (!double.IsNaN(mStep.ZRelease))
                {
                    return mStep.ZRelease;
                }
                return this.DeflectionY1ForDecompression;
            }
        }

        double ZRelease2
        {
            get
            {
                if (!double.IsNaN(mStep.ZRelease))
                {
                    return mStep.ZRelease;
                }
                return this.DeflectionY2ForDecompression;
            }
        }

        /// <summary>
        /// Subtracts a top-dead-centre distance from the pinch position. Between bumps, that is on
        /// every bump but the last, it uses ZInterTDC; otherwise it uses ZTDC. If the chosen value
        /// is NaN, TDCFromPinchPoint is used, and the result is floored at the Y1 axis minimum.
        /// </summary>
        public double OpeningPosition
        {
            get
            {
                var tdc = mStep.ZTDC;
                var tdcFromPinch = Parameters.TDCFromPinchPoint;
                if (IsBump && mBumpNo < BumpCnt - 1)
                {
                    tdc = mStep.ZInterTDC;
                }
                var minop = double.IsNaN(tdc) ? tdcFromPinch : tdc;
                var op = PinchPosition - minop;
                return Math.Max(RUtils.Brake["Y1"].MinPos, op);
            }
        }

        /// <summary>
        /// The crown target is the mid deflection plus the crown adjust, kept within the configured
        /// crown stroke.
        /// </summary>
        public double CrownAim => (DeflectionMid + CrownAdjust.ToValidNumber()).Clamp(Parameters.CrownMinStroke, Parameters.CrownMaxStroke);

        /// <summary>
        /// Uses the same split as the other adjusts: the step part plus the program part, NaN only
        /// when both are NaN, with the setter storing only the step part.
        /// </summary>
        public double CrownAdjust
        {
            get
            {
                if (double.IsNaN(mStep.CrownAdjust) && double.IsNaN(GeneralCrownAdjust))
                {
                    return double.NaN;
                }
                return mStep.CrownAdjust.ToValidNumber() + GeneralCrownAdjust.ToValidNumber();
            }

            set
            {
                mStep.CrownAdjust = value - GeneralCrownAdjust.ToValidNumber();
            }
        }

        public double GeneralCrownAdjust => mPgm.CrownAdjust;

        public double BGStartDelay => ((double.IsNaN(mStep.BGStartDelay) ? 0 : mStep.BGStartDelay) * 1000);

        public double Z1
        {
            get
            {
                // The step Z value plus its adjust is shifted by the machine's NCXCenter.
                return mStep.Z1 + this.Z1Adjust.ToValidNumber() + mBrake.NCXCenter;
            }
        }

        public double Z1Adjust
        {

            get
            {
                if (double.IsNaN(mStep.Z1Adjust) && double.IsNaN(GeneralZ1Adjust))
                {
                    return double.NaN;
                }
                return mStep.Z1Adjust.ToValidNumber() + GeneralZ1Adjust.ToValidNumber();
            }
            set
            {
                mStep.Z1Adjust = value - GeneralZ1Adjust.ToValidNumber();
            }
        }

        public double GeneralZ1Adjust => mPgm.Z1Adjust;

        public double Z2
        {
            get
            {
                return mStep.Z2 + this.Z2Adjust.ToValidNumber() + mBrake.NCXCenter;
            }
        }

        public double Z2Adjust
        {
            get
            {
                if (double.IsNaN(mStep.Z2Adjust) && double.IsNaN(GeneralZ2Adjust))
                {
                    return double.NaN;
                }
                return mStep.Z2Adjust.ToValidNumber() + GeneralZ2Adjust.ToValidNumber();
            }

            set
            {
                mStep.Z2Adjust = value - GeneralZ2Adjust.ToValidNumber();
            }
        }

        public double GeneralZ2Adjust => mPgm.Z2Adjust;

        public double X1
        {
            get
            {
                return GetX1() + X1Adjust.ToValidNumber();
            }
        }
        /// <summary>
        /// On a multi-bump step the backgauge steps back by an equal share of the flat width per
        /// bump: bump k of n moves k/(n-1) of the width. IsBump requires BumpCnt above 1, so the
        /// division never uses zero. Example: X1 200, width 30 and 4 bumps give 180 on bump 2.
        /// </summary>
        double GetX1()
        {
            if (!IsBump)
            {
                return mStep.X1;
            }
            var wv = this.GetFlatWidthForX1() * (double)mBumpNo / (double)(BumpCnt - 1);
            return mStep.X1 - wv;
        }
        /// <summary>
        /// With Radius2 unset, the step's FlatWidth is used as is. Otherwise, Radius2 applies when
        /// Z1 lies beyond half the bend length on the positive side, and Radius when beyond it on
        /// the negative side. In between, the two radii are blended linearly.
        /// </summary>
        double GetFlatWidthForX1()
        {
            if (!IsBump || double.IsNaN(mStep.Radius2))
            {
                return mStep.FlatWidth;
            }
            double r = mStep.Radius;
            double z = mStep.Z1;//用right pos, 而不是x
            if (z > mStep.BendLength / 2)
            {
                return GetFlatWidth(mStep.Radius2);
            }
            else if (z < -mStep.BendLength / 2)
            {
                return GetFlatWidth(mStep.Radius);
            }
            else if (z > -mStep.BendLength / 2)
            {
                // The rate is 1 at the negative end and 0 at the positive end. Example: length
                // 1000 and Z1 0 give 0.5, an even mix.
                double rate = (z - mStep.BendLength / 2) / -mStep.BendLength;
                r = r * rate + (1 - rate) * mStep.Radius2;
            }
            return GetFlatWidth(r);
        }
        double GetFlatWidthForX2()
        {
            if (!IsBump || double.IsNaN(mStep.Radius2))
            {
                return mStep.FlatWidth;
            }
            double r = mStep.Radius2;
            double z = mStep.Z2;//用right pos, 而不是x
            if (z > mStep.BendLength / 2)
            {
                return GetFlatWidth(mStep.Radius2);
            }
            else if (z < -mStep.BendLength / 2)
            {
                return GetFlatWidth(mStep.Radius);
            }
            else if (z > -mStep.BendLength / 2)
            {
                // Here the rate runs the other way and weights Radius2. Example: length 1000 and
                // Z2 250 give 0.75, that is 0.75 Radius2 plus 0.25 Radius.
                double rate = (z + mStep.BendLength / 2) / mStep.BendLength;
                r = r * rate + (1 - rate) * mStep.Radius;
            }
            return GetFlatWidth(r);
        }
        /// <summary>
        /// Arc length of the neutral fibre. The bend turns by 180 minus the step angle in radians,
        /// and the neutral radius is the given radius plus K-factor times program thickness.
        /// Example: angle 90, radius 2, thickness 2 and K 0.4 give 2.8 × π/2 ≈ 4.40.
        /// </summary>
        double GetFlatWidth(double radius)
        {
            double bendAngle = Math.PI - mStep.Angle.D2R();
            return (radius + mPgm.Thickness * mPgm.MtlSettings.GetKFactor(bendAngle)) * bendAngle;

        }

        public double X1Adjust
        {
            get
            {
                if (double.IsNaN(mStep.X1Adjust) && double.IsNaN(GeneralX1Adjust))
                {
                    return double.NaN;
                }
                return mStep.X1Adjust.ToValidNumber() + GeneralX1Adjust.ToValidNumber();
            }
            set
            {
                mStep.X1Adjust = value - GeneralX1Adjust.ToValidNumber();
            }
        }

        public double GeneralX1Adjust => mPgm.X1Adjust;

        public double X2
        {
            get
            {
                // When the machine drives X1 and X2 together, X2 follows X1, including X1's
                // adjust.
                if (mBrake.XTogether)
                {
                    return this.X1;
                }
                return GetX2() + X2Adjust.ToValidNumber();
            }
        }
        double GetX2()
        {
            if (!IsBump)
            {
                return mStep.X2;
            }
            var wv = this.GetFlatWidthForX2() * (double)mBumpNo / (double)(BumpCnt - 1);
            return mStep.X2 - wv;
        }

        public double X2Adjust
        {
            get
            {
                if (double.IsNaN(mStep.X2Adjust) && double.IsNaN(GeneralX2Adjust))
                {
                    return double.NaN;
                }
                return mStep.X2Adjust.ToValidNumber() + GeneralX2Adjust.ToValidNumber();
            }
            set
            {
                mStep.X2Adjust = value - GeneralX2Adjust.ToValidNumber();
            }
        }

        public double GeneralX2Adjust => mPgm.X2Adjust;

        public double R1
        {
            get
            {
                // When enabled, the crown aim scaled by 0.001 is added to both R targets.
                return mStep.R1 + this.R1Adjust.ToValidNumber() + this.CrownAimForR;
            }
        }

        public double R1Adjust
        {
            get
            {
                if (double.IsNaN(mStep.R1Adjust) && double.IsNaN(GeneralR1Adjust))
                {
                    return double.NaN;
                }
                return mStep.R1Adjust.ToValidNumber() + GeneralR1Adjust.ToValidNumber();
            }
            set
            {
                mStep.R1Adjust = value - GeneralR1Adjust.ToValidNumber();
            }
        }

        public double GeneralR1Adjust => mPgm.R1Adjust;

        public double R2
        {
            get
            {
                // When the R axes move together, R2 follows R1.
                if (mBrake.RTogether)
                {
                    return this.R1;
                }
                return mStep.R2 + this.R2Adjust.ToValidNumber() + this.CrownAimForR;
            }
        }

        double CrownAimForR => Parameters.AddCrownAimToR ? CrownAim * 0.001 : 0.0;
        public double R2Adjust
        {
            get
            {
                if (double.IsNaN(mStep.R2Adjust) && double.IsNaN(GeneralR2Adjust))
                {
                    return double.NaN;
                }
                return mStep.R2Adjust.ToValidNumber() + GeneralR2Adjust.ToValidNumber();
            }

            set
            {
                mStep.R2Adjust = value - GeneralR2Adjust.ToValidNumber();
            }
        }

        public double GeneralR2Adjust => mPgm.R2Adjust;

        public bool IsRetractionRequired => XRetraction1.IsValidNumber();

        public bool BGParallelRetract => mStep.BGParallelRetract;

        public double XRetraction1
        {
            get
            {
                // Only a positive distance counts. Zero, negative and NaN (the comparison is false
                // for NaN) all give 0.
                if (!(mStep.Retraction1.Y > 0))
                {
                    return 0;
                }
                return mStep.Retraction1.Y.ToValidNumber();
            }
        }

        public double XRetraction2
        {
            get
            {
                if (!(mStep.Retraction2.Y > 0))
                {
                    return 0;
                }
                return mStep.Retraction2.Y.ToValidNumber();
            }
        }

        public bool BGCollidePathOK => mStep.BGCollidePathOK;

        public double Z1ParkPos => mStep.Z1ParkPos;

        public double Z2ParkPos => mStep.Z2ParkPos;

        public double X1ParkPos => mStep.X1ParkPos;

        public double X2ParkPos => mStep.X2ParkPos;
        public double R1ParkPos => mStep.R1ParkPos;

        public double R2ParkPos => mStep.R2ParkPos;

        /// <summary>
        /// The calculator's sensitivity times a global factor, cached until the bump changes. It
        /// converts between Y adjusts and angle corrections.
        /// </summary>
        public double AngleSensitivity
        {
            get
            {
                lock (sCacheObj)
                {
                    if (double.IsNaN(mAngleSensitivity))
                    {
                        mAngleSensitivity = mBendOpCalc.GetAngleSensitivity() * Parameters.AngleSensitivityFactor;
                    }
                }
                return mAngleSensitivity;
            }
        }

        /// <summary>
        /// Multi-bump steps correct against bump 1, which takes a full share of the angle.
        /// </summary>
        public double AngleForCorrection
        {
            get
            {
                if (!IsBump)
                {
                    return mStep.Angle;
                }
                return GetBumpAngle(mStep.Angle, 1, BumpCnt);
            }
        }
        /// <summary>
        /// Takes one, two or three measured angles for air bends only; any other kind or count is
        /// ignored. The calculator turns the angle/position pairs into Y1, Y2 and crown
        /// corrections. With three angles, the crown change is kept only if the resulting crown aim
        /// fits a widened stroke range. Otherwise an error is shown and the correction is redone
        /// from the outer two angles, which leaves the crown unchanged.
        /// </summary>
        public void AngleCorrect(params double[] data)
        {
            if (mStep.BendType != EBendKind.Air || data.Length == 0 || data.Length > 3)
            {
                return;
            }
            if (Parameters.IsSimple3AngleCorrection && data.Length == 3)
            {
                ApplySimpleThreeAngleCorrection(data[0], data[1], data[2]);
                return;
            }
            var pairs = ToAnglePositionPairs(data);
            var sc = mBendOpCalc.GetThreeAngleCorrection(pairs.z1, pairs.x1, pairs.z2, pairs.x2, pairs.z3, pairs.x3, this.mBendOpCalc.GetSpringback(this.AngleForCorrection));
            if (data.Length == 3)
            {
                double min = Parameters.CrownMinStroke;
                double max = Parameters.CrownMaxStroke;
                // The stroke range is widened by 10% on each side. Example: stroke 0 to 10 gives
                // offset 1 and an accepted range of -1 to 11.
                double offset = 0.1 * (max - min);
                min -= offset;
                max += offset;
                if (Parameters.CrownMode == ECrowningMode.Hydraulic && Experimental.LimitThreeAngleCorrection)
                {
                    // The upper limit is scaled by the share of maximum tonnage made up of the
                    // current tonnage plus twice the force at minimum working pressure. It is then
                    // kept between the widened minimum and the unwidened maximum.
                    max = max * (Tonnage + PressBrake.FromPressure(Parameters.MinWorkingPressure) * 2) / PressBrake.MaxTonnage;
                    max = max.Clamp(min, Parameters.CrownMaxStroke);
                }
                var value = CrownAdjust.ToValidNumber() - sc.Item3;
                if (!(CrownAim - sc.Item3).IsWithinRange(min, max))
                {
                    Toast.Error(StringExtensions.X(1095));
                    this.AngleCorrect(data[0], data[2]);
                    return;
                }
                CrownAdjust = value;
            }
            // Adjusts are read and written as bump 1, so the end-bump halving never applies here,
            // whatever bump this instance shows.
            SetY1Adjust(this.GetY1Adjust(1).ToValidNumber() - sc.Item1, 1);
            SetY2Adjust(this.GetY2Adjust(1).ToValidNumber() - sc.Item2, 1);
        }

        /// <summary>
        /// First applies the two outer angles. The crown is then moved by the centre angle's
        /// difference from the outer mean, times sensitivity and 1000, clamped to the room left
        /// between the current crown aim and each stroke limit. Example: outer 89 and 91, centre
        /// 90.5 and sensitivity 0.02 give a change of 10 before clamping.
        /// </summary>
        private void ApplySimpleThreeAngleCorrection(double leftAngle, double centralAngle, double rightAngle)
        {
            AngleCorrect(leftAngle, rightAngle);
            double angleMeasured = (leftAngle + rightAngle) / 2;
            double angleError = centralAngle - angleMeasured;

            double crownCorrection = angleError * AngleSensitivity * 1000;

            double minCrownValue = Parameters.CrownMinStroke - CrownAim;
            double maxCrownValue = Parameters.CrownMaxStroke - CrownAim;

            CrownAdjust = CrownAdjust.ToValidNumber() + crownCorrection.Clamp(minCrownValue, maxCrownValue);
        }

        public double BendLength => mStep.BendLength;

        public double BendPosition => mStep.XPosition;

        public Material Material => mMaterial.FluxMaterial;

        public MBendPgm MPgm => mMiddleWarePgm;

        /// <summary>
        /// The program finds neighbours by step, bump and repeat.
        /// </summary>
        public MBendStep PrevStep => mMiddleWarePgm.GetPrevStep(this.StepNo, this.BumpNo, this.RepeatNo);

        public MBendStep NextStep => mMiddleWarePgm.GetNextStep(this.StepNo, this.BumpNo, this.RepeatNo);
        public int StepNo => mStep.StepNo;
        public int BumpCnt => mStep.BumpSteps;
        /// <summary>
        /// Changing the bump clears every bump-dependent cache and binds the calculator again, so
        /// angle, force, form depth, sensitivity and deflection are recomputed. Setting the same
        /// value keeps the caches.
        /// </summary>
        public int BumpNo
        {
            get
            {
                return mBumpNo;
            }
            set
            {
                if(mBumpNo==value)
                {
                    return;
                }
                lock(sCacheObj)
                {
                    mBumpNo = value;
                    mFormDepth = double.NaN;
                    mForce = double.NaN;
                    mBendOpCalc.StepInfo = this;
                    mAngleSensitivity = double.NaN;
                    mDeflectionCompensation = null;
                    mDeflectionCompensationWithForceFactor = null;
                }
            }
        }
        public int Repeat => mStep.Repeat;
        public int RepeatNo
        {
            get
            {
                return mRepeatNo;
            }
            set
            {
                // Clamped to the range 0 to Repeat.
                mRepeatNo = value.Clamp(0, mStep.Repeat);
            }
        }

        public bool DepthCollisionOK => mStep.DepthCollisionOK;

        /// <summary>
        /// A repeat count of zero marks the step as skipped in automatic mode.
        /// </summary>
        public bool IsSkippedInAuto => mStep.Repeat == 0;

        public double Angle
        {
            get
            {
                if (!IsBump)
                {
                    return mStep.Angle;
                }
                return GetBumpAngle(mStep.Angle, mBumpNo, BumpCnt);
            }
        }
        /// <summary>
        /// Spreads the turn (180 minus the angle) over bumpCnt-1 full shares, with the first and
        /// last bumps each doing half a share. Example: angle 90 in 4 bumps gives a share of 30, so
        /// 165 on the end bumps and 150 in the middle. Called only when bumpCnt is above 1.
        /// </summary>
        static double GetBumpAngle(double angle, int bumpNo, int bumpCnt)
        {
            var rate = 1.0;
            if (bumpNo == 0 || bumpNo == bumpCnt - 1)
            {
                rate = 0.5;
            }
            return 180 - (180 - angle) / (double)(bumpCnt - 1) * rate;
        }

        /// <summary>
        /// Message collection uses its own lock, separate from sCacheObj.
        /// </summary>
        static readonly object sMesCacheObj = new object();
        /// <summary>
        /// The program manager builds the messages for the current operating mode on each read;
        /// nothing is cached.
        /// </summary>
        public Tuple<ELog, string>[] Messages
        {
            get
            {
                lock (sMesCacheObj)
                {
                    EOpMode mode = RUtils.Brake.RTBrake.Mode;
                    Tuple<ELog, string>[] msgs;
                    PgmManager.GetCycleData(this, mode, out msgs);
                    return msgs;
                }
            }
        }

        public bool IsBump => this.mStep.BumpSteps > 1;

        public double FlatWidth => mStep.FlangeHeight;

        public EBendKind BendType => mStep.BendType;

        public bool IsHem => mStep.IsHem;

        public bool IsFastHem => mStep.IsFastHem;

        public MBendStep GetPrevStep(EOpMode mode)
        {
            // In semi-automatic mode the same step repeats, so its own neighbour is itself.
            return (mode == EOpMode.SemiAuto) ? this : this.PrevStep;
        }

        public MBendStep GetNextStep(EOpMode mode)
        {
            return (mode == EOpMode.SemiAuto) ? this : this.NextStep;
        }

        public static double SlowDownSpeed => Parameters.SlowDownSpeed;

        public static double BGSpeedPercent => Parameters.BGSpeedPercent;

        public double SlowDownSpeedPercent => !double.IsNaN(mStep.ClosingSpeedPercent) ? mStep.ClosingSpeedPercent : Parameters.SlowDownSpeedPercent;

        public static double PinchSpeed => Parameters.PinchSpeed;

        public static double PinchSpeedPercent => Parameters.PinchSpeedPercent;

        public double FastHemSpeedPercent => mStep.FastHemSpeedPercent;

        public double FastHemDist => mStep.FastHemDist;

        public double BendingSpeedWithPercent => Parameters.BendingSpeed * (this.BDCSpeedPercent / 100.0);

        /// <summary>
        /// A step percentage overrides the global BDC percentage. With sheet support active, it is
        /// further scaled by the reduced-speed percentage. Example: 80 with a reduction of 50 gives
        /// 40.
        /// </summary>
        public double BDCSpeedPercent
        {
            get
            {
                var bdcSpeedPercent = double.IsNaN(mStep.VBendPercent) ? Parameters.BDCSpeedPercent : mStep.VBendPercent;
                if (IsSheetSupportEnabled)
                {
                    bdcSpeedPercent *= Parameters.BDCReducedSpeedPercentForSS / 100;
                }
                return bdcSpeedPercent;
            }
        }

        public static double DecompressionSpeed => Parameters.DecompressionSpeed;

        public double DecompressionSpeedPercent
        {
            get
            {
                return double.IsNaN(mStep.VReleasePercent)
                    ? Parameters.ReleaseSpeedPercent
                    : mStep.VReleasePercent;
            }
        }

        public static double OpeningSpeed => Parameters.OpeningSpeed;

        public ELSMode LSMode => mStep.LSMode;

        public ELSStation LSStation => mStep.LSStation;
        public bool StopAtMute => mStep.LSStopAtMute;

        public double TrayHeight => mStep.LSTrayHeight;

        public string MatlName => this.mStep.Pgm.MatlName;

        public double Tensile => mMaterial.Tensile;

        readonly double mThickness;
        public double Thickness => mThickness;

        /// <summary>
        /// The material VR ratio, clamped to the range 4 to 8.
        /// </summary>
        public double VRRatio => mMaterial.VRratio.Clamp( 4, 8);

        public double EModulus => mMaterial.EModulus;

        public double HardeningExponent => mMaterial.HardeningExponent;

        public BDie[] Dies => mStep.Dies;

        public double DieAngle => mDie.Angle;

        public double DieRadius => mDie.Radius;

        /// <summary>
        /// Measures how far the lower tooling extends to the negative X side. Shape outlines are
        /// sampled every 0.1, and only points above the smaller R target minus SafetyRBelowBG are
        /// kept. The absolute minimum X of those points is returned; if none remain, the full
        /// outline bounds are used.
        /// </summary>
        double CalculateSideWidth()
        {
            var r = Math.Min(R1, R2);
            var bounds = mPgm.Mounts.Where(a => !a.Tool.IsUpper).SelectMany(a => a.GetShapes());
            var ps = bounds.SelectMany(a => a.Discretize(0.1)).Where(a => a.Y > r - Parameters.SafetyRBelowBG);
            var rec = ps.Any() ? new Bound2(ps) : bounds.Bound();
            return Math.Abs(rec.XMin);
        }

        /// <summary>
        /// Cached for the life of the instance; changing the bump does not reset it.
        /// </summary>
        public double DieSideWidth
        {
            get
            {
                lock (sCacheObj)
                {
                    if (double.IsNaN(_dieSideWidth))
                    {
                        _dieSideWidth = CalculateSideWidth();
                    }
                    return _dieSideWidth;
                }
            }
        }

        public double DieVWidth => this.mDie.VWidthSharp;

        /// <summary>
        /// Uses RA's V depth when known. Otherwise it computes the depth of a sharp V of the die's
        /// width and angle, treating a zero angle as 90. Example: width 12 at 90 gives
        /// 12/2/tan(45°) = 6.
        /// </summary>
        public double DieVDepth
        {
            get
            {
                lock (sCacheObj)
                {
                    double vd = RA.GetVDepth(mDie);
                    if (!double.IsNaN(vd))
                    {
                        return vd;
                    }
                    double vAng = this.mDie.Angle;
                    if (FloatExtensions.IsZero(this.mDie.Angle))
                    {
                        vAng = 90.0;
                    }
                    return this.mDie.VWidthSharp / 2.0 / Math.Tan(vAng.D2R() / 2.0);
                }
            }
        }

        public double MaxDieVDepth
        {
            get
            {
                var dvd = this.DieVDepth;
                // Spring-loaded hem dies add their third spring parameter to the depth.
                if (mDie.IsSpringHemDie())
                {
                    dvd += mDie.SplParams[2];
                }
                return dvd;
            }
        }

        public BPunch[] Punches => mStep.Punches;

        public double PunchRadius => mPunch.Radius;

        public double PunchAngle => mPunch.Angle;

        /// <summary>
        /// Finds the first punch mount, then the first die mount whose X span overlaps it. First
        /// throws if either is missing.
        /// </summary>
        public Tuple<BendMount, BendMount> PunchDie
        {
            get
            {
                BendMount punch = mStep.Mounts.First<BendMount>((BendMount a) => a.Tool.Kind == BTool.EKind.Punch);
                BendMount die = mStep.Mounts.First<BendMount>((BendMount a) => a.Tool.Kind == BTool.EKind.Die && punch.XSpan.Overlaps(a.XSpan));
                return Tuple.Create<BendMount, BendMount>(punch, die);
            }
        }
        public double SafetyX => DieSideWidth + Parameters.OffsetForXSafetyDistance;
        public double SafetyR => mStep.MaxDieHeight + Parameters.RPosForXPlacement;

        public double LowerToolHeight => mStep.DieHeight;

        public double UpperToolHeight => mStep.PunchHeight;

        /// <summary>
        /// The open height less both tool heights.
        /// </summary>
        public double YReference => PressBrake.It.OpenHeight - UpperToolHeight - LowerToolHeight;

        /// <summary>
        /// A disabled side returns an angle of 0, while its adjust reads NaN.
        /// </summary>
        public double S1
        {
            get
            {
                if (!IsS1Enabled)
                {
                    return 0;
                }
                return mStep.LeftBASwingAngle + mStep.LeftSwingAdjust.ToValidNumber();
            }
        }

        public double S2
        {
            get
            {
                if (!IsS2Enabled)
                {
                    return 0;
                }
                return mStep.RightBASwingAngle + mStep.RightSwingAdjust.ToValidNumber();
            }
        }

        public double S1Adjust
        {
            get
            {
                if (!IsS1Enabled)
                {
                    return double.NaN;
                }
                return mStep.LeftSwingAdjust;
            }
        }

        public double S2Adjust
        {
            get
            {
                if (!IsS2Enabled)
                {
                    return double.NaN;
                }
                return mStep.RightSwingAdjust;
            }
        }

        public bool IsS1Enabled => mStep.LeftBAEnabled;

        public bool IsS2Enabled => mStep.RightBAEnabled;

        public bool IsSheetSupportEnabled => (IsS1Enabled || IsS2Enabled) && Parameters.SheetSupport;

        public bool DigitalOutput1 => mStep.DigitalOutput1;

        public string Name => mPgm.Name;

        public bool IsFlatBend => mStep.IsFlatBend;

        public bool IsAngleBend => mStep.IsAngleBend;

        public bool IsForceBend => mStep.IsForceBend;

        /// <summary>
        /// The depth relative to YReference that the closing position adds; it is cached per bump.
        /// Flat bends return -Thickness without caching. Air, coining and seaming use the TBS
        /// stroke when both TBS switches are on, otherwise the calculator's form depth. Bottom
        /// hemming and joints use the die V depth, and hems depend on the hem type. Unsupported
        /// kinds throw NotSupportedException.
        /// </summary>
        double FormDepth
        {
            get
            {
                lock (sCacheObj)
                {
                    if (!double.IsNaN(mFormDepth))
                    {
                        return mFormDepth;
                    }
                    if (this.IsFlatBend)
                    {
                        return -Thickness;
                    }
                    switch (this.mStep.BendType)
                    {
                        case EBendKind.Air:
                        case EBendKind.Coining:
                        case EBendKind.Seaming:
                        case EBendKind.Coining2:
                        case EBendKind.Coining3:
                            if (Parameters.UseTBS && Parameters.UseBendStrokeFromTBS)
                            {
                                mFormDepth = mBendOpCalc.GetBendStroke() - Thickness;
                            }
                            else
                            {
                                var springback = mBendOpCalc.GetSpringback(this.Angle);
                                // Only the first item of the form-depth pair is used, negated so
                                // it adds to YReference.
                                mFormDepth = -mBendOpCalc.GetFormDepth(this.Angle, springback).Item1 - Thickness;
                                if (mDie.IsSpringHemDie())
                                {
                                    mFormDepth += mDie.SplParams[2];
                                }
                            }
                            break;
                        case EBendKind.BottomHemming:
                            mFormDepth = this.DieVDepth - Thickness + 0.1;
                            break;
                        case EBendKind.JointDouble:
                        case EBendKind.JointSingle:
                            mFormDepth = this.DieVDepth - Thickness;
                            break;
                        case EBendKind.Hemming:
                        case EBendKind.HemmingClose:
                            {
                                double formDepth;
                                switch (mStep.HemmingType)
                                {
                                    case EHemType.PunchHemming:
                                        // The hem gap passed in is twice the step radius.
                                        formDepth = CalculatePunchHemming(mPunch, mDie, mThickness, 2 * this.mStep.Radius);
                                        break;
                                    case EHemType.DieSpringLoaded:
                                        formDepth = mDie.SplParams[2] + this.DieVDepth - 2 * this.mStep.Radius - 2 * Thickness;
                                        break;
                                    default:
                                        formDepth = -Thickness;
                                        break;
                                }
                                mFormDepth = formDepth;
                            }
                            break;
                        default:
                            throw new NotSupportedException($"Bend type {this.mStep.BendType} is not supported.");
                    }
                    return mFormDepth;
                }
            }
        }

        /// <summary>
        /// Returns 0 when either tool has too few spring parameters. Otherwise it is the punch's
        /// third spring parameter minus the hem gap and two thicknesses. For VAlign1 dies it adds
        /// the die height less the die's second spring parameter. Example: 20, gap 2 and thickness
        /// 1.5 give 15.
        /// </summary>
        static double CalculatePunchHemming(BPunch punch, BDie die, double thick, double hemgap)
        {
            if (punch.SplParams == null || punch.SplParams.Length < 3)
            {
                return 0;
            }
            if (die.SplParams == null || die.SplParams.Length < 2)
            {
                return 0;
            }
            double dt = (die.SplFlavor == BTool.ESplFlavor.VAlign1) ? (die.Height - die.SplParams[1]) : 0;
            return punch.SplParams[2] - hemgap - 2 * thick + dt;
        }

        public double GetAim(string axisName)
        {
            return this.mStep.GetAim(axisName);
        }

        public double GetAdjust(string axisName)
        {
            return this.mStep.GetPosCorrection(axisName);
        }

        public EMeasure GetMeasure(string axisName)
        {
            return Axis.GetMeasure(axisName);
        }

        public bool IsHemTableMoving => mStep.IsHemTableMoving();

        public override string ToString()
        {
            return $"Bend {this.StepNo} Bump {this.BumpNo} Repeat {this.RepeatNo}";
        }
        /// <summary>
        /// One lock shared by all instances guards the lazy caches and the BumpNo reset.
        /// </summary>
        static readonly object sCacheObj = new object();

        /// <summary>
        /// Builds three angle/position pairs across the bend; each tuple's z item holds an angle
        /// and its x item a position. Positions are 100 in from each end of the bend and the bend
        /// centre. One angle is used at 0, the centre and the machine width. Two angles fill the
        /// ends, with their average at the midpoint; 88 and 92 give 90. Three angles map to left,
        /// centre and right. Multi-bump steps convert each angle as a bump-1 angle.
        /// </summary>
        private (double z1, double x1, double z2, double x2, double z3, double x3) ToAnglePositionPairs(double[] values)
        {
            double angle1 = 0;
            double angle2 = 0;
            double angle3 = 0;
            double deep1 = 0;
            double deep2 = 0;
            double deep3 = 0;
            double gap = 100;
            double l = mStep.XPosition - mStep.BendLength / 2 + gap;
            double r = mStep.XPosition + mStep.BendLength / 2 - gap;
            if (values.Length == 1)
            {
                var angle = values[0];
                angle2 = angle;
                angle3 = angle;
                angle1 = angle;
                deep1 = 0;
                deep2 = mStep.XPosition;
                deep3 = RUtils.Brake.MachineModel.Width;
            }
            if (values.Length == 2)
            {
                angle1 = values[0];
                deep1 = l;
                angle3 = values[1];
                deep3 = r;
                angle2 = (angle1 + angle3) / 2.0;
                deep2 = (deep1 + deep3) / 2.0;
            }
            if (values.Length == 3)
            {
                angle1 = values[0];
                deep1 = l;
                angle2 = values[1];
                deep2 = mStep.XPosition;
                angle3 = values[2];
                deep3 = r;
            }
            if (IsBump)
            {
                angle1 = GetBumpAngle(angle1, 1, BumpCnt);
                angle2 = GetBumpAngle(angle2, 1, BumpCnt);
                angle3 = GetBumpAngle(angle3, 1, BumpCnt);
            }
            return (angle1, deep1, angle2, deep2, angle3, deep3);
        }
    }
}
