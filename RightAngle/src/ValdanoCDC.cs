/*
 * Builds the ordered list of machine phases for one bend step: an optional backgauge delay,
 * backgauge moves, slowdown, pinch, optional hem table park, retraction and fast hem, then BDC,
 * decompression and TDC. RAM gauge moves and the hem-step park follow. Every non-dummy axis target
 * with a number is then checked against its soft limits. The messages found are merged with those
 * GetTDC adds to mErrors, de-duplicated and sorted by severity. The method also returns a label
 * describing how the step starts.
 */
using Flux.API;
using RabBase.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static RightAngle.ReleasePointExtractor;
using static RightAngle.StringResources;
namespace RightAngle;
public class ValdanoCDC(MBendStep step, EOpMode mode) : CycleDataCreator(step, mode)
{
    /// <summary>
    /// Static, so CreateCycleData calls on all ValdanoCDC instances run one at a time.
    /// </summary>
    private static readonly object sObj = new();
    public override (List<CycleData> cycleData, string startAxesString) CreateCycleData(out Tuple<ELog, string>[] errors)
    {
        lock (sObj)
        {
            // Cleared on each call, because GetTDC appends table-movement messages to this list
            // during the build.
            mErrors = [];
            var cycleData = new List<CycleData>();
            // The delay phase is only added when the step starts on brake hit and a valid delay is
            // set.
            if (StartAxes == Flux.API.EBGTransition.BrakeHit && StartDelay.IsValidNumber())
            {
                cycleData.Add(GetBGDelay());
            }
            cycleData.AddM(
                GetBGCycleData(),
                GetSlowDown()
            );
            cycleData.Add(GetPinchPoint());

            // if HemSupportTable is to be parked for non-hem steps
            if (Parameters.HemSupportTable && !mStep.IsHem)
            {
                cycleData.Add(GetHemTablePark());
            }

            if (mStep.IsRetractionRequired)
            {
                var cd = GetBGRetraction();
                cycleData.Add(cd);
            }
            if (IsFastHemPossible)
            {
                cycleData.Add(GetFastHem());
            }

            cycleData.AddM(
                GetBDC(), // Main Bending BDC + sheet support
                GetDecompressionPoint() // Decompression
            );
            cycleData.Add(GetTDC()); // TDC + sheet support + BG targets of the next step
            // Add RAM Gauge position
            if (Parameters.RGStations)
            {
                // RAM gauge stations first move to the step's aims, then return to their park
                // positions as a separate phase.
                var leftTarget = mStep.GetAim(Axes.FL1.Name);
                var rightTarget = mStep.GetAim(Axes.FR1.Name);
                cycleData.Add(GetRGStationMove(leftTarget, rightTarget));
                var leftPark = Parameters.GetParkPos(Axes.FL1.Name);
                var rightPark = Parameters.GetParkPos(Axes.FR1.Name);
                cycleData.Add(GetRGStationMove(leftPark, rightPark));
            }

            // if HemSupportTable is to be parked for hem steps
            if (Parameters.HemSupportTable && mStep.IsHem)
            {
                cycleData.Add(GetHemTablePark());
            }
            var errorsDetected = new List<string>();
            // tableError and tilt are never reset inside the loop. Once a phase sets them, every
            // later limit message carries the prefix or suffix, including messages for the RAM
            // gauge and park phases.
            var tableError = "";
            var tilt = "";
            foreach (var cd in cycleData)
            {
                if (cd.State == EState.ReleasePointWithGaugeTargetMovement
                    && mMode == EOpMode.Auto)
                {
                    tableError = X(MID.TableMoved);
                }

                if (cd.State is EState.BypassBDCFromRetraction or EState.BypassBDCFromPinch)
                {
                    tilt = $" {X(MID.DuringBDC)}";
                }

                foreach (var ax in cd.Axes)
                {
                    // Axes whose target is NaN have no position to check and are skipped.
                    if (!ax.Axis.Dummy && !ax.Position.IsNaN())
                    {
                        // Check if the move is permissible within the soft limits
                        var limitError = ax.Axis.IsInLimit(ax.Position);
                        if (!limitError.IsBlank())
                        {
                            errorsDetected.Add($"{tableError} {limitError}{tilt}");
                        }
                    }
                }
            }
            mErrors.AddRange(errorsDetected.Select(a => Tuple.Create(ELog.Error, a)));
            // Duplicate message texts keep their first occurrence. The stable sort then puts
            // errors first, then warnings, then everything else.
            errors = [.. mErrors.DistinctBy(a => a.Item2).OrderBy(a => tk(a.Item1))];
            var startAxesString = StartAxes switch
            {
                Flux.API.EBGTransition.BrakeHit => StartDelay.IsValidNumber() ? X(EStepChange.Delayed) : X(EStepChange.Auto),
                Flux.API.EBGTransition.DownButton => X(EStepChange.DownButton),
                Flux.API.EBGTransition.TDCExternal => X(EStepChange.TDCExternal),
                Flux.API.EBGTransition.Manual => X(Flux.API.EBGTransition.Manual),
                _ => ""
            };
            return (cycleData, startAxesString);
        }
    }

