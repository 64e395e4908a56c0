/*
 * Drives a safety controller over Modbus on the configured serial port at 19200 baud. Init opens
 * the link, starts a 200 ms polling timer and sends the power-up references. LoadJobData sends
 * thickness and tool heights, and LoadBendData sends per-bend data with an operating-mode bit
 * word, then waits up to 4 s for the timer to report the mute position. Each timer tick reads the
 * error and status registers, raises Error events, and updates the beam, gate, foot pedal and side
 * door state. It also drops TDC when needed and sends generic digital IO in robot-interface
 * setups. Every exchange on the bus is serialized by one static lock.
 */
namespace PelbeRex {

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;

using EStringId = SafetyStringKeys.EStringId;

/// <summary>PCCS Communication via Modbus protocol</summary>
internal class PCCSComm : ISafetyComm {

    /// <summary>
    /// The timer is only enabled by Init after the Modbus link reports active.
    /// </summary>
    private readonly System.Timers.Timer mTimer = new System.Timers.Timer { Interval = 200 };
    /// <summary>
    /// Holds one flag set per beam, indexed by the beam argument of LaserBeamState and rewritten by
    /// UpdateStatus; any index other than 0 or 1 throws.
    /// </summary>
    private readonly EBeam[] mBeamStatus = new EBeam[2];
    private Modbus mModbus;
    /// <summary>
    /// Reset to NaN by LoadBendData before sending, and written back by the timer thread; the wait
    /// loop in LoadBendData polls it. It starts at 0, not NaN.
    /// </summary>
    private double mLastLoadedMutePosition;
    private MBendStep mLastLoadedStep;
    /// <summary>
    /// mLastErrorCode mirrors the error register; mLastGateErrorCode keeps only door codes, which
    /// PGS1 status decoding needs.
    /// </summary>
    private int mLastErrorCode, mLastGateErrorCode;
    private EGate mGateStatus;
    private string mVersion;
    private bool mStopped;
    /// <summary>
    /// Lets the first poll process the error register even when it reads 0, which equals the
    /// initial mLastErrorCode.
    /// </summary>
    private bool mFirst = true;
    /// <summary>
    /// mInTDC records whether the last bend frame carried the TDC bit; mInTimer skips a tick while
    /// the previous one is still running.
    /// </summary>
    private bool mInTDC, mInTimer;

    public event EventHandler<SafetyEventArgs> Error;

    public bool IsActive => mModbus?.IsActive ?? false;

    public double LastLoadedMutePosition => this.mLastLoadedMutePosition;

    /// <summary>
    /// Fetched once. An empty string returned for a missing link is cached as well, because ??=
    /// only assigns when the value is null.
    /// </summary>
    public string Version => this.mVersion ??= this.GetVersion();

    /// <summary>
    /// Each request code is sent as the first byte and paired with the reply code that Modbus.Write
    /// expects back.
    /// </summary>
    const int KernelVersionRequest = 0x10;
    const int KernelVersionResponse = 0x11;
    const int IsaGraphRequest = 0x12;
    const int IsaGraphResponse = 0x13;

    const int PowerUP = 1;
    const int PowerUpResponse = 3;


    const int BendStartParameter = 6;
    const int BendReplyParameter = 7;

    const int JobStartParameter = 4;
    const int JobReplyParameter = 5;

    /// <summary>
    /// Static, so exchanges from every instance and from the timer thread never interleave on the
    /// bus.
    /// </summary>
    static readonly Object sCommObj = new();

    /// <summary>
    /// Bit 21 of the operating-mode word, also tested in the bend reply.
    /// </summary>
    const int TDCMask = 0x200000;

    internal const int StatusStartParameter = 8;
    internal const int StatusReplyParameter = 9;
    internal const int ErrorStartParameter = 11;
    internal const int ErrorReplyParameter = 10;

    internal const int GenericDigitalParameter = 26;
    internal const int GenericDigitalReplyParameter = 27;

