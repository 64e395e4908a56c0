/*
 * Drives a laser safety device over a Modbus serial link. Init opens the port, starts a 200 ms
 * poll timer and calls ReInit, which pushes machine geometry and a starting operating-mode block.
 * LoadBendData writes the values for each bend step as pairs of 32-bit registers, with coil
 * handshakes before and after. Each timer tick reads the error and status registers, updates gate
 * state and robot mode, rewrites the operating mode, and raises Error with text from a resource
 * table. One static lock serializes Init, LoadBendData and the timer's Modbus traffic; ReInit
 * takes no lock of its own and runs under Init's lock.
 */
using System;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;
using static RightAngle.RUtils;
using T = RightAngle.StringResourceExtensions;

namespace RightAngle
{
    internal class LaserSafeComm : ISafetyComm
    {
        static readonly object sCommObj = new object();
        /// <summary>
        /// Makes the first tick that reads both register blocks raise Error even when the error
        /// code is zero.
        /// </summary>
        bool mFirst = true;
        double mLastLoadedMutePosition = double.NaN;
        Modbus mModbus;
        /// <summary>
        /// Timer ticks run on the thread pool; LoadOperatingMode returns NotSent while the timer is
        /// disabled.
        /// </summary>
        readonly Timer mTimer = new Timer { Interval = 200.0 };
        /// <summary>
        /// Re-entry guard: a tick that overlaps a running one returns at once instead of queuing on
        /// the lock.
        /// </summary>
        bool mInTimer;
        int mLastErrorCode;
        EGate mGateStatus;
        /// <summary>
        /// Holds the latest gate error code accepted by UpdateGateErrorCode, or 0 until one
        /// arrives; UpdateStatus maps it to a gate side.
        /// </summary>
        int mLastGateErrorCode = 0;

        /// <summary>
        /// Register addresses; each 32-bit value takes two registers, so neighbouring values sit
        /// two addresses apart (43000, 43002, ...).
        /// </summary>
        const int Thickness = 42000;
        const int OperatingMode = 45000;
        const int ErrorRegister = 40000;
        const int MutePosition = 43000;
        const int PinchPosition = 43002;
        const int TrayHeight = 43004;
        const int PunchHeight = 43006;
        const int Y1Reference = 41000;
        const int Y2Reference = 41002;
        const int MachineWidth = 41008;
        const int CountY1Direction = 41004;
        const int CountY2Direction = 41006;
        /// <summary>
        /// These two are coil addresses for CheckParameterValid, not register addresses.
        /// </summary>
        const int ParameterValid = 1;
        const int MessagePop = 2;
        const int PCCSStatus = 46000;
        const int VWidth = 43010;
        const int PressSpeed = 43028;
        const int Material = 42002;

        static Dictionary<int, string> sErrorMessages;

        /// <summary>
        /// One entry per beam, indexed by LaserBeamState's beam argument; each holds Front, Middle
        /// and Rear flags.
        /// </summary>
        readonly EBeam[] mBeamStatus = { EBeam.None, EBeam.None };

        /// <summary>
        /// Kept after a load, so every timer tick rebuilds the operating mode from the same step.
        /// </summary>
        MBendStep mLoadedStep;
        /// <summary>
        /// Refreshed from I/O by LoadOperatingMode and read by ValidateBendData.
        /// </summary>
        bool mRobotMode;

        public bool IsActive => mModbus?.IsActive == true;

        public double LastLoadedMutePosition => mLastLoadedMutePosition;

        public event EventHandler<SafetyEventArgs> Error;

        public string Version => "";

        public void ClearMessage()
        {
        }

        public void ClearBendCycleMessage()
        {
        }

        public void Dispose()
        {
            // Stops new ticks before the Modbus link is disposed.
            mTimer.Enabled = false;
            mModbus?.Dispose();
        }

