/*
 * Turns an ordered list of machine cycles into the cycle sequence to send. Each input cycle goes
 * either to PopulateGaugeMovement, which splits a gauge move into partial R, X and Z steps, or
 * straight to AddCycleData. AddCycleData fills missing positions and speeds, applies hint and
 * state rules, sorts and marks axes, throws on the first validation error, and appends the cycle
 * to mLoadedCycleData. LastKnownPosition scans that list backwards, so each cycle is shaped and
 * checked against the ones already accepted. Finally, cycles followed by BG moves are hinted, BG
 * targets are calibrated, and intermediate moves after a release-with-gauge cycle are merged into
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux.API;
using MLib = PelbeRex.MLib;

namespace PelbeRex
{
    /// <summary>
    /// Instances are created only inside CalculateIntermediate through the private constructor, so
    /// each call starts with an empty mLoadedCycleData and a cleared trigger flag.
    /// </summary>
    public class CycleDataLoader
    {
        /// <summary>
        /// Key in extraInfo whose value caps the axis targets of TowardsSlowPoint cycles in
        /// UpdatePosition; when the key is absent, no cap is applied.
        /// </summary>
        internal const string MutePosKey = "MutePos";

        /// <summary>
        /// Send type; JogBeforeHome turns off both safety-zone marking and calibration.
        /// </summary>
        private readonly ESendType mType;
        /// <summary>
        /// Operating mode; only Auto adds the prefix message to gauge errors of a BG move during
        /// opening.
        /// </summary>
        private readonly EOpMode mMode;
        /// <summary>
        /// Positions supplied by the caller per axis name; AxisPos prefers these over the live axis
        /// position.
        /// </summary>
        private readonly Dictionary<string, double> mAxisPositionAtStart;
        /// <summary>
        /// Optional extra values; may be null, which UpdatePosition treats like a missing mute
        /// position.
        /// </summary>
        private readonly Dictionary<string, double> mExtraInfo;
        /// <summary>
        /// Accepted cycles in send order, appended only by AddCycleData after validation;
        /// LastKnownPosition reads positions from this list.
        /// </summary>
        private readonly List<CycleData> mLoadedCycleData = new List<CycleData>();
        /// <summary>
        /// Message ids for the Y1 direction checks in GetErrorStrings, per state. Ram states
        /// without an entry fall back to a generic text, while the three release states index this
        /// table directly, so each of them must stay in it.
        /// </summary>
        private static readonly Dictionary<EState, int> sErrMessages = new Dictionary<EState, int>
        {
            {EState.TowardsSlowPoint, 371},
            {EState.PinchPointFromSlowPoint, 372},
            {EState.TowardsBendPoint, 1092},
            {EState.TowardsHemmingBendPoint, 1092},
            {EState.DecompressionPoint, 1093},
            {EState.ReleasePoint, 1094},
            {EState.ReleasePointWithGaugeTargetMovement, 1094},
        };

        /// <summary>
        /// Set by every PopulateGaugeMovement call from the Trigger hint of its cycle and read by
        /// MarkAxisData; it is not reset afterwards, so it also affects cycles added later through
        /// AddCycleData until the next gauge cycle.
        /// </summary>
        private bool mBGMovementWithTrigger;

        private static double DistanceEpsilon => MLib.Default.Misc.DistanceEpsilonFactor;

        private CycleDataLoader(ESendType type, EOpMode mode,
            Dictionary<string, double> axisPosAtStart,
            Dictionary<string, double> extraInfo)
        {
            mType = type;
            mMode = mode;
            mAxisPositionAtStart = axisPosAtStart;
            mExtraInfo = extraInfo;
        }

        /// <summary>
        /// Start position of the named axis: the caller's value if one is given, else the current
        /// real-time position of that axis on the brake. Either can be NaN, which LastKnownPosition
        /// rejects.
        /// </summary>
        private double AxisPos(string name)
        {
            return mAxisPositionAtStart.TryGetValue(name, out var value) ? value : RUtils.Brake[name].RTAxis.Position;
        }

        /// <summary>
        /// Processes cycles strictly in input order, because each one is refined and validated
        /// against the positions left by those before it; the first invalid cycle aborts the whole
        /// call with an exception.
        /// </summary>
        internal static List<CycleData> CalculateIntermediate(ESendType type, List<CycleData> data, EOpMode mode,
            Dictionary<string, double> axisPosAtStart, Dictionary<string, double> extraInfo)
        {
            CycleDataLoader cl = new CycleDataLoader(type, mode, axisPosAtStart, extraInfo);
            foreach (var d in data)
            {
                // Gauge-related cycles may expand into several partial moves, all of which
                // PopulateGaugeMovement appends itself.
                if (d.ShouldConsiderForIntermediate)
                {
                    cl.PopulateGaugeMovement(d);
                }
                else
                {
                    cl.AddCycleData(d);
                }
            }
        
            // Runs only after every cycle is loaded, because it looks one cycle ahead.
            cl.MarkCycleData();
        
            // Calibration comes after validation, so the limit checks saw uncorrected positions;
            // the corrected values are clamped to the axis range instead.
            var cycleData = new List<CycleData>(cl.mLoadedCycleData.Select(a => cl.CalibratePosition(a)));
            return CombineCycleData(cycleData);
        }

        /// <summary>
        /// Folds the intermediate gauge moves that follow a release-with-gauge cycle into that
        /// cycle's axis list, giving each folded axis an increasing sequence number so the moves
        /// stay ordered inside one cycle.
        /// </summary>
        private static List<CycleData> CombineCycleData(List<CycleData> cycleData)
        {
            // Without a release-with-gauge cycle the list is returned unchanged; this guard also
            // guarantees that the lookup further down finds a match.
            if (cycleData.None(a => a.State == EState.ReleasePointWithGaugeTargetMovement))
            {
                return cycleData;
            }

            var newData = new List<CycleData>();
            var combine = false;
            var axisData = new List<AxisData>();
            var seqNo = 0;
            foreach (var cd in cycleData)
            {
                // Example: [Release(A), Intermediate(B), Intermediate(C), Other] gives B sequence
                // 1 and C sequence 2, and the result is [Release(A+B+C), Other]. The release cycle
                // itself stays in newData, since this branch has no continue.
                if (cd.State == EState.ReleasePointWithGaugeTargetMovement)
                {
                    combine = true;
                    axisData.AddRange(cd.Axes);
                    seqNo++;
                }
                else if (combine && cd.State == EState.IntermediateGaugeMovement)
                {
                    axisData.AddRange(cd.Axes.Select(a => a.CloneWithSeqNo(seqNo)));
                    seqNo++;
                    continue;
                }

                newData.Add(cd);
            }

            // All collected axes land on the first release-with-gauge cycle in the list.
            var idx = newData.IndexOf(a => a.State == EState.ReleasePointWithGaugeTargetMovement);
            newData[idx] = newData[idx].CloneWithAxes(axisData);
            return newData;
        }

        /// <summary>
        /// The order of steps matters: NaN positions must be filled before the mute cap and the
        /// speed calculation, and refinement must set the Dummy and Trigger hints before validation
        /// reads them.
        /// </summary>
        private void AddCycleData(CycleData data)
        {
            data = RefineCycleData(UpdateSpeed(UpdatePosition(ReplaceCurrentPosition(data))));
            data = MarkAxisData(OrderCycleData(data));
            // Only the first error is produced, since GetErrorStrings is lazy and FirstOrDefault
            // stops there; a rejected cycle is never added.
            var s = GetErrorString(data);
            if (!s.IsBlank())
            {
                throw new MiddlewareCommException(s);
            }

            // Appending makes this cycle's positions the last known ones for every later cycle,
            // unless it carries the Dummy hint.
            mLoadedCycleData.Add(data);
        }

        /// <summary>
        /// Adds MoveSlowInSafetyDist to axes whose move direction the parameters flag for slow
        /// speed in the safety zone. It is skipped for JogBeforeHome, when safety speed is off, or
        /// during a trigger-based BG movement.
        /// </summary>
        private CycleData MarkAxisData(CycleData data)
        {
            if (mType == ESendType.JogBeforeHome || !Parameters.IsSafetySpeedEnabled || mBGMovementWithTrigger)
                return data;
            var axisData = new List<AxisData>();
            foreach (var a in data.Axes)
            {
                // up means the target is below the last known position; for example, last 200 and
                // target 150 give up = true.
                bool up = LastKnownPosition(a.Axis) > a.Position;
                if (Parameters.ShouldSlowSpeedInSafetyZone(a.Axis, up))
                {
                    axisData.Add(a.CloneWithAxisStart(a.AxisStart | EAxisStart.MoveSlowInSafetyDist));
                }
                else
                {
                    axisData.Add(a);
                }
            }

            return data.CloneWithAxes(axisData);
        }

        /// <summary>
        /// Sorts axes by axis type; OrderBy is stable, so axes of the same type keep their relative
        /// order.
        /// </summary>
        private static CycleData OrderCycleData(CycleData data)
        {
            return data.CloneWithAxes(data.Axes.OrderBy(a => a.Axis.Type).ToList());
        }

        /// <summary>
        /// A NaN position is filled from AxisPos, which gives the start or live position of that
        /// axis.
        /// </summary>
        private CycleData ReplaceCurrentPosition(CycleData data)
        {
            if (!data.Axes.Any(a => a.Position.IsNaN()))
            {
                return data;
            }

            var axisData = new List<AxisData>();
            foreach (var a in data.Axes)
            {
                if (!a.Position.IsNaN())
                {
                    axisData.Add(a);
                    continue;
                }

                axisData.Add(a.CloneWithPosition(AxisPos(a.Axis.Name)));
            }

            return data.CloneWithAxes(axisData);
        }

        /// <summary>
        /// Applies only to TowardsSlowPoint and caps every axis target in the cycle at the mute
        /// position from extraInfo.
        /// </summary>
        private CycleData UpdatePosition(CycleData data)
        {
            if (data.State != EState.TowardsSlowPoint)
                return data;

            // A null extraInfo makes the ?. expression null, which the != true test treats the
            // same as a missing key.
            if (mExtraInfo?.TryGetValue(MutePosKey, out var y) != true)
                return data;

            var axisData = new List<AxisData>();
            foreach (var a in data.Axes)
            {
                // Targets up to y plus a small tolerance stay as they are; higher ones are set to
                // y. Example: with y = 100, 90 and 100.0000005 are kept and 120 becomes 100.
                if (a.Position < y + 1e-6)
                {
                    axisData.Add(a);
                    continue;
                }

                axisData.Add(a.CloneWithPosition(y));
            }

            return data.CloneWithAxes(axisData);
        }

        /// <summary>
        /// Fills each NaN speed by calling UpdateSpeed with the axis's last known position, and
        /// returns the same CycleData instance rather than a new one.
        /// </summary>
        private CycleData UpdateSpeed(CycleData data)
        {
            data.Axes.Where(a => a.Speed.IsNaN())
                .ForEach(a => a.UpdateSpeed(LastKnownPosition(a.Axis)));
            return data;
        }

        /// <summary>
        /// Calibration runs last, after every step has been validated and marked. For
        /// HardBGMove steps the corrected value may go down to the hard minimum instead of
        /// the soft one.
        /// </summary>
        private CycleData CalibratePosition(CycleData data)
        {
            if (data.Axes.All(a => a.Axis.Calibrator == null) || mType == ESendType.JogBeforeHome)
            {
                return data;
            }

            var axisData = new List<AxisData>();
            foreach (var a in data.Axes)
            {
                var axis = a;
                // Only BG axes with a calibrator are corrected; other axes pass through. Example:
                // a corrected value of 2.5 with MinPos 5 and MaxPos 800 becomes 5.
                if (axis.Axis.Type == Axis.EType.BG && axis.Axis.Calibrator != null)
                {
                    var val = axis.Axis.GetCorrectedPos(axis.Position);
                    var minZ = (data.CycleStartHint & ECycleStartHint.HardBGMove) != 0
                        ? a.Axis.HardMinPos
                        : a.Axis.MinPos;
                    val = val.Clamp(minZ, a.Axis.MaxPos);
                    PLog.OutL(ELog.CycleData, $"{axis.Axis.Name}: {axis.Position.ToS()} -> {val.ToS()}");
                    axis = axis.CloneWithPosition(val);
                }

                axisData.Add(axis);
            }

            return data.CloneWithAxes(axisData);
        }

        /// <summary>
        /// Sets NextBGMove on every cycle that is directly followed by a cycle with a BG axis; the
        /// last cycle is never marked. Example: [A, B(BG), C(BG)] marks A and B.
        /// </summary>
        private void MarkCycleData()
        {
            for (int i = 0; i < mLoadedCycleData.Count - 1; i++)
            {
                var nextCycle = mLoadedCycleData[i + 1];
                if (nextCycle.Axes.Any(a => a.Axis.Type == Axis.EType.BG))
                {
                    var cycle = mLoadedCycleData[i];
                    mLoadedCycleData[i] = cycle.CloneWithCycleStartHint(cycle.CycleStartHint | ECycleStartHint.NextBGMove);
                }
            }
        }

        /// <summary>
        /// Applies the first matching rule and returns, so a cycle gets at most one of these
        /// adjustments. The rules read the accepted cycles, so the result depends on what was
        /// loaded before.
        /// </summary>
        private CycleData RefineCycleData(CycleData data)
        {
            if (data.IsGaugeMovement || data.State == EState.JogOtherThanRam)
            {
                // When both Z axes move the same way, one of them is slowed by
                // ZBGSpeedDiffPercent: Z1 when both go to larger positions, Z2 when both go to
                // smaller ones. Example: speed 500 at 10 percent gives 450. Mixed directions
                // change nothing, and the later rules still run.
                var z1 = data["Z1"];
                var z2 = data["Z2"];
                var brake = RUtils.Brake;
                if (z1 != null && z2 != null)
                {
                    Axis axis = null;
                    if (z1.Position > LastKnownPosition(z1.Axis) && z2.Position > LastKnownPosition(z2.Axis))
                    {
                        axis = brake["Z1"];
                    }

                    if (z1.Position < LastKnownPosition(z1.Axis) && z2.Position < LastKnownPosition(z2.Axis))
                    {
                        axis = brake["Z2"];
                    }

                    if (axis != null)
                    {
                        var axisData = new List<AxisData>();
                        foreach (var a in data.Axes)
                        {
                            if (a.Axis.Name == axis.Name)
                            {
                                var val = a.Speed * (1 - MLib.Default.Misc.ZBGSpeedDiffPercent / 100d);
                                axisData.Add(a.CloneWithSpeed(val));
                            }
                            else
                            {
                                axisData.Add(a.Clone());
                            }
                        }

                        return data.CloneWithAxes(axisData);
                    }
                }
            }

            // A slow-point approach whose Y1 target is below the last known Y1 becomes Dummy,
            // unless a robot handles the part. Dummy cycles are skipped by LastKnownPosition and
            // by the ram checks.
            if (data.State == EState.TowardsSlowPoint && !PressBrake.It.RTBrake.IsRobotHandlingPart)
            {
                var y1 = data["Y1"];
                var last = LastKnownPosition(y1.Axis);
                if (y1.Position < last)
                {
                    return data.CloneWithCycleStartHint(data.CycleStartHint | ECycleStartHint.Dummy);
                }
            }

            // Pinch and BDC moves need an earlier TowardsSlowPoint cycle. If that slow point was
            // Dummy, a pinch point gets Trigger, and a BDC move gets it only when no pinch point
            // has been loaded yet.
            if (data.State == EState.PinchPointFromSlowPoint || data.IsBDCMovement)
            {
                var data2 = mLoadedCycleData.FirstOrDefault(a => a.State == EState.TowardsSlowPoint);
                if (data2 == null)
                {
                    throw new MiddlewareCommException("Slow down point missing");
                }

                if ((data2.CycleStartHint & ECycleStartHint.Dummy) != 0)
                {
                    var data3 = mLoadedCycleData.FirstOrDefault(a => a.State == EState.PinchPointFromSlowPoint);
                    if (data.IsBDCMovement && data3 == null || data.State == EState.PinchPointFromSlowPoint)
                    {
                        return data.CloneWithCycleStartHint(data.CycleStartHint | ECycleStartHint.Trigger);
                    }
                }
            }

            // With robot handling, a pinch point without retract is sent as one from the slow
            // point, and release or decompression cycles require the press pedal.
            if (PressBrake.It.RTBrake.IsRobotHandlingPart)
            {
                if (data.State == EState.PinchPointWithoutRetract)
                {
                    return data.CloneWithState(EState.PinchPointFromSlowPoint);
                }

                if (data.State == EState.ReleasePoint || data.State == EState.ReleasePointWithGaugeTargetMovement ||
                    data.State == EState.DecompressionPoint)
                {
                    return data.CloneWithCycleStartHint(data.CycleStartHint | ECycleStartHint.PressPedalRequired);
                }
            }

            // A release whose Y1 target is above the last known Y1 becomes Dummy, which mirrors
            // the slow-point rule in the other direction.
            if (data.State == EState.ReleasePoint || data.State == EState.ReleasePointWithGaugeTargetMovement)
            {
                var y1 = data["Y1"];
                var last = LastKnownPosition(y1.Axis);
                if (y1.Position > last)
                {
                    return data.CloneWithCycleStartHint(data.CycleStartHint | ECycleStartHint.Dummy);
                }
            }

            // An intermediate gauge move after a release-with-gauge cycle inherits that cycle's
            // Dummy hint. First takes the earliest such cycle, whose existence
            // IsInterBGMoveDuringOpening has just confirmed.
            if (IsInterBGMoveDuringOpening(data))
            {
                var releaseCycle = mLoadedCycleData.First(a => a.State == EState.ReleasePointWithGaugeTargetMovement);
                if (releaseCycle.CycleStartHint.HasFlag(ECycleStartHint.Dummy))
                {
                    return data.CloneWithCycleStartHint(data.CycleStartHint | ECycleStartHint.Dummy);
                }
            }

            return data;
        }

        private string GetErrorString(CycleData cd)
        {
            return GetErrorStrings(cd).FirstOrDefault();
        }

        /// <summary>
        /// True for an intermediate gauge move once a release-with-gauge cycle has been accepted,
        /// that is, a BG move split off during opening.
        /// </summary>
        private bool IsInterBGMoveDuringOpening(CycleData cd)
        {
            if (cd.State != EState.IntermediateGaugeMovement)
                return false;
            return mLoadedCycleData.Any(a => a.State == EState.ReleasePointWithGaugeTargetMovement);
        }

        /// <summary>
        /// Yields the validation messages for one cycle lazily, comparing targets with the last
        /// known positions.
        /// </summary>
        IEnumerable<string> GetErrorStrings(CycleData cd)
        {
            var bgDuringOpening = IsInterBGMoveDuringOpening(cd);

            IEnumerable<string> GetCycleStateStrings(EState state, bool bgDuringOpening = false)
            {
                var brake = RUtils.Brake;
                var eps = MLib.Default.Misc.DistanceEpsilonFactor;
                // In Auto mode, errors of a BG move during opening get a prefix message; the
                // prefix is used only by the Z and limit checks further down.
                var prefix = bgDuringOpening && mMode == EOpMode.Auto ? StringExtensions.X(ReleasePointExtractor.MID.TableMoved) : "";
                var postfix = "";

                switch (state)
                {
                    // A delay cycle must keep X1 at its last known position under the EQ
                    // comparison; nothing else is checked for it.
                    case EState.GaugeDelay:
                        if (!cd["X1"].Position.EQ(LastKnownPosition(brake.X1)))
                        {
                            yield return "Position different in delay cycle";
                        }

                        yield break;
                    // Gauge and jog states leave the switch to run the Z spacing and limit checks
                    // below.
                    case EState.IntermediateGaugeMovement:
                    case EState.GaugeTargetMovement:
                    case EState.JogOtherThanRam:
                    case EState.JogRam:
                        break;
                    case EState.TowardsSlowPoint:
                    case EState.PinchPointFromSlowPoint:
                    case EState.PinchPointWithoutRetract:
                    case EState.TowardsBendPoint:
                    case EState.TowardsHemmingBendPoint:
                    case EState.BDCMovement:
                    {
                        // Dummy ram cycles are not checked. Otherwise Y1 may not end more than eps
                        // below its last known position: with last 100 and eps 0.01, a target of
                        // 99.98 fails and 99.995 passes.
                        if ((cd.CycleStartHint & ECycleStartHint.Dummy) != 0)
                            yield break;
                        var y1 = cd["Y1"];
                        if (y1 != null && y1.Position < LastKnownPosition(y1.Axis) - eps)
                        {
                            // States without a table entry, such as PinchPointWithoutRetract and
                            // BDCMovement, get a generic text that names the state.
                            yield return sErrMessages.TryGetValue(cd.State, out var msgId)
                                ? StringExtensions.X(msgId)
                                : $"Position moves up in {cd.State} cycle";
                        }

                        yield break;
                    }
                    case EState.DecompressionPoint:
                    case EState.ReleasePoint:
                    case EState.ReleasePointWithGaugeTargetMovement:
                    {
                        // The release states check the opposite direction: Y1 may not end more
                        // than eps above its last known position.
                        if ((cd.CycleStartHint & ECycleStartHint.Dummy) != 0)
                            yield break;
                        var y1 = cd["Y1"];
                        if (y1 != null && y1.Position > LastKnownPosition(y1.Axis) + eps)
                        {
                            yield return StringExtensions.X(sErrMessages[cd.State]);
                        }

                        yield break;
                    }
                    default:
                        yield break;
                }

                // Errors of jog cycles get an extra suffix message.
                if (state == EState.JogOtherThanRam || state == EState.JogRam)
                {
                    postfix = " " + StringExtensions.X(685);
                }

                //  Check for ZB Change before BG movement
                var zb1 = cd["Z1"];
                var zb2 = cd["Z2"];
                // With only Z1 moving, its target may not pass the last Z2 position; with only Z2
                // moving, its target may not fall below the last Z1. With both moving, Z2 minus Z1
                // must be at least MinZSpacing, so Z1 300 and Z2 340 fail when MinZSpacing is 50.
                if (zb1 != null && zb2 == null)
                {
                    var p2 = LastKnownPosition(brake.Z2);
                    if (zb1.Position > p2 + eps)
                    {
                        yield return $"{prefix} {StringExtensions.X(369)}{postfix}";
                    }
                }
                else if (zb1 == null && zb2 != null)
                {
                    var p1 = LastKnownPosition(brake.Z1);
                    if (zb2.Position < p1 - eps)
                    {
                        yield return $"{prefix} {StringExtensions.X(370)}{postfix}";
                    }
                }
                else if (zb1 != null && zb2 != null)
                {
                    if (zb2.Position - zb1.Position < brake.MinZSpacing)
                    {
                        yield return $"{prefix} {StringExtensions.X(354)}{postfix}";
                    }
                }

                // Axes flagged Dummy skip the limit checks. HardBGMove cycles are checked against
                // the hard limits and all others against the normal ones, and each non-blank
                // result becomes one error.
                foreach (var a in cd.Axes.Where(a => !a.Axis.Dummy))
                {
                    string s;
                    if ((cd.CycleStartHint & ECycleStartHint.HardBGMove) == 0)
                        s = a.Axis.IsInLimit(a.Position);
                    else
                        s = a.Axis.IsInHardLimit(a.Position);
                    if (!s.IsBlank())
                    {
                        yield return $"{prefix} {s}{postfix}";
                    }
                }
            }

            // A release-with-gauge cycle is checked twice: first for its Y1 direction, then as a
            // gauge target move with the opening prefix, so both the ram and the BG rules apply.
            var str = GetCycleStateStrings(cd.State, bgDuringOpening);
            if (cd.State == EState.ReleasePointWithGaugeTargetMovement)
            {
                str = str.Concat(GetCycleStateStrings(EState.GaugeTargetMovement, true));
            }

            return str;
        }

        /// <summary>
        /// Returns the axis position after the latest accepted non-Dummy cycle that moves it,
        /// falling back to the start or live position. A NaN there throws, so an axis with no known
        /// position stops the whole calculation.
        /// </summary>
        private double LastKnownPosition(Axis a)
        {
            for (int i = mLoadedCycleData.Count - 1; i >= 0; i--)
            {
                var cd = mLoadedCycleData[i];
                // Dummy cycles are skipped so that their targets never count as a position the
                // axis has reached.
                if (cd.CycleStartHint.HasFlag(ECycleStartHint.Dummy))
                    continue;
                var axisData = cd[a.Name];
                if (axisData != null)
                {
                    return axisData.Position;
                }
            }

            var value = AxisPos(a.Name);
            if (value.IsNaN())
            {
                throw new MiddlewareCommException(StringExtensions.X(373));
            }

            return value;
        }

        /// <summary>
        /// Splits one gauge-related cycle into partial moves so that each side's R, X and Z axes
        /// reach their targets in a safe order. Each pass evaluates both sides against the last
        /// known positions, which include the parts already added, picks the moves allowed now and
        /// appends them as one cycle. It stops when no side needs an intermediate path or nothing
        /// can move, and then adds the original cycle last with recomputed BG speeds.
        /// </summary>
        private void PopulateGaugeMovement(CycleData cd)
        {
            var isAnyBGMove = false;
            var isFirstBGMove = true;
            // Release-with-gauge cycles carry Y moves only in their first part, and they are added
            // unsplit when refinement would make a part Dummy.
            var isFinalDebug = cd.State == EState.ReleasePointWithGaugeTargetMovement;
            var brake = PressBrake.It;
            var misc = MLib.Default.Misc;
            double dEps = DistanceEpsilon;
            double dieSafetyX = cd.More["DieSafetyX"];
            double dieSafetyR = cd.More["DieSafetyR"];
            var safetyX = dieSafetyX;
            // Stored in the field so that MarkAxisData skips safety-zone marking for all parts of
            // a trigger-based move.
            mBGMovementWithTrigger = (cd.CycleStartHint & ECycleStartHint.Trigger) != 0;
            var isSafetyZonePresent = Parameters.IsSafetySpeedEnabled && !mBGMovementWithTrigger;
            var isViceSpeedZone = Parameters.IsZSafetySpeedEnabled;
            // With both safety speed zones enabled, the X safety limit widens by
            // XSafetySpeedZonePos, and the retract position is at least that limit. Example:
            // dieSafetyX 100, zone 20 and XPosForZPlacement 110 give safetyX 120 and retractX 120.
            if (isSafetyZonePresent && isViceSpeedZone)
            {
                safetyX += Parameters.XSafetySpeedZonePos;
            }
            var retractX = Math.Max(Parameters.XPosForZPlacement, safetyX);

            // Reaching the final pass with a part to add throws, so at most PartialLoadingMaxCount
            // - 1 parts can succeed; a maximum of 5 allows four.
            for (var i = 0; i < misc.PartialLoadingMaxCount; i++)
            {
                var doneTillNowZMove = false;
                // Z slow-down applies only when a Z target differs from its last known position by
                // more than the fixed distance in the comparisons below.
                if (isSafetyZonePresent)
                {
                    var z1 = cd["Z1"];
                    var z2 = cd["Z2"];
                    var pos1 = LastKnownPosition(z1.Axis);
                    var pos2 = LastKnownPosition(z2.Axis);
                    doneTillNowZMove |= !z1.Position.IsNaN() && Math.Abs(z1.Position - pos1) > 50 - dEps;
                    doneTillNowZMove |= !z2.Position.IsNaN() && Math.Abs(z2.Position - pos2) > 50 + dEps;
                }

                var posListData = new List<AxisData>();
                var bgSafetyInfoList = new BGSafetyInfo[2];

                // Index 0 is side 1 and index 1 is side 2. With RTogether or XTogether, both sides
                // read R1 or X1, so the shared axis is evaluated twice.
                for (var died = 0; died < 2; died++)
                {
                    var axisSuffix = (died + 1).ToString();
                    var axisR = brake.RTogether ? cd["R1"] : cd["R" + axisSuffix];
                    var axisX = brake.XTogether ? cd["X1"] : cd["X" + axisSuffix];
                    var axisZ = cd["Z" + axisSuffix];
                    var rPos = LastKnownPosition(axisR.Axis);
                    var xPos = LastKnownPosition(axisX.Axis);
                    var zPos = LastKnownPosition(axisZ.Axis);
                    // A NaN target means the axis stays, so the last known position is used as its
                    // target.
                    var trgR = axisR.Position.IsNaN() ? rPos : axisR.Position;
                    var trgX = axisX.Position.IsNaN() ? xPos : axisX.Position;
                    var trgZ = axisZ.Position.IsNaN() ? zPos : axisZ.Position;

                    var info = (bgSafetyInfoList[died] = new BGSafetyInfo(
                        xRetractON: MUtil.XRetract,
                        reverseXSafetyON: MUtil.ReverseSafetyX,
                        slowDownZ: isViceSpeedZone && isSafetyZonePresent && doneTillNowZMove));
                    // The side considers safety when X is inside the die safety X now or at its
                    // target; a side whose X and Z are already at their targets needs no safety
                    // step.
                    info.OutsideSafetyX = xPos > dieSafetyX - dEps;
                    info.TargetOutsideSafetyX = trgX > dieSafetyX - dEps;
                    info.OutsideSafetySpeedX = xPos > safetyX - dEps;
                    info.TargetOutsideSafetySpeedX = trgX > safetyX - dEps;
                    info.OutsideRetractX = xPos > retractX - dEps;
                    info.ZTargetReached = trgZ.EQ(zPos, dEps); 
                    info.XTargetReached = trgX.EQ(xPos, dEps);
                    info.RTargetReached = trgR.EQ(rPos, dEps);
                    info.RinSafetyPos = rPos.EQ(dieSafetyR, dEps);
                    info.XinRetractPos = xPos.EQ(retractX, dEps);
                    info.TargetXGreater = trgX > xPos - dEps;
                    // R counts as below when it is under its target minus SafetyRBelowBG, floored
                    // at 0. Example: target 30, SafetyRBelowBG 10 and current 15 give 15 < 20, so
                    // R is below.
                    info.BelowSafetyR = rPos < Math.Max(0, trgR - Parameters.SafetyRBelowBG);
                    info.ConsiderSafety = !info.OutsideSafetyX || !info.TargetOutsideSafetyX;
                    if (info.ZTargetReached && info.XTargetReached)
                    {
                        info.ConsiderSafety = false;
                    }

                    info.RAxisData = axisR.Clone();
                    info.XAxisData = axisX.Clone();
                    info.ZAxisData = axisZ.Clone();
                }

                // When neither side needs a partial step, the loop ends and the full move is sent
                // unchanged after it.
                if (bgSafetyInfoList.All(a => !a.IntermediatePathAvailable))
                {
                    break;
                }

                // For each side, R to die safety takes precedence over X to retract; the ID check
                // stops a shared R or X axis from being added twice.
                for (var j = 0; j < 2; j++)
                {
                    var bgSafetyInfo = bgSafetyInfoList[j];
                    if (bgSafetyInfo.ShouldRGoToSafety)
                    {
                        var val = dieSafetyR;
                        var rAxis = bgSafetyInfo.RAxisData.Axis;
                        if (!posListData.Any(a => a.Axis.ID == rAxis.ID))
                        {
                            posListData.Add(bgSafetyInfo.RAxisData.CloneWithPositionAndSpeed(
                                val, rAxis.GetSpeed(val, LastKnownPosition(rAxis))));
                        }
                    }
                    else if (bgSafetyInfo.ShouldXMoveToRetract)
                    {
                        var xAxis = bgSafetyInfo.XAxisData.Axis;
                        if (!posListData.Any(a => a.Axis.ID == xAxis.ID))
                        {
                            posListData.Add(bgSafetyInfo.XAxisData.CloneWithPositionAndSpeed(
                                retractX, xAxis.GetSpeed(retractX, LastKnownPosition(xAxis))));
                        }
                    }
                }

                // Z axes join only when both sides can move Z or already have it there, so Z1 and
                // Z2 are added together; the check further down throws if a part holds only one of
                // them.
                if (bgSafetyInfoList.All(a => a.ShouldZMoveToTarget || a.ZTargetReached))
                {
                    posListData.AddRange(bgSafetyInfoList.Select(a => a.ZAxisData));
                }

                // With shared R, R1 moves only when both sides allow it; otherwise each side's R
                // moves on its own.
                if (brake.RTogether)
                {
                    if (bgSafetyInfoList.All(a => a.ShouldRMoveToTargetInSafety || a.ShouldRMoveToTargetFirst))
                    {
                        posListData.Add(bgSafetyInfoList.First().RAxisData);
                    }
                }
                else
                {
                    for (var j = 0; j < 2; j++)
                    {
                        var bgSafetyInfo = bgSafetyInfoList[j];
                        if (bgSafetyInfo.ShouldRMoveToTargetInSafety || bgSafetyInfo.ShouldRMoveToTargetFirst)
                        {
                            if (j == 0 || !brake.RTogether)
                                posListData.Add(bgSafetyInfo.RAxisData);
                        }
                    }
                }

                // X follows the same rule: with shared X, X1 moves to its target only when both
                // sides allow it.
                if (brake.XTogether)
                {
                    if (bgSafetyInfoList.All(a => a.ShouldXMoveToTarget))
                    {
                        posListData.Add(bgSafetyInfoList.First().XAxisData);
                    }
                }
                else
                {
                    for (var j = 0; j < 2; j++)
                    {
                        var bgSafetyInfo = bgSafetyInfoList[j];
                        if (bgSafetyInfo.ShouldXMoveToTarget)
                        {
                            if (j == 0 || !brake.XTogether)
                                posListData.Add(bgSafetyInfo.XAxisData);
                        }
                    }
                }

                // When nothing was selected, no progress can be made, so the loop ends and the
                // full cycle follows.
                if (posListData.Count == 0)
                {
                    break;
                }

                var axis2 = cd["Y1"];
                // Y1 and Y2 ride along in every part, except in a release-with-gauge cycle, where
                // only the first part carries them.
                if (axis2 != null && (!isFinalDebug || isFirstBGMove))
                {
                    posListData.Add(axis2);
                }

                axis2 = cd["Y2"];
                if (axis2 != null && (!isFinalDebug || isFirstBGMove))
                {
                    posListData.Add(axis2);
                }

                // The first part keeps the original state and gains FirstBGMove, except for
                // release-with-gauge; later parts become intermediate moves with both BG start
                // hints cleared.
                var startHint = cd.CycleStartHint;
                if (!isFirstBGMove)
                {
                    startHint &= ~(ECycleStartHint.FirstBGMove | ECycleStartHint.NextBGMove);
                }
                else if (!isFinalDebug)
                {
                    startHint |= ECycleStartHint.FirstBGMove;
                }

                var cycleData = new PLCCycleData(
                    state: isFirstBGMove ? cd.State : EState.IntermediateGaugeMovement,
                    axes: posListData,
                    dwellTime: cd.DwellTime,
                    crownaim: cd.CrownAim,
                    hint: startHint,
                    more: cd.More);
                // A part that moves only one of the two Z axes is rejected.
                if (cycleData["Z1"] != null && cycleData["Z2"] == null ||
                    cycleData["Z1"] == null && cycleData["Z2"] != null)
                {
                    throw new InvalidOperationException(StringExtensions.X(374));
                }

                // If a part of a release-with-gauge cycle would be refined to Dummy, the original
                // cycle is added unsplit and the method ends.
                if (isFinalDebug)
                {
                    var refinedCD = RefineCycleData(cycleData);
                    if (refinedCD.CycleStartHint.HasFlag(ECycleStartHint.Dummy))
                    {
                        AddCycleData(cd);
                        return;
                    }
                }

                AddCycleData(cycleData);
                isAnyBGMove = true;
                isFirstBGMove = false;
                if (i == misc.PartialLoadingMaxCount - 1)
                {
                    throw new InvalidOperationException(StringExtensions.X(375));
                }
            }

            // The final cycle moves every axis to its real target; BG axes get speeds recomputed
            // from their last known positions, which now reflect the parts already added.
            var axisList = cd.Axes
                .Select(a => a.Axis.Type == Axis.EType.BG
                    ? a.CloneWithSpeed(a.Axis.GetSpeed(a.Position, LastKnownPosition(a.Axis)))
                    : a);
            // The Y axes of a release-with-gauge cycle already moved with its first part, so they
            // are dropped here.
            if (isAnyBGMove && isFinalDebug)
            {
                axisList = axisList.Where(a => (a.Axis.Name != "Y1") & (a.Axis.Name != "Y2"));
            }

            {
                var state = cd.State;
                var startHint = cd.CycleStartHint;
                // After parts were sent, the full move is itself an intermediate move without BG
                // start hints. When no split happened, it keeps its state and gets FirstBGMove,
                // except for release-with-gauge.
                if (isAnyBGMove)
                {
                    state = EState.IntermediateGaugeMovement;
                    startHint &= ~(ECycleStartHint.FirstBGMove | ECycleStartHint.NextBGMove);
                }
                else if (!isFinalDebug)
                {
                    startHint |= ECycleStartHint.FirstBGMove;
                }

                AddCycleData(
                    new PLCCycleData(state, axisList.ToList(), cd.DwellTime, cd.CrownAim, startHint, cd.More));
            }
        }
        
        /// <summary>
        /// Snapshot for one side of where R, X and Z stand relative to the safety limits and their
        /// targets; the derived properties decide which partial moves are allowed in the current
        /// pass.
        /// </summary>
        private class BGSafetyInfo
        {
            /// <summary>
            /// Retract and reverse-safety switches and the Z slow-down decision, fixed when the
            /// snapshot is built.
            /// </summary>
            private readonly bool mXRetractON;
            private readonly bool mReverseXSafetyON;
            private readonly bool mSlowDownZ;

            public bool OutsideSafetySpeedX;
            public bool TargetOutsideSafetySpeedX;
            public bool OutsideSafetyX;
            public bool XTargetReached;
            public bool RTargetReached;
            public bool OutsideRetractX;
            public bool XinRetractPos;
            public bool ZTargetReached;
            public bool ConsiderSafety;
            public bool TargetOutsideSafetyX;
            public bool TargetXGreater;
            public bool RinSafetyPos;
            public bool BelowSafetyR;
            public AxisData ZAxisData;
            public AxisData XAxisData;
            public AxisData RAxisData;

            public BGSafetyInfo(bool xRetractON, bool reverseXSafetyON, bool slowDownZ)
            {
                mXRetractON = xRetractON;
                mReverseXSafetyON = reverseXSafetyON;
                mSlowDownZ = slowDownZ;
            }

            /// <summary>
            /// A side needs a partial path when safety applies, when X must retract so that Z can
            /// move slowly, or when R must move first.
            /// </summary>
            public bool IntermediatePathAvailable =>
                ConsiderSafety || MoveXToRetractToSpeedUp || ShouldRMoveToTargetFirst;

            /// <summary>
            /// R goes to its target before anything else when safety does not apply and R is not
            /// there and is well below its target. The X target must also be below the current X,
            /// with X outside the safety speed zone both now and at its target.
            /// </summary>
            public bool ShouldRMoveToTargetFirst =>
                (!ConsiderSafety && !RTargetReached && BelowSafetyR) &&
                (!TargetXGreater && TargetOutsideSafetySpeedX && OutsideSafetySpeedX);

            /// <summary>
            /// R retreats to die safety R when safety applies and R is not there yet, provided
            /// reverse X safety is on or the X target is below the current X.
            /// </summary>
            public bool ShouldRGoToSafety =>
                ConsiderSafety && !RinSafetyPos && (mReverseXSafetyON || !TargetXGreater);

            /// <summary>
            /// Only under Z slow-down, with Z not at its target: X retracts for speed if it is
            /// inside the safety speed zone now or at its target, unless both X and Z have reached
            /// their targets.
            /// </summary>
            public bool MoveXToRetractToSpeedUp
            {
                get
                {
                    if (ShouldWeConsiderSafetySpeed)
                    {
                        if (!TargetOutsideSafetySpeedX || !OutsideSafetySpeedX)
                            return (!XTargetReached || !ZTargetReached);
                    }

                    return false;
                }
            }

            bool ShouldWeConsiderSafetySpeed => mSlowDownZ && !ZTargetReached;

            /// <summary>
            /// X retracts when safety or the speed rule demands it and Z has not reached its
            /// target. X must not be at retract yet, and either X retract is on or Z slow-down
            /// applies.
            /// </summary>
            public bool ShouldXMoveToRetract
            {
                get
                {
                    if ((ConsiderSafety || MoveXToRetractToSpeedUp) && !ZTargetReached)
                    {
                        return !XinRetractPos && (mXRetractON || ShouldWeConsiderSafetySpeed);
                    }

                    return false;
                }
            }

            /// <summary>
            /// Z may move when it is not at its target and no R move is pending. X must need no
            /// retract, be past the retract position, or, under slow-down without safety, be
            /// outside the speed zone, and the X-based rule must allow the move.
            /// </summary>
            public bool ShouldZMoveToTarget =>
                (!ZTargetReached && !ShouldRMoveToTargetFirst && !ShouldRGoToSafety) &&
                (!ShouldXMoveToRetract || OutsideRetractX ||
                 (mSlowDownZ && OutsideSafetySpeedX && !ConsiderSafety)) &&
                ShouldZMoveBasedOnX;

            /// <summary>
            /// Blocks Z only when retract is off, no slow-down applies, the X target is not below
            /// the current X, safety applies and X is not at its target.
            /// </summary>
            bool ShouldZMoveBasedOnX => mXRetractON || ShouldWeConsiderSafetySpeed || !TargetXGreater ||
                                        !ConsiderSafety || XTargetReached;

            /// <summary>
            /// X goes to its target once safety applies or Z has arrived, provided no R or retract
            /// move is pending. It also needs Z to have arrived, the target to lie outside die
            /// safety X, or X to move to a greater value with retract off.
            /// </summary>
            public bool ShouldXMoveToTarget
            {
                get
                {
                    if (!XTargetReached && (ConsiderSafety || ZTargetReached))
                    {
                        return ((!ShouldRGoToSafety && !ShouldRMoveToTargetFirst && !ShouldXMoveToRetract) &&
                                (ZTargetReached || TargetOutsideSafetyX || (!mXRetractON && TargetXGreater)));
                    }

                    return false;
                }
            }

            /// <summary>
            /// Under slow-down without safety, R moves to its target once X sits at retract, or
            /// while X is retracting from outside the speed zone.
            /// </summary>
            public bool ShouldRMoveToTargetInSafety => mSlowDownZ && !RTargetReached && !ConsiderSafety &&
                                                       (XinRetractPos || (ShouldXMoveToRetract && OutsideSafetySpeedX));
        }
    }
}