    /// <summary>
    /// Four-byte digital IO payloads, with the value in the last byte.
    /// </summary>
    static readonly List<byte> sOne = [0, 0, 0, 1];
    static readonly List<byte> sEmpty = [0, 0, 0, 0];

    /// <summary>
    /// Codes from these lists are logged as warnings by RaiseMessage, whatever message type is
    /// raised.
    /// </summary>
    static readonly int[] sBendCycleMsgs = [0x4237, 0x4238, 0x4239, 0x423A, 0x423B, 0x4050, 0x4051];
    static readonly int[] sWariningMsgs = [0x4080, 0x4081, 0x4200, 0x4201, 0x4202, 0x4203, 0x4204, 0x4205, 0x4216];

    /// <summary>
    /// mStopped is set first so a tick that is already queued returns at once. Failures are logged
    /// and not rethrown.
    /// </summary>
    public void Dispose() {
        try {
            mStopped = true;
            this.mTimer.Elapsed -= this.OnTimerElapsed;
            this.mTimer.Enabled = false;
            if (this.IsActive) {
                this.mModbus?.Dispose();
            }
        } catch (Exception e) { RA.OutL(e.Message); }
    }

    public ECommResult Init(DataComm comm) {

        lock (sCommObj) {

            // A new Modbus object is created on every call.
            this.mModbus = Modbus.Make(MLib.General.Safety.SerialPort.ToPortName(), 19200,
                System.IO.Ports.Parity.None);

            // A failed power-up write below is only logged; Init still returns Success once the
            // link is active.
            var result = this.IsActive ? ECommResult.Success : ECommResult.ConnectionError;

            if (result == ECommResult.Success) {
                // Start Timer
                this.mTimer.Elapsed += this.OnTimerElapsed;
                this.mTimer.Enabled = this.mModbus.IsActive;

                var res = this.ReInit();
                if (res != ECommResult.Success) {
                    PLog.OutL(ELog.Error, $"Power up parameter not programmed {res}");
                }
            }
            return result;
        }
    }

    public ECommResult ReInit() {
        lock (sCommObj) {
            // The frame is the parameter byte plus three 3-byte micrometer values. For example, a
            // 12.5 mm reference becomes 12500, sent as 00 30 D4.
            var data = new List<byte>(1) { PowerUP };
            var y = MLib.YAxisSettings;
            data.AddRange(FromMMtoMicroinBytes(y.Feedback.ReferenceLeft));
            data.AddRange(FromMMtoMicroinBytes(y.Feedback.ReferenceRight));
            data.AddRange(FromMMtoMicroinBytes(MLib.General.Tools.ToolReference));

            // Only the transfer result is returned; reply contents are not checked.
            return this.mModbus.Write(data, PowerUpResponse).Item1;
        }
    }

    /// <summary>
    /// HasFlag is true only when every bit of side is set for that beam.
    /// </summary>
    public bool LaserBeamState(int beam, EBeam side) => this.mBeamStatus[beam].HasFlag(side);

    public bool LaserGatesState(EGate side) => this.mGateStatus.HasFlag(side);

    /// <summary>
    /// A public load always requires TDC and waits for the mute position.
    /// </summary>
    public (ECommResult, double) LoadBendData(MBendStep step, bool isReferenced, CancellationToken token, out string message) => this.LoadBendData(step, true, isReferenced, true, token, out message);