        public ECommResult Init(DataComm comm)
        {
            lock (sCommObj)
            {
                // 19200 baud, no parity, 7 data bits and two stop bits.
                mModbus = Modbus.Make(Parameters.SafetyCommPort, 19200, System.IO.Ports.Parity.None, 7, System.IO.Ports.StopBits.Two);

                var result = IsActive ? ECommResult.Success : ECommResult.ConnectionError;
                if (result == ECommResult.Success)
                {
                    // Ticks that start before ReInit finishes wait on the lock held here, so they
                    // never interleave with ReInit's writes.
                    mTimer.Elapsed += OnTimerElapsed;
                    mTimer.Enabled = mModbus.IsActive;

                    result = ReInit();
                }
                return result;
            }
        }

        public ECommResult ReInit()
        {
            // Each step returns at its first failure, and the writes after it are not attempted.
            var result = mModbus.ForceCoil(0, true, CancellationToken.None);
            if (result != ECommResult.Success) return result;

            var metalSettings = MLib.YAxisSettings;
            // Millimetres go to micrometres: a reference of 1250.5 mm is sent as 1250500.
            result = WriteInt(Y1Reference, FromMMToMicro(metalSettings.Feedback.ReferenceLeft));
            if (result != ECommResult.Success) return result;
            result = WriteInt(Y2Reference, FromMMToMicro(metalSettings.Feedback.ReferenceRight));
            if (result != ECommResult.Success) return result;
            result = WriteInt(MachineWidth, FromMMToMicro(Brake.TableWidth));
            if (result != ECommResult.Success) return result;
            result = WriteInt(CountY1Direction, 0);
            if (result != ECommResult.Success) return result;
            result = WriteInt(CountY2Direction, 1);
            if (result != ECommResult.Success) return result;
            // Starting mode block: word 1 = 0x21, which LoadOperatingMode's mapping reads as
            // Station1 (0x20) plus single cycle (1).
            result = mModbus.WriteRegister(OperatingMode, 6, new[] { 0, 0x21, 0, 0, 0, 1 }, CancellationToken.None);
            if (result != ECommResult.Success) return result;

            // The handshake has no result, so ReInit returns the result of the mode write.
            CheckParameterValid(ParameterValid, CancellationToken.None);

            return result;
        }

        public bool LaserBeamState(int beam, EBeam side)
        {
            // beam must be 0 or 1, the length of mBeamStatus.
            return mBeamStatus[beam].HasFlag(side);
        }

        public bool LaserGatesState(EGate side)
        {
            return mGateStatus.HasFlag(side);
        }

        public (ECommResult, double) LoadBendData(MBendStep step, bool isReferenced, CancellationToken token, out string message)
        {
            // In this method message is always null and the returned position is always NaN;
            // callers get the status from the first tuple item.
            message = null;
            var safetyPos = double.NaN;
            if (!IsActive)
            {
                return (ECommResult.NotSent, safetyPos);
            }

            lock (sCommObj)
            {
                mLastLoadedMutePosition = double.NaN;
                // Stored before LoadOperatingMode so the mode block sent next carries this step's
                // station, mode and stop-at-mute.
                mLoadedStep = step;

                // Handshake on the message coil runs first, with the caller's token.
                CheckParameterValid(MessagePop, token);
                // Returns NotSent if the timer is not running, which aborts the load before any
                // step value is written.
                var result = LoadOperatingMode(true);
                if (result != ECommResult.Success) return (result, safetyPos);

                result = WriteInt(Thickness, FromMMToMicro(step.MPgm.Thickness));
                if (result != ECommResult.Success) return (result, safetyPos);
                result = WriteInt(MutePosition, FromMMToMicro(step.SlowDownPosition));
                if (result != ECommResult.Success) return (result, safetyPos);
                result = WriteInt(PinchPosition, FromMMToMicro(step.PinchPosition));
                if (result != ECommResult.Success) return (result, safetyPos);
                result = WriteInt(PunchHeight, FromMMToMicro(step.UpperToolHeight));
                if (result != ECommResult.Success) return (result, safetyPos);
                result = WriteInt(VWidth, FromMMToMicro(step.DieVWidth));
                if (result != ECommResult.Success) return (result, safetyPos);
                // Speed goes from mm/s to µm/s: 10.5 mm/s becomes 10500.
                result = WriteInt(PressSpeed, FromMMPerSToMicroPerS(step.BendingSpeedWithPercent));
                if (result != ECommResult.Success) return (result, safetyPos);
                // The material write result is returned unless the optional tray write after it
                // fails.
                result = WriteInt(Material, 1);
                // Tray height is written only in Tray mode.
                if (step.LSMode == ELSMode.Tray)
                {
                    var trayResult = WriteInt(TrayHeight, FromMMToMicro(step.TrayHeight));
                    if (trayResult != ECommResult.Success) return (trayResult, safetyPos);
                }

                // Final handshake on the parameter coil after every value is in place.
                CheckParameterValid(ParameterValid, token);
                return (result, safetyPos);
            }
        }

