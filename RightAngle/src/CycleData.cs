/*
 * Describes one motion cycle for the PLC and serializes it into a byte list. CycleData holds the
 * state, dwell time, crown aim, a start hint, an optional More dictionary of extra values and the
 * per-axis AxisData entries; PLCCycleData and PLCAxisData are the concrete forms. Most values are
 * set only in constructors, so changes are made through the CloneWith methods, which build new
 * instances; only axis speed can be changed in place, through SpeedPercent and UpdateSpeed. To
 * send a cycle, call PLCCycleData.Populate: it writes a fixed header, then each axis appends its
 * own record in list order, then one trailing value is appended.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace RightAngle
{
    public abstract class CycleData
    {
        private readonly double mCrownAim;
        /// <summary>
        /// Extra named values. This may be null, and Dump and ToString check for that before use.
        /// Every clone passes on the same dictionary object.
        /// </summary>
        private Dictionary<string, double> mMore;
        /// <summary>
        /// The class's own list of axis entries, in the order they will be serialized. The
        /// constructor copies the caller's entries into it, so later changes to the caller's list
        /// are not seen here.
        /// </summary>
        protected List<AxisData> mAxisData = new List<AxisData>();

        /// <summary>
        /// Keys into More that PLCCycleData.Populate reads to fill the DO1, deflection and
        /// safety-mode fields of the header.
        /// </summary>
        internal const string DO1Key = "DigitalOutput1";
        internal const string DeflectionY1Key = "DeflectionY1";
        internal const string DeflectionY2Key = "DeflectionY2";
        internal const string SafetyModeKey = "SafetyModeForPLC";

        /// <summary>
        /// Dwell time and crown aim must both be set. NaN in either throws before any field is
        /// assigned.
        /// </summary>
        protected CycleData(EState state, List<AxisData> axes, double dwellTime, double crownAim,
                            ECycleStartHint hint, Dictionary<string, double> more)
        {
            if (dwellTime.IsNaN())
                throw new MiddlewareCommException("Press delay should be specified");

            if (crownAim.IsNaN())
                throw new MiddlewareCommException("Crown aim should be specified");

            State       = state;
            DwellTime   = dwellTime;
            mAxisData.AddRange(axes);
            mCrownAim   = crownAim;
            CycleStartHint  = hint;
            More        = more;
        }

        public IEnumerable<AxisData> Axes         { get { return mAxisData; }}
        public int    AxisCount                   { get { return mAxisData.Count; }}
        public double DwellTime                   { get; private set; }
        public ECycleStartHint CycleStartHint           { get; private set; }
        /// <summary>
        /// True for the two gauge-target states. IsGaugeMovement adds IntermediateGaugeMovement to
        /// the same set.
        /// </summary>
        public bool   ShouldConsiderForIntermediate
                                                  { get { return State == EState.GaugeTargetMovement ||
                                                        State == EState.ReleasePointWithGaugeTargetMovement; }}
        public bool   IsGaugeMovement             { get { return State == EState.GaugeTargetMovement ||
                                                        State == EState.IntermediateGaugeMovement ||
                                                        State == EState.ReleasePointWithGaugeTargetMovement; }}
        public bool   IsBDCMovement               { get { return State == EState.TowardsBendPoint ||
                                                        State == EState.TowardsHemmingBendPoint; }}
        public double CrownAim                    { get { return mCrownAim; }}
        public Dictionary<string, double> More          { get { return mMore; } private set { mMore = value; }}
        /// <summary>
        /// Builds the cycle-start byte from State, the hint and the global MUtil switches, and the
        /// order of steps matters. A Dummy hint returns NextBGMove at once. AlwaysDontTrigger
        /// clears a Trigger set by the state rules, but AlwaysTrigger or a Trigger hint adds it
        /// back afterwards. Example: TowardsSlowPoint with no hint and no switches gives
        /// Start|Trigger.
        /// </summary>
        public byte StartValue
        {
            get
            {
                ECycleStart flags = ECycleStart.Start;

                if(CycleStartHint.HasFlag(ECycleStartHint.Dummy))
                {
                    return (byte)ECycleStart.NextBGMove;
                }

                if (State == EState.StartCycle || State == EState.TowardsSlowPoint)
                    flags |= ECycleStart.Trigger;

                if (State == EState.GaugeTargetMovement && !MUtil.BGDontTrigger)
                    flags |= ECycleStart.Trigger;

                // This runs after the state-based triggers so that it overrides them. It runs
                // before the next step so that an explicit trigger request still wins.
                if(MUtil.AlwaysDontTrigger)
                    flags &= ~ECycleStart.Trigger;

                if(MUtil.AlwaysTrigger || CycleStartHint.HasFlag(ECycleStartHint.Trigger))
                    flags |= ECycleStart.Trigger;

                // The listed states skip the pedal unless the hint asks for it. DecompressionPoint
                // joins them only when valves are under safety control.
                if (State == EState.GaugeTargetMovement ||
                    State == EState.GaugeRetraction ||
                    State == EState.IntermediateGaugeMovement ||
                    (State == EState.DecompressionPoint && Parameters.IsValveControlBySafety) ||
                    State == EState.ReleasePoint ||
                    State == EState.HandWheelOtherThanRam ||
                    State == EState.JogOtherThanRam ||
                    State == EState.MoveAuxilaryAxes ||
                    State == EState.ReleasePointWithGaugeTargetMovement ||
                    State == EState.GaugeRetractionWithoutWait)
                    if(!CycleStartHint.HasFlag(ECycleStartHint.PressPedalRequired))
                        flags |= ECycleStart.PressPedalNotRequired;

                if (State == EState.TowardsHemmingBendPoint)
                    flags |= ECycleStart.ForceBend;

                // Replaces every flag set so far, Start included. The hint flags below may still
                // be added on top of Dummy.
                if (State == EState.PinchPointWithoutRetract)
                    flags = ECycleStart.Dummy;

                // Added whatever the PressPedalRequired hint says, unlike the list above.
                if (State == EState.GaugeDelay)
                    flags |= ECycleStart.PressPedalNotRequired;

                // These hint bits are copied into the matching start flags. They are applied last,
                // so no state rule can remove them.
                if ((CycleStartHint & ECycleStartHint.NextBGMove) != 0)
                    flags |= ECycleStart.NextBGMove;

                if ((CycleStartHint & ECycleStartHint.TriggerExternal) != 0)
                    flags |= ECycleStart.TriggerExternal;

                if ((CycleStartHint & ECycleStartHint.FirstBGMove) != 0)
                    flags |= ECycleStart.FirstBGMove;                    

                return (byte)flags;
            }
        }

        public EState State { get; private set; }

        public abstract CycleData CloneWithAxes(List<AxisData> axes);
        public abstract CycleData CloneWithCycleStartHint(ECycleStartHint hint);

        public abstract CycleData CloneWithState(EState state);
        public abstract CycleData CloneWithStateAndAxes(EState state, List<AxisData> axes);
        public abstract void Populate(List<byte> data);

        /// <summary>
        /// Returns the first entry whose axis ID matches, or null when none does.
        /// </summary>
        public AxisData this[int id] { get {
            return mAxisData.FirstOrDefault(a => a.Axis.ID == id);
        }}

        /// <summary>
        /// Names are compared through EqualsIC. Returns the first match, or null when no entry
        /// matches.
        /// </summary>
        public AxisData this[string name] { get {
            return mAxisData.FirstOrDefault(a => name.EqualsIC(a.Axis.Name));
        }}

        /// <summary>
        /// Writes a multi-line diagnostic. The wait is shown only when nonzero and the crown only
        /// when valid. The decoded start flags and any More entries share one line, followed by one
        /// block per axis and a closing blank line.
        /// </summary>
        public void Dump(System.IO.TextWriter w)
        {
            w.WriteLine($"  State={State}");

            if (!DwellTime.IsZero())
                w.WriteLine("  Wait=" + DwellTime.ToS(3));

            if (CrownAim.IsValidNumber())
                w.WriteLine("  Crown=" + CrownAim.ToS(3));

            w.Write($"  Trig={(ECycleStart)StartValue}");
            if(More != null)
                foreach(var r in More)
                    w.Write("  " + r.Key + "=" + r.Value.ToS(3));
            w.WriteLine();

            for (int i = 0; i < mAxisData.Count; ++i)
                mAxisData[i].Dump(w);

            w.WriteLine();
        }

        /// <summary>
        /// The summary line from ToString, followed by one line per axis.
        /// </summary>
        public string ToLogString()
        {
            return ToString() + Environment.NewLine + string.Join(Environment.NewLine, mAxisData.Select(a => a.ToString()));
        }

        public override string ToString()
        {
            // Yields an empty string when More is null. Otherwise it gives the pairs in
            // parentheses, e.g. " (DigitalOutput1: 1, DeflectionY1: 0.2)".
            string GetMoreString() => (More != null) ? " (" + string.Join(", ", More.Select(d => $"{d.Key}: {d.Value}")) + ")" : "";
            return string.Format("State: {0}, Trig: {1}, AxisCnt: {2}, Wait: {3} and Crown: {4}{5}",
                                 State.ToString(), ((ECycleStart)StartValue).ToString(),
                                 mAxisData.Count.ToString(), DwellTime.ToS(3), CrownAim.ToS(3), GetMoreString());
        }

        /// <summary>
        /// Maps State to the numeric state code written into the PLC header. Several states share a
        /// code, and any state not listed yields 0.
        /// </summary>
        internal byte GetStateForPLC()
        {
            byte code = 0;

            switch (State)
            {
                case EState.TowardsSlowPoint:
                    code = 1;
                    break;
                case EState.PinchPointFromSlowPoint:
                case EState.PinchPointWithoutRetract:
                case EState.PinchOut:
                case EState.BodyCorrectionHoldPosition:
                    code = 2;
                    break;
                case EState.GaugeRetraction:
                case EState.MoveParallelRetract:
                case EState.MoveMaterialRetract:
                    code = 3;
                    break;
                case EState.GaugeRetractionWithoutWait:
                    code = 4;
                    break;
                case EState.TowardsBendPoint:
                case EState.TowardsHemmingBendPoint:
                case EState.BypassBDCFromPinch:
                case EState.BypassBDCFromRetraction:
                case EState.BDCMovement:
                    code = 5;
                    break;
                case EState.DecompressionPoint:
                    code = 6;
                    break;
                case EState.ReleasePoint:
                case EState.ReleasePointWithGaugeTargetMovement:
                    code = 7;
                    break;
                case EState.FastHemIntermediateFromSlowPoint:
                    code = 8;
                    break;
                case EState.FastClosingFromPinch:
                    code = 9;
                    break;
            }

            return code;
        }
    }

    /// <summary>
    /// One axis command within a cycle: target position, speed ceiling and percentage, tonnage,
    /// command bits, optional way points, start mode and sequence number.
    /// </summary>
    public abstract class AxisData
    {
        protected Axis  mAxis;
        /// <summary>
        /// Speed ceiling. The value actually sent is this scaled by mSpeedPercent, and UpdateSpeed
        /// may replace it.
        /// </summary>
        double          mMaxSpeed;
        /// <summary>
        /// Starts at 100, so Speed equals MaxSpeed until a caller sets a percentage.
        /// </summary>
        private double  mSpeedPercent = 100.0;
        readonly EAxisStart mAxisStart;
        readonly WayPoints<double>  mWayPoint;

        public AxisData(Axis a, EAxisCommand cmd, double position, double maxspeed, double tonnage,
                        WayPoints<double> wayPts, EAxisStart start, int sequence)
        {
            mAxis           = a;
            mAxisStart      = start;
            Position        = position;
            mMaxSpeed       = maxspeed;
            Command         = cmd;
            Tonnage         = tonnage;
            mWayPoint       = wayPts;
            Sequence        = sequence;
        }

        public abstract AxisData CloneWithPosition(double pos);
        public abstract AxisData CloneWithSpeed(double maxSpeed);
        public abstract AxisData CloneWithPositionAndSpeed(double pos, double maxSpeed);
        public abstract AxisData CloneWithAxisStart(EAxisStart start);
        public abstract AxisData CloneWithSeqNo(int sequence);

        public abstract AxisData Clone();

        public string Name                      { get { return mAxis.Name; }}
        public Axis Axis                        { get { return mAxis; } }
        public double Position                  { get; private set; }
        public double Tonnage                   { get; private set; }
        /// <summary>
        /// Example: MaxSpeed 200 with SpeedPercent 25 gives 200 * 0.25 = 50. A NaN MaxSpeed makes
        /// this NaN whatever the percentage.
        /// </summary>
        public double Speed                     { get { return MaxSpeed * (SpeedPercent / 100d); } }
        public double MaxSpeed                  { get { return mMaxSpeed; } }
        public double SpeedPercent              { get { return mSpeedPercent; } set { mSpeedPercent = value; } }
        public EAxisCommand Command             { get; private set; }
        public WayPoints<double> WayPoint       { get { return mWayPoint; }}
        public EAxisStart AxisStart             { get { return mAxisStart; }}
        public int Sequence                     { get; private set; }

        /// <summary>
        /// Replaces only the ceiling, asking the axis for a speed from the current target Position
        /// and the given reference position. SpeedPercent is kept, so Speed scales with the new
        /// value.
        /// </summary>
        public void UpdateSpeed(double basedOnPosition)
        {
            mMaxSpeed = mAxis.GetSpeed(Position, basedOnPosition);
        }

        /// <summary>
        /// Writes one line per axis, plus a second line for way points when present. Tonnage,
        /// sequence and start mode are printed only when they are nonzero.
        /// </summary>
        public void Dump(System.IO.TextWriter w)
        {
            w.Write("  " + Name);
            w.Write($"  ID={mAxis.ID}");
            w.Write("  Pos=" + Position.ToS(3));
            w.Write($"  Spd={Speed}");
            if (!Tonnage.IsZero())
                w.Write($"  Ton={Math.Round(Tonnage, 3)}");
            w.Write($"  Cmd={Command}");

            if (Sequence != 0)
                w.Write($"  Seq={Sequence}");

            if (WayPoint != null) 
            {
                w.WriteLine();
                // Pairs master and slave positions by index, so the slave array must be at least
                // as long as the master array.
                var s = WayPoint.MasterPosition.Length.Generate().Select(i => DoubleExtensions.ToS(WayPoint.MasterPosition[i], 3) + ":" + DoubleExtensions.ToS(WayPoint.SlavePosition[i], 3));
                w.Write($"  WayPts={WayPoint.Master.Name}:{WayPoint.Slave.Name},{string.Join(",", s)}");
            }

            if (((byte)AxisStart) > 0)
                w.Write($"  {AxisStart}");

            w.WriteLine();
        }

        /// <summary>
        /// The base part of every axis record. It refuses a NaN position, speed or tonnage, then
        /// writes the axis ID and the start mode as one byte each. Subclasses call this first and
        /// append the rest.
        /// </summary>
        public virtual void Populate(List<byte> data)
        {
            if(Position.IsNaN())
                throw new MiddlewareCommException("Position is not specified while passing to plc");

            if(Speed.IsNaN())
                throw new MiddlewareCommException("Speed is not specified while passing to plc");

            if(Tonnage.IsNaN())
                throw new MiddlewareCommException("Tonnage is not specified while passing to plc");

            data.Add(mAxis.ID);
            data.Add((byte)mAxisStart);
        }

        public override string ToString()
        {
            return string.Format("Name: {0}, Pos: {1}, Spd: {2}, Ton {3}, Cmd {4}, AxisStart {5} and SeqNo {6}", 
                                    mAxis.Name, Position.ToS(3), Speed.ToS(3), Tonnage.ToS(3), Command, mAxisStart, Sequence);
        }
    }

    /// <summary>
    /// A concrete cycle whose clones copy every field except the one being replaced. Axis lists
    /// passed to the clone methods are taken as given. The other clone methods pass a fresh copy of
    /// the current entries.
    /// </summary>
    public class PLCCycleData : CycleData
    {
        public PLCCycleData(EState state, List<AxisData> axes,
            double dwellTime, double crownaim, ECycleStartHint hint, Dictionary<string, double> more) :
            base(state, axes, dwellTime, crownaim, hint, more)
        {
        }

        public override CycleData CloneWithAxes(List<AxisData> axes)
        {
            return new PLCCycleData(State, axes, DwellTime, CrownAim, CycleStartHint, More);
        }

        public override CycleData CloneWithCycleStartHint(ECycleStartHint hint)
        {
            return new PLCCycleData(State, Axes.ToList(), DwellTime, CrownAim, hint, More);
        }

        public override CycleData CloneWithState(EState state)
        {
            return new PLCCycleData(state, Axes.ToList(), DwellTime, CrownAim, CycleStartHint, More);
        }

        public override CycleData CloneWithStateAndAxes(EState state, List<AxisData> axes)
        {
            return new PLCCycleData(state, axes, DwellTime, CrownAim, CycleStartHint, More);
        }

        /// <summary>
        /// Writes a 24-byte header, then one record per axis, then a trailing float. Header: start
        /// byte; dwell and crown as 16-bit integers truncated toward zero (1.7 becomes 1); two zero
        /// bytes; axis count; PLC state code; DO1 flag; a reserved byte; two deflection floats;
        /// safety-mode byte; three reserved bytes. Multi-byte values are written in the host byte
        /// order.
        /// </summary>
        public override void Populate(List<byte> data)
        {
            data.Add(StartValue);
            data.AddRange(BitConverter.GetBytes((short)DwellTime));
            data.AddRange(BitConverter.GetBytes((short)CrownAim));
            data.Add(0);
            data.Add(0);
            // The number of axis records written below, as a single byte.
            data.Add((byte)mAxisData.Count);
            data.Add(GetStateForPLC());
            // Written as 1 only when the stored value is exactly 1. Any other value gives 0.
            data.Add(((More.SafeGet(DO1Key) == 1)) ? (byte)1 : (byte)0);
            data.Add(0);                                                // Reserved    
            data.AddRange(BitConverter.GetBytes((float)More.SafeGet(DeflectionY1Key)));
            data.AddRange(BitConverter.GetBytes((float)More.SafeGet(DeflectionY2Key)));
            data.Add((byte)More.SafeGet(SafetyModeKey, 1));
            for (int i = 0; i < 3; ++i)
                data.Add(0);                                            // Reserved
            foreach(AxisData axis in mAxisData)
                axis.Populate(data);
            // Comes after all axis records, so its offset depends on the axis count. With two axes
            // it starts at 24 + 2 * 17 = 58.
            data.AddRange(BitConverter.GetBytes((float)More.SafeGet("DieSafetyX")));
        }
    }

    public class PLCAxisData : AxisData
    {
        public PLCAxisData(Axis a, EAxisCommand cmd, double position, double speed, double tonnage,
                          WayPoints<double> wayPts = null, EAxisStart start = EAxisStart.Start, int sequence = 0)
            : base(a, cmd, position, speed, tonnage, wayPts, start, sequence)
        {
        }

        /// <summary>
        /// Every clone except CloneWithSeqNo resets Sequence to 0. SpeedPercent is carried over to
        /// the new entry.
        /// </summary>
        public override AxisData Clone()
        {
            return new PLCAxisData(mAxis, Command, Position, MaxSpeed, Tonnage, WayPoint, AxisStart, 0) { SpeedPercent = SpeedPercent };
        }

        public override AxisData CloneWithPosition(double pos)
        {
            return new PLCAxisData(mAxis, Command, pos, MaxSpeed, Tonnage, WayPoint, AxisStart, 0) { SpeedPercent = SpeedPercent };
        }

        public override AxisData CloneWithSpeed(double maxSpeed)
        {
            return new PLCAxisData(mAxis, Command, Position, maxSpeed, Tonnage, WayPoint, AxisStart, 0) { SpeedPercent = SpeedPercent };
        }

        public override AxisData CloneWithPositionAndSpeed(double pos, double maxSpeed)
        {
            return new PLCAxisData(mAxis, Command, pos, maxSpeed, Tonnage, WayPoint, AxisStart, 0) { SpeedPercent = SpeedPercent };
        }

        public override AxisData CloneWithAxisStart(EAxisStart start)
        {
            return new PLCAxisData(mAxis, Command, Position, MaxSpeed, Tonnage, WayPoint, start, 0) { SpeedPercent = SpeedPercent };
        }

        public override AxisData CloneWithSeqNo(int sequence)
        {
            return new PLCAxisData(mAxis, Command, Position, MaxSpeed, Tonnage, WayPoint, AxisStart, sequence) { SpeedPercent = SpeedPercent };
        }

        /// <summary>
        /// Appends the 17-byte axis record. The base writes the ID and start byte; this adds the
        /// command as a 16-bit value, position, speed and tonnage as 32-bit floats, and the
        /// sequence number as one byte.
        /// </summary>
        public override void Populate(List<byte> data)
        {
            base.Populate(data);
            data.AddRange(BitConverter.GetBytes((short)Command));
            data.AddRange(BitConverter.GetBytes((float)Position));
            // Sends the scaled Speed, not MaxSpeed.
            data.AddRange(BitConverter.GetBytes((float)Speed));
            data.AddRange(BitConverter.GetBytes((float)Tonnage));
            data.Add((byte)Sequence);
        }
    }
}
