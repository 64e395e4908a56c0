/*
 * Holds tool changing, clamping, minimal distance, X safe zone and display settings for the
 * editor, nearly all as plain fields with defaults set when an instance is created. Two getters
 * depend on SafetyDir: when it is None, the Z and R speed limits in the X safe zone read as No
 * whatever is stored. Filter decides which properties are shown, using the punch and die clamp
 * options in EditSettings.General.SequencerOptions and values held here. Visibility therefore
 * chains: AutoClampingDelay needs a clamp enabled and AutoClamping On, and ZSafetySpeedPercent
 * needs SafetyDir not None and LimitZSpeedInXSafeZone Yes.
 */
namespace RightAngle;

//-----------------------------------------------------------------------------
public class Tools
{

  #region Members      ----------------------------------------------------------

  private double mToolReference;
  private double mToolReferenceCorrection;
  private double mPunchClampPressure;
  private double mDieClampPressure;

  /// <summary>
  /// Clamping and unclamping delays start at 1200 and 10000; both properties accept 0 to 60000 and
  /// use the Time unit.
  /// </summary>
  private int mHydraulicClampingDelay = 1200;
  private int mUnClampDelay = 10000;
  private ESwitch mForceLimitProtection;
  private EModeVal mShowMountPoints;
  private ESwitch mAutoClamping;
  /// <summary>
  /// Starts at 90 and is marked TimeInMins, unlike the two delays above, which use Time.
  /// </summary>
  private int mAutoClampingDelay = 90;
  /// <summary>
  /// XZ and RX minimal distances start at 30 and 5; both properties accept 0 to 1000.
  /// </summary>
  private double mMinimalXZDistance = 30;
  private double mMinimalRXDistance = 5;

  /// <summary>
  /// Starts at 6; its range of 0.1 to 50 rules out zero.
  /// </summary>
  private double mSafetyXDistance = 6;
  private ESwitch mYSafetyOpen;
  private bool mContinueInAuto;
  private bool mContinueInAutoRobot;

  private ESafetyDir mSafetyDir;
  /// <summary>
  /// Both R safety limits start at 500 and accept 0.1 to 1000.
  /// </summary>
  private double mSafetyRBelowBG = 500;
  private double mSafetyRAboveBG = 500;
  /// <summary>
  /// X safe zone defaults: SafetyDistance 100, accepting 0 to 1000, and XSafetySpeedPercent 20,
  /// accepting 0.1 to 100.
  /// </summary>
  private double mSafetyDistance = 100;
  private double mXSafetySpeedPercent = 20;

  /// <summary>
  /// The Z and R limits in the X safe zone each pair a switch with a percentage; both percentages
  /// start at 20 and accept 0.1 to 100.
  /// </summary>
  private EModeVal mLimitZSpeedInXSafeZone;
  private double mZSafetySpeedPercent = 20;

  private EModeVal mLimitRSpeedInXSafeZone;
  private double mRSafetySpeedPercent = 20;
  private bool mDisplayToolHeights;
  private bool mDisplaySafetyXDistance;
  /// <summary>
  /// Starts at 100, which is also the lowest value its 100 to 500 percent range accepts.
  /// </summary>
  private int mTonPerMeterOverLoadWarning = 100;
  /// <summary>
  /// The only field here that starts as true; every other bool starts false.
  /// </summary>
  private bool mConsiderReverseSafetyForX = true;

  #endregion


  #region Properties   ----------------------------------------------------------

  //-----------------------------------------------------------------------------
  [Length]
  [Level(MLev.Expert)]
  [GroupSettings("StrToolChanging", 1003)]
  [Range(0, 99999)]
  public double ToolReference
  {
    get => mToolReference;
    set { mToolReference = value; }
  }

  //-----------------------------------------------------------------------------
  [Length]
  [Level(MLev.Expert)]
  [Range(0, 99999)]
  public double ToolReferenceCorrection
  {
    get => mToolReferenceCorrection;
    set { mToolReferenceCorrection = value; }
  }

  //-----------------------------------------------------------------------------
  [Pressure]
  [Id(stepId: 17)]
  [Level(MLev.Expert)]
  [Range(1, 1000)]
  public double PunchClampPressure
  {
    // Shown only while the sequencer's PunchClamp option is On.
    get => mPunchClampPressure;
    set { mPunchClampPressure = value; }
  }

