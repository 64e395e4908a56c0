/*
 * A topmost side window lists the machine options that are switched on as buttons on a vertical
 * toolbar, and it collapses to a small arrow that can be dragged up and down. The constructor
 * builds the bar and both arrows, and RefreshOptions fills the bar from the PLCOptions flags. A
 * click on the bar reaches Action, which toggles machine state and then calls RefreshStatus.
 * RefreshStatus swaps each clamp button between clamp and unclamp to match the machine and marks
 * active buttons as modal. A 500 ms timer repeats this while the bar is expanded, and because
 * closing is cancelled the window is only ever hidden or shown.
 */
namespace RightAngle;

using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Path = System.Windows.Shapes.Path;


[PStatic]
class OptionsDlg:RDialog
  {
  /// <summary>
  /// Holds the single instance, which the constructor sets. The static methods use it, so the
  /// dialog must be constructed before ShowOptions or HideOptions is called.
  /// </summary>
  public static OptionsDlg It;



  public OptionsDlg ():base (null)
    {
    // This must come before RefreshOptions, because that method returns early while It is null.
    It=     this;
    Topmost=true;
    Background=RBrushes.WinBgrd;

    mBar=new(){ Width=70 };
    mBar.AvailableHeight=UILib.ScreenSize.Item2-10;
    mBar.Top=10;
    mBar.Splits=new int[] { 2 };
    mBar.IsSeparatorReq=false;
    RefreshOptions ();
    mBar.PWatch (Action);

    mRightArrow=RA.GetArrow (EDir.Right,53,14);
    mRightArrow.Width=20;
    mRightArrow.Height=60;
    mRightArrow.SetTop (11).SetLeft (10);

    mLeftArrow=RA.GetArrow (EDir.Left,53,14);
    mLeftArrow.Width=20;
    mLeftArrow.Height=50;
    mLeftArrow.SetTop (5).SetLeft (10);

    // Starting minimized goes through the setter, which calls RefreshStatus, so mBar.Cmds must
    // already be filled by RefreshOptions above.
    MinimizedMode=true;

    var pnl=new Canvas ()
      {
      Width=mLeftArrow.Width,
      Height=mLeftArrow.Height,
      Children={ mLeftArrow },
      Background=Background
      };
    // Marking the press handled stops the window's OnMouseDown from also treating it as a bar
    // click or a drag start.
    pnl.PreviewMouseDown+= OnLeftArrowDown;

    mPanel.Add (mBar,Dock.Left).Add (pnl  ,Dock.Right);   // Arrw in/out

    RefreshStatus ();

    mTimer.Elapsed+= OnTimerElapsed;
    Width=30;
    }



  /// <summary>
  /// Rebuilds the bar's commands from the option flags, so it can be called again whenever those
  /// settings change.
  /// </summary>
  public static void RefreshOptions ()
    {
    if (It.IsNull ())
      return;
    var lst=new List<ECmd> ();

    if (PLCOptions.IsLightAvailable)
      lst.Add (ECmd.Light);
    if (PLCOptions.IsEPBAvailable)
      lst.Add (ECmd.Balance);
    // The clamp entry shows the opposite of the current state, for example UnClampPunch while the
    // punch is clamped.
    if (PLCOptions.IsPunchClampAvailable)
      lst.Add (It.mMachine.IsPunchClamped ? ECmd.UnClampPunch : ECmd.ClampPunch);
    if (PLCOptions.IsDieClampAvailable)
      lst.Add (It.mMachine.IsDieClamped ? ECmd.UnClampDie : ECmd.ClampDie);
    if (Parameters.IsTandemEnabled)
      lst.Add (ECmd.Tandem);
    if (PLCOptions.IsColdModeAvailable)
      lst.Add (ECmd.Cold);
    if (PLCOptions.IsDSPSafety)
      lst.AddM (ECmd.MuteCalcReq,ECmd.ThickCalcReq);
    if (PLCOptions.IsOilLubricationAvailable)
      lst.Add (ECmd.OilLubrication);
    if (PLCOptions.IsRealTimeCompAvailable)
      lst.Add (ECmd.DeflectionComp);
    if (MLib.YAxisSettings.General.MachineType != EMachineType.Electric)
      lst.Add (ECmd.ForceDecomp);

    // Pads the list with None before its last entry until it holds six entries, which keeps the
    // last command at the end. For example, [Light, Balance, Cold] becomes [Light, Balance, None,
    // None, None, Cold]. An empty list stays empty.
    while (lst.Count <(0+
                        6
                        ) && lst.Count >0)
      lst.Insert (lst.Count-1,ECmd.None);

    It.mBar.Splits=new int[] { 2,lst.Count-1 };
    It.mBar.Cmds=lst.ToArray ();
    }



  /// <summary>
  /// A value of -1 means no minimized position has been stored yet. The MinimizedMode setter then
  /// uses screen height minus 200.
  /// </summary>
  [PStatic]
  static double sMinimizeTop=-1;





  /// <summary>
  /// Does nothing when every command is None. The timer runs only if the bar is expanded.
  /// </summary>
  public static void ShowOptions ()
    {
    if (It.mBar.Cmds.Any (a => a!=ECmd.None))
      {
      It.mTimer.Enabled=!It.MinimizedMode;
      It.Show ();
      }
    }





  public static void HideOptions ()
    {
    if (It.mBar.Cmds.Any (a => a!=ECmd.None))
      {
      It.mTimer.Enabled=false;
      It.Hide ();
      }
    }



  /// <summary>
  /// True only while a press that began in minimized mode is held, which lets OnMouseMove drag the
  /// arrow.
  /// </summary>
  bool mCanStartDrag;


  protected override void OnMouseDown (MouseButtonEventArgs e)
    {
    mCanStartDrag=MinimizedMode;
    var pt=e.GetPosition (RA.MainWin);
    mDownPt=mLastPt=pt;
    Mouse.Capture (this);
    // When expanded, a press left of the arrow panel, with a 10 px margin, goes to the bar. The
    // release is passed on in OnMouseUp.
    if (!MinimizedMode&&pt.X<Width-mLeftArrow.Width-10&&mBar.CanAnimate)
      mBar.Click (pt,false);
    base.OnMouseDown (e);
    }



  protected override void OnMouseUp (MouseButtonEventArgs e)
    {
    var pt=e.GetPosition (RA.MainWin);
    mCanStartDrag=false;
    Mouse.Capture (null);
    if (MinimizedMode)
      {
      // A release within 50 px of the press counts as a click and expands the bar. A press at
      // y=300 released at y=360 is a drag, so the bar stays minimized.
      if (mDownPt.DistTo (pt)<50&&MinimizedMode)
        MinimizedMode=false;
      }
    else if (pt.X<Width-mLeftArrow.Width-10)
      {
      if (mBar.CanAnimate)
        mBar.FinishAnimation (true);
      else
        mBar.Click (pt,true);
      }
    base.OnMouseUp (e);
    }



  protected override void OnMouseMove (MouseEventArgs e)
    {
    if (mCanStartDrag)
      {
      var pt=e.GetPosition (RA.MainWin);
      var dlt=pt-mLastPt;
      // Moves only vertically, clamped to 0..MaxTopPos. The result is stored in sMinimizeTop so
      // the next minimize returns to it.
      Top=sMinimizeTop=(Top+dlt.Y).Clamp (0,MaxTopPos);
      mLastPt=pt;
      }
    base.OnMouseMove (e);
    }





  protected override void OnClosed (EventArgs e)
    {
    base.OnClosed (e);
    mBar.PUnwatch (Action);
    mTimer.Elapsed-= OnTimerElapsed;
    mTimer.Enabled=false;
    }



  /// <summary>
  /// Cancelling every close keeps the single instance alive. It is hidden with HideOptions instead.
  /// </summary>
  protected override void OnClosing (CancelEventArgs e)
    {
    base.OnClosing (e);
    e.Cancel=true;
    }



  /// <summary>
  /// Runs when the bar reports a click. Each toggle negates the current machine state, so
  /// ClampPunch and UnClampPunch both simply flip the clamp. RefreshStatus then updates the button
  /// labels and modal marks.
  /// </summary>
  void Action (object o,ERAProp prop)
    {
    switch (mBar.ClickedCmd)
      {
      case ECmd.Light:
        mMachine.BulbON=!mMachine.IsBulbON;
        break;

      case ECmd.ClampPunch:
      case ECmd.UnClampPunch:
        mMachine.ClampPunch=!mMachine.IsPunchClamped;
        break;

      case ECmd.ClampDie:
      case ECmd.UnClampDie:
        mMachine.ClampDie=!mMachine.IsDieClamped;
        break;

      case ECmd.Tandem:
        mMachine.TandemON=!mMachine.TandemON;
        break;

      case ECmd.Cold:
        mMachine.ColdModeON=!mMachine.IsInColdModeCached;
        break;

      case ECmd.Balance:
        mMachine.EPBON=!mMachine.IsEPBON;
        break;

      case ECmd.MuteCalcReq:
        DataComm.It.SafetyComm.RequestMuteCalculation ();
        break;

      case ECmd.ThickCalcReq:
        DataComm.It.SafetyComm.RequestThicknessCalculation ();
        break;

      case ECmd.ForceDecomp:
        mMachine.DecompressForce ();
        break;

      case ECmd.OilLubrication:
        mMachine.LubricateWithOil ();
        break;

      case ECmd.DeflectionComp:
        mMachine.FDCON=!mMachine.IsFDCON;
        break;
      }
    RefreshStatus ();
    }





  void OnLeftArrowDown (object sender,MouseButtonEventArgs e)
    {
    MinimizedMode=true;
    e.Handled=true;
    }



  /// <summary>
  /// The timer is stopped while Invoke blocks on the UI thread, so elapsed events cannot pile up
  /// during a slow refresh.
  /// </summary>
  private void OnTimerElapsed (object sender,ElapsedEventArgs e)
    {
    mTimer.Enabled=false;
    Dispatcher.Invoke (RefreshStatus);
    mTimer.Enabled=true;
    }



  /// <summary>
  /// Works on a copy of the commands and assigns it back only if a clamp entry changed. For
  /// example, with ClampPunch at index 0 and the punch now clamped, UnClampPunch is not found, so
  /// nc[0] becomes UnClampPunch and the width is recomputed.
  /// </summary>
  void RefreshStatus ()
    {
    var cmds=mBar.Cmds.ToList ();
    bool needsLayout=false;
    var nc=mBar.Cmds.ToArray ();
    if (PLCOptions.IsPunchClampAvailable)
      {
      int cp=cmds.IndexOf (ECmd.ClampPunch);
      int unclampPunchIdx=cmds.IndexOf (ECmd.UnClampPunch);
      if (mMachine.IsPunchClamped&&unclampPunchIdx==-1)
        {
        nc[cp]=ECmd.UnClampPunch;
        needsLayout=true;
        }
      if (!mMachine.IsPunchClamped&&cp==-1)
        {
        nc[unclampPunchIdx]=ECmd.ClampPunch;
        needsLayout=true;
        }
      }
    if (PLCOptions.IsDieClampAvailable)
      {
      int cd=cmds.IndexOf (ECmd.ClampDie);
      int unclampDieIdx=cmds.IndexOf (ECmd.UnClampDie);
      if (mMachine.IsDieClamped&&unclampDieIdx==-1)
        {
        nc[cd]=ECmd.UnClampDie;
        needsLayout=true;
        }
      if (!mMachine.IsDieClamped&&cd==-1)
        {
        nc[unclampDieIdx]=ECmd.ClampDie;
        needsLayout=true;
        }
      }
    if (needsLayout)
      {
      mBar.Cmds=nc;
      Width=mBar.Width+mLeftArrow.Width+5;
      }
    // Commands without a state, such as MuteCalcReq or ForceDecomp, keep pressed false and so
    // always have their modal mark cleared.
    foreach (var cmd in mBar.Cmds)
      {
      bool pressed=false;
      switch (cmd)
        {
        case ECmd.Light:
          pressed=mMachine.IsBulbON;
          break;
        case ECmd.Balance:
          pressed=mMachine.IsEPBON;
          break;

        case ECmd.ClampPunch:
        case ECmd.UnClampPunch:
          pressed=mMachine.IsPunchClamped;
          break;

        case ECmd.ClampDie:
        case ECmd.UnClampDie:
          pressed=mMachine.IsDieClamped;
          break;

        case ECmd.Tandem:
          pressed=mMachine.TandemON;
          break;

        case ECmd.Cold:
          pressed=mMachine.IsInColdModeCached;
          break;

        case ECmd.DeflectionComp:
          pressed=mMachine.IsFDCON;
          break;
        }
      if (pressed)
        mBar.SetModal (cmd);
      else
        mBar.ClearModal (cmd);
      }
    }



  /// <summary>
  /// Keeps the minimized arrow on screen: screen height minus the 60 px arrow height minus a 10 px
  /// margin.
  /// </summary>
  double MaxTopPos => UILib.ScreenSize.Item2-mRightArrow.Height-10;
  /// <summary>
  /// Setting the current value again does nothing. Otherwise the setter swaps the arrow for the
  /// panel, resizes and moves the window, and starts the timer only when expanded.
  /// </summary>
  bool MinimizedMode
    {
    get => mMinimizedMode;
    set
      {
      if (mMinimizedMode==value)
        return;
      RefreshStatus ();
      if (value)
        {
        Children.Add (mRightArrow);
        Children.Remove (mPanel);
        Left=5;
        Width=mRightArrow.Width+10;
        // Falls back to the default position when no position is stored or the stored one no
        // longer fits the screen.
        if (sMinimizeTop<0||sMinimizeTop>MaxTopPos)
          Top=sMinimizeTop=UILib.ScreenSize.Item2-200;
        else
          Top=sMinimizeTop;
        Height=mRightArrow.Height+10;
        mTimer.Enabled=false;
        }
      else
        {
        Children.Add (mPanel);
        Children.Remove (mRightArrow);
        Left=RMisc.RightGap;
        Top=0;
        Width=mBar.Width+mLeftArrow.Width+5;
        mPanel.InvalidateMeasure ();
        Height=mBar.AvailableHeight;
        mTimer.Enabled=true;
        }
      mMinimizedMode=value;
      }
    }



  private bool mMinimizedMode;
  /// <summary>
  /// mLastPt tracks the previous point during a drag to compute each move, and mDownPt keeps the
  /// press point for the 50 px click test.
  /// </summary>
  private Point mLastPt;
  private Point mDownPt;
  readonly VerticalToolbar mBar;
  readonly DockPanel mPanel = new() { LastChildFill=false };
  readonly Path mRightArrow;
  readonly Path mLeftArrow;
  readonly IRTMachine mMachine = PressBrake.RTMachine;
  readonly System.Timers.Timer mTimer = new() { Interval=500 };
  }









/// <summary>
/// Each flag is read from the machine settings on every access, so the values are never cached. EPB
/// requires both the permit feature and electronic pressure balance.
/// </summary>
class PLCOptions                        // Known as sequencer options
  {
  public static bool IsLightAvailable => MLib.General.SequencerOptions.Light==ESwitch.On;
  public static bool IsPunchClampAvailable => MLib.General.SequencerOptions.PunchClamp==ESwitch.On;
  public static bool IsDieClampAvailable => MLib.General.SequencerOptions.DieClamp==ESwitch.On;
  public static bool IsEPBAvailable => EnterpriseRA.Permit.IsFeatureValid (EnterpriseRA.EFeature.EPB)&&
        MLib.YAxisSettings.PressureSensors.PressureBalanceEnable==EPBalanceEnable.Electronic;
  public static bool IsColdModeAvailable => MLib.General.SequencerOptions.Cold==ESwitch.On;
  public static bool IsDSPSafety => Parameters.IsDSPSafety;

  public static bool IsOilLubricationAvailable => MLib.General.SequencerOptions.OilLubrication==ESwitch.On;
  public static bool IsRealTimeCompAvailable => MLib.YAxisSettings.General.RTDeflectionMethod==ERTDeflectionMethod.PressureSensor;
  }
