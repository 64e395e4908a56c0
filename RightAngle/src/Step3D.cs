/*
 * Exposes one BendOp as a BendStep by turning each step property into a read or write on that op.
 * Values come from three places: direct members of Op, the Settings object cached in mSettings,
 * and the Op.MiscData dictionary, which is reached through Get, TryGet, Set and Remove and gives a
 * per-key default when a key is absent. Setters that write mSettings, mBendOp.BendSpeed or the BA
 * enable flags on Op call Dirty, which sets Op.Owner.CodeDirty; MiscData writes through Set do
 * not. The Op setter must run before any other member, because it also fills mSettings. RAPostLoad
 * rebuilds speed and safety settings from MiscData keys for programs whose BuildNo is below 96.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux.API;

namespace RightAngle;

public sealed class Step3D : BendStep
{
    /// <summary>
    /// Assigning Op goes through its setter, so mSettings is cached from op.Settings. mBrake keeps
    /// the brake that RUtils.Brake returns at this moment, and the Z1 and Z2 offsets use it.
    /// </summary>
    internal Step3D(BendProgram pgm, BendOp op) : base(pgm)
    {
        mPgm = pgm;
        Op = op;
        mBrake = RUtils.Brake;
    }

    /// <summary>
    /// Leaves mBendOp, mSettings and mBrake unassigned, so members that read them need Op set
    /// first.
    /// </summary>
    private Step3D() : base(null)
    { }

    /// <summary>
    /// Like the other members whose setters throw NotImplementedException, this value is only read
    /// from Op, and assigning it throws.
    /// </summary>
    public override double Angle
    {
        get => Op.IntAngle;
        set => throw new NotImplementedException();
    }

    public override double BendLength
    {
        get => Op.BendLength;
        set => throw new NotImplementedException();
    }

    public override int BumpSteps
    {
        get => Op.BumpStepCount;
        set => throw new NotImplementedException();
    }

    public override double ActualRadius
    {
        get => Op.ActualRadius;
        set => throw new NotImplementedException();
    }

    public override double BendingForce => Op.BendingForce;
    public override double FlatWidth => Op.FlatWidth;
    public override int StepNo => _StepNo;

    public override int SeqNo => Op.SeqNo;

    public override EBendKind BendType => Op.Kind;

    public override EHandlingFlip PartFlip => Op.PartFlip;
    public override double Radius
    {
        get => Op.Radius;
        set => throw new NotImplementedException();
    }

    /// <summary>
    /// Always NaN, whatever Op holds.
    /// </summary>
    public override double Radius2
    {
        get => Double.NaN;
        set => throw new NotImplementedException();
    }

    public override bool DirectY
    {
        get => false;
        set => throw new NotImplementedException();
    }

    /// <summary>
    /// Read from MiscData under this key. With no stored entry, Parameters.UseDirectX is the
    /// default.
    /// </summary>
    private const string DirectXKey = "RADirectX";
    [Obsolete]
    public override bool DirectX
    {
        get => Get(DirectXKey, Parameters.UseDirectX);
        set => Set(DirectXKey, value);
    }

    /// <summary>
    /// Casts Op to BSimStage, so Op must be one; any other BendOp type makes this getter throw
    /// InvalidCastException.
    /// </summary>
    public override EBStatus State => ((BSimStage) Op).State;
    /// <summary>
    /// The Z axis is stored in Position.X, shifted by mBrake.NCXCenter. With NCXCenter 1500 and
    /// Position.X 1620, Z1 reads 120, and writing 120 stores 1620 again. The setter rebuilds the
    /// whole Point3 from the current X1 and R1, so those two stay unchanged.
    /// </summary>
    public override double Z1
    {
        get => Op.BGData[0].Position.X - mBrake.NCXCenter;
        set => Op.BGData[0].Position = new Point3(value + mBrake.NCXCenter, X1, R1);
    }

    public override double Z2
    {
        get => Op.BGData[1].Position.X - mBrake.NCXCenter;
        set => Op.BGData[1].Position = new Point3(value + mBrake.NCXCenter, X2, R2);
    }

    /// <summary>
    /// X maps to Position.Y and R maps to Position.Z. Each setter copies the other two components
    /// from the current position, so only one axis moves. BGData index 0 serves the members ending
    /// in 1 and index 1 those ending in 2.
    /// </summary>
    public override double X1
    {
        get => Op.BGData[0].Position.Y;
        set => Op.BGData[0].Position = new Point3(Op.BGData[0].Position.X, value, R1);
    }

    public override double X2
    {
        get => Op.BGData[1].Position.Y;
        set => Op.BGData[1].Position = new Point3(Op.BGData[1].Position.X, value, R2);
    }

    public override double R1
    {
        get => Op.BGData[0].Position.Z;
        set => Op.BGData[0].Position = new Point3(Op.BGData[0].Position.X, X1, value);
    }

    public override double R2
    {
        get => Op.BGData[1].Position.Z;
        set => Op.BGData[1].Position = new Point3(Op.BGData[1].Position.X, X2, value);
    }

    public override Vector3 Retraction1
    {
        get => Op.BGData[0].Retraction;
        set => Op.BGData[0].Retraction = value;
    }

    public override Vector3 Retraction2
    {
        get => Op.BGData[1].Retraction;
        set => Op.BGData[1].Retraction = value;
    }

    public override double XPosition
    {
        get => Op.XPosition;
        set => Op.XPosition = value;
    }

    /// <summary>
    /// Only a real change writes mSettings and calls Dirty; assigning the current value does
    /// nothing.
    /// </summary>
    public override bool BGParallelRetract
    {
        get => mSettings.BGParallelRetract;
        set
        {
            if (mSettings.BGParallelRetract == value) return;
            mSettings.BGParallelRetract = value;
            Dirty();
        }
    }

    /// <summary>
    /// MiscData-backed flags like this one default to false when the key is missing, and writing
    /// them never calls Dirty.
    /// </summary>
    private const string BGCollidePathOKKey = "RABGCollidePathOK";
    public override bool BGCollidePathOK
    {
        get => Get(BGCollidePathOKKey, false);
        set => Set(BGCollidePathOKKey, value);
    }
    /// <summary>
    /// Forwards to Op.AutoPlaceBG with argument 0 and returns its result.
    /// </summary>
    public override bool AutoPlaceBG() => Op.AutoPlaceBG(0);
    public override void AutoPlaceBGInXR(int ba, int zba) => Op.AutoPlaceBG(0);
    public override bool IsFlipped
    {
        get => Op.IsFlipped;
        set => Op.IsFlipped = value;
    }

    public override int NBGSurface1
    {
        get => Op.BGData[0].Surface;
        set => Op.BGData[0].Surface = value;
    }

    public override int NBGSurface2
    {
        get => Op.BGData[1].Surface;
        set => Op.BGData[1].Surface = value;
    }

    public override (double, double, double) CalculateBGPos(int nBG, int targetSurf, int currentSurf)
    {
        throw new NotImplementedException();
    }
    /// <summary>
    /// Each park position is kept in MiscData under its own key, and NaN comes back when nothing
    /// has been stored.
    /// </summary>
    private const string Z1ParkPosKey = "RAZ1ParkPos";
    public override double Z1ParkPos
    {
        get => Get(Z1ParkPosKey, Double.NaN);
        set => Set(Z1ParkPosKey, value);
    }

    private const string Z2ParkPosKey = "RAZ2ParkPos";
    public override double Z2ParkPos
    {
        get => Get(Z2ParkPosKey, Double.NaN);
        set => Set(Z2ParkPosKey, value);
    }

    private const string X1ParkPosKey = "RAX1ParkPos";
    public override double X1ParkPos
    {
        get => Get(X1ParkPosKey, Double.NaN);
        set => Set(X1ParkPosKey, value);
    }

    private const string X2ParkPosKey = "RAX2ParkPos";
    public override double X2ParkPos
    {
        get => Get(X2ParkPosKey, Double.NaN);
        set => Set(X2ParkPosKey, value);
    }

    private const string R1ParkPosKey = "RAR1ParkPos";
    public override double R1ParkPos
    {
        get => Get(R1ParkPosKey, Double.NaN);
        set => Set(R1ParkPosKey, value);
    }

    private const string R2ParkPosKey = "RAR2ParkPos";
    public override double R2ParkPos
    {
        get => Get(R2ParkPosKey, Double.NaN);
        set => Set(R2ParkPosKey, value);
    }

    /// <summary>
    /// The early return needs EQ to hold after the cast to float and the value not to be NaN, so
    /// assigning NaN always writes and calls Dirty. mSettings holds a float, so any precision
    /// beyond float is lost.
    /// </summary>
    public override double ZCommutation
    {
        get => mSettings.RamZSafety;
        set
        {
            if (mSettings.RamZSafety.EQ((float) value) && !value.IsNaN()) return;
            mSettings.RamZSafety = (float) value;
            Dirty();
        }
    }

    public override double Springback => Op.Springback;

    /// <summary>
    /// Same float cast and change check as ZCommutation.
    /// </summary>
    public override double PinchAdjust
    {
        get => mSettings.RamPinchCorrect;
        set
        {
            if (mSettings.RamPinchCorrect.EQ((float) value) && !value.IsNaN()) return;
            mSettings.RamPinchCorrect = (float) value;
            Dirty();
        }
    }

    public override double PinchDelay
    {
        get => mSettings.RamPinchDelay;
        set
        {
            if (mSettings.RamPinchDelay.EQ((float) value) && !value.IsNaN()) return;
            mSettings.RamPinchDelay = (float) value;
            Dirty();
        }
    }
    /// <summary>
    /// BendPoint is read while holding sFlux.
    /// </summary>
    public override double BendingPoint
    {
        get
        {
            lock (sFlux)
                return mBendOp.BendPoint;
        }
    }

    public override double DwellTime
    {
        get => mSettings.RamBendDelay;
        set
        {
            if (mSettings.RamBendDelay.EQ((float) value) && !value.IsNaN()) return;
            mSettings.RamBendDelay = (float) value;
            Dirty();
        }
    }

    /// <summary>
    /// The stored value is read and written as it is; nothing in this class converts it to or from
    /// ZRelease.
    /// </summary>
    private const string ZReleasePercentKey = "RAZReleasePercentKey";
    [Obsolete("Deprecated, use ZRelease instead")]
    public override double ZReleasePercent
    {
        get => Get(ZReleasePercentKey, Double.NaN);
        set => Set(ZReleasePercentKey, value);
    }

    /// <summary>
    /// NaN stands for automatic release in both directions. The getter returns NaN when
    /// RamAutoDecompress is set or RamZDecompress is zero, and assigning NaN turns automatic on and
    /// zeroes the distance. Setting 2.5 clears the flag and stores 2.5, which then reads back.
    /// Setting 0 stores 0 with the flag cleared, yet it reads back as NaN.
    /// </summary>
    public override double ZRelease
    {
        get
        {
            if (mSettings.RamAutoDecompress || mSettings.RamZDecompress.IsZero()) return Double.NaN;
            return mSettings.RamZDecompress;
        }
        set
        {
            if (value.IsNaN())
            {
                mSettings.RamAutoDecompress = true;
                mSettings.RamZDecompress = 0;
            }
            else
            {
                mSettings.RamAutoDecompress = false;
                mSettings.RamZDecompress = (float) value;
            }
            Dirty();
        }
    }

    /// <summary>
    /// PositiveInfinity marks the key as not stored, so an absent key falls back to
    /// mBendOp.OpenStroke. Any stored finite value, or a stored NaN, is returned as it is.
    /// </summary>
    private const string ZTDCKey = "RAZTDC";
    public override double ZTDC
    {
        get
        {
            double ztdc = Get(ZTDCKey, Double.PositiveInfinity);
            lock (sFlux)
                return Double.IsPositiveInfinity(ztdc) ? mBendOp.OpenStroke : ztdc;
        }
        set => Set(ZTDCKey, value);
    }

    private const string ZInterTDCKey = "RAZInterTDC";
    public override double ZInterTDC
    {
        // Defaults to 10 when no entry is stored.
        get => Get(ZInterTDCKey, 10d);
        set => Set(ZInterTDCKey, value);
    }

    /// <summary>
    /// The targets and adjustments below all default to NaN, so callers get NaN for any key never
    /// written.
    /// </summary>
    private const string Y1TargetKey = "RAY1Target";
    public override double Y1Target
    {
        get => Get(Y1TargetKey, Double.NaN);
        set => Set(Y1TargetKey, value);
    }

    private const string Y2TargetKey = "RAY2Target";
    public override double Y2Target
    {
        get => Get(Y2TargetKey, Double.NaN);
        set => Set(Y2TargetKey, value);
    }

    private const string ForceAdjustKey = "RAForceAdjust";
    public override double ForceAdjust
    {
        get => Get(ForceAdjustKey, Double.NaN);
        set => Set(ForceAdjustKey, value);
    }

    private const string CrownAdjustKey = "RACrownAdjustKey";
    public override double CrownAdjust
    {
        get => Get(CrownAdjustKey, Double.NaN);
        set => Set(CrownAdjustKey, value);
    }

    private const string DepthCollisionOKKey = "RADepthCollisionOKKey";
    public override bool DepthCollisionOK
    {
        get => Get(DepthCollisionOKKey, false);
        set => Set(DepthCollisionOKKey, value);
    }

    private const string Y1AdjustKey = "RAY1Adjust";
    public override double Y1Adjust
    {
        get => Get(Y1AdjustKey, Double.NaN);
        set => Set(Y1AdjustKey, value);
    }

    private const string Y2AdjustKey = "RAY2Adjust";
    public override double Y2Adjust
    {
        get => Get(Y2AdjustKey, Double.NaN);
        set => Set(Y2AdjustKey, value);
    }

    private const string Z1AdjustKey = "RAZ1Adjust";
    public override double Z1Adjust
    {
        get => Get(Z1AdjustKey, Double.NaN);
        set => Set(Z1AdjustKey, value);
    }

    private const string Z2AdjustKey = "RAZ2Adjust";
    public override double Z2Adjust
    {
        get => Get(Z2AdjustKey, Double.NaN);
        set => Set(Z2AdjustKey, value);
    }

    private const string X1AdjustKey = "RAX1Adjust";
    public override double X1Adjust
    {
        get => Get(X1AdjustKey, Double.NaN);
        set => Set(X1AdjustKey, value);
    }

    private const string X2AdjustKey = "RAX2Adjust";
    public override double X2Adjust
    {
        get => Get(X2AdjustKey, Double.NaN);
        set => Set(X2AdjustKey, value);
    }

    private const string R1AdjustKey = "RAR1Adjust";
    public override double R1Adjust
    {
        get => Get(R1AdjustKey, Double.NaN);
        set => Set(R1AdjustKey, value);
    }

    private const string R2AdjustKey = "RAR2Adjust";
    public override double R2Adjust
    {
        get => Get(R2AdjustKey, Double.NaN);
        set => Set(R2AdjustKey, value);
    }

    /// <summary>
    /// Same float cast and change check as ZCommutation. StepChange reads this delay to tell Auto
    /// from Delayed.
    /// </summary>
    public override double BGStartDelay
    {
        get => mSettings.BGTransitionDelay;
        set
        {
            if (mSettings.BGTransitionDelay.EQ((float) value) && !value.IsNaN()) return;
            mSettings.BGTransitionDelay = (float) value;
            Dirty();
        }
    }

    /// <summary>
    /// Casts between the local EBGTransition and the Flux.API one by numeric value, so the two
    /// enums must share their numbers.
    /// </summary>
    [Obsolete("Use StepChange2 instead")]
    public override EBGTransition BGTransition
    {
        get => (EBGTransition) mSettings.BGTransition;
        set
        {
            if (BGTransition == value) return;
            mSettings.BGTransition = (Flux.API.EBGTransition) value;
            Dirty();
        }
    }

    /// <summary>
    /// The getter folds a Delayed transition with zero BGStartDelay into Auto. The setter maps both
    /// Auto and Delayed to Delayed and leaves the delay untouched, so after setting Auto the getter
    /// returns Auto only if BGStartDelay is already zero.
    /// </summary>
    [Obsolete("Use StepChange2 instead")]
    public override EStepChange StepChange
    {
        get => mSettings.BGTransition switch
        {
            Flux.API.EBGTransition.Delayed => BGStartDelay.IsZero() ? EStepChange.Auto : EStepChange.Delayed,
            Flux.API.EBGTransition.ByButton => EStepChange.DownButton,
            Flux.API.EBGTransition.ByPerformer => EStepChange.TDCExternal,
            _ => EStepChange.Auto
        };
        set
        {
            if (value == StepChange) return;
            // Values with no case keep this Delayed default.
            Flux.API.EBGTransition tr = Flux.API.EBGTransition.Delayed;
            switch (value)
            {
                case EStepChange.Auto:
                case EStepChange.Delayed:
                    tr = Flux.API.EBGTransition.Delayed;
                    break;
                case EStepChange.DownButton:
                    tr = Flux.API.EBGTransition.ByButton;
                    break;
                case EStepChange.TDCExternal:
                    tr = Flux.API.EBGTransition.ByPerformer;
                    break;
            }
            mSettings.BGTransition = tr;
            Dirty();
        }
    }
    /// <summary>
    /// Writes go to Op.BGTransition and are followed by Dirty; the change test uses
    /// mSettings.BGTransition.
    /// </summary>
    public override Flux.API.EBGTransition StepChange2
    {
        get => Op.BGTransition;
        set
        {
            if (value == mSettings.BGTransition) return;
            Op.BGTransition = value;
            Dirty();
        }
    }

    private const string ClosingSpeedPercentKey = "ClosingSpeedPercent";
    /// <summary>
    /// The percent is stored as an absolute speed. With NormalSlowDownSpeed 10 and RamVClosing 5,
    /// the getter yields the ratio 0.5, clamped to [MinSpeedPercent, 1], which gives 50. Assigning
    /// 50 stores 10 * 50 / 100 = 5. Reads never exceed 100 even if a larger value was written,
    /// because the ratio is clamped. The key constant is read only by RAPostLoad.
    /// </summary>
    public override double ClosingSpeedPercent
    {
        get => (mSettings.RamVClosing / Parameters.NormalSlowDownSpeed).Clamp(MinSpeedPercent, 1) * 100;
        set
        {
            mSettings.RamVClosing = (float) (Parameters.NormalSlowDownSpeed * value / 100);
            Dirty();
        }
    }

    /// <summary>
    /// Same scheme as ClosingSpeedPercent, measured against Parameters.PinchSpeed. The key constant
    /// is read only by RAPostLoad.
    /// </summary>
    private const string VPinchPercentKey = "RAVPinchPercent";
    public override double VPinchPercent
    {
        get => (mSettings.RamVPinch / Parameters.PinchSpeed).Clamp(MinSpeedPercent, 1) * 100;
        set
        {
            mSettings.RamVPinch = (float) (Parameters.PinchSpeed * value / 100);
            Dirty();
        }
    }

    /// <summary>
    /// Same scheme, but the speed lives on mBendOp.BendSpeed instead of mSettings.
    /// </summary>
    public override double VBendPercent
    {
        get => (mBendOp.BendSpeed / Parameters.NormalBendingSpeed).Clamp(MinSpeedPercent, 1) * 100;
        set
        {
            mBendOp.BendSpeed = (float) (Parameters.NormalBendingSpeed * value / 100);
            Dirty();
        }
    }

    private const string VReleasePercentKey = "RAVReleasePercentKey";
    public override double VReleasePercent
    {
        get => (mSettings.RamVDecompress / Parameters.NormalReleaseSpeed).Clamp(MinSpeedPercent, 1) * 100;
        set
        {
            mSettings.RamVDecompress = (float) (Parameters.NormalReleaseSpeed * value / 100);
            Dirty();
        }
    }

    private const string LSModeKey = "RALSMode2";

    /// <summary>
    /// Only RearMuted is kept in MiscData. Any other value removes the key, so the getter falls
    /// back to the mode decoded from BendSafetyMethod. SetLSMode has no case for RearMuted, so that
    /// assignment writes Normal into BendSafetyMethod while the key keeps RearMuted.
    /// </summary>
    public override ELSMode LSMode
    {
        get
        {
            if (TryGet(LSModeKey, out ELSMode mode)) return mode;
            return SafetyMethod;
        }
        set
        {
            if (value == ELSMode.RearMuted) Set(LSModeKey, value);
            else Remove(LSModeKey);
            SafetyMethod = value;
        }
    }

    public override ELSStation LSStation
    {
        get => FootSwitch;
        set => FootSwitch = value;
    }

    public override bool LSStopAtMute
    {
        get => StopAtMutePoint;
        set => StopAtMutePoint = value;
    }

    private const string LSStationKey = "RALSStation";
    private const string LSStopAtMuteKey = "RALSStopAtMute";

    /// <summary>
    /// With no stored height, the tray height falls back to Op.BoxHeight.
    /// </summary>
    private const string LSTrayHeightKey = "RALSTrayHeight";
    public override double LSTrayHeight
    {
        get => TryGet(LSTrayHeightKey, out double val) ? val : Op.BoxHeight;
        set => Set(LSTrayHeightKey, value);
    }

    /// <summary>
    /// Decodes BendSafetyMethod and ignores its mute variant, so NormalTrayMute reads as Tray;
    /// unmatched values read as Normal. The setter keeps the current mute flag by passing
    /// LSStopAtMute.
    /// </summary>
    private ELSMode SafetyMethod
    {
        get =>
            mSettings.BendSafetyMethod switch
            {
                Flux.API.EBendSafety.Normal or Flux.API.EBendSafety.NormalMute => ELSMode.Normal,
                Flux.API.EBendSafety.NormalTray or Flux.API.EBendSafety.NormalTrayMute => ELSMode.Tray,
                Flux.API.EBendSafety.RearMuted or Flux.API.EBendSafety.RearMutedMute => ELSMode.FieldMuted,
                _ => ELSMode.Normal
            };
        set
        {
            SetLSMode(value, LSStopAtMute);
            Dirty();
        }
    }

    /// <summary>
    /// Picks the EBendSafety that combines the mode with the mute flag. A mode with no case, such
    /// as RearMuted, leaves the Normal default. This method does not call Dirty itself.
    /// </summary>
    private void SetLSMode(ELSMode mode, bool stopAtMute)
    {
        Flux.API.EBendSafety sf = Flux.API.EBendSafety.Normal;
        switch (mode)
        {
            case ELSMode.Normal when !stopAtMute:
                sf = Flux.API.EBendSafety.Normal;
                break;
            case ELSMode.Normal when stopAtMute:
                sf = Flux.API.EBendSafety.NormalMute;
                break;
            case ELSMode.Tray when !stopAtMute:
                sf = Flux.API.EBendSafety.NormalTray;
                break;
            case ELSMode.Tray when stopAtMute:
                sf = Flux.API.EBendSafety.NormalTrayMute;
                break;
            case ELSMode.FieldMuted when !stopAtMute:
                sf = Flux.API.EBendSafety.RearMuted;
                break;
            case ELSMode.FieldMuted when stopAtMute:
                sf = Flux.API.EBendSafety.RearMutedMute;
                break;
        }
        mSettings.BendSafetyMethod = sf;
    }

    /// <summary>
    /// True only for the three Mute variants.
    /// </summary>
    private bool StopAtMutePoint
    {
        get => mSettings.BendSafetyMethod switch
        {
            Flux.API.EBendSafety.NormalMute or Flux.API.EBendSafety.NormalTrayMute or Flux.API.EBendSafety.RearMutedMute => true,
            _ => false
        };
        set
        {
            SetStopAtMutePoint(mSettings.BendSafetyMethod, value);
            Dirty();
        }
    }

    /// <summary>
    /// Turns the mute suffix on or off while keeping the base mode. A value that is already muted
    /// is cleared only when the flag is false, and stays muted when it is true.
    /// </summary>
    private void SetStopAtMutePoint(Flux.API.EBendSafety sf, bool value)
    {
        // Any value outside the six cases below is written back unchanged.
        Flux.API.EBendSafety safety = sf;
        switch (sf)
        {
            case Flux.API.EBendSafety.RearMuted when value:
                safety = Flux.API.EBendSafety.RearMutedMute;
                break;

            case Flux.API.EBendSafety.Normal when value:
                safety = Flux.API.EBendSafety.NormalMute;
                break;

            case Flux.API.EBendSafety.NormalTray when value:
                safety = Flux.API.EBendSafety.NormalTrayMute;
                break;
            case Flux.API.EBendSafety.RearMutedMute when !value:
                safety = Flux.API.EBendSafety.RearMuted;
                break;

            case Flux.API.EBendSafety.NormalMute when !value:
                safety = Flux.API.EBendSafety.Normal;
                break;

            case Flux.API.EBendSafety.NormalTrayMute when !value:
                safety = Flux.API.EBendSafety.NormalTray;
                break;
        }
        mSettings.BendSafetyMethod = safety;
    }

    /// <summary>
    /// Unrecognised values read as Station1, and SetFootSwitch likewise defaults to Station1.
    /// </summary>
    private ELSStation FootSwitch
    {
        get =>
            mSettings.FootSwitch switch
            {
                Flux.API.EFootSwitch.Station1 => ELSStation.Station1,
                Flux.API.EFootSwitch.Station2 => ELSStation.Station2,
                Flux.API.EFootSwitch.Station1_and_2 => ELSStation.Station1and2,
                _ => ELSStation.Station1
            };
        set
        {
            SetFootSwitch(value);
            Dirty();
        }
    }

    private void SetFootSwitch(ELSStation station)
    {
        Flux.API.EFootSwitch fs = Flux.API.EFootSwitch.Station1;
        switch (station)
        {
            case ELSStation.Station1:
                fs = Flux.API.EFootSwitch.Station1;
                break;
            case ELSStation.Station2:
                fs = Flux.API.EFootSwitch.Station2;
                break;
            case ELSStation.Station1and2:
                fs = Flux.API.EFootSwitch.Station1_and_2;
                break;
        }
        mSettings.FootSwitch = fs;
    }

    /// <summary>
    /// Returns an empty array when Op.Setup is null; otherwise it returns a new array built from
    /// Op.Mounts.
    /// </summary>
    public override BendMount[] Mounts
    {
        get => Op.Setup != null ? Op.Mounts.ToArray() : [];
        internal set => throw new NotImplementedException();
    }

    public override double PunchHeight => Op.PunchHeight;

    public override double DieHeight => Op.DieHeight;

    /// <summary>
    /// sCacheObj is static, so one lock serialises the first computation across all instances,
    /// while the cached value itself belongs to each instance.
    /// </summary>
    private static readonly object sCacheObj = new();
    private double _maxDieHeight = Double.NaN;
    /// <summary>
    /// Computed once per instance as the highest MountPt.Z + Tool.Height among the program's die
    /// mounts, or 100 when there are none. Dies at Z 0 with height 100 and at Z 10 with height 120
    /// give 130. Later changes to mPgm.Mounts are not picked up, because _maxDieHeight is refilled
    /// only while it is NaN.
    /// </summary>
    public override double MaxDieHeight
    {
        get
        {
            lock (sCacheObj)
            {
                if (_maxDieHeight.IsNaN())
                {
                    BendMount[] dies = [.. mPgm.Mounts.Where((a) => a.Tool.Kind == BTool.EKind.Die)];
                    _maxDieHeight = dies.Length == 0 ? 100 : dies.Select((a) => a.MountPt.Z + a.Tool.Height).Max();
                }
                return _maxDieHeight;
            }
        }
    }

    /// <summary>
    /// Defaults to 1 and is clamped to 0..99 only when read. A stored 150 reads as 99, while the
    /// dictionary keeps 150.
    /// </summary>
    private const string RepeatKey = "RARepeat";
    public override int Repeat
    {
        get => Get(RepeatKey, 1).Clamp(0, 99);
        set => Set(RepeatKey, value);
    }

    private const string FastHemActiveKey = "RAFastHemActive";
    public override bool IsFastHemActive
    {
        get => Get(FastHemActiveKey, false);
        set => Set(FastHemActiveKey, value);
    }

    private const string FastHemDistKey = "RAFastHemDist";
    public override double FastHemDist
    {
        get => Get(FastHemDistKey, Parameters.FastHemMinDist);
        set => Set(FastHemDistKey, value);
    }

    private const string FastHemSpeedPercentKey = "RAFastHemSpeedPercent";
    public override double FastHemSpeedPercent
    {
        get => Get(FastHemSpeedPercentKey, Parameters.FastHemSpeedPercent);
        set => Set(FastHemSpeedPercentKey, value);
    }

    /// <summary>
    /// Both swing angles default to half of ExteriorAngle when unset.
    /// </summary>
    private const string LeftBASwingAngleKey = "RALeftBASwingAngle";
    public override double LeftBASwingAngle
    {
        get => Get(LeftBASwingAngleKey, ExteriorAngle / 2);
        set => Set(LeftBASwingAngleKey, value);
    }

    private const string RightBASwingAngleKey = "RARightBASwingAngle";
    public override double RightBASwingAngle
    {
        get => Get(RightBASwingAngleKey, ExteriorAngle / 2);
        set => Set(RightBASwingAngleKey, value);
    }

    /// <summary>
    /// Unlike the MiscData-backed flags, this writes to Op and calls Dirty.
    /// </summary>
    public override bool LeftBAEnabled
    {
        get => Op.LBAEnabled;
        set
        {
            Op.LBAEnabled = value;
            Dirty();
        }
    }

    public override bool RightBAEnabled
    {
        get => Op.RBAEnabled;
        set
        {
            Op.RBAEnabled = value;
            Dirty();
        }
    }

    private const string LeftSwingAdjustKey = "RALeftSwingAdjust";
    public override double LeftSwingAdjust
    {
        get => Get(LeftSwingAdjustKey, 0d);
        set => Set(LeftSwingAdjustKey, value);
    }

    private const string RightSwingAdjustKey = "RARightSwingAdjust";
    public override double RightSwingAdjust
    {
        get => Get(RightSwingAdjustKey, 0d);
        set => Set(RightSwingAdjustKey, value);
    }

    private const string DO1Key = "RADigitalOutput1";
    public override bool DigitalOutput1
    {
        get => Get(DO1Key, false);
        set => Set(DO1Key, value);
    }

    /// <summary>
    /// Takes the first entry of Op.BendLineUIDs, or the type's default when there is none.
    /// </summary>
    public override int ProfUID
    {
        get => Op.BendLineUIDs.FirstOrDefault();
        set => throw new NotImplementedException();
    }

    public override bool IsMountain
    {
        get => Op.IsMountain;
        set => throw new NotImplementedException();
    }

    public override bool IsPreBend
    {
        get => Op.IsPrebend;
        set => throw new NotImplementedException();
    }

    public override string FlatBound
    {
        get => Op.FlatBound.ToString();
        set => throw new NotImplementedException();
    }

    public override bool IsPreBendingEnabled
    {
        get => Op.Prebending;
        set => throw new NotImplementedException();
    }

    /// <summary>
    /// Keys are "RA" plus the axis name, so "Z1" becomes "RAZ1", with
    /// Parameters.GetParkPos(axisName, 0) as the default. Corrections add "Corr", giving "RAZ1Corr"
    /// with a NaN default. These keys share MiscData with the fixed-key properties above.
    /// </summary>
    public override double GetPos(string axisName)
    {
        double defPos = Parameters.GetParkPos(axisName, 0);
        return Get("RA" + axisName, defPos);
    }

    public override void SetPos(string axisName, double pos)
    {
        Set("RA" + axisName, pos);
    }

    public override double GetPosCorrection(string axisName)
    {
        return Get("RA" + axisName + "Corr", Double.NaN);
    }

    public override void SetPosCorrection(string axisName, double adjust)
    {
        Set("RA" + axisName + "Corr", adjust);
    }

    /// <summary>
    /// Runs base.RAPostLoad first and returns when the program or its Part is null. For BuildNo
    /// below 96 it turns stored percent keys into absolute speeds, with 100 assumed for missing
    /// keys; a stored 80 gives 0.8 × NormalSlowDownSpeed. Pinch and opening speeds come straight
    /// from Parameters. None of these writes calls Dirty.
    /// </summary>
    public override void RAPostLoad()
    {
        base.RAPostLoad();
        if (mPgm?.Part == null) return;
        if (mPgm.BuildNo < 96)
        {
            double GetVal(string key) => (Get(key, 100d) / 100);
            mSettings.RamVClosing = (float) (Parameters.NormalSlowDownSpeed * GetVal(ClosingSpeedPercentKey));
            mSettings.RamVPinch = (float) Parameters.NormalPinchSpeed;
            mBendOp.BendSpeed = (float) (Parameters.NormalBendingSpeed * GetVal(VPinchPercentKey));
            mSettings.RamVDecompress = (float) (Parameters.NormalReleaseSpeed * GetVal(VReleasePercentKey));
            mSettings.RamVOpen = (float) Parameters.NormalOpeningSpeed;

            // The mode, mute flag and station come from their MiscData keys, with
            // Parameters.SafetyMode, false and Station1 as fallbacks.
            bool stopAtMute = Get(LSStopAtMuteKey, false);
            ELSMode el_mode = Get(LSModeKey, Parameters.SafetyMode);
            SetLSMode(el_mode, stopAtMute);
            // With stopAtMute already applied, this call keeps the muted state that was set above.
            // The final muted state matches stopAtMute.
            SetStopAtMutePoint(mSettings.BendSafetyMethod, stopAtMute);
            SetFootSwitch(Get(LSStationKey, ELSStation.Station1));
        }
    }

    /// <summary>
    /// SeqNo is shown one-based, so SeqNo 0 displays "1".
    /// </summary>
    public override string GetDisplayString() => (Op.SeqNo + 1).ToString();

    /// <summary>
    /// Returns true only when the other step is a Step3D whose MiscData has every key of this one
    /// with an equal value, and the same count, so neither side has extra keys. Doubles match
    /// through EQ or when both are NaN, since NaN never equals itself; this side's value must then
    /// also be a double for the cast.
    /// </summary>
    public bool SameAs(BendStep other)
    {
        if (other is not Step3D st) return false;
        foreach (KeyValuePair<string, object> kv in Op.MiscData)
        {
            if (!st.Op.MiscData.TryGetValue(kv.Key, out object sVal)) return false;
            if (sVal is double sVal_double)
            {
                double val_double = (double) kv.Value;
                if (sVal_double.EQ(val_double) || (sVal_double.IsNaN() && val_double.IsNaN())) continue;
                return false;
            }
            if (!kv.Value.Equals(sVal)) return false;
        }
        return Op.MiscData.Count == st.Op.MiscData.Count;
    }

    public override Figure GetImage(int cx, int cy, double lie, Color32 bgrd, int xRot, int zRot, BendTech.EView mask) => Op.GetImage(cx, cy, lie, bgrd, xRot, zRot, mask);

    /// <summary>
    /// The stored object is unboxed to T, so it must be boxed as exactly T; an int stored under a
    /// key read as double throws InvalidCastException. A null MiscData yields the default.
    /// </summary>
    private T Get<T>(string key, T defVal)
    {
        if (Op.MiscData != null && Op.MiscData.TryGetValue(key, out object val)) return (T) val;
        return defVal;
    }

    /// <summary>
    /// Uses the same cast rule as Get. Returns false, with val left at its default, when MiscData
    /// is null or the key is missing.
    /// </summary>
    private bool TryGet<T>(string key, out T val)
    {
        val = default;
        if (Op.MiscData == null) return false;
        bool ret = Op.MiscData.TryGetValue(key, out object o);
        if (ret) val = (T) o;
        return ret;
    }

    /// <summary>
    /// Adds or overwrites the entry and does not mark the code dirty.
    /// </summary>
    private void Set<T>(string key, T value) => Op.MiscData[key] = value;

    private void Remove(string key) => Op.MiscData.Remove(key);

    private void Dirty() => Op.Owner.CodeDirty = true;

    private BendOp mBendOp;
    private BendOpSettings mSettings;
    private readonly PressBrake mBrake;
    internal int _StepNo;

    /// <summary>
    /// Setting Op also refreshes mSettings from the new op's Settings; assigning mBendOp directly
    /// would leave mSettings pointing at the old op.
    /// </summary>
    internal BendOp Op
    {
        get => mBendOp;
        private set
        {
            mBendOp = value;
            mSettings = mBendOp.Settings;
        }
    }

    /// <summary>
    /// Static, so every Step3D shares this one lock when reading mBendOp.BendPoint and OpenStroke.
    /// </summary>
    private static readonly object sFlux = new();
}
