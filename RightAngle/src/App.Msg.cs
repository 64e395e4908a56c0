namespace RightAngle;

public partial class App
{
  /// <summary>
  /// The text of an application message, looked up in the language tables by the message's name.
  /// </summary>
  public static string Msg(eMsg msg) => msg.X();
}

/// <summary>
/// Application messages shown through App.Msg.
/// </summary>
public enum eMsg
{
  /// <summary>Communication could not be started at start-up; the demo controller is used.</summary>
  AppAppInitCommInitFailed,
  /// <summary>A step with a repeat of 0 in Auto mode.</summary>
  SettingsStepsRepeatAuto,
}
