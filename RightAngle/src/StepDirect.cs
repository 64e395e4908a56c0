using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using static Flux.API.BendTech;

namespace RightAngle
{
    /// <summary>
    /// A Step object represents one step (corresponding to one bend) in a Program.
    /// Each Step has various properties such as the die to use, the radius,
    /// angle, bend length, Back Gauge axes positions and so on.
    /// The properties are accessed by the BendTech kernel functions.
    /// </summary>
    public sealed class StepDirect : BendStep
    {
        public override double Angle { get => mAngle; set => mAngle = value; }
        private double mAngle = 90f;
        public override double BendLength { get => mBendLength; set => mBendLength = value; }
        private double mBendLength = 400f;
        private const int CBendLength = 400;
        public override int SeqNo => StepNo;
        public override double FlatWidth
        {
            get
            {
                // See formula in https://en.wikipedia.org/wiki/Bending_radius#Calculating_thickness
                // Note that FlatWidth will be improved during bending after calculating the true K-factor
                return (Radius + mPgm.Thickness * mPgm.MtlSettings.GetKFactor(Math.PI - Angle.D2R())) * (Math.PI - Angle.D2R());
            }
        }
        public override int BumpSteps { get => mBumpSteps; set => mBumpSteps = value; }
        private int mBumpSteps = 1;

        public override double ActualRadius
        {
            get => Radius;
            set => Radius = value;
        }
        public override double BendingForce => RA.GetAirBendStaples(mPgm.MtlSettings, Angle, BendLength).Force * 1000;
        public override double BendingPoint => throw new NotImplementedException();
        public override Figure GetImage(int cx, int cy, double lie, Color32 bgrd, int xRot, int zRot, EView mask) => throw new NotImplementedException();

        public override bool DirectY { get => mDirectY; set => mDirectY = value; }
        private bool mDirectY;

        [Obsolete]
        public override bool DirectX { get => mDirectX; set => mDirectX = value; }
        private bool mDirectX = Parameters.UseDirectX;

        public override EBendKind BendType
        {
            get
            {
                if (DirectY)
                {
                    // A step with either Y target unset is treated as a pre-bend.
                    if (Y1Target.IsNaN() || Y2Target.IsNaN())
                        return EBendKind.PRE;

                    // Consider value to be unset only if it equals the smallest value RA UI can accept:
                    var minY = RUtils.Brake.OpenHeight - PunchHeight - DieHeight;
                    var depth = RA.GetVDepth(Die);
                    var maxYT = Math.Max(Y1Target, Y2Target);
                    // A target deeper than that minimum, corrected for thickness and V depth with
                    // a 0.01 tolerance, counts as unset and so the bend is a pre-bend.
                    if (maxYT > minY - mPgm.Thickness + depth + 0.01) return EBendKind.PRE;
                }

                if (Angle.IsZero())
                    // Eg. for paper folding with soft tooling
                    return EBendKind.UNDO;

                // If it is a wide tool then we need to use special kind
                // See "The spider problem" for more details about this topic.
                if (Die?.SplFlavor == Flux.API.BTool.ESplFlavor.LongBottoming)
                    return EBendKind.LongBottoming;

                return EBendKind.NORMAL;
            }
        }
        public override EHandlingFlip PartFlip => EHandlingFlip.UP_SIDE;

        /// <summary>
        /// NaN means no explicit radius was set, so the material table's radius for the current
        /// angle is used and follows later angle changes.
        /// </summary>
        public override double Radius { get => mRadius.IsNaN() ? mPgm.MtlSettings.GetBendRadius(Angle) : mRadius; set => mRadius = value; }
        private double mRadius = double.NaN;
        public override double Radius2 { get => mRadius2; set => mRadius2 = value; }
        private double mRadius2 = double.NaN;
        public override double Y1Target { get => mY1Target; set => mY1Target = value; }
        private double mY1Target = double.NaN;
        public override double Y2Target { get => mY2Target; set => mY2Target = value; }
        private double mY2Target = double.NaN;