        public ECommResult LoadJobData(MBendPgm pgm, CancellationToken token)
        {
            return ECommResult.Success;
        }

        public string ValidateBendData(MBendStep step)
        {
            // In robot mode only FieldMuted steps pass; null means the step is valid.
            if (mRobotMode && step.LSMode != ELSMode.FieldMuted)
            {
                return T._(

                // StrT: {0} is name of safety system, such as Laser, PLC, Sick etc.
                "{0}'s Field Muted mode is Only available for Robot Mode.");
            }
            return null;
        }

        ECommResult WriteInt(int startRegisterAddr, int value)
        {
            // Sends the high 16-bit word first. 1250500 (0x001314C4) becomes {0x0013, 0x14C4}; -1
            // becomes {0xFFFF, 0xFFFF}.
            return mModbus.WriteRegister(startRegisterAddr, 2, new[] { (value >> 16) & 0xffff, value & 0xffff }, CancellationToken.None);
        }

        static int FromMMToMicro(double d)
        {
            // The cast truncates toward zero: 1.2345 mm becomes 1234 and -1.5 mm becomes -1500.
            return (int)(d * 1000);
        }

        static int FromMMPerSToMicroPerS(double d)
        {
            return (int)(d * 1000);
        }

        static Dictionary<int, string> ErrorMessages
        {
            get
            {
                // Built once on first use and kept for the life of the process.
                if (sErrorMessages == null)
                {
                    sErrorMessages = new Dictionary<int, string>();
                    foreach(var errMessage in ResUtils.OpenRead("Lang/LazerSafe.txt").ReadAllLines())
                    {
                        // Lines have the form code#text. Lines with fewer than two parts or a code
                        // that does not parse are skipped, text after a second '#' is dropped, and
                        // a repeated code keeps its last text. For example, "12#Beam blocked" maps
                        // 12 to "Beam blocked".
                        string[] s = errMessage.Split(new[] { "#" }, StringSplitOptions.RemoveEmptyEntries);
                        if (s.Length > 1 && Int32.TryParse(s[0], out var errCode))
                        {
                            sErrorMessages[errCode] = s[1];
                        }
                    }
                }
                return sErrorMessages;
            }
        }

        /// <summary>
        /// Sets the handshake coil, then polls until the device clears it. Cancellation or the
        /// CommWaitTime setting ends the wait, so a device that is gone or never clears the coil
        /// does not hold the lock for ever. A failed read returns null bits and just keeps polling.
        /// </summary>
        private void CheckParameterValid(int addr, CancellationToken ct)
        {
            // The result of setting the coil is not checked; polling runs regardless.
            mModbus.ForceCoil(addr, true, ct);

            // The deadline is wall-clock time, CommWaitTime milliseconds from now.
            var until = DateTime.Now.AddMilliseconds(MLib.Default.Timing.CommWaitTime);
            while (!ct.IsCancellationRequested && DateTime.Now < until)
            {
                // Each read ignores ct, so cancellation is seen only between reads.
                mModbus.ReadCoilStatus(addr, 1, CancellationToken.None, out BitArray bits);
                if (bits != null && !bits.Get(0))
                {
                    break;
                }
                Thread.Sleep(MLib.Default.Timing.WaitInLoopTime);
            }
        }

