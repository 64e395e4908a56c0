/*
 * Loads one machine program at a time onto the controller. A caller waits on a flag and a lock,
 * passes safety and machine-state checks, and aborts any running program. It then sends a buffer
 * count, numbered buffers, extra waypoint data and a start command, polling controller bits
 * between steps. SendData stores its token in sToken, and the private helpers read it instead of
 * taking a token parameter. During a bend cycle a 100 ms timer runs UpdateStatus, which turns a
 * status word into events. The finally block frees the flag and stops the timer on every exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using X = RightAngle.StringResourceExtensions;

namespace PelbeRex {
    internal class BufferManager {
        /// <summary>
        /// Shared by both null-step checks in SendData, which log it instead of returning it in
        /// errorMsg.
        /// </summary>
        private const string PgmNullError = "Bend program not available";
        // Indicates whether the main lock is available
        internal static bool sAvailable = true;

        // Buffer count array assigned for each send operation
        static readonly byte[] sCount = new byte[1];
        /// <summary>
        /// Zero-length payload for command buffers such as ProgramAbort and ProgramStart, which
        /// carry no data.
        /// </summary>
        static readonly byte[] sEmpty = [];

        // PgmInfo array assigned for each send operation
        static readonly byte[] sPgmInfo = new byte[1];

        /// <summary>
        /// Returns Sucesss, Error (with errorMsg set for check failures and exceptions) or
        /// Cancelled (token cancelled, controller send failed, or a wait saw the second bit). A
        /// BendCycle needs a non-null step.
        /// </summary>
        public static EBufferResult SendData(ESendType type, List<CycleData> data, MBendStep step, EOpMode mode, CancellationToken token, out string errorMsg) {
            errorMsg = "";
            // Polling the flag before taking the lock lets a waiting caller see cancellation once
            // per PLC cycle instead of blocking on the lock.
            while(!sAvailable) {
                PLog.OutL(ELog.Info, "Waiting for previous load operation to complete");
                Thread.Sleep(MLib.Default.Timing.PLCCycleTime);
                if(token.IsCancellationRequested) return EBufferResult.Cancelled;
            }
            lock(sMainLockObj) {
                try {
                    DateTime startTime = DateTime.Now;
                    // Cleared inside the try so the finally block sets it back on every return
                    // path and on exceptions.
                    sAvailable = false;
                    // Held in a static so Load, LoadExtraData, SetRobotSignals and the wait
                    // helpers see the same cancellation. It is only meaningful while the lock is
                    // held.
                    sToken = token;
                    if(sToken.IsCancellationRequested) return EBufferResult.Cancelled;

                    if(type == ESendType.BendCycle && !DataComm.It.SafetyComm.IsActive) {
                        errorMsg = X._("BEND_CYCLE_LASER_SAFE_RESTART");
                        return EBufferResult.Error;
                    }
                    PLog.OutL(ELog.Debug, $"Time taken after laser safe active test is {(DateTime.Now - startTime).TotalSeconds}s");
                    var brake = RUtils.Brake.RTBrake;
                    bool machineReferenced = brake.IsMachineReferenced;

                    // Stays null unless the safety controller returns a valid mute position. It is
                    // handed to CalculateIntermediate either way.
                    Dictionary<string, double>? masterPressMuting = null;
                    if(type == ESendType.BendCycle) {
                        if(step == null) {
                            PLog.OutL(ELog.Error, PgmNullError);
                            return EBufferResult.Error;
                        }
                        string msg = DataComm.It.SafetyComm.ValidateBendData(step);
                        if(msg.IsNotBlank()) {
                            errorMsg = msg;
                            return EBufferResult.Error;
                        }

                        PLog.OutL(ELog.Info, "Setting TDC bit ON");

                        (ECommResult result, double mutePos) = DataComm.It.SafetyComm.LoadBendData(step, machineReferenced, token, out var error);
                        if(result != ECommResult.Success) {
                            DataComm.It.SafetyComm.ReInit();
                            errorMsg = error ?? X._("UNABLE_SENDING_BEND_DATA_SAFETY_CONTROLLER");
                            return EBufferResult.Error;
                        }
                        // For example, a NaN mute position leaves masterPressMuting null.
                        if(mutePos.IsValidNumber()) {
                            masterPressMuting = new Dictionary<string, double> { ["MutePos"] = mutePos };
                        }
                    }
                    PLog.OutL(ELog.Debug, $"Time taken for sending data to laser safe is {(DateTime.Now - startTime).TotalSeconds}s");

                    // An unreferenced machine is accepted only for JogBeforeHome and
                    // ProgramAbortBeforeHome. Every other type stops here.
                    if(!machineReferenced && type != ESendType.JogBeforeHome && type != ESendType.ProgramAbortBeforeHome) {
                        errorMsg = X._("PLC_NOT_REFERENCED");
                        return EBufferResult.Error;
                    }

                    if(!brake.IsMachineReady) {
                        errorMsg = X._("MACHINE_NOT_READY");
                        return EBufferResult.Error;
                    }
                    PLog.OutL(ELog.Debug, $"Time taken after machine not referenced test is {(DateTime.Now - startTime).TotalSeconds}s");
                    // The abort is sent for every type that reaches this point, including Dummy.
                    // For the two abort types it is the whole operation.
                    var commResult = sComm.SendBufferData(EBufferID.ProgramAbort, sEmpty, token);

                    if(commResult != ECommResult.Success) {
                        PLog.OutL(ELog.Wait, "Not able to abort program because of {0}", commResult);
                        return EBufferResult.Cancelled;
                    }

                    if(type == ESendType.ProgramAbort || type == ESendType.ProgramAbortBeforeHome) {
                        // Sets every axis target to NaN so no target from the aborted program
                        // remains.
                        RUtils.Brake.Axes.ForEach(a => a.TargetPosition = double.NaN);
                        PLog.OutL(ELog.CycleData, "Program aborted");
                        return EBufferResult.Sucesss;
                    }

                    if(type == ESendType.Dummy) {
                        PLog.OutL(ELog.Info, "Program skipped");
                        // Bit 0 of address 3321 going true means success. Bit 1 of 3315 or
                        // cancellation returns Cancelled. There is no timeout.
                        var status = WaitForAnyTrue(3321, 0, 3315, 1);
                        if(status == EWaitResult.Addr2True || status == EWaitResult.Cancel) {
                            return EBufferResult.Cancelled;
                        }
                        return EBufferResult.Sucesss;
                    }

                    PLog.OutL(ELog.Debug, $"Time taken for aborting program is {(DateTime.Now - startTime).TotalSeconds}s");

                    // Snapshot of axis positions keyed by axis name, taken before anything moves.
                    // It is the start point for the intermediate calculation and is logged below.
                    Dictionary<string, double> axisPosAtStart = new(RUtils.Brake.Axes.Count);
                    PressBrake.It.Axes.ForEach(a => axisPosAtStart[a.Name] = a.RTAxis.Position);
                    PLog.OutL(ELog.Debug, $"Time taken for caching axis position is {(DateTime.Now - startTime).TotalSeconds}s");

                    if(brake.IsInError) {
                        errorMsg = X._("MACHINE_IN_ERROR");
                        return EBufferResult.Error;
                    }
                    PLog.OutL(ELog.Debug, $"Time taken after machine error test is {(DateTime.Now - startTime).TotalSeconds}s");

                    // Skipped in demo mode. Otherwise a timeout (4 s) or a cancellation here both
                    // become the AXIS_NOT_MOVING error, not Cancelled.
                    if(!MUtil.DemoMode && WaitForTrueWithTimeOut(3319, 0) != EWaitResult.AddrTrue) {
                        errorMsg = X._("AXIS_NOT_MOVING");
                        return EBufferResult.Error;
                    }
                    PLog.OutL(ELog.Debug, $"Time taken after axis moving test is {(DateTime.Now - startTime).TotalSeconds}s");
                    PLog.OutL(ELog.CycleData, string.Join("  ", axisPosAtStart.Select(a => $"{a.Key}={a.Value.ToS()}")));
                    PLog.OutL(ELog.Debug, $"Time taken after printing axis position is {(DateTime.Now - startTime).TotalSeconds}s");

                    var intermediateData = CycleDataLoader.CalculateIntermediate(type, data, mode, axisPosAtStart, masterPressMuting);

                    for(int index = 0; index < intermediateData.Count; index++) {
                        PLog.OutL(ELog.Debug + 2, $"Id: {index + 1} {intermediateData[index].ToLogString()}");
                    }
                    PLog.OutL(ELog.Debug, $"Time taken for calculating intermediate is {(DateTime.Now - startTime).TotalSeconds}s");

                    string dataErrorMsg = "";
                    // An empty intermediate list is reported as an error rather than sent as a
                    // zero buffer count.
                    if(intermediateData.Count == 0) {
                        dataErrorMsg = "Data count cannot be zero at this point";
                    }

                    if(dataErrorMsg.IsNotBlank()) {
                        errorMsg = dataErrorMsg;
                        return EBufferResult.Error;
                    }

                    // Loading starts only after bits 0 and 1 of 3315 are both clear. Only
                    // cancellation ends this wait early.
                    if(WaitForBothFalse(3315, 0, 3315, 1) == EWaitResult.Cancel) {
                        return EBufferResult.Cancelled;
                    }
                    PLog.OutL(ELog.Debug, $"Time taken for expected address bool check is {(DateTime.Now - startTime).TotalSeconds}s");
                    // The count goes out as a single byte, so only its low eight bits are sent;
                    // 300 buffers would be sent as 44.
                    sCount[0] = (byte)intermediateData.Count;
                    commResult = sComm.SendBufferData(EBufferID.BufferCount, sCount, token);

                    if(commResult != ECommResult.Success) {
                        PLog.OutL(ELog.Wait, "Not able to set buffer count because of {0}", commResult);
                        return EBufferResult.Cancelled;
                    }
                    PLog.OutL(ELog.Debug, $"Time taken for sending buffer count is {(DateTime.Now - startTime).TotalSeconds}s");

                    // Buffer numbers start at 1 and become the first byte of each payload in Load,
                    // matching the Id shown in the log above.
                    int id = 1;
                    List<WayPoints<double>> mpTorqueToSend = [];
                    foreach(var item in intermediateData) {
                        commResult = Load(item, id);
                        // Waypoints are gathered from every buffer but sent only after all buffers
                        // load, through LoadExtraData.
                        mpTorqueToSend.AddRange(item.Axes.Where(a => a.WayPoint != null).Select(a => a.WayPoint));
                        id++;
                        // id is already incremented here, so the timing log below prints id-1 for
                        // the buffer just loaded.
                        if(commResult != ECommResult.Success) {
                            PLog.OutL(ELog.Error, "Not able to load buffer data because of {0}", commResult);
                            return EBufferResult.Cancelled;
                        }
                        PLog.OutL(ELog.Debug, $"Time taken for loading buffer {id-1} is {(DateTime.Now - startTime).TotalSeconds}s");

                        if(token.IsCancellationRequested) return EBufferResult.Cancelled;
                    }


                    // The collection expression copies the gathered waypoints into an array.
                    commResult = LoadExtraData([.. mpTorqueToSend]);
                    if(commResult != ECommResult.Success) {
                        PLog.OutL(ELog.Info, $"Not able to load extra data because of {commResult}");
                        return EBufferResult.Cancelled;
                    }

                    if(type == ESendType.BendCycle) {
                        if(step == null) {
                            PLog.OutL(ELog.Error, PgmNullError);
                            return EBufferResult.Error;
                        }
                        else {
                            // Status polling starts only for bend cycles, just before program info
                            // and start are sent. The finally block turns it off.
                            sStatusTimer.Enabled = true;
                            commResult = SetRobotSignals(step);
                            if(commResult != ECommResult.Success) {
                                PLog.OutL(ELog.Error, "Not able to send bend number data");
                                return EBufferResult.Cancelled;
                            }
                        }
                    }

                    // The start command follows the count, every buffer, the waypoints and, for
                    // bend cycles, the program info.
                    commResult = sComm.SendBufferData(EBufferID.ProgramStart, sEmpty, token);
                    if(commResult != ECommResult.Success) {
                        PLog.OutL(ELog.Error, "Not able to start the program", commResult);
                        return EBufferResult.Cancelled;
                    }
                    PLog.OutL(ELog.Debug, $"Time taken for sending program start is {(DateTime.Now - startTime).TotalSeconds}s");
                    // Success when bit 0 of 3315 goes true first. Bit 1 or cancellation returns
                    // Cancelled. Bit 0 is read first, so it wins if both are set.
                    var waitStatus = WaitForAnyTrue(3315, 0, 3315, 1);

                    if(waitStatus == EWaitResult.Addr2True || waitStatus == EWaitResult.Cancel) {
                        return EBufferResult.Cancelled;
                    }

                    return EBufferResult.Sucesss;
                }
                catch(Exception ex) {
                    errorMsg = ex.Message;
                    if(ex.StackTrace != null) PLog.OutL(ELog.Error, ex.StackTrace);
                    return EBufferResult.Error;
                }
                finally {
                    sStatusTimer.Enabled = false;
                    sAvailable = true;
                    // Also runs after early returns, for example a failed validation, so each bend
                    // cycle call ends with OnBendCompleted.
                    if(type == ESendType.BendCycle) DataComm.It.SafetyComm.OnBendCompleted();
                }
            }
        }

        /// <summary>
        /// Guards the whole body of SendData, so only one send runs at a time.
        /// </summary>
        static readonly object sMainLockObj = new();
        /// <summary>
        /// Last event raised, so that only changes reach EventManager.
        /// </summary>
        private static ERTEvent sLastEvent;
        /// <summary>
        /// Skips a timer tick while the previous UpdateStatus is still running, since Elapsed can
        /// fire again on another thread.
        /// </summary>
        private static bool sUpdating;
        /// <summary>
        /// Start of the current WaitForTrueWithTimeOut, used for its 4-second limit.
        /// </summary>
        private static DateTime sWaitStartTime;
        private static CancellationToken sToken;

        static readonly DataComm sComm = DataComm.It;
        static readonly System.Timers.Timer sStatusTimer = new System.Timers.Timer { Interval = 100 };

        static BufferManager() {
            // Hooked once in the static constructor. Ticks happen only while SendData has the
            // timer enabled.
            sStatusTimer.Elapsed += (_, _) => UpdateStatus();
        }

        /// <summary>
        /// Payload layout: buffer number in the first byte, followed by whatever Populate appends.
        /// It is sent with the token stored by SendData.
        /// </summary>
        private static ECommResult Load(CycleData cd, int bufferNumber) {
            List<byte> array = [(byte)bufferNumber];
            cd.Populate(array);

            return sComm.SendBufferData(EBufferID.BufferData, [.. array], sToken);
        }
        /// <summary>
        /// AddrTrue comes from the single-address wait. Addr1True and Addr2True say which address
        /// ended WaitForAnyTrue.
        /// </summary>
        private enum EWaitResult { BothAddrFalse = 0, AddrTrue = 1, Addr1True = 2, Addr2True = 3, Cancel = 4, TimeOut = 5 };
        /// <summary>
        /// Each waypoint becomes master positions then slave positions as 4-byte floats in
        /// BitConverter's byte order. With 3 master and 3 slave points that is 24 bytes. Only
        /// slaves named S1 or S2 are sent, each to its own buffer, and the first failed send is
        /// returned.
        /// </summary>
        private static ECommResult LoadExtraData(WayPoints<double>[] points) {
            ECommResult result = ECommResult.Success;
            foreach(var point in points) {
                var bytes = point.MasterPosition.SelectMany(a => BitConverter.GetBytes((float)a));
                bytes = bytes.Concat(point.SlavePosition.SelectMany(a => BitConverter.GetBytes((float)a)));
                if(point.Slave.Name == "S1" || point.Slave.Name == "S2") {
                    result = sComm.SendBufferData(point.Slave.Name == "S1" ? EBufferID.SheetSupportWayPts1 : EBufferID.SheetSupportWayPts2, bytes.ToArray(), sToken);
                    if(result != ECommResult.Success) return result;
                }
            }
            return result;
        }

        private static void UpdateStatus() {
            if (sUpdating) {
                return;
            }
            sUpdating = true;
            // Status word read once per tick. Only bits 13, 10, 8, 4 and 1 are looked at.
            var value = DataComm.It.ReadUInt(3322);
            // Tests one bit through the mask 2^index. For index 4 the mask is 16, so a value of 18
            // (bits 1 and 4) tests true.
            static bool GetBoolAt(uint num, int index) {
                uint position = (uint)Math.Pow(2, index);
                return (num & position) > 0;
            }
            // Bits are checked from highest to lowest and the first set one wins. A value with
            // bits 1 and 4 gives MutePointReached, and one with none of these bits gives
            // BendCycleCompleted.
            ERTEvent temp = ERTEvent.BendCycleCompleted;
            if(GetBoolAt(value, 13)) temp = ERTEvent.DecompressionPointReached;
            else if(GetBoolAt(value, 10)) temp = ERTEvent.BDCReached;
            else if(GetBoolAt(value, 8)) temp = ERTEvent.PinchPointReached;
            else if(GetBoolAt(value, 4)) temp = ERTEvent.MutePointReached;
            else if(GetBoolAt(value, 1)) temp = ERTEvent.TDCLeft;

            // Raised only on a change, so repeated ticks with the same bits raise nothing.
            if(sLastEvent != temp) {
                sLastEvent = temp;
                EventManager.RaiseEvent(temp);
            }
            sUpdating = false;
        }

        /// <summary>
        /// Waits until both addresses are false
        /// </summary>
        private static EWaitResult WaitForBothFalse(int addr1, int bitPos1, int addr2, int bitPos2) {
            PLog.OutL(ELog.Wait, "Waiting for addresses {0} and {1} to be false", addr1, addr2);
            // Loops while either bit is set, sleeping WaitInLoopTime between reads. Only
            // cancellation ends it early.
            while(sComm.ReadBoolFromByte(addr1, bitPos1) || sComm.ReadBoolFromByte(addr2, bitPos2)) {
                if(sToken.IsCancellationRequested) {
                    PLog.OutL(ELog.Wait, "Waiting for addresses to be false is cancelled");
                    return EWaitResult.Cancel;
                }
                Thread.Sleep(MLib.Default.Timing.WaitInLoopTime);
            }
            PLog.OutL(ELog.Wait, "Addresses {0} and {1} are false", addr1, addr2);
            return EWaitResult.BothAddrFalse;
        }

        /// <summary>
        /// Waits until any one of the address is True
        /// </summary>
        private static EWaitResult WaitForAnyTrue(int addr1, int bitPos1, int addr2, int bitPos2) {
            PLog.OutL(ELog.Wait, "Waiting for addresses {0} or {1} to be true", addr1, addr2);

            EWaitResult result;
            while(true) {
                // The first address is read before the second, so it wins when both are already
                // true.
                if(sComm.ReadBoolFromByte(addr1, bitPos1)) {
                    result = EWaitResult.Addr1True;
                    break;
                }
                if(sComm.ReadBoolFromByte(addr2, bitPos2)) {
                    result = EWaitResult.Addr2True;
                    break;
                }
                if(sToken.IsCancellationRequested) {
                    PLog.OutL(ELog.Wait, "Waiting for addresses to be true is cancelled");
                    return EWaitResult.Cancel;
                }
                Thread.Sleep(MLib.Default.Timing.WaitInLoopTime);
            }

            PLog.OutL(ELog.Wait, "Result is {0}", result);
            return result;
        }

        private static EWaitResult WaitForTrueWithTimeOut(int addr, int bitPos) {
            PLog.OutL(ELog.Wait, $"Waiting for address {addr} to be true");
            sWaitStartTime = DateTime.Now;
            EWaitResult result;
            while(true) {
                if(sComm.ReadBoolFromByte(addr, bitPos)) {
                    result = EWaitResult.AddrTrue;
                    break;
                }
                if(sToken.IsCancellationRequested) {
                    PLog.OutL(ELog.Wait, "Waiting for address to be true is cancelled");
                    return EWaitResult.Cancel; ;
                }
                // The 4-second limit is checked after the read, so a bit that goes true on the
                // last poll still counts as success.
                var total = (DateTime.Now - sWaitStartTime).TotalSeconds;
                if(total > 4) {
                    PLog.OutL(ELog.Wait, "Waiting for address to be true is timeout");
                    return EWaitResult.TimeOut;
                }
                Thread.Sleep(MLib.Default.Timing.WaitInLoopTime);
            }
            PLog.OutL(ELog.Wait, "Result is {0}", result);
            return result;
        }

        private static ECommResult SetRobotSignals(MBendStep step) {
            // Bit 0 marks the first step and bump, bit 1 the last. For a program with one step and
            // one bump, both hold and the byte sent is 3.
            var isFirst = step.StepNo == 0 && step.BumpNo == 0;
            var isLast = step.StepNo == (step.MPgm.Count - 1) && step.BumpNo == (step.BumpCnt - 1);
            byte info = 0b_0000;
            if(isFirst) {
                info = (byte)(info | 0b_0001);
            }

            if(isLast) {
                info = (byte)(info | 0b_0010);
            }
            sPgmInfo[0] = info;
            return sComm.SendBufferData(EBufferID.PgmInfo, sPgmInfo, sToken);
        }
    }
}
