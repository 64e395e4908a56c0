namespace RightAngle;

/// <summary>
/// Error line of the dialogs: a dialog made as a message target is pushed here while it is shown
/// (RDialog), and ShowErrorBriefly shows an error in the top target's banner (or the main
/// window's) for a few seconds. LastError is the text on show, blank when none.
/// </summary>
internal static class MsgDisplay
{
  public static string LastError { get; private set; } = "";

  public static void Push(RDialog dlg)
  {
    lock (sTargets)
      sTargets.Add(dlg);
  }

  /// <summary>
  /// Removes the latest target; its banner goes with its window.
  /// </summary>
  public static void Pop()
  {
    lock (sTargets)
    {
      if (sTargets.Count > 0)
        sTargets.RemoveAt(sTargets.Count - 1);
    }
  }

  /// <summary>
  /// Shows msg as an error and removes it again after BriefMS, unless another message has
  /// replaced it by then.
  /// </summary>
  public static void ShowErrorBriefly(string msg)
  {
    var dlg = Target;
    if (dlg == null || msg.IsBlank())
      return;
    UILib.UIExec(() =>
    {
      dlg.ShowMessage(EMessage.Error, msg);
      LastError = msg;
      sShown = dlg;
      int serial = ++sSerial;
      UILib.DoAfter(BriefMS, () =>
      {
        if (serial == sSerial)
          ClearMessage();
      });
    });
  }

  /// <summary>
  /// Removes the error on show, if any.
  /// </summary>
  public static void ClearMessage()
  {
    var dlg = sShown;
    sShown = null;
    LastError = "";
    if (dlg != null)
      UILib.UIExec(dlg.AckError);
  }

  static RDialog? Target
  {
    get
    {
      lock (sTargets)
        return sTargets.Count > 0 ? sTargets[^1] : RA.MainWin;
    }
  }

  const int BriefMS = 3000;
  static readonly List<RDialog> sTargets = [];
  static RDialog? sShown;
  static int sSerial;
}