  //-----------------------------------------------------------------------------
  [Pressure]
  [Id(stepId: 18)]
  [Level(MLev.Expert)]
  [Range(1, 1000)]
  public double DieClampPressure
  {
    // Shown only while the sequencer's DieClamp option is On.
    get => mDieClampPressure;
    set { mDieClampPressure = value; }
  }

  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public ESwitch ForceLimitProtection
  {
    get => mForceLimitProtection;
    set { mForceLimitProtection = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public EModeVal ShowMountPoints
  {
    get => mShowMountPoints;
    set { mShowMountPoints = value; }
  }
  //-----------------------------------------------------------------------------
  [GroupSettings("StrTime", 2019)]
  [Time]
  [Range(0, 60000)]
  [Id(stepId: 19)]
  [Level(MLev.Expert)]
  public int HydraulicClampingDelay
  {
    // Shown while either punch or die clamping is On, as is AutoClamping.
    get => mHydraulicClampingDelay;
    set { mHydraulicClampingDelay = value; }
  }
  //-----------------------------------------------------------------------------
  [Time]
  [Range(0, 60000)]
  [Id(stepId: 22)]
  [Level(MLev.Expert)]
  public int UnClampDelay
  {
    get => mUnClampDelay;
    set { mUnClampDelay = value; }
  }
  //-----------------------------------------------------------------------------

  [Level(MLev.Expert)]
  [Id(stepId: 20)]
  [Regen]
  public ESwitch AutoClamping
  {
    // AutoClampingDelay is shown only when this is On and at least one clamp option is On.
    get => mAutoClamping;
    set { mAutoClamping = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  [Id(stepId: 21)]
  [TimeInMins]
  [Range(0, 60000)]
  public int AutoClampingDelay
  {
    // Hidden whenever AutoClamping is Off, even if a clamp option is On.
    get => mAutoClampingDelay;
    set { mAutoClampingDelay = value; }
  }

  //-----------------------------------------------------------------------------
  [GroupSettings("StrMinimalDistanceSafety", 1004)]
  [Length]
  [Level(MLev.Expert)]
  [Range(0, 1000)]
  public double MinimalXZDistance
  {
    get => mMinimalXZDistance;
    set { mMinimalXZDistance = value; }
  }
  //-----------------------------------------------------------------------------
  [Length]
  [Level(MLev.Expert)]
  [Range(0, 1000)]
  public double MinimalRXDistance
  {
    get => mMinimalRXDistance;
    set { mMinimalRXDistance = value; }
  }
  //-----------------------------------------------------------------------------
  [Length]
  [Level(MLev.Expert)]
  [Range(0.1, 50)]
  public double SafetyXDistance
  {
    get => mSafetyXDistance;
    set { mSafetyXDistance = value; }
  }

  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public bool ConsiderReverseSafetyForX
  {
    get => mConsiderReverseSafetyForX;
    set { mConsiderReverseSafetyForX = value; }
  }
  //-----------------------------------------------------------------------------
  [Skip]
  [Level(MLev.Expert)]
  public ESwitch YSafetyOpen
  {
    get => mYSafetyOpen;
    set { mYSafetyOpen = value; }
  }

  //-----------------------------------------------------------------------------
  [Length]
  [Level(MLev.Expert)]
  [Range(0.1, 1000)]
  public double SafetyRBelowBG
  {
    get => mSafetyRBelowBG;
    set { mSafetyRBelowBG = value; }
  }
  //-----------------------------------------------------------------------------
  [Length]
  [Level(MLev.Expert)]

  [Range(0.1, 1000)]
  public double SafetyRAboveBG
  {
    get => mSafetyRAboveBG;
    set { mSafetyRAboveBG = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public bool ContinueInAuto
  {
    get => mContinueInAuto;
    set { mContinueInAuto = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public bool ContinueInAutoRobot
  {
    get => mContinueInAutoRobot;
    set { mContinueInAutoRobot = value; }
  }

  //-----------------------------------------------------------------------------
  [GroupSettings("StrXSafeZone", 671)]
  [Level(MLev.Expert)]
  [Regen]
  [Id(stepId: 200)]
  public ESafetyDir SafetyDir
  {
    // Besides its own value, this decides how LimitZSpeedInXSafeZone and LimitRSpeedInXSafeZone
    // read and whether the X safe zone settings are shown.
    get => mSafetyDir;
    set { mSafetyDir = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  [Length]
  [Range(0, 1000)]
  [Id(stepId: 201)]
  public double SafetyDistance
  {
    get => mSafetyDistance;
    set { mSafetyDistance = value; }
  }
  //-----------------------------------------------------------------------------
  [Range(0.1, 100)]
  [Percent]
  [Level(MLev.Expert)]
  [Id(stepId: 202)]
  public double XSafetySpeedPercent
  {
    get => mXSafetySpeedPercent;
    set { mXSafetySpeedPercent = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  [Regen]
  [Id(stepId: 210)]
  public EModeVal LimitZSpeedInXSafeZone
  {
    // Returns No while SafetyDir is None but keeps the stored choice. For example, with Yes stored
    // and SafetyDir None this reads No, so Filter also hides ZSafetySpeedPercent; once a direction
    // is set it reads Yes again.
    get => SafetyDir == ESafetyDir.None ? EModeVal.No : mLimitZSpeedInXSafeZone;
    set { mLimitZSpeedInXSafeZone = value; }
  }
  //-----------------------------------------------------------------------------
  [Range(0.1, 100)]
  [Percent]
  [Level(MLev.Expert)]
  [Id(stepId: 211)]
  public double ZSafetySpeedPercent
  {
    get => mZSafetySpeedPercent;
    set { mZSafetySpeedPercent = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  [Regen]
  [Id(stepId: 220)]
  public EModeVal LimitRSpeedInXSafeZone
  {
    // Same rule for R: reads No while SafetyDir is None, which also hides RSafetySpeedPercent.
    get => SafetyDir == ESafetyDir.None ? EModeVal.No : mLimitRSpeedInXSafeZone;
    set { mLimitRSpeedInXSafeZone = value; }
  }
  //-----------------------------------------------------------------------------
  [Range(0.1, 100)]
  [Percent]
  [Level(MLev.Expert)]
  [Id(stepId: 221)]
  public double RSafetySpeedPercent
  {
    get => mRSafetySpeedPercent;
    set { mRSafetySpeedPercent = value; }
  }
  //-----------------------------------------------------------------------------
  [GroupSettings("StrDisplayInfo", 616)]
  [Level(MLev.Expert)]
  public bool DisplayToolHeights
  {
    get => mDisplayToolHeights;
    set { mDisplayToolHeights = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public bool DisplaySafetyXDistance
  {
    get => mDisplaySafetyXDistance;
    set { mDisplaySafetyXDistance = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  [Percent]
  [Range(100, 500)]
  public int TonPerMeterOverLoadWarning
  {
    // Starts at 100, the lowest value its Range allows.
    get => mTonPerMeterOverLoadWarning;
    set { mTonPerMeterOverLoadWarning = value; }
  }

  #endregion Properties

  #region Methods      ----------------------------------------------------------

  //-----------------------------------------------------------------------------
  public bool Filter(string name) => name switch
  {
    nameof(PunchClampPressure) => EditSettings.General.SequencerOptions.PunchClamp == ESwitch.On,
    nameof(DieClampPressure) => EditSettings.General.SequencerOptions.DieClamp == ESwitch.On,
    nameof(HydraulicClampingDelay) or nameof(AutoClamping)
      => EditSettings.General.SequencerOptions.PunchClamp == ESwitch.On || EditSettings.General.SequencerOptions.DieClamp == ESwitch.On,
    nameof(AutoClampingDelay)
      => (EditSettings.General.SequencerOptions.PunchClamp == ESwitch.On || EditSettings.General.SequencerOptions.DieClamp == ESwitch.On) && AutoClamping == ESwitch.On,
    nameof(LimitZSpeedInXSafeZone) or nameof(LimitRSpeedInXSafeZone) or nameof(SafetyDistance) or nameof(XSafetySpeedPercent)
      => SafetyDir != ESafetyDir.None,
    nameof(ZSafetySpeedPercent) => LimitZSpeedInXSafeZone == EModeVal.Yes,
    nameof(RSafetySpeedPercent) => LimitRSpeedInXSafeZone == EModeVal.Yes,
    _ => true
  };


  #endregion Methods

}