    (ECommResult, double) LoadBendData(MBendStep step, bool shouldbeintdc, bool isReferenced, bool getMutePos, CancellationToken ct, out string message) {
        message = null;

        // Cancellation is checked only here, before the lock is taken.
        if (!this.IsActive || ct.IsCancellationRequested) {
            return (ECommResult.NotSent, Double.NaN);
        }

        var result = ECommResult.NotSent;

        lock (sCommObj) {

            // With NaN in place, the timer's next successful poll stores the device value, and
            // that ends the wait loop below.
            if (getMutePos) this.mLastLoadedMutePosition = Double.NaN;

            var operMode = GetOperatingMode(step);

            // Once TDC has been sent, it stays forced on later loads even if the retention input
            // has dropped; the timer clears it separately.
            if (shouldbeintdc && this.mInTDC) {
                PLog.OutL(ELog.Info, "Beam already in TDC");
                operMode |= TDCMask;
            }

            this.mInTDC = (operMode & TDCMask) > 0;

            // A referenced machine without TDC is refused with a translated message. Unreferenced
            // loads proceed without TDC.
            if (!this.mInTDC & shouldbeintdc & isReferenced) {
                // Reference is valid but tool is not in TDC. So laser mute is not 
                // able to unmute
                message = StringExtensions.X((int)EStringId.STID_ToolNotInTDCSafety);
                return (ECommResult.NotSent, Double.NaN);
            }

            // The frame is 16 bytes: id, slowdown (3), tray height (3), crown (2), Y1 minus
            // decompression (3) and the mode word (4).
            var data = new List<byte> { BendStartParameter };

            data.AddRange(FromMMtoMicroinBytes(step.SlowDownPosition));
            data.AddRange(FromMMtoMicroinBytes(step.TrayHeight));
            // Crown aim is cast to int and sent as its low 2 bytes, so fractions are lost and values
            // outside the 16-bit range wrap.
            data.AddRange(ToBytes((int)step.CrownAim).Skip(1));
            data.AddRange(FromMMtoMicroinBytes(step.Y1 - step.DecompressionPosition1));
            // GetBytes yields host order, so Reverse sends the most significant byte first on a
            // little-endian host.
            data.AddRange(BitConverter.GetBytes(operMode).Reverse());

            PLog.OutL(ELog.Info, "Setting bend data");
            var (comRes, sentRes) = this.mModbus.Write(data, BendReplyParameter);
            result = comRes;
            var receivedData = sentRes;

            // On failure mLastLoadedStep keeps the previous step.
            if (result != ECommResult.Success) return (result, Double.NaN);

            // Reply bytes 11 to 14 are reversed and read as one 32-bit word, so the 0x8000, 0x4000
            // and TDC bit tests all see the full reply value.
            var errorCode = BitConverter.ToInt32(new byte[] { receivedData.Data[14], receivedData.Data[13], receivedData.Data[12], receivedData.Data[11] }, 0);

            // The reply acknowledges the power-up data with bit 0x8000 and the job data with bit
            // 0x4000; either bit cleared fails the load.
            if ((errorCode & 0x8000) == 0) {
                PLog.OutL(ELog.Error, "Power up parameter not programmed");
                return (ECommResult.InCorrect, Double.NaN);
            }

            if ((errorCode & 0x4000) == 0) {
                PLog.OutL(ELog.Error, "Job parameter not programmed");
                return (ECommResult.InCorrect, Double.NaN);
            }

            // Only a load that needs TDC, as checked before sending, fails on a reply without it.
            if (shouldbeintdc & isReferenced && (errorCode & TDCMask) == 0) {
                PLog.OutL(ELog.Error, "TDC not set but loading program");
                return (ECommResult.InCorrect, Double.NaN);
            }

            PLog.OutL(ELog.Info, "Bend data set");
            // The timer uses this step to recompute the operating mode and to compare the reported
            // mute position with its slowdown position.
            mLastLoadedStep = step;

            // A timer-driven reload returns here. The wait below runs outside the lock because the
            // timer needs sCommObj to store the mute position.
            if (!getMutePos) return (result, Double.NaN);
        }
        
        // The loop polls every 5 ms for up to 4 s. On timeout it returns the step's slowdown
        // position, with the result still Success.
        var start = DateTime.Now;
        double retVal = step.SlowDownPosition;
        while (true) {
            if (!mLastLoadedMutePosition.IsNaN()) {
                retVal = mLastLoadedMutePosition;
                break;
            }
            if ((DateTime.Now - start).TotalSeconds > 4) {
                PLog.OutL(ELog.Error, "Delay in getting laser safe mute position");
                break;
            }
            Thread.Sleep(5);
        }
        return (result, retVal);
    }


