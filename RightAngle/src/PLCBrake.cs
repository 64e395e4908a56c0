using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RightAngle;
public class PLCBrake : IRTBrake
{
  #region Properties and Fields
  EOpMode mMode;
  readonly DataComm mComm;
  static int sCacheNo;
  public bool IsInError
  {
    get
    {
      // Bits 2 and 3 of this status byte both count as an error; e.g. 0x08 or 0x04 gives true,
      // 0x02 gives false.
      var status = mComm.ReadByte(3319);
      return (status & 8) > 0 || (status & 4) > 0;
    }
  }
  public bool IsPumpON => DataComm.It.ReadStatus(StatusAdr.PumpONFB, StatusAdr.PumpONFBPos);
  /// <summary>
  /// The input is inverted: the bit is high while the stop is not pressed.
  /// </summary>
  public bool IsEmergencyStopPressed => !DataComm.It.ReadStatus(StatusAdr.EmergencyStopAddr, StatusAdr.EmergencyStopPos);
  public bool IsRamTilted => DataComm.It.ReadStatus(StatusAdr.RamTiltedAddr, StatusAdr.RamTiltedPos);
  /// <summary>
  /// Dummy axes count as referenced, so only real axes have to be homed.
  /// </summary>
  public bool IsMachineReferenced => RUtils.Brake.Axes.All(a => a.Dummy || a.RTAxis.GetStatus(EAxisStatus.Homed));
  public bool IsMachineReady => DataComm.It.ReadStatus(3319, 1);
  public EOpMode Mode
  {
    get => mMode; set
    {
      // The PLC is written before the local mode changes, so listeners in ModeChanged still see
      // the old Mode.
      _ = mComm.WriteByte(SettingsAdr.OperatingMode, (byte)value);
      BUtils.ModeChanged(value);
      mMode = value;
    }
  }

  double mTonnage = 5;
  public double Tonnage { get => mTonnage; set => mTonnage = value; }
  public double TonnageCached => mTonnageCached;
  double mTonnageCached;
  public double CrownAimCached => mCrownAimCached;
  double mCrownAimCached;

  /// <summary>
  /// Foot pedal state for the mode setting need not wait untill full down
  /// </summary>
  public bool FootPedalUp => mFootPedalUp;
  bool mFootPedalUp;

  /// <summary>
  /// This is for manual and AHS mode to start the cycle
  /// </summary>
  public bool FootPedalDown => mFootPedalDown;
  bool mFootPedalDown;

  /// <summary>
  /// Instruction message from PLC for operator
  /// </summary>
  public string StatusMsg => mStatusMsg;
  string mStatusMsg;

  /// <summary>
  /// Enable mode selection
  /// </summary>
  public bool CanOpModeChange => mComm.ReadBoolFromByte(StatusAdr.ChangeOpMode, StatusAdr.ChangeOpModePos);

  public IRTEventManager RTEventManager => EventManager.It;

  /// <summary>
  /// Hardware resolution for jogging
  /// </summary>
  public EHWDelta HWResolution { set => _ = mComm.WriteByte(SettingsAdr.HWResolution, (byte)value); }

  /// <summary>
  /// Bend operation calculator
  /// </summary>
  public IBendOpCalc BendOpCalc => mBendOpCalc ??= new SyvebexBendOpCalc(RUtils.Brake.MachineModel, RUtils.Brake.CwnModel);
  IBendOpCalc? mBendOpCalc;

  /// <summary>
  /// Robot is handling the part
  /// </summary>
  public bool IsRobotHandlingPart => mComm.ReadStatus(3324, 0);
  #endregion

  /// <summary>
  /// To create the communication manager
  /// </summary>
  internal PLCBrake() => mComm = DataComm.It;

  /// <summary>
  /// Bend step info
  /// </summary>
  public IBendStepInfo BendStepInfo => PgmManager.BendInfo;

  /// <summary>
  /// To load bend program
  /// </summary>
  public void LoadBendProgram(BendProgram pgm) => PgmManager.Load(new MBendPgm(pgm));

  /// <summary>
  /// To abort current bend step
  /// </summary>
  public void AbortCurrentBendStep() => PgmManager.AbortCurrentPgm();

  /// <summary>
  /// Load and validate inputbending data to the drive
  /// </summary>
  /// <param name="bendNo"></param>
  /// <param name="stepNo"></param>
  public void LoadBendStep(int bendNo, int stepNo, int repeatNo) => PgmManager.LoadBendStep(bendNo, stepNo, repeatNo);