        public override EBStatus State => EBStatus.None;
        public override double Z1 { get => mZ1; set => mZ1 = value; }
        private double mZ1 = 1500;
        public override double Z2 { get => mZ2; set => mZ2 = value; }
        private double mZ2 = 2000;
        public override double X1 { get => mX1; set => mX1 = value; }
        public override double X2 { get => mX2; set => mX2 = value; }
        private double mX1 = 75;
        private double mX2 = 75;
        public override double R1 { get => mR1; set => mR1 = value; }
        private double mR1 = 100;
        public override double R2 { get => mR2; set => mR2 = value; }
        private double mR2 = 100;

        public override Vector3 Retraction1 { get => new(mRetract1X, mRetract1Y, mRetract1Z); set { mRetract1X = value.X; mRetract1Y = value.Y; mRetract1Z = value.Z; } }
        private readonly Vector3 mRetraction1; // Immutable
        private double mRetract1X; // X retraction from PP in scanner format (opening height)
        private double mRetract1Y; // Y retraction from PP in scanner format (opening height)
        private double mRetract1Z; // Z retraction from PP in scanner format (opening height)
        public override Vector3 Retraction2 { get => new(mRetract2X, mRetract2Y, mRetract2Z); set { mRetract2X = value.X; mRetract2Y = value.Y; mRetract2Z = value.Z; } }
        private readonly Vector3 mRetraction2; // Immutable
        private double mRetract2X; // X retraction from PP in scanner format (opening height)
        private double mRetract2Y; // Y retraction from PP in scanner format (opening height)
        private double mRetract2Z; // Z retraction from PP in scanner format (opening height)

        public override double XPosition { get => mXPosition; set => mXPosition = value; }
        private double mXPosition = RUtils.Brake.NCXCenter;

