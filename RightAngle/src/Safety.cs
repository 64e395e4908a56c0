/*
 * Holds the safety controller settings and shows a restart error when the serial port changes, or
 * when DSPAPMCS or MCSEX is entered or left as the safety type. Setting SafetyController to
 * NotUsed forces SafetyType to None through its setter. Filter hides the settings that depend on
 * the controller or on side door safety. GetXL labels serial port values and marks with an
 * asterisk those whose port exists on this computer.
 */
using static RightAngle.StringResources;
namespace RightAngle;

//-----------------------------------------------------------------------------
public class Safety
{

  #region Members      ----------------------------------------------------------

  private ESafetyController mSafetyController;
  private ESafetyMethod mSafetyMethod;
  private ESafetyType mSafetyType;

  private ESerialPort mSerialPort;
  private double mSideDoorSafetySpeedLimit = 20;

  #endregion

  #region Properties   ----------------------------------------------------------

  //-----------------------------------------------------------------------------
  [GroupSettings(1005)]
  [Level(MLev.Expert)]
  [Regen]
  public ESafetyController SafetyController
  {
    get => mSafetyController;
    set
    {
      mSafetyController = value;
      // The reset goes through the SafetyType setter, so leaving DSPAPMCS or MCSEX this way still
      // shows the restart warning.
      if (value == ESafetyController.NotUsed)
        SafetyType = ESafetyType.None;

    }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public ESafetyMethod SafetyMethod
  {
    get => mSafetyMethod;
    set { mSafetyMethod = value; }
  }

  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  [Id(stepId: 26)]
  public ESafetyType SafetyType
  {
    get => mSafetyType;
    set
    {
      if (value != mSafetyType) {
        // A restart is requested only when DSPAPMCS or MCSEX is entered or left; changes between
        // other types, or setting the same value, raise no warning.
        bool safetyChange = value is ESafetyType.DSPAPMCS or ESafetyType.MCSEX || mSafetyType is ESafetyType.DSPAPMCS or ESafetyType.MCSEX;
        if (safetyChange) WarnUserToRestart();
        mSafetyType = value;
      }
    }
  }

  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public ESerialPort SerialPort
  {
    get => mSerialPort;
    set
    {
      // Every real port change warns, while assigning the current value does nothing. SafetyType,
      // by contrast, warns only for its two types.
      if (value != mSerialPort) {
        mSerialPort = value;
        WarnUserToRestart();
      }
    }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public EOperatorStation NumberOfOperator
  {
    get;
    set;
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public EFootSwitch FootSwitch
  {
    get;
    set;
  }
  //-----------------------------------------------------------------------------
  [Skip]
  public EModeVal CounterGuardModule
  {
    get;
    set;
  }
  //-----------------------------------------------------------------------------
  [Id(stepId: 25)]
  [Level(MLev.Expert)]
  public EModeVal ValveControlBySafety
  {
    get;
    set;
  }
  //-----------------------------------------------------------------------------
  [GroupSettings("StrSideDoor", 681)]
  [Id(stepId: 230)]
  [Level(MLev.Expert)]
  [Regen]
  public EModeVal SideDoorSafety { get; set; }
  //-----------------------------------------------------------------------------
  [Id(stepId: 231)]
  [Level(MLev.Expert)]
  [Percent]
  [Range(0, 100)]
  public double SideDoorSafetySpeedLimit
  {
    // Starts at 20 and accepts 0 to 100 percent; Filter shows it only when SideDoorSafety is Yes.
    get => mSideDoorSafetySpeedLimit;
    set { mSideDoorSafetySpeedLimit = value; }
  }


  #endregion
  #region Methods      ----------------------------------------------------------

  //-----------------------------------------------------------------------------
  public bool Filter(string name) => name switch
  {
    nameof(ValveControlBySafety) or nameof(SerialPort) or nameof(SafetyType)
      => SafetyController != ESafetyController.NotUsed,
    nameof(SideDoorSafetySpeedLimit) => SideDoorSafety == EModeVal.Yes,
    _ => true
  };
  //-----------------------------------------------------------------------------
  public static string GetXL(Enum value)
  {
    // A serial port value gets its translated text plus "*" when a port of the same name is found.
    // System names are upper-cased before comparing, while the name from ToPortName is compared as
    // returned. Any other enum value just gets its translated text.
    if (value is ESerialPort cp) {
      string[] ports = System.IO.Ports.SerialPort.GetPortNames();
      string svalue = X(cp);
      string port = cp.ToPortName();
      if (ports.Any((a) => a.ToUpper() == port)) return svalue + "*";
      else return svalue;
    }
    else
      return X(value);
  }


  //-----------------------------------------------------------------------------
  private static void WarnUserToRestart()
  {
    // Reports an Error message through HomePage.RaiseError with an empty third argument; this
    // method restarts nothing itself.
    HomePage.RaiseError(EMessage.Error, X(637), "");
  }
  #endregion
}