    /// <summary>
    /// Sort key for severity: Error 0, Warning 1, all other levels 2.
    /// </summary>
    internal static int tk(ELog log) => log switch
    {
        ELog.Error => 0,
        ELog.Warning => 1,
        _ => 2,
    };

    /// <summary>
    /// For example, with a distance of 12, Y1 and Y2 at 100 and the pinch at 85, the fast-hem stop
    /// at 88 stays above the pinch, so fast hem is used. Any distance under 10 disables it.
    /// </summary>
    bool IsFastHemPossible =>
        mStep.IsFastHem
        && mStep.FastHemDist >= 10.0
        && mStep.Y1 - mStep.FastHemDist >= mStep.PinchPosition
        && mStep.Y2 - mStep.FastHemDist >= mStep.PinchPosition;
    CycleData GetBDC()
    {

        double speed = mStep.BendingSpeedWithPercent;
        double y1 = mStep.Y1;
        double y2 = mStep.Y2;
        var cmd = EAxisCommand.MaxTorque | EAxisCommand.Move
                    | EAxisCommand.RamOpenMove | EAxisCommand.EmgMove;

        PopulateToolErrorString(mStep.ForceError);

        var axisTargets = new List<AxisData>()
        {
            new PLCAxisData(mBrake.Y1, cmd, y1, speed, mStep.Y1Tonnage),
            new PLCAxisData(mBrake.Y2, cmd, y2, speed, mStep.Y2Tonnage)
        };
        if (mStep.IsSheetSupportEnabled)
        {
            AddSheetSupportAtBend(axisTargets);
        }

        PopulateToolRelatedError(y1, y2);
        // Step-size and pinch-move bends leave BDC in the pinch bypass state; all other kinds use
        // the retraction bypass. Both states make limit messages end with the during-BDC text.
        var state = mStep.BendType is EBendKind.Stepsize or EBendKind.PinchMoveL or EBendKind.PinchMoveR
                    ? EState.BypassBDCFromPinch
                    : EState.BypassBDCFromRetraction;

        Dictionary<string, double>? data = null;
        if (Parameters.DeflectionDoneByPLC)
        {
            // Deflections go to the PLC only when it applies them itself; they are rounded to 3
            // decimals.
            data = new()
            {
                { "DeflectionY1", mStep.DeflectionY1.Round(3) },
                { "DeflectionY2", mStep.DeflectionY2.Round(3) }
            };
        }

        return ConstructCycleData(mStep, state, axisTargets, mStep.DwellTime, ECycleStartHint.None, data);
    }