        public override bool BGParallelRetract { get => mBGParallelRetract; set => mBGParallelRetract = value; }
        private bool mBGParallelRetract;
        public override bool BGCollidePathOK
        {
            get => mBGCollidePathOK;
            set => mBGCollidePathOK = value;
        }
        private bool mBGCollidePathOK;
        /// <summary>
        /// Chooses Z1 and Z2 so the two back gauges sit inside the bend span and at least
        /// MinZSpacing apart, then clamps both to the machine's Z travel limits. Always returns
        /// true.
        /// </summary>
        public override bool AutoPlaceBG()
        {
            var brake = RUtils.Brake;
            // Work in coordinates relative to the brake's NC X center, so a step centered on the
            // machine gives pos = 0.
            double pos = XPosition - brake.NCXCenter;
            // The bend spans BendLength centered on pos; e.g. BendLength 400 and pos 0 give min
            // -200 and max +200.
            double min = -BendLength / 2 + pos;
            double max = +BendLength / 2 + pos;

            // For machines with 4 X axes: Get the Y=0 plane from gauges
            var surface0f = brake.Gauges[0].Surfaces.OfType<FlatBGSurfDef>()
                .FirstOrDefault(a => a.Cen.Y.EQ(0));
            var surface1f = brake.Gauges[1].Surfaces.OfType<FlatBGSurfDef>()
                .FirstOrDefault(a => a.Cen.Y.EQ(0));
            // The shift is applied only when both gauges have a flat surface at Y = 0; if either
            // lacks one, min and max stay at the raw bend ends.
            if (surface0f != null && surface1f != null)
            {
                // Back Gauge center position where X0 = Xc - DXc/2
                min = min - surface0f.Cen.X + surface0f.DX / 2;
                // Back Gauge center position where X1 = Xc + DXc/2
                max = max - surface1f.Cen.X - surface1f.DX / 2;
            }

            // Make sure always spaced off wide enough
            if (max - min < brake.MinZSpacing)
            {
                // Default to MinZSpacing when no matching gauge surface is found on the side the
                // bend lies on.
                double width = brake.MinZSpacing;
                // When the bend is centered (pos within 1e-6 of zero, or negative) the left
                // gauge's surface width is used, otherwise the right gauge's.
                if (pos <= 1e-6 && surface0f != null)
                    width = surface0f.DX;
                if (pos > 0 && surface1f != null)
                    width = surface1f.DX;
                // If the span still exceeds the gauge surface width, the gauges are centered on
                // pos exactly MinZSpacing apart.
                if (max - min > width)
                {
                    min = pos - brake.MinZSpacing / 2;
                    max = pos + brake.MinZSpacing / 2;
                }
                else
                {
                    // Otherwise a fixed 500 wide window is opened from pos towards the side away
                    // from the center line.
                    if (pos <= 0)
                    {
                        min = pos;
                        max = pos + 500;
                        if (surface0f != null)
                            min -= surface0f.Cen.X; // Move back towards center if possible
                    }
                    else // pos > 0
                    {
                        min = -500 + pos;
                        max = pos;
                        if (surface1f != null)
                            max -= surface1f.Cen.X; // Move back towards center if possible
                    }
                }
            }

            // Both limits are offset by NCXCenter because Z1 and Z2 are stored relative to the
            // center, not as raw axis positions.
            Z1 = Math.Max(min, brake.Z1.MinPos - brake.NCXCenter); // Limit with machine limits
            Z2 = Math.Min(max, brake.Z2.MaxPos - brake.NCXCenter); // Limit with machine limits
            return true;
        }
        /// <summary>
        /// Z is taken per gauge from its own surface, while X2 and R2 copy X1 and R1 when the brake
        /// couples those axes, so the second gauge's computed X or R is ignored in that case.
        /// </summary>
        public override void AutoPlaceBGInXR(int prevSurface1, int prevSurface2)
        {
            (double Z1, double X1, double R1) pos = CalculateBGPos(0, NBGSurface1, prevSurface1);
            Z1 = pos.Z1; X1 = pos.X1; R1 = pos.R1;
            var brake = RUtils.Brake;
            pos = CalculateBGPos(1, NBGSurface2, prevSurface2);
            Z2 = pos.Z1;
            if (brake.XTogether) X2 = X1;
            else X2 = pos.X1;
            if (brake.RTogether) R2 = R1;
            else R2 = pos.R1;
        }
        /// <summary>
        /// Calculation takes into account flange height - see ProfBG.GetPos.
        /// </summary>
        public override (double Z, double X, double R) CalculateBGPos(int nBG, int surf, int prevSurf)
        {
            // X already corrected for pinch point, just center align
            var pos = nBG == 0 ?
            new Point3(Z1, X1, R1) :
            new Point3(Z2, X2, R2);
            // Without a flange height the stored position is returned unchanged; note the Point3
            // holds (Z, X, R) in its X, Y, Z fields.
            if (FlangeHeight.IsNaN()) return (pos.X, pos.Y, pos.Z);

            var prev = GetDeltaFromSurface(nBG, prevSurf);
            var dR = pos.Z;
            // Subtracts the R offset of the previous surface so the result is relative to the bare
            // gauge before the new surface's offset is added.
            dR = DieHeight + (dR - DieHeight - prev.Item3);
            // DxF1/2 in formula is flange length until flange surface
            var Dx = FlangeHeight - BendDeduction / 2;
            var newSurf = GetDeltaFromSurface(nBG, surf);
            var dDx = newSurf.Item2;
            dR = dR + newSurf.Item3;
            Dx = Dx + dDx;
            return (pos.X, Dx, dR);
        }

