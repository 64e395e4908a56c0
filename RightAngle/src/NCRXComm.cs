/*
 * Brings up and runs the link to a PLC controller through the mComm driver. Init deletes old logs
 * and aligns the gateway ini file with the controller name, IP address and data folder. It then
 * pings the controller, downloads the firmware and program, waits for a start-mode message and
 * downloads the machine constant file. After a successful Init, a background thread exchanges
 * heartbeat ticks and a timer polls 32 bytes of hint bits from the DPR, raising a hint event on
 * the UI thread only when the bits change. Driver callbacks arrive through four handlers: a PLC
 * boot-up message enables buffer sends, and replies to buffer sends are matched to the pending
 * send under a shared lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace RightAngle {
   class NCRXComm : DataComm {

      /// <summary>
      /// Starting at MaxValue makes the first heartbeat gap (now minus MaxValue) negative, so the
      /// first tick never logs a late-tick error.
      /// </summary>
      private DateTime mLastSignalTime = DateTime.MaxValue;
      /// <summary>
      /// Cycles 0..254; each value is written to HeartBeatTick and the PLC is expected to echo it
      /// back at PLCHeartBeatTick.
      /// </summary>
      private int mTick;
      private Thread mHeartBeatThread;
      private CancellationTokenSource mHeartBeatToken;
      private static readonly object sErrorLogLock = new object();
      private bool mInErrorLogTimer;
      private readonly Timer mErrorLogTimer = new Timer();
      private static readonly object sReEntryLock = new object();
      /// <summary>
      /// Incremented modulo 255 before each slow-down position send and passed as the message
      /// index.
      /// </summary>
      private int mLastSentMutePosIdx;
      /// <summary>
      /// Set by OnPLCResponseForBuffer and read by SendBufferData, both under sPLCResponseLock,
      /// together with mLastReceivedBufferID.
      /// </summary>
      private bool mLastSendDataCorrect;
      private byte[] mLastSentData = Array.Empty<byte>();
      /// <summary>
      /// Limits the slow-progress info lines to one per SendBufferData call.
      /// </summary>
      private bool mInform;
      private static readonly object sPLCResponseLock = new object();
      private EBufferID mLastReceivedBufferID;
      private int mLastSentBufferIdx;
      /// <summary>
      /// Holds the payload of the last PLC version message and is returned by
      /// SendAndReceiveMessage.
      /// </summary>
      internal byte[] mVersionRecived = Array.Empty<byte>();
      /// <summary>
      /// Last hint bit pattern seen; null forces the next poll to report every set bit.
      /// </summary>
      private BitArray? mLastHint;
      private double mInfoBits1;
      private double mInfoBits2;
      private double mInfoBits3;
      private double mInfoBits4;
      /// <summary>
      /// Set when the PLC sends its boot-up message; until then heartbeat echo checks and PLC sends
      /// are skipped.
      /// </summary>
      private bool mPLCBootedUp;
      /// <summary>
      /// Console cursor position where the percentage of the current program file is redrawn.
      /// </summary>
      private int mConsoleLeft;
      private int mConsoleTop;
      private string mLastPrgFileName = "";
      internal const string ResName = "exc880x.rsc";
      internal const string PrgName = "bending.app";
      private const int ErrorCntPField = 612;
      private const string DPRAccessError = "Invalid DPR access";
      private readonly NCRX2 mComm = new NCRX2();
      private static string CNCName = MUtil.CNCName;

      /// <summary>
      /// Initialize the comm stack
      /// </summary>
      /// <returns></returns>
      public override int Init() {
         // Runs before every init attempt, so logs from an earlier run are removed even if init
         // then fails.
         CleanUp();
         var stat = InitNCRX();
         // The timer and heartbeat thread start only on full success; any other state is returned
         // as an int that GetErrorMessage turns back into text.
         if (stat == ENCRXState.Initialized) {
            mInitalized = true;
            mErrorLogTimer.Interval = MLib.Default.Timing.CommUpdateTime;
            mErrorLogTimer.Enabled = true;
            mErrorLogTimer.Elapsed += OnErrorLogTimerElapsed;
            mHeartBeatToken = new CancellationTokenSource();
            // The thread runs HeartBeatLoop until Stop cancels this token.
            mHeartBeatThread = new Thread(() => HeartBeatLoop(mHeartBeatToken.Token)) {
               Priority = ThreadPriority.AboveNormal
            };
            mHeartBeatThread.Start();
         }
         return (int)stat;
      }

      #region Event Handling
      /// <summary>
      /// The period is 200 ms plus the time UpdateHeartBeat takes, which can be up to about 4 s
      /// while waiting for the PLC echo.
      /// </summary>
      void HeartBeatLoop(CancellationToken token) {
         while (true) {
            if (token.IsCancellationRequested)
               break;
            if (mInitalized)
               UpdateHeartBeat();
            Thread.Sleep(200);
         }
      }

      /// <summary>
      /// Writes the next tick and, once the PLC has booted, polls every 2 ms until the PLC echoes
      /// the same value or 4 s pass. Example: tick 254 becomes (254+1)%255 = 0.
      /// </summary>
      void UpdateHeartBeat() {
         try {
            var now = DateTime.Now;
            // Logs when the gap since the previous tick exceeds half of PLCCommCheckTime, for
            // example above 500 ms when that time is 1000 ms.
            if ((now - mLastSignalTime).TotalMilliseconds > MLib.Default.Timing.PLCCommCheckTime / 2)
               PLog.OutL(ELog.Error, "HeartBeat timer tick in {0}s", (now - mLastSignalTime).TotalSeconds);
            mLastSignalTime = now;
            mTick = (mTick + 1) % 255;
            WriteByte(CommAdr.HeartBeatTick, (byte)mTick);
            while (mPLCBootedUp) {
               var plcTick = ReadByte(CommAdr.PLCHeartBeatTick);
               if (plcTick == mTick)
                  break;
               var waitTime = DateTime.Now;
               // The 4-second limit is measured from the start of this tick, not from the start of
               // the wait loop.
               if ((waitTime - now).TotalSeconds > 4) {
                  PLog.OutL(ELog.Error, "PLC communication lost");
                  break;
               }
               Thread.Sleep(2);
            }
         } catch (Exception ex) {
            PLog.OutL(ELog.Error, ex.Message);
         }
      }

      /// <summary>
      /// The flag drops ticks that arrive while a previous poll is still running, and the lock
      /// serializes the polls that get through.
      /// </summary>
      private void OnErrorLogTimerElapsed(object sender, ElapsedEventArgs e) {
         if (mInErrorLogTimer || !mInitalized)
            return;
         lock (sErrorLogLock) {
            mInErrorLogTimer = true;
            try {
               var (reInit, hints) = GetHintMessages();
               // The first tuple element is false when the hint bits are unchanged, so no event is
               // raised.
               if (!reInit) return;

               // Hint subscribers are called on the UI thread.
               RA.UIExec(() => OnHintsChanged(new DataCommHintArgs(hints)));
            }
            finally {
               mInErrorLogTimer = false;
            }
         }
      }
      #endregion


      #region Read Write Operations

      /// <summary>
      /// Only a byte value of exactly 1 reads as true; 2 or 255 read as false.
      /// </summary>
      public override bool ReadBool(int addr) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         return mComm.GetDprByte((short)addr) == 1;
      }
      public override byte ReadByte(int addr) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         return mComm.GetDprByte((short)addr);
      }

      public override double ReadDouble(int addr) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         return mComm.GetDprDouble((short)addr);
      }

      public override float ReadFloat(int addr) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         // Builds the float from two consecutive words, the one at addr supplying the first two
         // bytes and the one at addr+2 the last two.
         var fValue = mComm.GetDprWord((short)addr);
         var fValue2 = mComm.GetDprWord((short)(addr + 2));
         var data1 = BitConverter.GetBytes(fValue);
         var data2 = BitConverter.GetBytes(fValue2);
         var dataF = new byte[] {
            data1[0], data1[1],
            data2[0], data2[1]
         };
         return BitConverter.ToSingle(dataF);
      }

      public override short ReadShort(int addr) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         return mComm.GetDprWord((short)addr);
      }

      public override uint ReadUInt(int addr) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         /* Reading uints from DPR is not possible. So we read
          * two shorts and do the conversion */
         var fValue = mComm.GetDprWord((short)addr);
         var fValue2 = mComm.GetDprWord((short)(addr + 2));
         var data1 = BitConverter.GetBytes(fValue);
         var data2 = BitConverter.GetBytes(fValue2);
         // The word at addr becomes the first two bytes. Example on a little-endian machine: words
         // 0x0001 and 0x0002 give bytes 01 00 02 00, which read as 0x00020001 = 131073.
         var dataF = new byte[] {
            data1[0], data1[1],
            data2[0], data2[1]
         };
         return BitConverter.ToUInt32(dataF);
      }

      public override ECommResult WriteBool(int addr, bool data) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         // Writes 1 or 0, the values ReadBool tells apart.
         mComm.SetDprByte((short)addr, (byte)(data ? 1 : 0));
         return ECommResult.Success;
      }

      public override ECommResult WriteByte(int addr, byte data) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         mComm.SetDprByte((short)addr, data);
         return ECommResult.Success;
      }

      public override ECommResult WriteDouble(int addr, double data) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         mComm.SetDprDouble((short)addr, data);
         return ECommResult.Success;
      }

      public override ECommResult WriteFloat(int addr, float data) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         // Writes the four BitConverter bytes one at a time at addr..addr+3, the layout ReadFloat
         // rebuilds from two words.
         var dataF = BitConverter.GetBytes(data);
         for (int i = 0; i < dataF.Length; ++i) {
            mComm.SetDprByte((short)(addr + i), dataF[i]);
         }
         return ECommResult.Success;
      }

      public override ECommResult WriteShort(int addr, short data) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         mComm.SetDprWord((short)addr, data);
         return ECommResult.Success;
      }

      public override ECommResult WriteUShort(int addr, ushort data) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         // Writes both bytes of the value separately at addr and addr+1.
         var dataF = BitConverter.GetBytes(data);
         for (int i = 0; i < dataF.Length; ++i) {
            mComm.SetDprByte((short)(addr + i), dataF[i]);
         }
         return ECommResult.Success;
      }

      public override ECommResult WriteUInt(int addr, uint data) {
         if (!mInitalized)
            throw new MiddlewareCommException(DPRAccessError);
         var dataF = BitConverter.GetBytes(data);
         // Writes two words: bytes 0-1 at addr and bytes 2-3 at addr+2, mirroring ReadUInt.
         for (int i = 0; i < 2; ++i) {
            
            mComm.SetDprWord((short)(addr + i * 2), BitConverter.ToInt16(dataF, i*2));
         }
         return ECommResult.Success;
      }

      #endregion

      #region Download

      public override ECommResult DownloadMachineConstant(string filename) {
         var ret = mComm.DownloadMK(filename);
         // A driver result of 0 maps to NotSent; any other value maps to Success.
         return ret == 0 ? ECommResult.NotSent : ECommResult.Success;
      }

      public override bool IsAlive {
         // Reports true whatever the link state; the setter ignores its value.
         get { return true; }
         protected set { }
      }

      public override bool IsStarted {
         get { return mInitalized; }
         protected set { }
      }

      /// <summary>
      /// Maps the int returned by Init back to translated text; Initialized and any unlisted state
      /// give an empty string.
      /// </summary>
      public override string GetErrorMessage(int errorcode) {
         switch ((ENCRXState)errorcode) {
            case ENCRXState.FirmwareNotDownloaded:
               return "_TXT_PLC_FIRMWARE_NOT_DWNLD".X();
            case ENCRXState.FirwareDownloadStop:
               return "_TXT_FIRMWARE_DWNLD_STOP".X();
            case ENCRXState.NotAbleToConnect:
               return "_TXT_UNABLE_TO_CONNECT_TO_NCRX_COMM".X();
            case ENCRXState.PLCStartModeNotEntered:
               return "_TXT_PLC_START_MODE_NOT_ENTERED".X();
            case ENCRXState.NotInitialized:
               return "_TXT_NCRX_COMM_NOT_INIT".X();
            default:
               return "";
         }
      }
      #endregion

      /// <summary>
      /// Set false by InitNCRX and Stop, and true by OnMsgReceived when the start-mode message
      /// arrives. It is read by the heartbeat thread, the timer handler and every DPR access
      /// without a lock.
      /// </summary>
      private bool mInitalized;

      ENCRXState InitNCRX() {
         // Clearing the flag first makes DownloadMKFile wait for a fresh start-mode message
         // instead of a stale one.
         mInitalized = false;
         PreCheck();
         return DownloadFirmwareAndMK();
      }

      ENCRXState DownloadFirmwareAndMK() {
         // The handlers are attached before the file checks, so they stay attached after an early
         // return until Stop removes them.
         mComm.OnErrorMsg += OnErrorMsg;
         mComm.OnTransferStateMsg += OnTransferMessage;
         mComm.OnPLCMsg += OnPLCMessage;
         mComm.OnMsg += OnMsgReceived;

         var firmwareFileName = RA.DataFile(ResName);
         var prgFileWithPath = RA.DataFile(PrgName);
         // Only the existence of the .crc file beside the program file is checked here.
         var crcFileWithPath = Path.ChangeExtension(prgFileWithPath, "crc");

         if (!File.Exists(firmwareFileName)) {
            PLog.OutL(ELog.Error, "Firmware file " + firmwareFileName + " missing");
            return ENCRXState.FirmwareNotDownloaded;
         }

         if (!File.Exists(prgFileWithPath)) {
            PLog.OutL(ELog.Error, "Program file " + prgFileWithPath + " missing");
            return ENCRXState.FirmwareNotDownloaded;
         }

         if (!File.Exists(crcFileWithPath)) {
            PLog.OutL(ELog.Error, "CRC file " + crcFileWithPath + " missing");
            return ENCRXState.FirmwareNotDownloaded;
         }

         var connected = false;
         var ping = new Ping();
         const int timeOut = 1000;

         // Used when a ping returns no reply or throws; it sleeps a full timeout and prints a
         // star.
         void WaitForPing() {
            Thread.Sleep(timeOut);
            Info("*", false);
         }

         Info("Waiting for controller to be ready", false);
         // Makes up to MUtil.RetryCount attempts, leaving early only when two pings two seconds
         // apart both succeed.
         for (var i = 0; i < MUtil.RetryCount; ++i) {
            try {
               var start = DateTime.Now;
               var response = ping.Send(MUtil.ControllerIP, timeOut);
               if (response == null) {
                  WaitForPing();
                  continue;
               }
               connected = response.Status == IPStatus.Success;
               if (connected) {
                  /* Sometimes the ping succeeds before the controller is ready.
                   * Wait and retry again to see if the ping remains successul.
                   * Note that it is possible the controller is just pinging but not
                   * ready to accept connections ! */
                  Thread.Sleep(2000);
                  // If this confirming ping fails, the loop continues but connected stays true, so
                  // running out of retries right after such an attempt still goes on to the
                  // download.
                  var response2 = ping.Send(MUtil.ControllerIP, timeOut);
                  if (response2?.Status == IPStatus.Success) {
                     Info("\r\nController is ready", true);
                     break;
                  }
               }
               /* Sometimes the ping fails immediately even the PLC is not ready.
                * To avoid looping too fast, wait for atleast the ping-timeout */
               var status = "";
               if (response.Status is IPStatus.Success or IPStatus.TimedOut)
                  status = "";
               else
                  status = $"({response.Status})";
               // Paces failed attempts to about one per second. Example: with a 1000 ms timeout, a
               // ping that fails after 100 ms is below 800, so the code waits 900 ms; one that
               // takes 850 ms gets no extra wait.
               var elapsed = (int)(DateTime.Now - start).TotalMilliseconds;
               if (elapsed < timeOut - 200) {
                  var wait = timeOut - elapsed;
                  Info($"(W{wait}ms)", false);
                  Thread.Sleep(wait);
               }
               // Prints one dot per attempt, followed by the status only when it is neither
               // Success nor TimedOut.
               Info("." + status, false);
            }
            catch {
               WaitForPing();
            }
         }
         if (!connected) {
            Info("", true);
            PLog.OutL(ELog.Error, "Not able to connect to controller");
            return ENCRXState.NotAbleToConnect;
         }
         Info("Downloading firware...", true);
         try {
            // A result of 0 goes on to the start-mode wait and MK download. -1 leaves the switch
            // and returns Initialized. -10, -11 and any other value return FirmwareNotDownloaded.
            var stat = mComm.DownLoadFirmware(CNCName, firmwareFileName, prgFileWithPath);
            Info("Download successful", true);
            switch (stat) {
               case 0:
                  return DownloadMKFile();
               case -1:
                  break;
               case -10:
                  PLog.OutL(ELog.Error,
                     "Error during loading of MMICtrl.dll. Try running Setup.RAControl.XXX.exe to install the dll");
                  return ENCRXState.FirmwareNotDownloaded;
               case -11:
                  PLog.OutL(ELog.Error, "Error during loading of the firmware");
                  return ENCRXState.FirmwareNotDownloaded;
               default:
                  PLog.OutL(ELog.Error, "Not able to download firmware with return value " + stat);
                  return ENCRXState.FirmwareNotDownloaded;
            }
         }
         catch (Exception ex) {
            // Both stack traces are printed before the method reports NotInitialized.
            if (ex.StackTrace != null)
               Info(ex.StackTrace, true);
            if (ex.InnerException?.StackTrace != null)
               Info(ex.InnerException.StackTrace, true);
            Info("Error while downloading firmware", true);
            return ENCRXState.NotInitialized;
         }
         return ENCRXState.Initialized;
      }

      /// <summary>
      /// Polls every 100 ms until OnMsgReceived sets mInitalized. If MUtil.PLCTimeOut ms pass
      /// first, it calls Stop and returns PLCStartModeNotEntered. The MK download result is only
      /// logged; Initialized is returned either way.
      /// </summary>
      ENCRXState DownloadMKFile() {
         Info("Connected to NCRX Comm", true);
         Info("Waiting for PLC to enter start mode ", false);
         var start = DateTime.Now;
         while (!mInitalized) {
            RA.Out(".");
            if ((DateTime.Now - start).TotalMilliseconds > MUtil.PLCTimeOut) {
               Stop();
               return ENCRXState.PLCStartModeNotEntered;
            }
            Thread.Sleep(100);
         }
         Info("", true);
         var result = mComm.DownloadMK(RA.DataFile("ncr.mk"));
         Info($"Result of downloading mk file is {result}", true);

         return ENCRXState.Initialized;
      }

      /// <summary>
      /// Clearing the flag first makes the heartbeat loop and the timer handler stop touching the
      /// DPR before the driver disconnects. The null check covers a Stop from DownloadMKFile before
      /// any heartbeat token exists.
      /// </summary>
      public override void Stop() {
         mInitalized = false;
         mHeartBeatToken?.Cancel();
         SafetyComm?.Dispose();
         mComm.OnErrorMsg -= OnErrorMsg;
         mComm.OnTransferStateMsg -= OnTransferMessage;
         mComm.OnPLCMsg -= OnPLCMessage;
         mComm.OnMsg -= OnMsgReceived;
         mErrorLogTimer.Enabled = false;
         mErrorLogTimer.Elapsed -= OnErrorLogTimerElapsed;
         mComm.DisConnect();
      }

      /// <summary>
      /// Returns NotSent before boot-up; otherwise it sends the four bytes of the float, and only a
      /// driver result of 1 counts as Success.
      /// </summary>
      public override ECommResult SendRamSlowDownPosition(float position) {
         if (!mPLCBootedUp)
            return ECommResult.NotSent;
         
         mLastSentMutePosIdx = (mLastSentMutePosIdx + 1) % 255;
         var ret = mComm.SendMsg(ECKMAN.ESB0.RawDataTransfer, (byte)ECKMAN.ESB1PLC.SlowDownPos, (byte)ECKMAN.ESB2PLC.SlowDownPos, (byte)mLastSentMutePosIdx, BitConverter.GetBytes(position));
         return ret != 1 ? ECommResult.NotSent : ECommResult.Success;

      }

      /// <summary>
      /// Sends in two phases that share one 4-second budget counted from start. The first retries
      /// SendPLCMsg every 100 ms until it returns 1. The second polls every 2 ms until
      /// OnPLCResponseForBuffer records a reply for this buffer id. sReEntryLock keeps the shared
      /// fields tied to one send at a time.
      /// </summary>
      public override ECommResult SendBufferData(EBufferID bufferId, byte[] data, CancellationToken token) {
         if (!mPLCBootedUp)
            return ECommResult.NotSent;
         lock (sReEntryLock) {
            mInform = true;
            // These resets keep a reply to an earlier send from being taken as the answer to this
            // one.
            mLastSendDataCorrect = false;
            mLastReceivedBufferID = EBufferID.None;
            var start = DateTime.Now;
            mLastSentData = data;
            // Cycles 0..254; the PLC reply must carry the same index to be counted as correct.
            mLastSentBufferIdx = (mLastSentBufferIdx + 1) % 255;
            byte sb1 = (byte)ECKMAN.ESB1PLC.FromRAPgm;
            while (true) {
               Info($"Send PLC message SB1 {sb1} SB2 {bufferId} Index {mLastSentBufferIdx}");
               var retValue = mComm.SendPLCMsg(sb1, (byte)bufferId, (byte)mLastSentBufferIdx, data);
               var elapsed = DateTime.Now - start;
               var elapsedSecs = elapsed.TotalSeconds;
               if (mInform && elapsedSecs > 1) {
                  Info($"Greater than {elapsedSecs}s to send the buffer data");
                  mInform = false;
               }
               Info($"Response from PLC: {retValue}");
               if (retValue == 1)
                  break;
               if (elapsedSecs > 4)
                  return ECommResult.TimeOut;
               Thread.Sleep(100);
            }

            while (true) {
               lock (sPLCResponseLock) {
                  if (mLastReceivedBufferID == bufferId)
                     return mLastSendDataCorrect ? ECommResult.Success : ECommResult.InCorrect;
                  
                  var elapsed = DateTime.Now - start;
                  var elapsedSecs = elapsed.TotalSeconds;
                  if (elapsedSecs > 4)
                     return ECommResult.TimeOut;
                  if (mInform && elapsedSecs > 1) {
                     Info($"Greater than {elapsedSecs}s to receive response for the buffer data");
                     Info($"SB1 {sb1} SB2 {bufferId} Index {mLastSentBufferIdx}");
                     mInform = false;
                  }
               }
               Thread.Sleep(2);
            }
         }
      }

      /// <summary>
      /// Runs on the driver callback thread. Example: a send with index 5 answered with index 4
      /// makes SendBufferData return InCorrect.
      /// </summary>
      void OnPLCResponseForBuffer(EBufferID id, int responseIdx, byte[] response) {
         lock (sPLCResponseLock) {
            mLastReceivedBufferID = id;
            mLastSendDataCorrect = mLastSentBufferIdx == responseIdx;
            if (id == EBufferID.BufferData)
               mLastSendDataCorrect &= response.SequenceEqual(mLastSentData);
         }
      }

      public override ECommResult SendAndReceiveMessage(EMsgID msgId, byte[] data, out byte[] ret, CancellationToken token) {
         // Ignores msgId and data. Because the field starts as an empty array, this returns
         // Success even before any version message has arrived.
         ret = mVersionRecived;
         if (ret != null)
            return ECommResult.Success;
         return ECommResult.InCorrect;
      }

      void OnMsgReceived(byte sb0b, byte sb1b, byte sb2b, byte index, byte[] data) {
         var sb0 = (ECKMAN.ESB0)sb0b;
         Info($"Received message SB0 {sb0} SB1 {sb1b} SB2 {sb2b} Idx {index}");
         // The General message with SB1 7 and SB2 0 is what DownloadMKFile waits for.
         if (sb0 == ECKMAN.ESB0.General && sb1b == 7 && sb2b == 0)
            mInitalized = true;
      }

      /// <summary>
      /// Reads the error count from P field ErrorCntPField and sends the acknowledge-all message
      /// only when the count is nonzero.
      /// </summary>
      void AckAllErrors() {
         var errorCount = (int)mComm.ReadPField(ErrorCntPField);
         Info($"Acknowledging {errorCount} errors");
         if (errorCount == 0)
            return;
         mComm.SendMsg(ECKMAN.ESB0.Exception, (byte)ECKMAN.ESB1Exception.AcknowledgeAllErrors, 0, 0, Array.Empty<byte>());
      }

      public override void Reboot() {
         MLib.EckelmannReboot();
      }

      (bool, (EMessage, string)[]) GetHintMessages() {
         // The four doubles only carry 8 raw bytes each; BitConverter.GetBytes turns them back
         // into 32 bytes, or 256 hint bits.
         mInfoBits1 = ReadDouble(CommAdr.HintAddr);
         mInfoBits2 = ReadDouble(CommAdr.HintAddr + 8);
         mInfoBits3 = ReadDouble(CommAdr.HintAddr + 16);
         mInfoBits4 = ReadDouble(CommAdr.HintAddr + 24);
         var data = BitConverter.GetBytes(mInfoBits1)
            .Concat(BitConverter.GetBytes(mInfoBits2)).Concat(BitConverter.GetBytes(mInfoBits3)).Concat(BitConverter.GetBytes(mInfoBits4)).ToArray();
         // BitArray bit i is bit i%8 of byte i/8, counting from the least significant bit.
         var b = new BitArray(data.ToArray());

         /* Shortcut for no hint updates */
         if (mLastHint != null && new BitArray(b).Xor(mLastHint).OfType<bool>().All(a => !a))
            return (false, Array.Empty<(EMessage, string)>());

         // The unchanged check Xors a copy because BitArray.Xor modifies its target; b itself is
         // stored unchanged.
         mLastHint = b;
         var bits = new List<(EMessage, string)>();
         // Each set bit is looked up by a byte.bit key. Example: with HintAddr 100, bit 13 gives
         // "101.5".
         for (var i = 0; i < b.Length; ++i) {
            if (b[i])
               bits.Add(PLCMsg.GetHintMessage($"{CommAdr.HintAddr + i / 8}.{i % 8}"));
         }
         return (true, bits.ToArray());
      }

      /// <summary>
      /// Forces the next timer poll to report the current hints even if the bits are unchanged.
      /// </summary>
      void ResetHints() => mLastHint = null;

      void OnPLCResetEvent() {
         // Runs on the UI thread from RaiseEvent; the endurance warning is raised in addition to
         // clearing errors and hints.
         PressBrake.RTMachine.ResetErrorMessage();
         if (Parameters.EnduranceMode)
            OnErrorRaised(new DataCommEventArgs(EMessage.Warning, "_TXT_ENDURANCE_EMERGENCY_STOP".X(), ""));
         ResetHints();
      }

      /// <summary>
      /// Process the PLC message received from the NCRx driver
      /// </summary>
      /// <param name="sb1"></param>
      /// <param name="sb2"></param>
      /// <param name="index"></param>
      /// <param name="data"></param>
      void OnPLCMessage(byte sb1, byte sb2, byte index, byte[] data) {
         Info($"Received PLC msg SB1 {(ECKMAN.ESB1PLC)sb1} ",false);
         switch ((ECKMAN.ESB1PLC)sb1) {
            case ECKMAN.ESB1PLC.ToRAEvent:
               Info($"SB2 {(ECKMAN.ESB2PLCEvent)sb2} ",false);
               RA.UIExec(() => RaiseEvent((ECKMAN.ESB2PLCEvent)sb2));

               void RaiseEvent(ECKMAN.ESB2PLCEvent esb2) {
                  switch (esb2) {
                     case ECKMAN.ESB2PLCEvent.Reset:
                        // The acknowledgement runs on the thread pool so the UI thread does not
                        // block on the driver; event codes not listed here are ignored.
                        Task.Run(AckAllErrors);
                        OnPLCResetEvent();
                        break;
                     case ECKMAN.ESB2PLCEvent.AcknowledgeError:
                        Task.Run(AckAllErrors);
                        break;
                     case ECKMAN.ESB2PLCEvent.FSOpenReleased:
                        mLoadProgram?.Invoke();
                        break;

                     case ECKMAN.ESB2PLCEvent.FSClosePressed:
                        mPLCMessageReceived?.Invoke(EPLCMsg.FootPedalPressed);
                        break;
                     case ECKMAN.ESB2PLCEvent.BatteryModeActive:
                        AutoShutdownMgr.It.BatterModeEnabled();
                        break;
                  }
               }

               break;
            case ECKMAN.ESB1PLC.ToRAPgm:
               Info($"SB2 {(ECKMAN.ESB2PLC)sb2} ",false);
               // Here SB2 is the buffer id and index echoes mLastSentBufferIdx.
               OnPLCResponseForBuffer((EBufferID)sb2, index, data);
               break;
            case ECKMAN.ESB1PLC.System:
               Info($"SB2 {(ECKMAN.ESB2PLC)sb2} ",false);
               SendMessage((ECKMAN.ESB2PLC)sb2);
               break;
            default:
               Info($"SB2 {sb2} ",false);
               break;
         }
         Info($"Idx {index}");

         // Local function that reads the captured data array of the enclosing message.
         void SendMessage(ECKMAN.ESB2PLC esb2) {
            switch (esb2) {
               case ECKMAN.ESB2PLC.PLCVersion:
                  mVersionRecived = data;
                  RA.UIExec(() => mPLCMessageReceived?.Invoke(EPLCMsg.VersionReceived));
                  break;
               case ECKMAN.ESB2PLC.BootUp:
                  // Setting this enables heartbeat echo checks and PLC sends before the version
                  // and address blocks go out.
                  mPLCBootedUp = true;
                  var list = new List<byte>();
                  var b = Encoding.ASCII.GetBytes(RA.Version);
                  // The checks keep each part within its 30- or 10-byte field, so the RAVersion
                  // payload has a fixed layout.
                  if (b.Length > 30)
                     throw new MiddlewareCommException("RA version greater than 30 bytes");
                  list.AddRange(b.ToList(30));
                  b = Encoding.ASCII.GetBytes(2.27.ToS());
                  if (b.Length > 10)
                     throw new MiddlewareCommException("PLC version greter than 10 bytes");
                  list.AddRange(b.ToList(10));
                  SendPLCMsgUsingTask((byte)ECKMAN.ESB1PLC.System, (byte)ECKMAN.ESB2PLC.RAVersion, list.ToArray());
                  var slowdownDistances = new List<byte>();
                  // Builds 16 pairs of ushort (axis index, PositionPFieldAddr + index), 4 bytes
                  // each, 64 bytes in all. Example: i = 3 adds the bytes of 3, then the bytes of
                  // PositionPFieldAddr + 3.
                  for (ushort i = 0; i < 16; ++i) {
                     slowdownDistances.AddRange(BitConverter.GetBytes(i));
                     slowdownDistances.AddRange(BitConverter.GetBytes((ushort)(AxisAdr.PositionPFieldAddr + i)));
                  }
                  SendMsgUsingTask(ECKMAN.ESB0.Assignment, 0x0a, 0, slowdownDistances.ToArray());
                  
                  break;
            }
         }
      }

      void SendPLCMsgUsingTask(byte sb1, byte sb2, byte[] data) {
         // Fire-and-forget with index 0, so the driver callback is not blocked; the send result is
         // discarded.
         Task.Run(() => mComm.SendPLCMsg(sb1, sb2, 0, data));
      }

      void SendMsgUsingTask(ECKMAN.ESB0 sb0, byte sb1, byte sb2, byte[] data) {
         Task.Run(() => mComm.SendMsg(sb0, sb1, sb2, 0, data));
      }

      /// <summary>
      /// Progress for cfg files goes to the log. Other files are drawn only when logging to the
      /// console: each new file name prints "name - ", remembers the cursor there and starts a new
      /// line, and later updates overwrite that spot and then restore the cursor.
      /// </summary>
      void OnTransferMessage(string state, string fileName, double percent) {
         try {
            var dataFile = fileName.EndsWith("cfg");
            
            if (dataFile) {
               Info(state, false);
            } else {
               if (!RA.LogToConsole)
                  return;
               if (mLastPrgFileName.IsBlank() || mLastPrgFileName != fileName) {
                  mLastPrgFileName = fileName;
                  Console.Write(fileName + " - ");
                  (mConsoleLeft, mConsoleTop) = Console.GetCursorPosition();
                  Console.WriteLine();
               }
               int left;
               int top;
               (left, top) = Console.GetCursorPosition();
               Console.SetCursorPosition(mConsoleLeft, mConsoleTop);
               // Uses the ".00" format. Example: 42.5 prints "42.50" and 0.5 prints ".50".
               Console.WriteLine(Math.Round(percent, 2).ToString(".00", RA.InvariantCulture));
               Console.SetCursorPosition(left, top);
            }
         } catch (Exception ex) {
            RA.OutL(ex.Message);
         }
      }

      /// <summary>
      /// 0: no error has occured
      /// 1: warning
      /// 2: error
      /// 3: error to be paid attention to. this will be interpretted as an error in c++ dll
      /// </summary>
      void OnErrorMsg(int weight, string module, string msg, string info) {
         // Takes the digits between '@' and the next space as an axis ID. Example: "X@3 AXIS"
         // gives ID 3, and if an axis with ID 3 exists, its display name is merged with the
         // message. At least one character must lie between '@' and the space.
         string UpdateAxisName(string errMsg, string msgInfo) {
            /* From PLC Event.cln. Eckelmann has written a method that returns the axis in the
             * machine from the axis index */
            var updMsg = errMsg;
            var b = RUtils.Brake;
            Axis? stroke = null;
            /* Text is of the form something@26 AXIS UP */
            var at = msgInfo.IndexOf('@');
            if (at != -1) {
               var sp = msgInfo.IndexOf(' ', at);
               if (sp != -1 && sp > at + 1) {
                  /* +1 to get past the '@' */
                  var axisId = msgInfo.AsSpan(at + 1, sp - at - 1).ToInt();
                  stroke = b.Axes.FirstOrDefault(a => a.ID == axisId);
               }
            }
            if (stroke != null)
               updMsg = "_TXT_EITHER_OF_STROKE_OR_STROKE_GAUGE".X(stroke.DisplayName, errMsg);
            return updMsg;
         }
         
         try {
            var m = msg.Trim();
            // The message text is the lookup key for PLCMsg; trailing NUL characters are cut from
            // the info text.
            var inf = info.Trim().TrimEnd('\0');
            var errMsg = PLCMsg.GetErrorMessage(m);
            // Any positive weight is raised as Error; only weight 0 becomes a Warning.
            var isError = weight > 0;
            PLog.OutL(isError ? ELog.Error: ELog.Warning, "{1} {0} {2} {3}", m, weight, inf, errMsg);
            // The verbose form, which prefixes the message number, is used at log levels above 1
            // and for messages starting with "2.11.".
            if (MUtil.LogLevel > 1 || m.StartsWith("2.11.")) {
               /* In debug mode, print both english and local language text. But the PLC messages
                * are only in english */
               var localErr = UILib.Language != ELangCode.EN ? errMsg : inf;
               // localErr is the looked-up text in a non-English UI and the PLC's own info text
               // otherwise; when it is blank, the looked-up text is used instead.
               errMsg = UpdateAxisName(m + " " + (localErr.IsBlank() ? errMsg : localErr), inf);
            }
            else {
               errMsg = UpdateAxisName(errMsg, inf);
            }
            
            OnErrorRaised(new DataCommEventArgs(isError ? EMessage.Error : EMessage.Warning, errMsg, m));
         }
         catch (Exception ex) {
            // Exceptions are logged so the driver callback never sees them.
            PLog.OutL(ELog.Error, ex.Message);
         }
      }

      /// <summary>
      /// Makes the gateway ini exist and contain a UdpConn section named CNCName with the
      /// controller IP and the data folder. Errors are only printed, so Init goes on to the
      /// download either way.
      /// </summary>
      static void PreCheck() {
         string GetLocalIPAddress() {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            // Keeps only IPv4 addresses with the prefix in the filter; the result is used just for
            // the info line.
            var ips = host.AddressList.Where(v => v.AddressFamily == AddressFamily.InterNetwork).Select(w => w.ToString()).Where(x => x.StartsWith("192")).ToArray();

            if (!ips.Any()) {
               Info("No network adapters with internal network in the system!");
               return "";
            }

            return string.Join(", ", ips);
         }
         try {
            var commIniDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Eckelmann\MMIGTWAY\cfg");
            var commIni = Path.Combine(commIniDir, @"mmigtway.ini");
            
            /* Configuration file should have been copied during installation of NCRx */
            if (!File.Exists(commIni)) {
               Info("Configuration file not found for gateway. Creating one...");
               if (!Directory.Exists(commIniDir))
                  Directory.CreateDirectory(commIniDir);
               // The default ini is copied from the 32-bit system folder.
               File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "mmigtway.ini"), commIni);
            }

            /* Check the data folder is set properly */
            var newMMIGTWAY = new IniFile(commIni, @"UdpConn0");
            var toDP = 0;
            var connIdx = 0;
            // Scans UdpConn0, UdpConn1 and so on until an empty section or one named CNCName is
            // found. Example: if sections 0 and 1 have other names and 2 is empty, UdpConn2 is
            // used and toDP becomes 1.
            while (true) {
               var key = $"UdpConn{connIdx}";
               var section = newMMIGTWAY.GetSection(key);
               if (section.None() || (section.TryGetValue("Name", out var value) && value == CNCName)) {
                  newMMIGTWAY.Section = key;
                  if (section.None())
                     toDP++;
                  break;
               }
               connIdx++;
            }

            var save = false;
            var name = newMMIGTWAY.GetS("Name");
            if (name != CNCName) {
               Info("Name is not set to " + CNCName + ". Setting it...");
               newMMIGTWAY.Set("Name", CNCName);
               save = true;
            }
            if (!IPAddress.TryParse(MUtil.ControllerIP, out var ipMid)) {
               Info("IP Address is not valid in middleware");
               // An invalid middleware IP falls back to a fixed default address.
               ipMid = IPAddress.Parse("192.168.100.100");
            }

            if (!IPAddress.TryParse(newMMIGTWAY.GetS("Param"), out var ip) || !ip.Equals(ipMid)) {
               Info("IP address is missing or not matching. Changing it...");
               newMMIGTWAY.Set("Param", ipMid.ToString());
               save = true;
            }
            var dataFolderInMMIGTWAY = newMMIGTWAY.GetS("PcDir");
            // Folders are compared case-insensitively, so a difference only in case does not
            // trigger a rewrite.
            if (dataFolderInMMIGTWAY.ToUpperInvariant() != RALib.DataFolder.ToUpperInvariant()) {
               Info("Data directory is missing or not matching. Changing it...");
               newMMIGTWAY.Set("PcDir", RALib.DataFolder);
               dataFolderInMMIGTWAY = RALib.DataFolder;
               save = true;
            }
            Info("Data dir is " + dataFolderInMMIGTWAY);
            Info($"IP addr is {ipMid}");
            Info("Local IP addr is " + GetLocalIPAddress());
            if (save) {
               // A new section has no Name, so save is always set for it and the UdpConns count in
               // Connections is raised by toDP.
               if (toDP > 0) {
                  newMMIGTWAY.Section = "Connections";
                  newMMIGTWAY.Set("UdpConns", newMMIGTWAY.GetN("UdpConns") + toDP);
               }
               // Only when something changed is the ini object disposed and the first process
               // named mmigtway killed.
               newMMIGTWAY.Dispose();
               var gwP = Process.GetProcessesByName("mmigtway");
               if (gwP.Length > 0)
                  gwP[0].Kill();
            }
         }
         catch (Exception ex) {
            Info("Error while checking configuration files");
            if (ex.StackTrace != null)
               Info(ex.StackTrace);
         }
      }

      static void CleanUp() {
         try {
            // File.Delete does not throw for missing files; other failures, such as a locked log,
            // are printed.
            File.Delete(RA.DataFile("errorlog.txt"));
            File.Delete(RA.DataFile("ncrx.log"));
         } catch (Exception ex) {
            RA.OutL(ex.Message);
         }
      }

      /// <summary>
      /// Writes at Info level; passing false lets progress dots and stars build up on one line.
      /// </summary>
      static void Info(string message, bool newLine=true) {
         if (newLine)
            PLog.OutL(ELog.Info, message);
         else
            PLog.Out(ELog.Info, message);
      }
   }

}