    public ECommResult LoadJobData(MBendPgm pgm, CancellationToken token) {
        if (!IsActive) return ECommResult.NotSent;

        lock (sCommObj) {
            // The tool heights come from the step that GetBendStep returns for (0, 0, 1).
            var step = pgm.GetBendStep(0, 0, 1);
            // The frame is the id, thickness, then lower and upper tool heights, each sent twice,
            // all as 3-byte micrometers: 16 bytes.
            var data = new List<byte> { JobStartParameter };
            data.AddRange(FromMMtoMicroinBytes(pgm.Thickness));
            data.AddRange(FromMMtoMicroinBytes(step.LowerToolHeight));
            data.AddRange(FromMMtoMicroinBytes(step.LowerToolHeight));
            data.AddRange(FromMMtoMicroinBytes(step.UpperToolHeight));
            data.AddRange(FromMMtoMicroinBytes(step.UpperToolHeight));

            var (result, _) = this.mModbus.Write(data, JobReplyParameter);
            return result;
        }
    }

    public string ValidateBendData(MBendStep step) {
        // Robot mode accepts only the Normal laser mode. Null means the step is valid.
        if (RobotMode && step.LSMode != ELSMode.Normal) {
            return StringExtensions.X((int)EStringId.STID_InvalidModeRobot);
        }
        return null;
    }

    /// <summary>
    /// Zeroing re-arms reporting, so a code that is still present is raised again on the next poll.
    /// A zero gate code also empties the PGS1 gate mapping.
    /// </summary>
    public void ClearMessage() => this.mLastGateErrorCode = this.mLastErrorCode = 0;

    public void ClearBendCycleMessage() {
    }

    static void ClearMessagesImp(params int[] msgIds) {
        // The single-message display is cleared when its last error is the translation of any
        // given code. Untranslated codes are cleared by their number as text.
        if (msgIds.Any(a => ErrorMessages.TryGetValue(a, out var msg) && msg == MsgDisplay.LastError)) {
            MsgDisplay.ClearMessage();
        }

        MessageDisplay.ClearMessage(msgIds.Select(a => ErrorMessages.TryGetValue(a, out var msg) ? msg : a.ToString()));
    }

    #region private methods

    /// <summary>
    /// PGS1 gives no per-door status bits, so UpdateStatus derives the doors from the last gate
    /// error code.
    /// </summary>
    bool IsDoorSpecificInfoNotAvailable => Parameters.SafetyType == ESafetyType.PGS1;

    /// <summary>
    /// Two requests are made, and each ASCII reply is read up to its first zero byte, joined with "
    /// • ". If only the second succeeds the result starts with " • "; if both fail it is "".
    /// </summary>
    string GetVersion() {
        if (this.mModbus is null) return "";

        lock (sCommObj) {
            List<Byte> data = [KernelVersionRequest];

            var (result, receivedData) = this.mModbus.Write(data, KernelVersionResponse);
            string retVal = null;
            if (result == ECommResult.Success) {
                retVal = Encoding.ASCII.GetString(receivedData.Data.TakeWhile(a => a != 0).ToArray());
            }

            data.Clear();
            data.Add(IsaGraphRequest);

            (result, receivedData) = this.mModbus.Write(data, IsaGraphResponse);
            if (result == ECommResult.Success) {
                retVal += " • " + Encoding.ASCII.GetString(receivedData.Data.TakeWhile(a => a != 0).ToArray());
            }

            return retVal ?? "";
        }
    }

    /// <summary>
    /// Truncates toward zero, so 12.3456 mm becomes 12345 µm.
    /// </summary>
    static int FromMMToMicro(double d) => (int)(d * 1000);
    static double FromMicroToMM(int i) => i / 1000d;