        private ProfBGPlacer _placer;
        /// <summary>
        /// Returns false when the program is not a PgmDirect or has no profile; NBGSurface1 is only
        /// changed when placement succeeds.
        /// </summary>
        public bool AutoPlaceBGInX(ProfilePose pose)
        {
            if (mPgm is not PgmDirect pgm || pgm.Profile == null) return false;
            // The placer is cached across calls and is reset only when IsFlipped changes, so it
            // reflects the pose passed on the first call after that.
            _placer ??= new ProfBGPlacer(this, pose);
            (bool good, int bgsurf) = _placer.AutoPlace();
            if (good) NBGSurface1 = bgsurf;
            return good;
        }

        /// <summary>
        /// Flipping invalidates the cached back gauge placer, which was built for the previous
        /// orientation.
        /// </summary>
        public override bool IsFlipped { get => mIsFlipped; set { mIsFlipped = value; _placer = null; } }
        private bool mIsFlipped;
        public override int NBGSurface1 { get => mNBGSurf1; set => mNBGSurf1 = value; }
        private int mNBGSurf1;
        public override int NBGSurface2 { get => mNBGSurf2; set => mNBGSurf2 = value; }
        private int mNBGSurf2;
        public override double FlangeHeight
        {
            get
            {
                // The base value is cached on first read; later changes to what base.FlangeHeight
                // depends on are not picked up unless NaN is set again.
                if (mFlangeHeight.IsNaN()) mFlangeHeight = base.FlangeHeight;
                return mFlangeHeight;
            }
            set => mFlangeHeight = value;
        }
        private double mFlangeHeight = double.NaN;
        public override double Z1ParkPos { get => mZ1ParkPos; set => mZ1ParkPos = value; }
        private double mZ1ParkPos = double.NaN;
        public override double Z2ParkPos { get => mZ2ParkPos; set => mZ2ParkPos = value; }
        private double mZ2ParkPos = double.NaN;
        public override double X1ParkPos { get => mX1ParkPos; set => mX1ParkPos = value; }
        private double mX1ParkPos = double.NaN;
        public override double X2ParkPos { get => mX2ParkPos; set => mX2ParkPos = value; }
        private double mX2ParkPos = double.NaN;
        public override double R1ParkPos { get => mR1ParkPos; set => mR1ParkPos = value; }
        private double mR1ParkPos = double.NaN;
        public override double R2ParkPos { get => mR2ParkPos; set => mR2ParkPos = value; }
        private double mR2ParkPos = double.NaN;
        public override double ForceAdjust { get => mForceAdjust; set => mForceAdjust = value; }
        private double mForceAdjust = double.NaN;
        public override double CrownAdjust { get => mCrownAdjust; set => mCrownAdjust = value; }
        private double mCrownAdjust = double.NaN;
        public override bool DepthCollisionOK
        {
            get => mDepthCollisionOK;
            set => mDepthCollisionOK = value;
        }
        private bool mDepthCollisionOK;

        public override double Y1Adjust { get => mY1Adjust; set => mY1Adjust = value; }
        private double mY1Adjust = double.NaN;
        public override double Y2Adjust { get => mY2Adjust; set => mY2Adjust = value; }
        private double mY2Adjust = double.NaN;
        public override double Z1Adjust { get => mZ1Adjust; set => mZ1Adjust = value; }
        private double mZ1Adjust = double.NaN;
        public override double Z2Adjust { get => mZ2Adjust; set => mZ2Adjust = value; }
        private double mZ2Adjust = double.NaN;
        public override double X1Adjust { get => mX1Adjust; set => mX1Adjust = value; }
        private double mX1Adjust = double.NaN;
        public override double X2Adjust { get => mX2Adjust; set => mX2Adjust = value; }
        private double mX2Adjust = double.NaN;
        public override double R1Adjust { get => mR1Adjust; set => mR1Adjust = value; }
        private double mR1Adjust = double.NaN;
        public override double R2Adjust { get => mR2Adjust; set => mR2Adjust = value; }
        private double mR2Adjust = double.NaN;


