/*
 * Builds the motion cycles used for manual axis moves. Create turns a jog or handwheel request
 * into one PLCCycleData with an entry per axis, and records each commanded position as that axis's
 * target. It returns null when there is nothing to send. CreateManualZPos returns two cycles to
 * run in order: first Y1 and Y2 move to five above their minimum positions, then Z1, Z2, X1 and R1
 * move to positions taken from a bend step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RightAngle
{
    class JogCDC
    {
        /// <summary>
        /// Returns null for Stop, for modes other than Manual and JogBeforeHome, and when no axis
        /// entry was built. Every entry gets half the brake's tonnage. The state stays None unless
        /// no Ram axis is among those requested.
        /// </summary>
        public static CycleData Create(IList<Axis> axes, EJogFunc func, EHWDelta res, double position, EOpMode mode = EOpMode.Manual)
        {
            // If not jogging and not in JOGBEFORE Homing
            if (func == EJogFunc.Stop || (mode != EOpMode.Manual && mode != EOpMode.JogBeforeHome))
                return null;

            List<AxisData> axisdatas = new List<AxisData>();
            PressBrake brake = PressBrake.It;
            double tonnage = brake.RTBrake.Tonnage / 2;

            var state = EState.None;
            if (func == EJogFunc.HandWheel)
            {
                // Every axis of the brake gets an entry, not only the requested ones. The others
                // are sent StopMove, so only the chosen axes follow the wheel.
                foreach (Axis axis in PressBrake.It.Axes)
                {
                    EAxisCommand cmd = EAxisCommand.HandwheelMove;
                    if (axis.Type == Axis.EType.Ram)
                        cmd |= EAxisCommand.MaxTorque;

                    EAxisCommand actualCmd = axes.Any(a => a == axis) ? cmd : EAxisCommand.StopMove;

                    // For handwheel, target position & speed is not used
                    axisdatas.Add(new PLCAxisData(axis, actualCmd, axis.RTAxis.GetRawPosition(true), Parameters.BendingSpeed, tonnage));
                }

                if(!axes.Any(a => a.Type == Axis.EType.Ram))
                    state = EState.HandWheelOtherThanRam;
            }
            else
            {
                // Step size for the chosen resolution. With EHWDelta.Zero, the target is the
                // travel limit instead of a step.
                double lres = res.ToRes();
                Axis z1Opt = axes.FirstOrDefault(a => a.Name == "Z1");
                Axis z2Opt = axes.FirstOrDefault(a => a.Name == "Z2");

                foreach (Axis axis in axes)
                {
                    double curPos = axis.RTAxis.GetRawPosition(true);
                    // Example: at 100 with a 0.1 step, Plus targets 100.1. An explicit position
                    // replaces this, and the result is capped at MaxPos.
                    double pos = res == EHWDelta.Zero ? axis.MaxPos : (curPos + lres);

                    if (!position.IsNaN())
                        pos = position;

                    // Don't exceed max position
                    if (pos > axis.MaxPos)
                        pos = axis.MaxPos;

                    // Small jogs use JogMinSpeedPercent and Big jogs use JogMaxSpeedPercent of the
                    // direction's speed.
                    double posPercent = axis.JogMinSpeedPercent;
                    double actPos = pos;
                    double dir = axis.ForwardSpeed;

                    if (func == EJogFunc.BigMinus || func == EJogFunc.BigPlus)
                        posPercent = axis.JogMaxSpeedPercent;

                    // For minus moves the target is rebuilt toward HardMinPos, so the plus target
                    // above is discarded. Example: 100 with a 0.1 step gives 99.9, floored at
                    // HardMinPos.
                    if (func == EJogFunc.BigMinus || func == EJogFunc.Minus)
                    {
                        pos = (res == EHWDelta.Zero) ? axis.HardMinPos : (curPos - lres);

                        if (!position.IsNaN())
                            pos = position;

                        if (pos < axis.HardMinPos)
                            pos = axis.HardMinPos;

                        actPos = pos;
                        dir = axis.ReverseSpeed;
                    }

                    // Z spacing is not enforced during JogBeforeHome. When only Z1 is selected and
                    // the move is plus or to a set position, the target is capped at the current
                    // Z2 position minus MinZSpacing; e.g. Z2 at 500 with spacing 50 caps it at
                    // 450. With only Z2 selected this is mirrored as a floor at Z1 plus the
                    // spacing.
                    if (mode != EOpMode.JogBeforeHome)
                    {
                        if (z1Opt != null && z2Opt == null)
                        {
                            if (func == EJogFunc.BigPlus || func == EJogFunc.Plus || !position.IsNaN())
                            {
                                pos = brake["Z2"].RTAxis.GetRawPosition(true) - brake.MinZSpacing;
                                if (!position.IsNaN())
                                    pos = Math.Min(pos, position);

                                if (pos > axis.MaxPos)
                                    pos = axis.MaxPos;

                                // With a step resolution, the step target wins when it is nearer.
                                // With EHWDelta.Zero, the spacing limit alone is used.
                                if (res != EHWDelta.Zero)
                                    pos = Math.Min(pos, actPos);

                                actPos = pos;
                            }
                        }

                        if (z1Opt == null && z2Opt != null)
                        {
                            if (func == EJogFunc.BigMinus || func == EJogFunc.Minus || !position.IsNaN())
                            {
                                pos = brake["Z1"].RTAxis.GetRawPosition(true) + brake.MinZSpacing;
                                if (!position.IsNaN())
                                    pos = Math.Max(pos, position);

                                if (pos < axis.HardMinPos)
                                    pos = axis.HardMinPos;

                                if (res != EHWDelta.Zero)
                                    pos = Math.Max(pos, actPos);

                                actPos = pos;
                            }
                        }
                    }

                    EAxisCommand cmd = EAxisCommand.JogMove;
                    if (axis.Type == Axis.EType.Ram)
                        cmd |= EAxisCommand.MaxTorque;

                    // Speed is the direction's speed scaled by the percentage, e.g. 300 at 10
                    // percent gives 30.
                    axisdatas.Add(new PLCAxisData(axis, cmd, actPos, (dir * posPercent / 100.0), tonnage));
                }

                if (!axes.Any(a => a.Type == Axis.EType.Ram))
                    state = EState.JogOtherThanRam;
            }

            if (axisdatas.Count == 0)
                return null;

            // Only jog moves without a Ram get the TriggerExternal hint. Dwell and crown are 0,
            // and More is null.
            ECycleStartHint hints = state == EState.JogOtherThanRam ? ECycleStartHint.TriggerExternal : ECycleStartHint.None;
            CycleData retval = new PLCCycleData(state, axisdatas, 0, 0, hints, null);
            // Runs after the cycle is built and records each commanded position as the axis
            // target.
            axisdatas.ForEach(a => a.Axis.TargetPosition = a.Position);
            return retval;
        }

        /// <summary>
        /// Throws unless at least one of XTogether, RTogether or ManualZ is set. The local
        /// functions below are declared first but only run after that check.
        /// </summary>
        public static List<CycleData> CreateManualZPos(MBendStep step)
        {
            var brake = RUtils.Brake;

            // Moves Y1 and Y2 to MinPos + 5 at OpeningSpeed with a tonnage of 0.1. It uses the
            // ReleasePoint state and the step's crown aim.
            CycleData GetTDC()
            {
                const double TDCTON = 0.1;
                var cmd = EAxisCommand.MaxTorque | EAxisCommand.Move;
                var spd = MBendStep.OpeningSpeed;
                var pos = brake.Y1.MinPos + 5;

                var axisDataY = new List<AxisData>()
                {
                    new PLCAxisData(brake.Y1, cmd, pos, spd, TDCTON),
                    new PLCAxisData(brake.Y2, cmd, brake.Y2.MinPos + 5, spd, TDCTON)
                };

                return new PLCCycleData(EState.ReleasePoint, axisDataY, 0, step.CrownAim, ECycleStartHint.None, null);
            }

            // Max speeds are NaN here, so Speed stays NaN until a max speed is supplied, for
            // example through UpdateSpeed or CloneWithSpeed. AxisData.Populate refuses a NaN
            // speed. The minimum percentages set here apply once a max speed is supplied.
            List<AxisData> GetBGTarget(MBendStep bendStep) => new List<AxisData>()
            {       // Set to min speed
                new PLCAxisData(brake.Z1, EAxisCommand.Move, bendStep.Z1, double.NaN, 0){SpeedPercent = brake.Z1.JogMinSpeedPercent},
                new PLCAxisData(brake.Z2, EAxisCommand.Move, bendStep.Z2, double.NaN, 0){SpeedPercent = brake.Z2.JogMinSpeedPercent},
                new PLCAxisData(brake.X1, EAxisCommand.Move, brake.X1.HardMinPos, double.NaN, 0){SpeedPercent = brake.X1.JogMinSpeedPercent},
                new PLCAxisData(brake.R1, EAxisCommand.Move, bendStep.SafetyR, double.NaN, 0){SpeedPercent = brake.R1.JogMinSpeedPercent},
            };

            if (!brake.XTogether && !brake.RTogether && !brake.ManualZ)
                throw new MiddlewareCommException("Supported only in 2-Axis machine");

            // Order matters: the GetTDC cycle comes first. The gauge move follows with the
            // HardBGMove hint and the step's safety distances as More.
            List<CycleData> retval = new List<CycleData>()
            {
                GetTDC(),
                new PLCCycleData(EState.GaugeTargetMovement, GetBGTarget(step), 0, step.CrownAim, ECycleStartHint.HardBGMove, 
                                CycleDataCreator.GetSafetyDistance(step))
            };

            return retval;
        }
    }
}