        private ECommResult LoadOperatingMode(bool timer = true)
        {
            if (!mTimer.Enabled) return ECommResult.NotSent;

            // With no step loaded the defaults are Station1, FieldMuted and no stop at mute.
            var station = ELSStation.Station1;
            var mode = ELSMode.FieldMuted;
            bool stopAtMute = false;
            if (mLoadedStep != null)
            {
                stopAtMute = mLoadedStep.StopAtMute;
                station = mLoadedStep.LSStation;
                mode = mLoadedStep.LSMode;
            }
            var data = new int[6];
            // When timer is false the station, mode and stop bits stay clear, but the auto-gate
            // and I/O bits below are still sent.
            if (timer)
            {
                switch (station)
                {
                    case ELSStation.Station1:
                        // Example: Station2 in Tray mode with stop at mute gives 0x30 | 2 | 4 =
                        // 0x36, and 0x8036 after bit 15 below.
                        data[1] |= 0x20;
                        break;
                    case ELSStation.Station2:
                        data[1] |= 0x30;
                        break;
                    case ELSStation.Station1and2:
                        data[1] |= 0x100;
                        break;
                }

                // FieldMuted and any other mode add no bit.
                switch (mode)
                {
                    case ELSMode.Normal:
                        data[1] |= 1; // single cycle
                        break;
                    case ELSMode.Tray:
                        data[1] |= 2; // pinch
                        break;
                }

                if (stopAtMute)
                {
                    data[1] |= 4;
                }
            }

            // Normal mode of auto-gate(24GX1441/24GX1421E)
            data[1] |= 0x8000;  // Set bit 15 of the word to 1 

            var io = DataComm.It;

            // Read again on every call, so ValidateBendData sees the robot mode from the most
            // recent tick or load.
            mRobotMode = io.ReadBoolFromByte(StatusAdr.RobotModeFeedback, StatusAdr.RobotModeFeedbackPos);
            if (mRobotMode)
            {
                data[1] |= 0x1000;
            }

            // Word 0 carries hydraulic start (0x80), hydraulic stop (0x100) and the readiness
            // bits; word 1 carries pump on (0x2000), ram homed (0x800) and robot mode (0x1000).
            if (io.ReadStatus(StatusAdr.HydraulicStartFB, StatusAdr.HydraulicStartFBPos))
              data[0] |= 0x80;
            if (io.ReadStatus(StatusAdr.HydraulicStopFB, StatusAdr.HydraulicStopFBPos))
              data[0] |= 0x100;
            if (io.ReadStatus(StatusAdr.PumpONFB, StatusAdr.PumpONFBPos))
              data[1] |= 0x2000;
            if (io.ReadStatus(StatusAdr.RamHomed, StatusAdr.RamHomedPos))
              data[1] |= 0x800;

            // Exactly one of 0x20 (controller ready) and 0x40 (not ready) is set.
            if (!io.ReadStatus(StatusAdr.ControllerNotReady, StatusAdr.ControllerNotReadyPos))
            {
              data[0] |= 0x20;
            }
            else
            {
              data[0] |= 0x40;
            }

            // Words 2 to 5 are always sent as zero.
            return mModbus.WriteRegister(OperatingMode, 6, data, CancellationToken.None);
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (mInTimer) return;

            mInTimer = true;
            try
            {
                lock (sCommObj)
                {
                    var result = mModbus.ReadRegister(ErrorRegister, 2, CancellationToken.None, out var errRegisters);
                    // A failed read leaves the array null and ends the tick with no status update.
                    // The log below runs only when data came back but the result was not Success.
                    if (errRegisters == null) return;

                    mModbus.ReadRegister(PCCSStatus, 6, CancellationToken.None, out var symbolRegisters);
                    if (symbolRegisters == null) return;

                    // Words 3 and 2 of the status block are the beam and gate states.
                    // withoutSafety is true, so beam flags stay as they are and the bits go to I/O
                    // instead.
                    UpdateStatus(symbolRegisters[3], symbolRegisters[2], true);
                    LoadOperatingMode(true);
                    if (result != ECommResult.Success)
                    {
                        PLog.OutL(ELog.Error, "Not able to read error register through Modbus protocol");
                    }

                    // Word 1 of the error block is the code. Error is raised on every tick while
                    // it is nonzero, so one fault is reported repeatedly. An unknown code is shown
                    // as "Error code: N".
                    if (errRegisters[1] != 0 || mFirst)
                    {
                        mLastErrorCode = errRegisters[1];
                        UpdateGateErrorCode(mLastErrorCode);
                        if (!ErrorMessages.TryGetValue(mLastErrorCode, out var errMessage))
                        {
                            errMessage = $"Error code: {mLastErrorCode}";
                        }
                        Error?.Invoke(null, new SafetyEventArgs(EMessage.Error, errMessage));
                        // The message handshake runs inside the lock and can block the timer
                        // thread until the device acknowledges it or CommWaitTime passes.
                        CheckParameterValid(MessagePop, CancellationToken.None);

                        mFirst = false;
                    }
                }
            }
            finally
            {
                mInTimer = false;
            }
        }