        public override double ClosingSpeedPercent { get => mClosingSpeedPercent; set => mClosingSpeedPercent = value; }
        private double mClosingSpeedPercent = Parameters.SlowDownSpeedPercent;
        public override double VPinchPercent { get => mVPinchPercent; set => mVPinchPercent = value; }
        private double mVPinchPercent = Parameters.PinchSpeedPercent;
        public override double VBendPercent { get => mVBendPercent; set => mVBendPercent = value; }
        private double mVBendPercent = Parameters.BDCSpeedPercent;
        public override double VReleasePercent { get => mVReleasePercent; set => mVReleasePercent = value; }
        private double mVReleasePercent = Parameters.ReleaseSpeedPercent;

        public override double ZCommutation { get => mZCommutation; set => mZCommutation = value; }
        private double mZCommutation = Parameters.SlowDownFromPinchPoint;
        public override double PinchAdjust { get => mPinchAdjust; set => mPinchAdjust = value; }
        private double mPinchAdjust = Parameters.PinchAdjust;
        public override double PinchDelay { get => mPinchDelay; set => mPinchDelay = value; }
        private double mPinchDelay;
        public override double DwellTime { get => mDwellTime; set => mDwellTime = value; }
        private double mDwellTime = Parameters.DwellTime;
        public override double ZRelease { get => mZRelease; set => mZRelease = value; }
        private double mZRelease = double.NaN;
        [Obsolete("Deprecated, use ZRelease instead")]
        public override double ZReleasePercent { get => mZReleasePercent; set => mZReleasePercent = value; }
        private double mZReleasePercent = double.NaN;
        public override double ZTDC { get => mZTDC; set => mZTDC = value; }
        private double mZTDC = Parameters.TDCFromPinchPoint;
        public override double ZInterTDC { get => mZInterTDC; set => mZInterTDC = value; }
        private double mZInterTDC = 10; // Using same default value as BL. Parameters.TDCFromPinchPoint is too much
        public override double Springback => mSpringback;
        private readonly double mSpringback;
        [Obsolete("Use StepChange2 instead")]
        public override EBGTransition BGTransition { get => mTransition; set => mTransition = value; }
        [Obsolete]
        private EBGTransition mTransition = EBGTransition.TDC;
        [Obsolete("Use StepChange2 instead")]
        public override EStepChange StepChange { get => mStepChange; set => mStepChange = value; }
        [Obsolete]
        private EStepChange mStepChange;

        public override Flux.API.EBGTransition StepChange2 { get => mStepChange2; set => mStepChange2 = value; }
        private Flux.API.EBGTransition mStepChange2 = Flux.API.EBGTransition.TDC;