    static IEnumerable<byte> FromMMtoMicroinBytes(double d) => ToBytes(FromMMToMicro(d));

    /// <summary>
    /// Takes the four bytes of the int, reversed so the high byte comes first on little-endian
    /// hosts, and drops the top byte. For example, -1 becomes FF FF FF, and magnitudes above
    /// 8388607 lose their high byte.
    /// </summary>
    static IEnumerable<byte> ToBytes(int data) {
        return BitConverter.GetBytes(data).Reverse().Skip(1);
    }

    /// <summary>
    /// Builds the mode word from the step and live machine flags. Station1 with Normal mode and
    /// stop-at-mute, and no other flags, gives 0x20 | 0x1 | 0x4 = 0x25.
    /// </summary>
    static int GetOperatingMode(MBendStep step) {
        var stopAtMute = step.StopAtMute;
        var lsStation = step.LSStation;
        var lsMode = step.LSMode;
        var tdcRetentionMode = DataComm.It.ReadBoolFromByte(0xCFB, 6);

        int operMode = 0;

        if (tdcRetentionMode) {
            operMode |= TDCMask;   // TDC
        }

        // Station2 gives 0x30, both stations give 0x100, and any other station gives 0x20.
        operMode |= (lsStation switch {
            ELSStation.Station2 => 0x30,
            ELSStation.Station1and2 => 0x100,
            _ => 0x20
        });

        // This is a side effect on every call, including those from the timer.
        PressBrake.RTMachine.FootPedal = lsStation;

        // Mode Normal, Tray, Rear Muted
        operMode |= lsMode switch {
            ELSMode.Normal => 0x1,
            ELSMode.Tray => 0x2,
            ELSMode.RearMuted => 0x8_0001,
            _ => 0
        };

        if (stopAtMute) operMode |= 0x4;
        if (RobotMode) operMode |= 0x1000;      // Robot Mode
        if (EnduranceMode) operMode |= 0x10_0000;
        if (DataComm.It.ReadStatus(0xCF3, 7)) {
            operMode |= 0x800;       // Cycle stop
        }

        return operMode;
    }

    /// <summary>
    /// Subscribers receive a null sender.
    /// </summary>
    void RaiseMessage(int errorCode, EMessage msgType, string message) {
        Error?.Invoke(null, new SafetyEventArgs(msgType, message));

        var logLevel = msgType switch {
            EMessage.Warning => ELog.Warning,
            EMessage.Error => ELog.Error,
            _ => ELog.Info
        };

        if (sWariningMsgs.Concat(sBendCycleMsgs).Contains(errorCode)) {
            logLevel = ELog.Warning;
        }
        PLog.OutL(logLevel, message);
    }

