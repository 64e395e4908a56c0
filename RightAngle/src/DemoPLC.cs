/*
 * Simulates the controller for demo runs. A single shared instance keeps a position and status for
 * each axis and writes them into DataComm memory, where the rest of the program reads them as if a
 * real controller had written them. GetBufferData accepts a program download in the order
 * BufferCount, BufferData (repeated), PgmInfo, ProgramStart, and rejects any step out of that
 * order; on ProgramStart it copies the last commanded position of each axis into the state. Start
 * launches a polling loop that reads the operating mode and homes the axes once when ready. Every
 * change to axis state is made under sAxisInfoObj and then written out by SetVariousStates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RightAngle
{
    class DemoPLC
    {
        #region members

        static DemoPLC sIt;
        /// <summary>
        /// Last accepted download step; starting at ProgramAbort makes BufferCount the first step
        /// that can succeed.
        /// </summary>
        private EBufferID mBufferState = EBufferID.ProgramAbort;
        /// <summary>
        /// Replaced with an empty list on each accepted BufferCount, so records from an earlier
        /// download never mix with the new one.
        /// </summary>
        List<DemoCycleData> mCycleData = new List<DemoCycleData>();
        private bool mRunDemoPLC;
        readonly DataComm mComm = DataComm.It;
        /// <summary>
        /// Stop cancels this source and replaces it, so the next Start gets an uncancelled token;
        /// the loop itself ends through mRunDemoPLC, since StartAsync does not check the token.
        /// </summary>
        private CancellationTokenSource mCTS;
        /// <summary>
        /// Unknown makes StartAsync home the axes; UpdateHomedPosition sets Homed.
        /// </summary>
        private EPLCState mState;
        private EOpMode mMode;
        /// <summary>
        /// Set the first time the read mode is anything other than Reset, and never cleared
        /// afterwards.
        /// </summary>
        private bool mReady;
        /// <summary>
        /// Keyed by axis name; a NaN Position means not yet known, and SetVariousStates then leaves
        /// that axis's stored position unwritten.
        /// </summary>
        readonly Dictionary<string, AxisInfo> mAxesInfo = new Dictionary<string, AxisInfo>();
        /// <summary>
        /// sObj guards creation of the single instance, while sAxisInfoObj guards every read and
        /// write of mAxesInfo.
        /// </summary>
        readonly static object sObj = new object();
        readonly static object sAxisInfoObj = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Each brake axis starts with an unknown (NaN) position and Enabled status, without the
        /// Homed flag.
        /// </summary>
        private DemoPLC()
        {
            mCTS = new CancellationTokenSource();
            PressBrake pb = RUtils.Brake;
            foreach (Axis axis in pb.Axes)
            {
                mAxesInfo[axis.Name] = new AxisInfo { Position = double.NaN, Status = EDemoAxisStatus.Enabled };
            }
        }

        #endregion

        #region Instance

        /// <summary>
        /// Creation happens under sObj, so threads calling this together for the first time all get
        /// the same instance.
        /// </summary>
        public static DemoPLC It
        {
            get
            {
                lock (sObj)
                {
                    if (sIt == null)
                    {
                        sIt = new DemoPLC();
                    }
                }
                return sIt;
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// The run flag is set before the task starts so that the loop's first check passes;
        /// LongRunning suits a loop that sleeps and polls until Stop.
        /// </summary>
        public void Start()
        {
            mRunDemoPLC = true;
            // DemoComm.Init starts this with a fresh, empty controller memory: the axes home again.
            mState = EPLCState.Unknown;

            Task t = new Task(StartAsync, mCTS.Token, TaskCreationOptions.LongRunning);
            t.Start();
        }

        public void Stop()
        {
            mCTS.Cancel();
            mCTS = new CancellationTokenSource();
            mRunDemoPLC = false;
        }

        /// <summary>
        /// Works as a state machine keyed on the previous step: BufferCount needs ProgramAbort,
        /// BufferData needs BufferCount or BufferData, PgmInfo needs BufferData, ProgramStart needs
        /// PgmInfo, and ProgramAbort is always accepted. A rejected step returns InCorrect and
        /// leaves mBufferState unchanged. For example, BufferCount, BufferData, BufferData,
        /// PgmInfo, ProgramStart all succeed, but PgmInfo straight after BufferCount fails.
        /// </summary>
        public ECommResult GetBufferData(EBufferID bufferId, byte[] data)
        {
            switch (bufferId)
            {
                case EBufferID.BufferCount:
                    if (mBufferState != EBufferID.ProgramAbort)
                    {
                        return ECommResult.InCorrect;
                    }

                    mCycleData = new List<DemoCycleData>();
                    break;

                case EBufferID.BufferData:
                    if (mBufferState != EBufferID.BufferCount && mBufferState != EBufferID.BufferData)
                    {
                        return ECommResult.InCorrect;
                    }

                    ByteReader br = new ByteReader(data);
                    // The first byte of each data block is skipped before the cycle record begins.
                    br.ReadByte();
                    mCycleData.Add(DemoCycleData.FromByteReader(br));
                    break;

                case EBufferID.PgmInfo:
                    if (mBufferState != EBufferID.BufferData)
                    {
                        return ECommResult.InCorrect;
                    }
                    break;

                case EBufferID.ProgramStart:
                    if (mBufferState != EBufferID.PgmInfo)
                    {
                        return ECommResult.InCorrect;
                    }

                    // Positions are applied only if every axis entry in every cycle has the
                    // FinishCycle bit set; with no entries at all, All returns true and no
                    // position changes.
                    if (mCycleData.SelectMany(a => a.AxisData).All(a => (a.Command & EAxisCommand.FinishCycle) > 0))
                    {
                        UpdatePosition(mCycleData);
                        SetVariousStates();
                    }
                    break;

                case EBufferID.ProgramAbort:
                    break;
            }

            // Reached only for accepted steps, including IDs that the switch does not list.
            mBufferState = bufferId;
            return ECommResult.Success;
        }

        /// <summary>
        /// Converts the application's own cycle data into the demo form, then writes the resulting
        /// state to memory.
        /// </summary>
        public void UpdatePosition(List<CycleData> cycledata) 
        {
            UpdatePosition(cycledata.Select(a => new DemoCycleData(a)).ToList());
            SetVariousStates();
        }

        /// <summary>
        /// Position becomes the HomeOffset of the matching AxisSettings entry, or the axis minimum
        /// if none matches, and the Homed flag is added to the existing status; an axis with no
        /// entry starts from Initialized. Setting mState to Homed stops further auto-homing in
        /// StartAsync.
        /// </summary>
        public void UpdateHomedPosition()
        {
            lock (sAxisInfoObj)
            {
                mState = EPLCState.Homed;
                foreach (Axis axis in RUtils.Brake.Axes)
                {
                    EDemoAxisStatus curAxisStatus = EDemoAxisStatus.Initialized;
                    if (mAxesInfo.TryGetValue(axis.Name, out AxisInfo info))
                    {
                        curAxisStatus = info.Status;
                    }

                    // For simulation purpose, assign Homeoffset as position
                    AxisSettings axisSetting = MLib.AxisSettings.FirstOrDefault(a => a.Name == axis.Name);
                    double axisPosition = axisSetting == null ? axis.MinPos : axisSetting.HomeOffset;
                    mAxesInfo[axis.Name] = new AxisInfo
                    {
                        Position = axisPosition,
                        Status = curAxisStatus | EDemoAxisStatus.Homed
                    };
                }
                // SetVariousStates locks sAxisInfoObj again; C# monitors are reentrant for the
                // same thread, so this nested lock does not block.
                SetVariousStates();
            }
        }

        /// <summary>
        /// Only the Homed flag is cleared. Position takes the struct default of 0, not NaN, so
        /// SetVariousStates writes 0 for each axis. mState is left unchanged, so auto-homing does
        /// not run again until the next Start.
        /// </summary>
        public void SetNotHomedForAllAxes()
        {
            lock (sAxisInfoObj)
            {
                foreach (Axis axis in RUtils.Brake.Axes)
                {
                    EDemoAxisStatus curAxisStatus = EDemoAxisStatus.Initialized;
                    if (mAxesInfo.TryGetValue(axis.Name, out AxisInfo info))
                    {
                        curAxisStatus = info.Status;
                    }

                    mAxesInfo[axis.Name] = new AxisInfo { Status = curAxisStatus & ~EDemoAxisStatus.Homed};
                }
                SetVariousStates();
            }
        }

        #endregion
        #region Private

        private void StartAsync()
        {
            // Writes one boolean into shared memory once, before polling begins.
            mComm.WriteBoolToByte(3319, 1, true);

            while (mRunDemoPLC)
            {
                GetVariousStates();
                if (mMode != EOpMode.Reset)
                {
                    mReady = true;
                }

                // Auto-homing runs only while mState is Unknown. UpdateHomedPosition sets Homed,
                // so it runs once per Start.
                if (mState == EPLCState.Unknown && mReady)
                {
                    UpdateHomedPosition();
                    SetVariousStates();
                }
                // This 100 ms pause sets the polling rate and also bounds how long the loop runs
                // on after Stop.
                Thread.Sleep(100);
            }
        }

        private void GetVariousStates()
        {
            // The raw byte is cast straight to EOpMode.
            mMode = (EOpMode)mComm.ReadByte(SettingsAdr.OperatingMode);
        }

        /// <summary>
        /// Each axis's position float goes to PositionStart + ID*8 and its status word to Status +
        /// ID*2. For example, axis ID 3 writes to PositionStart + 24 and Status + 6. Entries with
        /// no matching axis, and dummy axes, are skipped.
        /// </summary>
        private void SetVariousStates()
        {
            lock (sAxisInfoObj)
            {
                foreach (KeyValuePair<string, AxisInfo> kvpairs in mAxesInfo)
                {
                    Axis axis = RUtils.Brake.Axes.FirstOrDefault(a => a.Name == kvpairs.Key);
                    if (axis == null || axis.Dummy)
                    {
                        continue;
                    }

                    AxisInfo axisInfo = kvpairs.Value;
                    if (!axisInfo.Position.IsNaN())
                    {
                        mComm.WriteFloat(axis.ID * 8 + AxisAdr.PositionStart, (float)axisInfo.Position);
                    }
                    mComm.WriteUInt(AxisAdr.Status + axis.ID * 2, (uint)(int)axisInfo.Status);
                }
            }
        }

        /// <summary>
        /// For each non-dummy axis this takes the last entry for its ID across all cycles in order,
        /// so the final commanded position wins. For example, positions 10 then 40 for axis 2 leave
        /// 40. The status is kept, and axes with no entries keep their old position. The indexer
        /// read expects every such axis to already have a dictionary entry.
        /// </summary>
        private void UpdatePosition(List<DemoCycleData> data)
        {
            lock (sAxisInfoObj)
            {
                List<DemoAxisData> axisData = data.SelectMany(a => a.AxisData).ToList();
                foreach (Axis axis in RUtils.Brake.Axes)
                {
                    if (axis.Dummy){ continue; }

                    DemoAxisData lastAxisState = axisData.LastOrDefault(a => a.AxisID == axis.ID);
                    if (lastAxisState != null)
                    {
                        AxisInfo curInfo = mAxesInfo[axis.Name];
                        mAxesInfo[axis.Name] = new AxisInfo { Position = lastAxisState.Position, Status = curInfo.Status };
                    }
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// A struct, so each update replaces the whole dictionary entry rather than changing it in
    /// place.
    /// </summary>
    struct AxisInfo
    {
        public double Position { get; set; }
        public EDemoAxisStatus Status { get; set; }
    }

    class DemoCycleData 
    {
        readonly List<DemoAxisData> mData; 

        public static DemoCycleData FromByteReader(ByteReader br)
        {
            return new DemoCycleData(br);
        }

        public DemoCycleData(CycleData cd)
        {
            StartValue = cd.StartValue;
            // The dwell time is truncated to an int.
            DwellTime = (int)cd.DwellTime;
            CycleType = cd.GetStateForPLC();
            mData = new List<DemoAxisData>();
            foreach(AxisData axisData in cd.Axes)
            {
                mData.Add(new DemoAxisData(axisData));
            }
        }

        /// <summary>
        /// The header is read as start value (1 byte), dwell time (2), four skipped bytes, axis
        /// count (1), cycle type (1) and 14 skipped bytes: 23 bytes in all, followed by axisCount
        /// axis records.
        /// </summary>
        private DemoCycleData (ByteReader br)
        {
            StartValue = br.ReadByte();
            DwellTime = br.ReadShort();
            br.SkipByte(2);
            br.SkipByte(2);
            int axisCount = br.ReadByte();
            mData = new List<DemoAxisData>(axisCount);
            CycleType = br.ReadByte();
            br.SkipByte(14);

            for (int i = 0; i < axisCount; i++)
            {
                mData.Add(DemoAxisData.FromByteReader(br));
            }
        }

        public IList<DemoAxisData> AxisData
        {
            get { return mData; }
        }

        public byte StartValue { get; private set; }

        public int DwellTime { get; private set; }

        public byte CycleType { get; private set; }
    }

    class DemoAxisData
    { 
        public static DemoAxisData FromByteReader(ByteReader br)
        {
            return new DemoAxisData(br);
        }

        public DemoAxisData (AxisData ad)
        {
            AxisID = ad.Axis.ID;
            Position = ad.Position;
            Tonnage = ad.Tonnage;
            Speed = ad.Speed;
            Command = ad.Command;
            Sequence = ad.Sequence;
        }

        /// <summary>
        /// Each axis record is 17 bytes: ID, one skipped byte, command as a 16-bit value, then
        /// position, speed and tonnage as 4-byte floats widened to double, then a sequence byte.
        /// </summary>
        private DemoAxisData(ByteReader br)
        {
            AxisID = br.ReadByte();
            br.SkipByte(1);
            Command = (EAxisCommand)br.ReadShort();
            Position = br.ReadFloat();
            Speed = br.ReadFloat();
            Tonnage = br.ReadFloat();
            Sequence = br.ReadByte();
        }

        public int AxisID { get; private set; } 

        public double Position { get; private set; }

        public double Tonnage { get; private set; }

        public double Speed { get; private set; }

        public EAxisCommand Command { get; private set; }

        public int Sequence { get; private set; }
    }

    /// <summary>
    /// A forward-only cursor over a byte array with no bounds checks of its own, so reading past
    /// the end throws from the array or from BitConverter. Multi-byte values come from BitConverter
    /// and so follow the machine's byte order.
    /// </summary>
    class ByteReader
    {
        int mReadPtr;
        readonly byte[] mData;

        public ByteReader(byte[] bytes)
        {
            mData = bytes;
        }

        public byte ReadByte()
        {
            return mData[mReadPtr++];
        }

        public short ReadShort()
        {
            short val = BitConverter.ToInt16(mData, mReadPtr);
            mReadPtr += 2;
            return val;
        }

        public float ReadFloat()
        {
            float val = BitConverter.ToSingle(mData, mReadPtr);
            mReadPtr += 4;
            return val;
        }

        public void SkipByte(int count)
        {
            mReadPtr += count;
        }
    }
}
