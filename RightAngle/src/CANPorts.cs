/*
 * Holds the baud rate chosen for each of two CAN ports. Setting either property only stores the
 * value in its backing field and sets off no other action.
 */
namespace RightAngle;

public class CANPorts
{
  #region Members      ----------------------------------------------------------

  private EBaudRate mCan1;
  private EBaudRate mCan2;

  #endregion

  #region Properties   ----------------------------------------------------------


  //-----------------------------------------------------------------------------
  [GroupSettings("Can Port", 1041)]
  [Level(MLev.Expert)]
  [BaudRate]
  public EBaudRate Can1
  {
    get => mCan1;
    set { mCan1 = value; }
  }

  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  [BaudRate]
  public EBaudRate Can2
  {
    get => mCan2;
    set { mCan2 = value; }
  }
  #endregion
}