        void UpdateStatus(int beamState, int gateState, bool withoutSafety)
        {
            // Beam i uses bits 3i, 3i+1 and 3i+2 for Front, Middle and Rear. For 0x0A, beam 0 gets
            // Middle and beam 1 gets Front.
            if (!withoutSafety)
            {
                for (var i = 0; i < mBeamStatus.Length; i++)
                {
                    var s = mBeamStatus[i];
                    if ((beamState & (1 << (i * 3))) > 0)
                    {
                        s |= EBeam.Front;
                    }
                    else
                    {
                        s &= ~EBeam.Front;
                    }

                    if ((beamState & (2 << (i * 3))) > 0)
                    {
                        s |= EBeam.Middle;
                    }
                    else
                    {
                        s &= ~EBeam.Middle;
                    }

                    if ((beamState & (4 << (i * 3))) > 0)
                    {
                        s |= EBeam.Rear;
                    }
                    else
                    {
                        s &= ~EBeam.Rear;
                    }

                    mBeamStatus[i] = s;
                }
            }
            else
            {
              // The left value is inverted: it is true when gate bit 0x02 is clear. The right and
              // rear values come from beamState bits 0x02 and 0x01.
              var bLeft = (gateState & 0x02) == 0;
              var io = DataComm.It;
              io.WriteBool(3726, bLeft);
              var bRight = (beamState & 0x02) > 0;
              io.WriteBool(3727, bRight);
              var bRear = (beamState & 0x01) > 0;
              io.WriteBool(3729, bRear);
            }

            // A gate error is raised by gate bit 0x2000, or by a stored code of 203 while both
            // beam bits 0xC0 are clear. The side then comes from the stored code; without an error
            // the side is None.
            bool error = (gateState & 0x2000) > 0;
            if (mLastGateErrorCode == 203 && (beamState & 0xC0) == 0) error = true;
            if (error) 
            {
              EGate side;
              switch (mLastGateErrorCode)
              {
                  // Codes 205 to 208 map to gate combinations, for example 206 to Left and Rear;
                  // any other code gives None.
                  case 201: side = EGate.Left; break;
                  case 202: side = EGate.Right; break;
                  case 203: side = EGate.Rear; break;
                  case 205: side = EGate.Left | EGate.Right; break;
                  case 206: side = EGate.Left | EGate.Rear; break;
                  case 207: side = EGate.Rear | EGate.Right; break;
                  case 208: side = EGate.Left | EGate.Rear | EGate.Right; break;
                  default: side = EGate.None; break;
              }
              mGateStatus = side;
            }
            else
            {
              mGateStatus = EGate.None;
            }
        }

        void UpdateGateErrorCode(int errorCode)
        {
            // Codes that Between accepts for 201 and 208, except 204, replace the stored code.
            // Other codes, zero included, keep the last gate code.
            if (errorCode.Between(201, 208) && errorCode != 204)
            {
                mLastGateErrorCode = errorCode;
            }
        }
    }
}
