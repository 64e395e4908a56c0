/*
 * Holds the loaded bend program and the current bend, step and repeat indexes in static state,
 * turns steps into cycle data and sends it through BufferManager on background tasks. Every send
 * starts with Cancel, which cancels the previous token source and returns a new one, so starting
 * any new jog, step load or abort cancels the operation before it. Load resets the indexes and
 * passes job data to the safety link. LoadBendStep stores the indexes and starts LoadPgm, which
 * raises StepStarted, sends the step and, on success, raises StepCompleted and counts the stroke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RightAngle;

[PStatic]
/// <summary>
/// Cycle data creator
/// </summary>
internal class PgmManager
{
  static readonly object sCancelObj = new();

  /// <summary>
  /// Bend Info
  /// </summary>
  public static IBendStepInfo BendInfo => LoadedStep;

  /// <summary>
  /// Currently loaded step
  /// </summary>
  public static MBendStep? LoadedStep => sPgm == null || sBendNo > sPgm.Count - 1 ? null : sPgm.GetBendStep(sBendNo, sStepNo, sRepeatNo, false);

  /// <summary>
  /// Currently active program
  /// </summary>
  public static MBendPgm? LoadedPgm => sPgm;

  /// <summary>
  /// To abort current program
  /// </summary>
  public static void AbortCurrentPgm()
  {
    // The new token is used both for the send and for Task.Run, so a later Cancel made before the
    // task starts skips the abort.
    var cts = Cancel();
    _ = Task.Run(() =>
    {
      var mode = RUtils.Brake.RTBrake.Mode;
      // JogBeforeHome mode needs its own abort type; every other mode sends the plain
      // ProgramAbort.
      var type = mode == EOpMode.JogBeforeHome
          ? ESendType.ProgramAbortBeforeHome
          : ESendType.ProgramAbort;
      _ = BufferManager.SendData(type, sEmptyData, null, mode, cts.Token, out var _);
    }, cts.Token);
  }

  /// <summary>
  /// Cancel current operation
  /// </summary>
  public static CancellationTokenSource Cancel()
  {
    // The lock makes cancel-and-replace one step, so two callers cannot both keep a live source;
    // the returned token is cancelled by the next call.
    lock (sCancelObj)
    {
      sCTS?.Cancel();
      sCTS = new CancellationTokenSource();
      return sCTS;
    }
  }

  /// <summary>
  /// Shared empty list used as the payload for abort sends.
  /// </summary>
  static readonly List<CycleData> sEmptyData = [];
  static CancellationTokenSource? sCTS;
  [PStatic]
  internal static int sStrokeCount;

  /// <summary>
  /// To Jog axis to required position
  /// </summary>
  public static void Jog(Axis[] axes, double position) =>
      Jog(axes, EJogFunc.Plus, EHWDelta.Zero, position);

  /// <summary>
  /// To Jog axis incremently
  /// </summary>
  public static void IncrementalJog(Axis[] axes, EJogFunc func, EHWDelta res) =>
      Jog(axes, func, res, double.NaN);

  /// <summary>
  /// To Jog axis to required position
  /// </summary>
  public static void Jog(IList<Axis> axes, EJogFunc func, EHWDelta res, double position)
  {
    var mode = RUtils.Brake.RTBrake.Mode;
    var data = JogCDC.Create(axes, func, res, position, mode);
    // When JogCDC gives no data, the running program is aborted instead of sending a jog.
    if (data == null)
    {
      AbortCurrentPgm();
      return;
    }
    // Only Manual and JogBeforeHome have jog send types; any other mode sends a Dummy.
    var type = mode switch
    {
      EOpMode.Manual => ESendType.Jog,
      EOpMode.JogBeforeHome => ESendType.JogBeforeHome,
      _ => ESendType.Dummy,
    };
    SendCycleData(type, [data]);
  }

  /// <summary>
  /// Bring backgauge to front to find material position
  /// </summary>
  public static void BringBGToFrontForZPosition()
  {
    if (sPgm == null)
    {
      return;
    }

    var step = sPgm.GetBendStep(sBendNo, sStepNo, sRepeatNo, false);
    var data = JogCDC.CreateManualZPos(step);
    SendCycleData(ESendType.Jog, data);
  }

  #region Load and Cache data
  /// <summary>
  /// Load bend program
  /// </summary>
  public static void Load(MBendPgm pgm)
  {
    // The indexes are reset to the first bend and step with repeat 1; nothing is sent to the drive
    // here beyond the job data.
    sPgm = pgm;
    sBendNo = 0;
    sStepNo = 0;
    sRepeatNo = 1;
    var cts = Cancel();
    DataComm.It.SafetyComm.LoadJobData(pgm, cts.Token);
  }

  /// <summary>
  /// Load bend step
  /// </summary>
  public static void LoadBendStep(int bendNo, int stepNo, int repeatNo)
  {
    sBendNo = bendNo;
    sStepNo = stepNo;
    sRepeatNo = repeatNo;
    LoadCurrentStep();
  }

  static MBendPgm? sPgm;
  static string sLastLoggedPgm = "";
  static int sBendNo;
  static int sStepNo;
  static int sRepeatNo = 1;

  /// <summary>
  /// LoadCurrent Step instruction
  /// </summary>
  static void LoadCurrentStep()
  {
    // No need when no pgm is loaded
    if (sPgm == null)
    {
      return;
    }

    var mode = RUtils.Brake.RTBrake.Mode;
    if (mode == EOpMode.Program)
    {
      RA.OutL("Machine is in program mode");
      return;
    }
    // The task is built before the start check so that the check and the start happen under the
    // same lock Cancel uses; a Cancel between the two calls leaves the task unstarted.
    var src = Cancel();
    var loadTask = new Task(LoadPgm, src, src.Token);
    lock (sCancelObj)
    {
      if (!src.IsCancellationRequested)
      {
        loadTask.Start();
      }
    }
  }

  static readonly object sCreatePgmObj = new();

  static void LoadPgm(object? src)
  {
    try
    {
      // The token source comes in as the task state, so a wrong type or an unloaded program ends
      // the load quietly.
      if (src is not CancellationTokenSource cts || null == sPgm) { return; }

      var name = sPgm.BendPgm.FileName;
      // The file name is logged only when it differs from the last one logged, so reloading steps
      // of one program logs it once.
      if (!name.IsBlank() && !name.EqualsIC(sLastLoggedPgm))
      {
        sLastLoggedPgm = name;
        PLog.OutL(ELog.Info, name);
      }

      var brake = RUtils.Brake.RTBrake;
      var mode = brake.Mode;
      var step = sPgm.GetBendStep(sBendNo, sStepNo, sRepeatNo, false);
      var (data, nextStepMsg) = GetCycleData(step, mode, out Tuple<ELog, string>[] messages);
      // The first error-level message is raised and the program aborted; warnings and info do not
      // stop the send.
      if (messages.Any(a => a.Item1 == ELog.Error))
      {
        RaiseError(messages.First(a => a.Item1 == ELog.Error).Item2);
        AbortCurrentPgm();
        return;
      }

      // Steps marked as skipped in Auto mode are sent as Dummy and are not counted as strokes.
      ESendType type = (step.IsSkippedInAuto && mode == EOpMode.Auto)
          ? ESendType.Dummy
          : ESendType.BendCycle;

      brake.TriggerStepStarted(step.StepNo, nextStepMsg);
      var result = BufferManager.SendData(type, data, step, mode, cts.Token, out string error);
      switch (result)
      {
        case EBufferResult.Cancelled:
          PLog.OutL(ELog.CycleData, "Sending data cancelled for {0}", type);
          break;
        case EBufferResult.Error:
          RaiseError(error);
          AbortCurrentPgm();
          break;
        case EBufferResult.Sucesss:
          brake.TriggerStepCompleted();
          if (type == ESendType.BendCycle)
          {
            sStrokeCount++;
          }

          break;
      }
    }
    catch (Exception ex)
    {
      // Exceptions are raised to the home page as errors but do not abort the program.
      RaiseError(ex.Message);
      if (null != ex.StackTrace)
      {
        PLog.OutL(ELog.Error, ex.StackTrace);
      }
    }
  }

  private static void RaiseError(string message)
  {
    PLog.OutL(ELog.Error, message);
    HomePage.RaiseError(EMessage.Error, message, "");
  }

  /// <summary>
  /// Get Cycle data for the bend step
  /// </summary>
  public static (List<CycleData>, string) GetCycleData(MBendStep step, EOpMode mode, out Tuple<ELog, string>[] errors)
  {
    lock (sCreatePgmObj)
    {
      // The lock makes cycle data generation run one at a time across the load task and any other
      // caller.
      return CycleDataCreator.GenerateCycleDataCreator(step, mode).CreateCycleData(out errors);
    }
  }

  /// <summary>
  /// Send cyclde data
  /// </summary>
  private static void SendCycleData(ESendType type, List<CycleData> data)
  {
    var src = Cancel();
    _ = Task.Run(() =>
    {
      var mode = RUtils.Brake.RTBrake.Mode;
      var res = BufferManager.SendData(type, data, null, mode, src.Token, out var err);
      // Unlike LoadPgm, jog and Z-position sends only log failures; nothing is raised and no abort
      // follows.
      if (res == EBufferResult.Cancelled)
      {
        PLog.OutL(ELog.CycleData, "Sending data cancelled for {0}", type);
      }
      else if (res == EBufferResult.Error)
      {
        PLog.OutL(ELog.Error, err);
      }
    });
  }
  #endregion
}
