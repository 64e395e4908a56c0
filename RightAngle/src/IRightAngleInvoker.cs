namespace RightAngle;

/// <summary>
/// What a plug-in may ask the program to do; RightAngleInvoker is the [Brick] that does it, found
/// through Brick.GetAll&lt;IRightAngleInvoker&gt;().
/// </summary>
public interface IRightAngleInvoker
{
  /// <summary>Leaves the run or edit screen and returns to the home page; false when not possible.</summary>
  bool GoHome();

  /// <summary>Runs a program of the program folder from the home page; false when not possible.</summary>
  bool RunProgram(string progName, int option = 0);
}