    void OnTimerElapsed(object sender, ElapsedEventArgs e) {
        if (this.mInTimer || this.mStopped) return;
        this.mInTimer = true;
        try {
            lock (sCommObj) {
                var data = new List<byte> { ErrorStartParameter };
                var (result, receivedData) = this.mModbus.Write(data, ErrorReplyParameter);
                // A failed error read ends the tick early, skipping status, TDC and digital IO;
                // finally still releases the guard.
                if (result != ECommResult.Success) return;

                // Reply bytes 0 to 2 are a 24-bit big-endian micrometer value, never negative. For
                // example, 00 30 D4 gives 12.5 mm.
                var muteDistance = FromMicroToMM(BitConverter.ToInt32(new byte[] { receivedData.Data[2], receivedData.Data[1], receivedData.Data[0], 0 }, 0));

                // The value is stored and forwarded only when it has moved by more than the 0.1
                // tolerance, or after LoadBendData set NaN.
                if (Double.IsNaN(this.mLastLoadedMutePosition) || !muteDistance.EQ(this.mLastLoadedMutePosition, 0.1)) {
                    PressBrake.RTMachine.SendRamSlowDownPosition((float)muteDistance);
                    Interlocked.Exchange(ref this.mLastLoadedMutePosition, muteDistance);
                    // At log level 4 and above, it reports a device mute position that differs
                    // from the step's slowdown position.
                    if (MUtil.LogLevel >= 4 && this.mLastLoadedStep != null && !this.mLastLoadedMutePosition.EQ(this.mLastLoadedStep.SlowDownPosition, 0.01)) {
                        RaiseMessage(-1, EMessage.Information, "Loaded mute position is " + this.mLastLoadedMutePosition.ToS(2));
                    }
                }

                // Reply bytes 3 and 4 form a 16-bit big-endian error code.
                var newErrorCode = BitConverter.ToInt32(new byte[] { receivedData.Data[4], receivedData.Data[3], 0, 0 }, 0);
                if (newErrorCode != this.mLastErrorCode || this.mFirst) {
                    if (this.mLastErrorCode != 0) {
                        // The previous message is removed on the UI thread.
                        RA.UIExec(() => ClearMessagesImp(this.mLastErrorCode));
                    }

                    this.mLastErrorCode = newErrorCode;
                    // A code outside the gate range leaves the previous gate code in place.
                    this.UpdateGateErrorCode(newErrorCode);

                    if (newErrorCode != 0) {
                        // A code without a translation is shown by number.
                        if (!ErrorMessages.TryGetValue(this.mLastErrorCode, out string message)) {
                            message = $"Error code: {this.mLastErrorCode}";
                        }
                        RaiseMessage(this.mLastErrorCode, EMessage.Error, message);
                    }
                    this.mFirst = false;
                }

                data = [StatusStartParameter];

                (result, receivedData) = this.mModbus.Write(data, StatusReplyParameter);
                if (result != ECommResult.Success) {
                    PLog.OutL(ELog.Warning, "Not able to read error register through Modbus protocol");
                } else {
                    // Status reply bytes 0 and 1 form a 16-bit big-endian word.
                    UpdateStatus(BitConverter.ToInt32(new byte[] { receivedData.Data[1], receivedData.Data[0], 0, 0 }, 0));
                }

                // When TDC was sent but retention has since dropped, the step is reloaded without
                // the TDC requirement and without waiting. The nested call takes sCommObj again on
                // this thread, which Monitor allows.
                if(this.mInTDC && this.mLastLoadedStep != null) {
                    var operMode = GetOperatingMode(this.mLastLoadedStep);
                    if ((operMode & TDCMask) == 0) {
                        PLog.OutL(ELog.Info, "Setting TDC to false");
                        this.LoadBendData(this.mLastLoadedStep, false, true, false, CancellationToken.None, out _);
                        this.mInTDC = false;
                    }
                }

                // In robot-interface setups, the state of digital input 1 is sent as a 1 or 0
                // payload on every tick.
                if (this.ShouldSendDigitalIO) {
                    data = [GenericDigitalParameter];
                    data.AddRange(this.GetDigitalIO());
                    (result, receivedData) = this.mModbus.Write(data, GenericDigitalReplyParameter);
                    if (result != ECommResult.Success) {
                        PLog.OutL(ELog.Warning, "Not able to send generic digital IO");
                    }
                }
            }
        } catch (Exception exc) {
            // Exceptions from any step are logged so the timer keeps running.
            PLog.OutL(ELog.Error, exc.Message);
        } finally {
            this.mInTimer = false;
        }
    }

    bool ShouldSendDigitalIO => Parameters.RobotInterface;

    List<byte> GetDigitalIO() => DigitalIO1 ? sOne : sEmpty;