    CycleData GetDecompressionPoint()
    {
        // For example, a decompression speed of 10 at 50 percent gives 5.
        double speed = MBendStep.DecompressionSpeed * (mStep.DecompressionSpeedPercent / 100.0);
        var axisTargets = new List<AxisData>()
        {
            new PLCAxisData(mBrake.Y1, EAxisCommand.MaxTorque | EAxisCommand.Move, mStep.DecompressionPosition1, speed, tonnage: mStep.Y1Tonnage),
            new PLCAxisData(mBrake.Y2, EAxisCommand.MaxTorque | EAxisCommand.Move, mStep.DecompressionPosition2, speed, tonnage: mStep.Y2Tonnage),
        };
        return ConstructCycleData(mStep, EState.DecompressionPoint, axisTargets);
    }
    // This function gives PinchPoint outside the curved surface if IsRetraction and longer step stop is required
    CycleData GetPinchPoint()
    {
        // The pinch becomes a real stop (PinchOut) when retraction, a pinch delay, sheet support
        // or a moving hem table needs it. Otherwise it is a hold for body correction. Fast hem
        // overrides both.
        bool OutPinch() => mStep.IsRetractionRequired || mStep.PinchDelay.IsValidNumber() || mStep.IsSheetSupportEnabled || MoveHemSupportTable;
        double speed = MBendStep.PinchSpeed;
        var cmd = EAxisCommand.MaxTorque | EAxisCommand.Move
                    | EAxisCommand.RamOpenMove | EAxisCommand.EmgMove;
        var axisTargets = new List<AxisData>()
        {
            new PLCAxisData(mBrake.Y1, cmd, mStep.PinchPosition, speed, tonnage: mStep.Y1Tonnage),
            new PLCAxisData(mBrake.Y2, cmd, mStep.PinchPosition, speed, tonnage: mStep.Y2Tonnage),
        };
        var state = OutPinch() ? EState.PinchOut : EState.BodyCorrectionHoldPosition;
        if (IsFastHemPossible) state = EState.FastHemIntermediateFromSlowPoint;

        return ConstructCycleData(mStep, state, axisTargets, mStep.PinchDelay);

    }

    CycleData GetFastHem()
    {
        var cmd = EAxisCommand.MaxTorque | EAxisCommand.Move | EAxisCommand.RamOpenMove;
        double tonn = 0.1;
        double percent = mStep.FastHemSpeedPercent;
        double speedPre = MBendStep.SlowDownSpeed;
        var axisTargets = new List<AxisData>()
        {
            new PLCAxisData(mBrake.Y1, cmd, mStep.Y1 - mStep.FastHemDist, speedPre * percent / 100, tonnage: tonn),
            new PLCAxisData(mBrake.Y2, cmd, mStep.Y2 - mStep.FastHemDist, speedPre * percent / 100, tonnage: tonn),
        };

        return ConstructCycleData(mStep, EState.FastClosingFromPinch, axisTargets);
    }

    CycleData GetSlowDown()
    {
        var cmd = EAxisCommand.MaxTorque | EAxisCommand.Move | EAxisCommand.RamOpenMove;
        double spec_tonn = 0.1;
        double percent = mStep.SlowDownSpeedPercent;
        double speedPre = MBendStep.SlowDownSpeed;
        var axisTargets = new List<AxisData>()
        {
            new PLCAxisData(mBrake.Y1, cmd, mStep.SlowDownPosition, speedPre * percent / 100, tonnage: spec_tonn),
            new PLCAxisData(mBrake.Y2, cmd, mStep.SlowDownPosition, speedPre * percent / 100, tonnage: spec_tonn),
        };

        return ConstructCycleData(mStep, EState.TowardsSlowPoint, axisTargets);
    }

    CycleData GetTDC()
    {
        double tonn = 0.1;
        var cmd = EAxisCommand.MaxTorque | EAxisCommand.Move;
        double speed = MBendStep.OpeningSpeed;
        var axisTargets = new List<AxisData>()
        {
            new PLCAxisData(mBrake.Y1, cmd, mStep.OpeningPosition, speed, tonn),
            new PLCAxisData(mBrake.Y2, cmd, mStep.OpeningPosition, speed, tonn)
        };

        if (mStep.IsSheetSupportEnabled)
        {
            AddSheetSupportAtTDC(axisTargets);
        }

        var state = EState.ReleasePoint;

        Dictionary<string, double>? sd = null;
        // A manual start on the next step lets the next backgauge targets move during release. In
        // that case the release point also gets safety distances and table-movement messages.
        if (NextStartAxes == Flux.API.EBGTransition.Manual)
        {
            AddNextBGTarget(axisTargets);
            sd = GetSafetyDistance(mNextStep);
            state = EState.ReleasePointWithGaugeTargetMovement;
            // X counts as moving when the next target is more than 0.1 below the current target
            // plus retraction. Z counts as moving when either target differs by more than 0.1.
            var moveX = mNextStep.X1 < mStep.X1 - 0.1 + mStep.XRetraction1 || mNextStep.X2 < mStep.X2 - 0.1 + mStep.XRetraction2;
            var moveZ = !mNextStep.Z1.EQ(mStep.Z1, 0.1) || !mNextStep.Z2.EQ(mStep.Z2, 0.1);
            // When the backgauge collision path is not OK, movement produces an error; when it is
            // OK, a warning. If nothing moves, the -1 id adds no message.
            var (log, id) = (mStep.BGCollidePathOK, moveX, moveZ) switch
            {
                (false, true, true) => (ELog.Error, MID.TablemovedError_XZ),
                (false, true, false) => (ELog.Error, MID.TablemovedError_X),
                (false, false, true) => (ELog.Error, MID.TablemovedError_Z),
                (true, true, true) => (ELog.Warning, MID.TablemovedWarning_XZ),
                (true, true, false) => (ELog.Warning, MID.TablemovedWarning_X),
                (true, false, true) => (ELog.Warning, MID.TablemovedWarning_Z),
                _ => (ELog.Info, -1)
            };
            if (id != -1) { mErrors.Add(Tuple.Create(log, X(id))); }
        }

        return ConstructCycleData(mStep, state, axisTargets, 0, more: sd);
    }

