/*
 * Drives the PLC side of the press brake through DataComm by writing output bits and bytes and
 * reading status bits at fixed addresses. Start hooks DataComm error, hint and message events onto
 * this class's events, writes startup settings and starts a 100 ms timer. Each timer tick tracks
 * pump on/off, adds elapsed machine and pump time to static tick counters, raises
 * ControlStateChanged on start-button edges, and refreshes axis and brake caches. Trigger pulses
 * an output and waits for a feedback bit before clearing it. Start must run before Pause, Resume,
 * LockScreen or any trigger, because those use mComm, which only Start assigns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace RightAngle;

[PStatic]
internal class PLCMachine : IRTMachine
{
  #region Safety Automation variables
  /// <summary>
  /// Address and bit-position pairs used with DataComm reads and writes; a "Pos" constant is the
  /// bit index within the byte at the matching address.
  /// </summary>
  internal const int PunchClampFeedback = 3313;
  internal const int PunchClampFeedbackPos = 6;
  internal const int DieClampFeedback = 3313;
  internal const int DieClampFeedbackPos = 7;
  internal const int ColdModeFeedback = 3312;
  internal const int ColdModeFeedbackPos = 3;
  internal const int PunchClamp = 3747;
  internal const int PunchClampInputFeedback = 3321;
  internal const int PunchClampInputFeedbackPos = 3;
  internal const int PunchUnClamp = 3748;
  internal const int PunchUnClampInputFeedback = 3321;
  internal const int PunchUnClampInputFeedbackPos = 4;
  internal const int DieClamp = 3749;
  internal const int DieClampInputFeedback = 3321;
  internal const int DieClampInputFeedbackPos = 5;
  internal const int DieUnClamp = 3750;
  internal const int DieUnClampInputFeedback = 3321;
  internal const int DieUnClampInputFeedbackPos = 6;
  internal const int Light = 3746;
  internal const int EPB = 3745;
  internal const int EPBONAddr = 3312;
  internal const int EPBONPos = 1;
  internal const int OilLubricationAddr = 3732;
  internal const int FDC = 3754;
  internal const int FDCONAddr = 3312;
  internal const int FDCONPos = 5;
  internal const int LightFeedback = 3312;
  internal const int LightFeedbackPos = 2;
  internal const int ReleaseForce = 3752;
  internal const int ReleaseForceInputFeedback = 3315;
  internal const int ReleaseForceInputFeedbackPos = 6;
  internal const int ColdModeWrite = 3751;
  internal const int SafetyDoorWrite = 3715;

  /// <summary>
  /// Total machine-on time in TimeSpan ticks, built up by UpdateTime.
  /// </summary>
  [PStatic]
  internal static long sMachineONTime;
  /// <summary>
  /// Total pump-on time in TimeSpan ticks, built up by UpdatePumpTime only while mIsPumpON is true.
  /// </summary>
  [PStatic]
  internal static long sPumpONTime;
  /// <summary>
  /// Last pump state seen by OnElapsed; used to detect off-to-on edges so mPumpStartTime is reset
  /// once per pump start.
  /// </summary>
  private bool mIsPumpON;
  #endregion

  #region IRTMachine Implementaion

  public event Action<EMessage, string, string>? ErrorMessageReceived;
  public event Action<(EMessage, string)[]>? HintMessagesReceived;
  public event Action<EPLCMsg>? OnPLCMesssageReceived;
  public bool IsInStopMode => DataComm.It.ReadStatus(StatusAdr.StopButton, StatusAdr.StopButtonPos);
  public bool IsInStartMode => DataComm.It.ReadStatus(StatusAdr.StartButton, StatusAdr.StartButtonPos);
  public bool IsStopPressed => IsInStopMode;

  private DataComm? mComm;

  /// <summary>
  /// Nullable so that the first assignment always differs from the stored value and reaches the PLC
  /// write.
  /// </summary>
  private bool? mSideDoorEnable;
  public bool SideDoorEnable
  {
    set
    {
      // A repeated value is skipped without any write.
      if (mSideDoorEnable == value)
      {
        return;
      }

      mSideDoorEnable = value;
      // The value is stored even when communication is not yet initialized, but it is written to
      // the PLC only when it is.
      if (HomePage.IsCommInitialized)
      {
        _ = DataComm.It.WriteBool(SafetyDoorWrite, mSideDoorEnable.GetValueOrDefault());
      }
    }
  }
  public bool BulbON { set => DataComm.It.WriteBool(Light, value); }
  public bool TandemON { get => DataComm.It.ReadBoolFromByte(StatusAdr.TandemON, StatusAdr.TandemONPos); set => DataComm.It.WriteBool(SettingsAdr.SwitchONTandem, value); }
  public ELSStation FootPedal
  {
    set
    {
      // Maps the station to the byte the PLC expects: Station2 gives 2, Station1and2 gives 3, and
      // every other value, Station1 included, gives 1.
      var data = value switch
      {
        ELSStation.Station2 => (byte)2,
        ELSStation.Station1and2 => (byte)3,
        _ => (byte)1,
      };
      _ = DataComm.It.WriteByte(SettingsAdr.FootPedalSelect, data);
    }
  }
  public bool IsBulbON => DataComm.It.ReadStatus(LightFeedback, LightFeedbackPos);
  public bool EPBON { set => DataComm.It.WriteBool(EPB, value); }
  public bool IsEPBON => DataComm.It.ReadStatus(EPBONAddr, EPBONPos);
  public bool FDCON { set => DataComm.It.WriteBool(FDC, value); }
  public bool IsFDCON => DataComm.It.ReadStatus(FDCONAddr, FDCONPos);

  public bool ClampPunch
  {
    set
    {
      // Each direction is triggered only when the feedback bit shows the punch is not already in
      // the requested state, so repeated sets do not pulse the output again.
      if (value)
      {
        if (IsPunchClamped)
        {
          return;
        }

        Trigger(PunchClamp, PunchClampInputFeedback, PunchClampInputFeedbackPos);
      }
      else
      {
        if (!IsPunchClamped)
        {
          return;
        }

        Trigger(PunchUnClamp, PunchUnClampInputFeedback, PunchUnClampInputFeedbackPos);
      }
    }
  }

  public bool IsPunchClamped => DataComm.It.ReadStatus(PunchClampFeedback, PunchClampFeedbackPos);

  public bool ClampDie
  {
    set
    {
      // Same guard as ClampPunch: no pulse when the die is already clamped or unclamped as
      // requested.
      if (value)
      {
        if (IsDieClamped)
        {
          return;
        }

        Trigger(DieClamp, DieClampInputFeedback, DieClampInputFeedbackPos);
      }
      else
      {
        if (!IsDieClamped)
        {
          return;
        }

        Trigger(DieUnClamp, DieUnClampInputFeedback, DieUnClampInputFeedbackPos);
      }
    }
  }
  public bool IsDieClamped => DataComm.It.ReadStatus(DieClampFeedback, DieClampFeedbackPos);
  public bool ColdModeON { set => DataComm.It.WriteBool(ColdModeWrite, value); }
  public bool IsInColdModeCached => mIsInColdModeCached;
  private bool mIsInColdModeCached;

  public bool IsTraceActiveCached
  {
    get => mIsTraceActiveCached; set
    {
      if (mIsTraceActiveCached == value)
      {
        return;
      }

      // TraceCompleted fires only on a true-to-false change; the early return above stops repeated
      // false values from raising it again.
      if (!value)
      {
        TraceCompleted?.Invoke();
      }

      mIsTraceActiveCached = value;
    }
  }
  private bool mIsTraceActiveCached;

  public bool IsInRobotModeCached => mIsRobotModeCached;
  private bool mIsRobotModeCached;
  private bool mIsInStartModeBefore;
  public event Action<bool>? ControlStateChanged;
  public event Action? TraceCompleted;
  #endregion

  #region Public methods
  /// <summary>
  /// Reset error message for work
  /// </summary>
  public void ResetErrorMessage()
  {
    MessageDisplay.ClearMessage();
    DataComm.It.SafetyComm.ClearMessage();
    MsgDisplay.ClearMessage();
  }

  /// <summary>
  /// Returns an empty string on success, or the exception text with a localized failure message
  /// when startup throws, after switching to demo mode and reinitializing DataComm.
  /// </summary>
  public string Start()
  {
    string msg = "";
    try
    {
      DataComm.ErrorRaised += RaiseError;
      var s = DataComm.It;
      s.HintsChanged += (_, e) => HintMessagesReceived?.Invoke(e.Hints);
      s.MessageRecieved += e => OnPLCMesssageReceived?.Invoke(e);
      // Any exception from the subscriptions or Reload lands in the catch below; the timer is
      // started in both cases.
      Reload();
    }
    catch (Exception ex)
    {
      RA.OutL(ex.StackTrace);
      MUtil.DemoMode = true;
      _ = DataComm.It.Init();
      msg = $"{ex.Message}.\r\n{App.Msg(eMsg.AppAppInitCommInitFailed)}";
    }

    mTimer.Elapsed += OnElapsed;
    mTimer.Start();
    mStartTime = DateTime.Now;
    // mComm is set only here, so Pause, Resume, LockScreen and both trigger methods need Start to
    // have run first.
    mComm = DataComm.It;
    return msg;
  }

  private void RaiseError(object? a, DataCommEventArgs e) => ErrorMessageReceived?.Invoke(e.Type, e.Message, e.ID);

  /// <summary>
  /// Reload all the parameters - From the same config should not reload
  /// </summary>
  public void Reload()
  {
    var comm = DataComm.It;
    BulbON = true;
    FootPedal = ELSStation.Station1;
    EPBON = true;
    // Fixed trace settings written on every start or reload.
    _ = comm.WriteShort(TraceAdr.TotalTime, 10);
    _ = comm.WriteShort(TraceAdr.SampleTime, 5);
  }

  /// <summary>
  /// Pause 
  /// </summary>
  public void Pause()
  {
    // Pause, Resume and LockScreen all write to the same StopMode byte with values 1, 0 and 2.
    _ = mComm!.WriteByte(SettingsAdr.StopMode, 1);
  }

  /// <summary>
  /// Resume
  /// </summary>
  public void Resume()
  {
    _ = mComm!.WriteByte(SettingsAdr.StopMode, 0);
  }

  /// <summary>
  /// Lock
  /// </summary>
  public void LockScreen()
  {
    _ = mComm!.WriteByte(SettingsAdr.StopMode, 2);
  }

  /// <summary>
  /// Pulses the output high for about 200 ms without checking any feedback.
  /// </summary>
  public void TriggerWithoutFeedback(int address)
  {
    _ = mComm!.WriteBool(address, true);
    _ = Task.Delay(200).ContinueWith(_ => mComm!.WriteBool(address, false));
  }

  /// <summary>
  /// Trigger PLC to PLC
  /// </summary>
  /// <param name="address"></param>
  /// <param name="status"></param>
  /// <param name="bitPos"></param>
  public void Trigger(int address, int status, int bitPos, bool defaultHigh = false, Action? completed = null)
  {
    // Sets the output at once; the continuation below runs after 200 ms on a pool thread, so the
    // method returns before the pulse ends.
    _ = mComm!.WriteBool(address, true);

    _ = Task.Delay(200).ContinueWith(_ =>
    {
      DateTime stated_at = DateTime.Now;
      bool canShowWarning = false;
      // A status address of 0 skips polling, leaving a plain 200 ms pulse.
      if (status != 0)
      {
        while (true)
        {
          var elapsedSeconds = (DateTime.Now - stated_at).TotalSeconds;

          // Logs a single warning once waiting passes 1.5 s; canShowWarning blocks repeats.
          if (!canShowWarning && elapsedSeconds > 1.5)
          {
            PLog.OutL(ELog.Warning, $"Trigger for {address} - {elapsedSeconds} s");
            canShowWarning = true;
          }

          // Gives up after 4 s; the output is still cleared and completed still runs.
          if (elapsedSeconds > 4)
          {
            PLog.OutL(ELog.Warning, $"PLC no response for trigger in {address}");
            break;
          }
          else if ((mComm!.ReadByte(status) & (1 << bitPos)) > 0 && !defaultHigh ||
               (mComm.ReadByte(status) & (1 << bitPos)) == 0 && defaultHigh)
          {
            break;
          }

          Thread.Sleep(MLib.Default.Timing.CommUpdateTime);
        }
      }

      // Runs on every path out of the loop, so the output never stays high and completed always
      // fires.
      mComm!.WriteBool(address, false);
      completed?.Invoke();
    }
    );
  }

  /// <summary>
  /// mCycleStopLock and mInCycleStop together allow only one stop trigger to run at a time.
  /// </summary>
  readonly object mCycleStopLock = new();
  bool mInCycleStop = false;
  /// <summary>
  /// To Trigger shut down
  /// </summary>
  public void CycleStop()
  {
    // Nothing is sent when the stop feedback already shows stop mode.
    if (IsInStopMode)
    {
      return;
    }

    _ = Task.Run(CycleStopImp);
  }

  /// <summary>
  /// Cycle stop implementation
  /// </summary>
  private void CycleStopImp()
  {
    lock (mCycleStopLock)
    {
      // The lock is released as soon as Trigger returns, which is before the pulse ends, so this
      // flag is what blocks a second stop until the completed callback clears it up to about 4.2 s
      // later.
      if (mInCycleStop)
      {
        return;
      }

      mInCycleStop = true;
      Trigger(SettingsAdr.StopMode, StatusAdr.StopButton, StatusAdr.StopButtonPos, false, () => mInCycleStop = false);
    }
  }

  public void Stop()
  {
    // Unhooks the error handler and halts the timer before stopping DataComm, then records the
    // last stretch of on-time.
    DataComm.ErrorRaised -= RaiseError;
    mTimer.Elapsed -= OnElapsed;
    mTimer.Stop();
    DataComm.It.Stop();
    UpdateTime();
  }

  public void UpdateTime()
  {
    // Adds the time since the last call and restarts the interval; for example 100 ms between
    // ticks adds 1,000,000 ticks.
    sMachineONTime = new TimeSpan(sMachineONTime).Add(DateTime.Now - mStartTime).Ticks;
    mStartTime = DateTime.Now;
    UpdatePumpTime();
  }

  public void DecompressForce()
  {
    Trigger(ReleaseForce, ReleaseForceInputFeedback, ReleaseForceInputFeedbackPos);
  }

  public void LubricateWithOil()
  {
    TriggerWithoutFeedback(OilLubricationAddr);
  }

  public bool SendRamSlowDownPosition(float slowdownPosition)
  {
    var datas = mComm!.SendRamSlowDownPosition(slowdownPosition);
    return datas == ECommResult.Success;
  }
  #endregion

  #region Helper methods

  /// <summary>
  /// Update the caches when done
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void OnElapsed(object? sender, ElapsedEventArgs e)
  {
    // The timer is disabled while this handler runs, so a slow PLC read cannot cause overlapping
    // ticks; it is re-enabled after a 10 ms pause.
    mTimer.Enabled = false;
    try
    {
      var brake = RUtils.Brake;
      if (brake != null)
      {
        // Only the off-to-on edge resets mPumpStartTime; the on-to-off edge just clears the flag,
        // so pump time stops building up.
        if (brake.RTBrake.IsPumpON && !mIsPumpON)
        {
          mIsPumpON = true;
          mPumpStartTime = DateTime.Now;
        }

        if (!brake.RTBrake.IsPumpON && mIsPumpON)
        {
          mIsPumpON = false;
        }

        UpdateTime();

        // Check for start state change
        var isInStartMode = IsInStartMode;
        // The XOR is true only when the start state differs from the previous tick, so the event
        // fires on edges and not on every tick.
        if (isInStartMode ^ mIsInStartModeBefore)
        {
          ControlStateChanged?.Invoke(isInStartMode);
        }

        mIsInStartModeBefore = isInStartMode;

        // Cache position
        brake.Axes.ForEach(a => a.RTAxis.CachePosition());

        // The brake, trace, cold-mode and robot-mode caches are refreshed only when Address.It is
        // set.
        if (Address.It != null)
        {
          // ServiceMode decides whether the brake also caches the foot pedals and the status
          // message.
          brake.RTBrake.Cache(Parameters.ServiceMode);
          IsTraceActiveCached = Parameters.DisplayTrace && IsTraceActive;
          mIsInColdModeCached = IsInColdMode;
          mIsRobotModeCached = IsInRobotMode;
        }
      }
    }
    catch (Exception ex)
    {
      // Exceptions are only logged so that the timer is still re-enabled below.
      RA.OutL(ex.Message);
    }

    Thread.Sleep(10);
    mTimer.Enabled = true;
  }
  #endregion

  /// <summary>
  /// Interval in milliseconds; the handler re-arms it by hand after each tick.
  /// </summary>
  readonly System.Timers.Timer mTimer = new() { Interval = 100 };
  DateTime mStartTime = DateTime.Now;
  DateTime mPumpStartTime = DateTime.Now;
  #region private properties
  private void UpdatePumpTime()
  {
    // Pump time is added only while the pump is known to be on.
    if (!mIsPumpON)
    {
      return;
    }

    sPumpONTime = new TimeSpan(sPumpONTime).Add(DateTime.Now - mPumpStartTime).Ticks;
    mPumpStartTime = DateTime.Now;
  }

  /// <summary>
  /// Indicates if the brake is in cold mode.
  /// </summary>
  private static bool IsInColdMode => DataComm.It.ReadStatus(ColdModeFeedback, ColdModeFeedbackPos);

  /// <summary>
  /// Indicates if the trace is active.
  /// </summary>
  private static bool IsTraceActive => DataComm.It.ReadStatus(TraceAdr.Status, TraceAdr.StatusPos);

  /// <summary>
  /// Indicates if the brake is in robot mode.
  /// </summary>
  private static bool IsInRobotMode => DataComm.It.ReadBoolFromByte(StatusAdr.RobotModeFeedback, StatusAdr.RobotModeFeedbackPos);
  #endregion
}