        public override double BGStartDelay { get => mBGStartDelay; set => mBGStartDelay = value; }
        private double mBGStartDelay;
        public override ELSMode LSMode { get => mLSMode; set => mLSMode = value; }
        private ELSMode mLSMode = Parameters.SafetyMode;
        public override ELSStation LSStation { get => mLSStation; set => mLSStation = value; }
        private ELSStation mLSStation;
        public override bool LSStopAtMute { get => mLSStopAtMute; set => mLSStopAtMute = value; }
        private bool mLSStopAtMute;
        public override double LSTrayHeight { get => mLSTrayHeight; set => mLSTrayHeight = value; }
        private double mLSTrayHeight = double.NaN;
        public override BendMount[] Mounts
        {
            get
            {
                // Mounts are built once from the program and shared with every step; a step that
                // does not see the same array would report a mount change between steps.
                if (mMounts == null)
                {
                    // Assumes the owning program is a PgmDirect; any other program type throws
                    // here.
                    mMounts = (mPgm as PgmDirect)!.GetMounts();
                    // Also set mounts on other steps, otherwise MountChange will be believed when there is no change
                    mPgm.Steps.Cast<StepDirect>().ForEach(a => { a.mMounts = mMounts; });
                }
                return mMounts;
            }
            internal set => mMounts = value;
        }
        private BendMount[] mMounts;
        /// <summary>
        /// Stack heights include every holder, so adding or removing a holder changes both heights
        /// and the pre-bend test in BendType.
        /// </summary>
        public override double PunchHeight => Punch.Height + PunchHolders.Sum(a => a.Height);
        public override double DieHeight => Die.Height + DieHolders.Sum(a => a.Height);
        public override double MaxDieHeight => DieHeight;
        /// <summary>
        /// Stored as given but always read within 0 to 99.
        /// </summary>
        public override int Repeat { get => mRepeat.Clamp(0, 99); set => mRepeat = value; }
        private int mRepeat = 1;
        /// <summary>
        /// Whether fast hemming is active or not. Controller will set this to true if distance < FastHemDist.
        /// </summary>
        public override bool IsFastHemActive { get => mIsFastHemActive; set => mIsFastHemActive = value; }
        private bool mIsFastHemActive;
        /// <summary>
        /// Distance that triggers fast hemming. If distance is less than this value fast hemming will happen, if greater
        /// normal speeds will be used.
        /// </summary>
        public override double FastHemDist { get => mFastHemDist; set => mFastHemDist = value; }
        private double mFastHemDist = Parameters.FastHemMinDist;
        public override double FastHemSpeedPercent { get => mFastHemSpeedPercent; set => mFastHemSpeedPercent = value; }
        private double mFastHemSpeedPercent = Parameters.FastHemSpeedPercent;
        public override bool LeftBAEnabled { get => mLeftBAEnabled; set => mLeftBAEnabled = value; }
        private bool mLeftBAEnabled;
        public override bool RightBAEnabled { get => mRightBAEnabled; set => mRightBAEnabled = value; }
        private bool mRightBAEnabled;
        public override double LeftBASwingAngle
        {
            get
            {
                // Defaults to half the exterior angle on first read and is then kept, so later
                // angle changes do not update it.
                if (mLeftBASwingAngle.IsNaN()) mLeftBASwingAngle = ExteriorAngle / 2;
                return mLeftBASwingAngle;
            }
            set => mLeftBASwingAngle = value;
        }
        private double mLeftBASwingAngle = double.NaN;
        public override double RightBASwingAngle
        {
            get
            {
                // Same lazy default as the left side, computed independently.
                if (mRightBASwingAngle.IsNaN()) mRightBASwingAngle = ExteriorAngle / 2;
                return mRightBASwingAngle;
            }
            set => mRightBASwingAngle = value;
        }
        private double mRightBASwingAngle = double.NaN;
        public override double LeftSwingAdjust { get => mLeftSwingAdjust; set => mLeftSwingAdjust = value; }
        private double mLeftSwingAdjust = double.NaN;
        public override double RightSwingAdjust { get => mRightSwingAdjust; set => mRightSwingAdjust = value; }
        private double mRightSwingAdjust = double.NaN;

        /// <summary>
        /// The dictionary is created on first write; reads before that go through SafeGet.
        /// </summary>
        public override bool DigitalOutput1 { get => mDigitalOutputs.SafeGet(DO1); set => (mDigitalOutputs ??= new())[DO1] = value; }
        const string DO1 = nameof(DigitalOutput1);
        private Dictionary<string, bool> mDigitalOutputs;


        public override int ProfUID { get => mProfUID; set => mProfUID = value; }
        private int mProfUID;

        public override bool IsMountain
        {
            get { return mIsMountain; }
            set { mIsMountain = value; }
        }
        private bool mIsMountain;

        public override bool IsPreBend
        {
            get { return mIsPreBend; }
            set { mIsPreBend = value; }
        }
        private bool mIsPreBend;

        public override bool IsPreBendingEnabled
        {
            get { return mIsPreBendingEnabled; }
            set { mIsPreBendingEnabled = value; }
        }
        private bool mIsPreBendingEnabled;