  /// <summary>
  /// Angle compensation in air bend (correction values)
  /// </summary>
  public void AngleCorrect(params double[] values) => PgmManager.LoadedStep.AngleCorrect(values);

  #region Message from RT Core and PLC
  /// <summary>
  /// Trigger step complteted event - Create driver events
  /// </summary>
  public void TriggerStepCompleted()
  {
    // Handlers run before the safety bend message is cleared.
    StepCompleted?.Invoke();
    DataComm.It.SafetyComm.ClearBendCycleMessage();
  }

  public event Action? StepCompleted;

  /// <summary>
  /// Trigger step started event - Create driver events
  /// </summary>
  public void TriggerStepStarted(int bendNo, string msg) => StepStarted?.Invoke(bendNo, msg);

  public event Action<int, string>? StepStarted;
  #endregion

  /// <summary>
  /// To find foot position
  /// </summary>
  public void CacheFootPosition(bool up, bool down)
  {
    mFootPedalDown = down;
    mFootPedalUp = up;
  }

  /// <summary>
  /// Cache from brake
  /// </summary>
  public void Cache(bool all)
  {
    var comm = DataComm.It;
    mCrownAimCached = comm.ReadFloat(InfoAdr.Crown);
    // The pressure reading is converted and doubled to give the cached tonnage.
    mTonnageCached = PressBrake.FromPressure(comm.ReadFloat(InfoAdr.Tonnage)) * 2;

    if (all)
    {
      mFootPedalDown = comm.ReadStatus(StatusAdr.FootPedalClose, StatusAdr.FootPedalClosePos);
      mFootPedalUp = comm.ReadStatus(StatusAdr.FootPedalOpen, StatusAdr.FootPedalOpenPos);

      // The status text is re-read only every fifth full cache to limit PLC reads; the first call
      // reads it as sCacheNo starts at 0.
      if (sCacheNo % 5 == 0)
      {
        // The byte at 3528 holds the text length and the characters follow it; e.g. length 3 reads
        // 3529 to 3531.
        var len = comm.ReadByte(InfoAdr.StatusStart);
        List<byte> data = new(7);
        for (int i = 1; i <= len; i++)
        {
          data.Add(comm.ReadByte(InfoAdr.StatusStart + i));
        }

        mStatusMsg = Encoding.ASCII.GetString(data.ToArray());
        sCacheNo = 0;
      }

      sCacheNo++;
    }
  }

  #region Driver functions
  /// <summary>
  /// To Jog axis
  /// </summary>
  public void Jog(Axis[] axes, EJogFunc function) => PgmManager.Jog(axes, function, EHWDelta.Zero, double.NaN);

  /// <summary>
  /// To Jog axis to required position
  /// </summary>
  public void Jog(Axis[] axes, double position) => PgmManager.Jog(axes, position);

  /// <summary>
  /// To Jog axis incremently
  /// </summary>
  public void IncrementalJog(Axis[] axes, EJogFunc func, EHWDelta res) => PgmManager.IncrementalJog(axes, func, res);

  /// <summary>
  /// To Jog to backgauge to front and set wait for manual z position
  /// </summary>
  public void JogToFrontToPosZ() => PgmManager.BringBGToFrontForZPosition();

  /// <summary>
  /// Adjust data for error messages
  /// </summary>
  /// <param name="bendNo"></param>
  /// <returns></returns>
  public Tuple<ELog, string>[] GetErrorMessage(int bendNo)
  {
    // Needs a loaded program; bendNo is not checked against the program.
    var pgm = PgmManager.LoadedPgm;
    var bend = pgm.BendPgm;
    var step = bend[bendNo];

    var msgs = new List<Tuple<ELog, string>>();
    // With several bump steps the messages of each step are collected; otherwise only step 0 is.
    // All use repeat 1.
    if (step.BumpSteps > 1)
    {
      for (int i = 0; i < step.BumpSteps; i++)
      {
        msgs.AddRange(pgm.GetBendStep(bendNo, i, 1, false).Messages);
      }
    }
    else
    {
      msgs.AddRange(pgm.GetBendStep(bendNo, 0, 1, false).Messages);
    }

    var partFlipMsg = step.PartFlip.ToMsg();
    if (!partFlipMsg.IsBlank())
    {
      msgs.Add(Tuple.Create(ELog.Info, partFlipMsg));
    }

    // In Auto a repeat of 0 adds an info hint.
    if (step.Repeat == 0 && Mode == EOpMode.Auto)
    {
      msgs.Add(Tuple.Create(ELog.Info, App.Msg(eMsg.SettingsStepsRepeatAuto)));
    }

    return msgs.ToArray();
  }
  #endregion
}