    void AddNextBGTarget(List<AxisData> axisTargets)
    {
        // Semi-automatic mode passes an empty message to the next-step backgauge targets.
        var msg = mMode == EOpMode.SemiAuto ? "" : X(MID.TableMoved);
        axisTargets.AddRange(GetBGTarget(mNextStep, msg, true));
    }

    /// <summary>
    /// Add Sheet support Axes S1, S2 targets to Given Collection at BDC
    /// </summary>
    /// <param name="axisTargets"></param>
    void AddSheetSupportAtBend(List<AxisData> axisTargets)
    {
        // S1 is slaved to Y1 and S2 to Y2 through the generated tables. Speed is NaN, so the move
        // is governed by the BDC speed percent.
        if (mStep.IsS1Enabled)
        {
            var (masterWP, slaveWP) = SheetSupportWPGenerator.GetWaypoints(mStep, Axes.S1.Name);
            var waypoints = new WayPoints<double>(mBrake.Y1, mBrake.S1, masterWP, slaveWP);
            axisTargets.Add(new PLCAxisData(mBrake.S1, EAxisCommand.Move, mStep.S1, double.NaN, 0, waypoints)
            { SpeedPercent = mStep.BDCSpeedPercent });
        }

        if (mStep.IsS2Enabled)
        {
            var (masterWP, slaveWP) = SheetSupportWPGenerator.GetWaypoints(mStep, Axes.S2.Name);
            var waypoints = new WayPoints<double>(mBrake.Y2, mBrake.S2, masterWP, slaveWP);
            axisTargets.Add(new PLCAxisData(mBrake.S2, EAxisCommand.Move, mStep.S2, double.NaN, 0, waypoints)
            { SpeedPercent = mStep.BDCSpeedPercent });
        }
    }
    void AddSheetSupportAtTDC(List<AxisData> axisTargets)
    {
        double tonn = 0.1;
        if (mStep.IsS1Enabled)
        {
            // At TDC, each enabled sheet-support axis returns to position 0.
            axisTargets.Add(new PLCAxisData(mBrake.S1, EAxisCommand.Move, 0, double.NaN, tonn));
        }
        if (mStep.IsS2Enabled)
        {
            axisTargets.Add(new PLCAxisData(mBrake.S2, EAxisCommand.Move, 0, double.NaN, tonn));
        }
    }

    private bool MoveHemSupportTable => Parameters.HemSupportTable && mStep.IsHemTableMoving;

    CycleData GetHemTablePark()
    {
        // Both front gauges go to their configured park positions with NaN speed and zero tonnage.
        var axisTargets = new List<AxisData>
        {
            new PLCAxisData(mBrake.FL1, EAxisCommand.Move, Parameters.GetParkPos(Axes.FL1.Name), double.NaN, 0),
            new PLCAxisData(mBrake.FR1, EAxisCommand.Move, Parameters.GetParkPos(Axes.FR1.Name), double.NaN, 0)
        };

        return ConstructCycleData(mStep, EState.FrontToRearParking, axisTargets);
    }
}