        public override string FlatBound
        {
            get { return mFlatBound; }
            set { mFlatBound = value; }
        }
        private string mFlatBound;

        private Dictionary<string, double> mMore;
        /// <summary>
        /// Gets teach position for an axis with some axis name. 
        /// Return the park position unless the value was explicitly set with SetPos.
        /// Can be used to implement StepChange functionality for the benefit of the BG box.
        /// </summary>
        public override double GetPos(string axisName)
        {
            // Axes never set with SetPos fall back to the park position from Parameters for index
            // 0.
            return mMore.SafeGet(axisName, Parameters.GetParkPos(axisName, 0));
        }
        public override void SetPos(string axisName, double pos)
        {
            (mMore ??= new())[axisName] = pos;
        }

        private Dictionary<string, double> mMoreCorrection;
        /// <summary> Since we store teach value for a target pos not tool tip pos we sometimes need apply
        /// correction. For example when the BG has a saddle tool and "skimmens over" the bend.    </summary>
        public override double GetPosCorrection(string axisName) => mMoreCorrection.SafeGet(axisName, double.NaN);
        public override void SetPosCorrection(string axisName, double adjust) => (mMoreCorrection ??= new())[axisName] = adjust;

        /// <summary>
        /// Upgrades values loaded from older program files; each block runs only for programs saved
        /// before the given build.
        /// </summary>
        public override void RAPostLoad()
        {
            base.RAPostLoad();
            if (mPgm.BuildNo < 96)
            {
                // Move the Speed selection right tab, and set left tab to what used to be hard coded.
                mVBendPercent = mVPinchPercent;
                mVPinchPercent = 100;
                if (!mClosingSpeedPercent.IsValidNumber()) mClosingSpeedPercent = 100;
                // Must come after the copy above, since the copied pinch value may itself be
                // invalid.
                if (!mVBendPercent.IsValidNumber()) mVBendPercent = 100;
                if (!mVReleasePercent.IsValidNumber()) mVReleasePercent = 100;

                // Some old projects may have prog StepDesc.ZComm = Double.NaN; which must be fixed here
                if (!mZCommutation.IsValidNumber()) mZCommutation = Parameters.SlowDownFromPinchPoint;
                if (!mZTDC.IsValidNumber()) mZTDC = Parameters.TDCFromPinchPoint;
                if (mPinchDelay.IsNaN()) mPinchDelay = 0;
                if (mPinchAdjust.IsNaN()) mPinchAdjust = 0; // Default was previously this value so keep it.
                if (mDwellTime.IsNaN()) mDwellTime = Parameters.DwellTime;
            }

            // Older files stored retraction as a single vector; its Y is copied into the per-axis
            // field that now backs Retraction1 and Retraction2.
            if (mPgm.BuildNo < 99)
            {
                mRetract1Y = mRetraction1.Y;
                mRetract2Y = mRetraction2.Y;
            }
        }

        /// <summary>
        /// Step numbers are zero-based internally and shown one-based.
        /// </summary>
        public override string GetDisplayString() => (StepNo + 1).ToString();

        /// <summary>
        /// Parameterless constructor used for loading; it does not run AutoPlaceBG or set the R
        /// defaults.
        /// </summary>
        private StepDirect() : base(default) { }

        public StepDirect(BendProgram pgm) : base(pgm)
        {
            var brake = RUtils.Brake;
            // Close just above tooling (by default... but only if they are different between the two BGs)
            if (Die != null)
            {
                var holderHeight = DieHolders.Sum(a => a.Height);
                mR1 = Die.Height + holderHeight;
                // R2 gets its own default only when the R axes are not coupled.
                if (!brake.RTogether) mR2 = Die.Height + holderHeight;
            }
            // Runs after the R defaults so a new step starts with back gauges placed for the
            // default bend length and X position.
            AutoPlaceBG();
        }
    }
}