    void UpdateStatus(int state) {
        var comm = DataComm.It;

        #region Foot Pedal Status
        // Each pedal input is written only when configured as controlled by safety: bit 0 is
        // close, bit 1 is open.
        if (MLib.General.DIInputConfig.FootPedalClose == ESafetyContactType.ControlBySafety) {
            comm.WriteBool((int)EInputs.AMTOF_KP1, (state & 0x1) > 0);   // Foot Close
        }
        if (MLib.General.DIInputConfig.FootPedalOpen == ESafetyContactType.ControlBySafety) {
            comm.WriteBool((int)EInputs.AMTOF_KP3, (state & 0x2) > 0);   // Foot Open
        }
        #endregion

        #region Beam Status KP,KM, KL for each beam
        // Beam i uses three bits starting at bit (i+1)*3. Beam 0 reads 0x8, 0x10 and 0x20, so a
        // state of 0x28 gives Front and Rear.
        for (int i = 0; i < this.mBeamStatus.Length; i++) {
            var beamState = this.mBeamStatus[i];
            if ((state & (0x0001 << ((i + 1) * 3))) > 0) {
                beamState |= EBeam.Front;     // KP
            } else {
                beamState &= ~EBeam.Front;
            }

            if ((state & (0x0002 << ((i + 1) * 3))) > 0) {
                beamState |= EBeam.Middle;    // KM
            } else {
                beamState &= ~EBeam.Middle;
            }

            if ((state & (0x0004 << ((i + 1) * 3))) > 0) {
                beamState |= EBeam.Rear;      // KMP
            } else {
                beamState &= ~EBeam.Rear;
            }
            this.mBeamStatus[i] = beamState;
        }

        #endregion

        #region Side Door Status
        // The door bits are active-low: a cleared 0x200, 0x400 or 0x800 marks left, right or rear
        // as open.
        bool isSideOpen;
        if (!IsDoorSpecificInfoNotAvailable) {
            var gate = EGate.None;
            if ((state & 0x200) == 0) {
                gate |= EGate.Left;
            }
            if ((state & 0x400) == 0) {
                gate |= EGate.Right;
            }
            if ((state & 0x800) == 0) {
                gate |= EGate.Rear;
            }
            isSideOpen = gate != default;
            this.mGateStatus = gate;
        } else {
            // In PGS1, bit 0x2000 marks a side open. Gate code 203 with bits 0x40 and 0x80 both
            // clear also counts as open.
            isSideOpen = (state & 0x2000) > 0;
            isSideOpen |= (this.mLastGateErrorCode == 203 && (state & 0xc0) == 0);
            if (isSideOpen) {
                // The gate code decides which doors are open; any other code, including 0, gives
                // none.
                this.mGateStatus = this.mLastGateErrorCode switch {
                    201 => EGate.Left,
                    202 => EGate.Right,
                    203 => EGate.Rear,
                    205 => EGate.Left | EGate.Right,
                    206 => EGate.Left | EGate.Rear,
                    207 => EGate.Right | EGate.Rear,
                    208 => EGate.Left | EGate.Rear | EGate.Right,
                    _ => default
                };
            } else {
                this.mGateStatus = default;
            }
        }
        #endregion

        PressBrake.RTMachine.SideDoorEnable = isSideOpen;
    }

    /// <summary>List of error or warning messages that needs to retain the error codes as is to be
    /// able to map then with exact error messages</summary>
    void UpdateGateErrorCode(int errorCode) {
        // Codes 201 to 208, except 204, replace the stored gate code; other codes are ignored.
        if (errorCode.Between(201, 208) && errorCode != 204) {
            this.mLastGateErrorCode = errorCode;
        }
    }

    static Dictionary<int, string> ErrorMessages => UILib.SafetyTranslationMsg;

    /// <summary>
    /// Read live from the data link on every access, like DigitalIO1.
    /// </summary>
    static bool RobotMode => DataComm.It.ReadBoolFromByte(0xCF1, 5);

    static bool DigitalIO1 => DataComm.It.ReadBoolFromByte(0xCFC, 6);

    static bool EnduranceMode => Parameters.EnduranceMode;

    #endregion
}
}
