/*
 * Provides the base window for the app's dialogs and a battery-driven auto-shutdown monitor.
 * RDialog builds every dialog on a canvas holding a caption strip, two separator lines and
 * optional toolbars. Its constructor pushes an app state, registers for emergency shutdown and may
 * mask its chain of parent dialogs, and OnClosed reverses these. AutoShutdownMgr is a lazily
 * created singleton: BatterModeEnabled starts a 500 ms timer that polls battery status. On
 * timeout, low battery or a return to mains power, it fires CloseWindow to its watchers on the
 * main window's dispatcher, then shuts down or restarts.
 */
using Petrel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static RightAngle.RMisc;
using System.Runtime.CompilerServices;
using System.Reflection;
using static RightAngle.ResUtils;
using System.Windows.Input;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Threading.Tasks;

namespace RightAngle {
  internal abstract class RDialog : Window {
    #region Constructors
    /// <summary>
    /// A null parent falls back to the main window, so the parent chain used by masking always ends
    /// at the main window. The Owner is set only outside testing.
    /// </summary>
    protected RDialog(RDialog parent, bool iMaskMain = false, bool iCloseOnOutsideClick = false, bool iHasOwner = false,
      bool iMsgTarget = false, bool iSmallCpt = false, double width = double.NaN, EAppState state = EAppState.None) {
      this.InitRAWindow();
      ShowInTaskbar = false;
      parent = parent ?? RA.MainWin;
      bool maskMain = iMaskMain;
      EAppState state2 = state;
      mParent = parent;
      mMaskMain = maskMain;
      mState = state2;
      if(iHasOwner && !RA.Testing) {
        Owner = mParent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
      }
      else
        WindowStartupLocation = WindowStartupLocation.Manual;
      if(iCloseOnOutsideClick)
        MouseManager.CloseOnClickOutside(this);
      mSmallCaption = iSmallCpt;
      // NaN, the default, makes the dialog as wide as the screen.
      Width = width.IsNaN() ? UILib.ScreenSize.Item1 : width;
      mPanel = new RCanvas();
      mRect = new Rectangle() { Fill = iSmallCpt ? RBrushes.DlgTitleBgrd : Brushes.Transparent };
      Content = mPanel;
      mPanel.Children.Add(mRect);
      // The separator lines start unpositioned; OnLoaded places them once Width, Height and the
      // caption height are final.
      Children.Add(mHLine = new Line() { Stroke = RBrushes.Separator });
      Children.Add(mVLine = new Line() { Stroke = RBrushes.Separator });
      // An empty caption adds no label and leaves CaptionHeight at 0, so OnLoaded draws no caption
      // line until a subclass assigns a caption.
      Caption = "";
      mMsgTarget = iMsgTarget;
      Loaded += OnLoaded;
      Focusable = false;
      Stylus.SetIsPressAndHoldEnabled(this, false);
      Stylus.SetIsFlicksEnabled(this, false);
      Stylus.SetIsTapFeedbackEnabled(this, false);
      Stylus.SetIsTouchFeedbackEnabled(this, false);
      // Each registration here and the state push below are paired with an unwatch and a pop in
      // OnClosed, so a dialog that never closes keeps both.
      AutoShutdownMgr.It.PWatch(OnEmergencyShutdown);
      if(mState != EAppState.None)
        StateManager.Push(mState);
      if(mMaskMain)
        MaskParents();
    }
    #endregion

    public static void DisableWPFTabletSupport() {
      // Get a collection of the tablet devices for this window.  
      // Getting the collection will load tablet support.
      TabletDeviceCollection devices = Tablet.TabletDevices;

      // The while loop below depends on each OnTabletRemoved call shrinking Tablet.TabletDevices,
      // since the count is re-read on every pass.
      if(devices.Count > 0) {
        // Get the Type of InputManager.
        Type inputManagerType = typeof(InputManager);

        // Call the StylusLogic property on InputManager to get the StylusLogic object
        object stylusLogic = inputManagerType.InvokeMember(
            "StylusLogic",
            BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            InputManager.Current,
            null);

        if(stylusLogic != null) {
          // Get the type of the StylusLogic returned from the call to StylusLogic.
          Type stylusLogicType = stylusLogic.GetType();

          // Invoke the OnTabletRemoved method to remove tablet support
          while(devices.Count > 0)
            // The argument, which is normally a tablet index, is not used and can be anything.
            stylusLogicType.InvokeMember(
                "OnTabletRemoved",
                BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.NonPublic,
                null,
                stylusLogic,
                new object[] { (uint)0 });
        }
      }
    }

    /// <summary>
    /// Undoes the system DPI scaling on the panel. For example, at 150% scaling M11 is 1.5, so the
    /// panel is scaled by about 0.667 and one layout unit maps to one device pixel.
    /// </summary>
    void Window_Loaded(object sender, RoutedEventArgs e) {
      // Get the DPI of the screen
      var presentationSource = PresentationSource.FromVisual(this);
      // Get the DPI scaling factors for X and Y
      var dpiScaleX = presentationSource.CompositionTarget.TransformToDevice.M11;
      var dpiScaleY = presentationSource.CompositionTarget.TransformToDevice.M22;

      // Calculate the reverse scaling factors
      var reverseScaleX = 1 / dpiScaleX;
      var reverseScaleY = 1 / dpiScaleY;

      // Apply this transformation to fix the scaling
      mPanel.LayoutTransform = new ScaleTransform(reverseScaleX, reverseScaleY);
    }    

    #region Internal properties
    public bool ButtonBar {
      set {
        // Left is computed from the current Width, so Width must be set first; OnLoaded moves the
        // bar again when it needs a separator.
        if(value)
          Children.Add(mButtonBar = new VerticalToolbar { Left = Width - ButtonBarWidth, Top = 25, Name = ERNames.ButtonBar.ToString() });
        else
          Children.Remove(mButtonBar);
      }
    }

    public bool OKCancel {
      get => mOKCancel;
      set {
        mOKCancel = value;
        if(value) {
          // The toolbar is placed from Height, so Height must be set before this property.
          // SetWidth rebuilds it after a width change.
          Children.Add(mToolBar = new RToolbar(Width - RPadding, 60 - RPadding) { Spread = true, Top = Height - 60 });
          mToolBar.SetButtons(new[] { ECmd.Cancel, ECmd.Done });
        }
        else
          Children.Remove(mToolBar);
      }
    }

    public bool OK {
      get => mOK;
      set {
        mOK = value;
        if(value) {
          // Same layout as OKCancel but with only the Done button.
          Children.Add(mToolBar = new RToolbar(Width - RPadding, 60 - RPadding) { Spread = true, Top = Height - 60 });
          mToolBar.SetButtons(new[] { ECmd.Done });
        }
        else
          Children.Remove(mToolBar);
      }
    }
    /// <summary>
    /// OnLoaded uses this as the gap between the button bar and the right edge.
    /// </summary>
    public double BtnBarRightGap { get; set; } = RightGap;
    /// <summary>
    /// When set, ShowMessage puts the banner near the bottom of the screen height instead of 4
    /// units from the top.
    /// </summary>
    public bool ShowErrorBelow { get; set; }
    public string Caption {
      get => mCaption;
      set {
        mCaption = value;
        // The old label is removed first, so assigning the caption again replaces the label rather
        // than stacking labels.
        mPanel.Children.Remove(mCaptionLbl);
        if(value.IsBlank())
          return;
        var captionHeight = mSmallCaption ? 23 : 27;
        var brush = mSmallCaption ? RBrushes.DlgTitleText : RBrushes.Text;
        mPanel.Children.Add(mCaptionLbl = new RLabel(mCaption, fontSize: captionHeight, align: TextAlignment.Right, brush: brush));
        if(!mSmallCaption)
          mCaptionLbl.Margin = Geo.Thk(10, 10, 0, 0);
        CaptionHeight = mCaptionLbl.Height;
        // The background strip is 4 units shorter than the label and is visibly filled only for
        // small captions.
        mRect.Height = CaptionHeight - 4;
        mRect.Width = Width;
      }
    }
    public double CaptionHeight { get => mCaptionHeight; set => mCaptionHeight = value; }
    public double RPadding {
      get {
        if(double.IsNaN(mPadding))
          mPadding = 2 * BorderThickness.Right;
        return mPadding;
      }
    }
    public Thickness RBorderThickness { get; set; } = new Thickness(RMisc.BorderThickness);
    /// <summary>
    /// Caption, lines, toolbars and banners live in the canvas, not directly in the Window.
    /// </summary>
    public UIElementCollection Children => mPanel.Children;
    /// <summary>
    /// The Y value combines the window's Top with the banner's Top inside the window.
    /// </summary>
    public Point ErrPosition => mErrPosition;
    public double ErrWidth => mErrWidth;
    public RDialog ParentWin => mParent;
    #endregion

    #region ShowDialog2
    /// <summary>
    /// ダイアログの右端が指定された位置にくるように表示する
    /// </summary>
    public bool? ShowDialog2(Point loc, bool showdialog = true, double heightRatio = 0.5, int left = 0) {
      // Example: loc (1000, 400), Width 340, Height 200 and the default ratio give Left 660 and
      // Top 300, then Top is clamped to stay within the screen height.
      Left = loc.X - Width + left;
      Top = loc.Y - Height * heightRatio;
      if(Top + Height > UILib.ScreenSize.Item2)
        Top = UILib.ScreenSize.Item2 - Height;
      if(Top < 0)
        Top = 0;
      if(showdialog)
        return ShowDialog();
      else {
        // In non-modal mode the method returns true right after Show.
        Show();
        return true;
      }
    }
    #endregion

    #region ShowMessage
    public void ShowMessage(EMessage type, string errorMsg) {
      // Any earlier banner is cleared first, so a null message only clears.
      AckError();
      if(errorMsg == null)
        return;
      var rightMargin = 8;
      Children.Add(mErrMsg = new RLabel(errorMsg, 408, 34, align: TextAlignment.Center));
      // The banner is at least 408 wide and grows with the label's measured width.
      mErrWidth = Math.Max((int)mErrMsg.Width, 408);
      mErrRect = new Rectangle {
        Fill = type == EMessage.Error ? RBrushes.StatusError : RBrushes.StatusWarning,
        Width = mErrWidth,
        Height = 34
      };
      var top = ShowErrorBelow ? (int)(UILib.ScreenSize.Item2 - 4 - mErrRect.Height) : 4;
      // The banner is right-aligned with an 8-unit margin. Its z-index of 100 keeps the text above
      // the mask at 50.
      mErrMsg.Left = Width - mErrWidth - rightMargin;
      mErrMsg.Top = top;
      Panel.SetZIndex(mErrMsg, 100);
      Children.Add(mErrRect);
      Canvas.SetLeft(mErrRect, mErrMsg.Left);
      Canvas.SetTop(mErrRect, top);
      mErrPosition = new Point(mErrMsg.Left, Top + mErrMsg.Top);
    }
    #endregion

    #region AckError
    public void AckError() {
      Children.Remove(mErrMsg);
      Children.Remove(mErrRect);
    }
    #endregion

    #region Overrides
    protected override void OnMouseDown(MouseButtonEventArgs e) {
      // MouseManager sees the press before the base handling, which lets close-on-outside-click
      // react to it.
      MouseManager.InvokeMouseDown(this, e);
      base.OnMouseDown(e);
    }

    protected override void OnClosed(EventArgs e) {
      if(mMaskMain)
        UnMaskParents();
      if(mMsgTarget)
        MsgDisplay.Pop();
      Loaded -= OnLoaded;
      AutoShutdownMgr.It.PUnwatch(OnEmergencyShutdown);
      if(mState != EAppState.None)
        StateManager.Pop();
      base.OnClosed(e);
    }

    /// <summary>
    /// The main window is never closed here; subclasses can override this to react differently.
    /// </summary>
    protected virtual void OnEmergencyShutdown(object o, ERAProp prop) {
      if(this != RA.MainWin)
        Close();
    }

    #endregion

    #region SetWidth
    /// <summary>
    /// Reassigning the caption resizes the title strip to the new width, and the toolbars are
    /// rebuilt because their width and position were fixed when they were created.
    /// </summary>
    protected void SetWidth(double width) {
      Width = width;
      Caption = mCaption;
      Children.Remove(mToolBar);
      if(mOKCancel)
        OKCancel = true;
      if(mOK)
        OK = true;
    }
    #endregion

    private void OnLoaded(object o, EventArgs e) {
      if(mMsgTarget)
        MsgDisplay.Push(this);
      if(CaptionHeight > 0) {
        mHLine.X1 = 0;
        mHLine.X2 = Width;
        mHLine.Y1 = mHLine.Y2 = mCaptionHeight;
      }
      // A separator is drawn only when the bar has an explicit width and asks for one. The bar
      // drops below the caption when there is a caption.
      if(mButtonBar != null && !mButtonBar.Width.IsNaN() && mButtonBar.IsSeparatorReq) {
        mButtonBar.Left = Width - mButtonBar.Width - BtnBarRightGap;
        mVLine.X1 = mVLine.X2 = Width - mButtonBar.Width;
        mVLine.Y1 = mCaptionHeight;
        mVLine.Y2 = Height;
        if(!Caption.IsBlank())
          mButtonBar.Top = CaptionHeight;
      }
      if(OKCancel) { //Draw a line in between the buttons
        // The dotted divider sits at the toolbar's horizontal midpoint, between Cancel and Done.
        var x = mToolBar.Width / 2;
        Children.Add(new RLine(x, mToolBar.Top + 1, x, Height - RPadding, RPens.SeparatorDot, false));
      }
    }

    private Rectangle MaskRect {
      get {
        // The mask is sized to the window when it is first created and is not resized later.
        mMaskRect = mMaskRect ?? new Rectangle { Width = Width, Height = Height, Fill = RBrushes.MaskFill, Opacity = 0.75 };
        Panel.SetZIndex(mMaskRect, 50);
        return mMaskRect;
      }
    }

    List<RDialog> MaskedWindows => mMaskedWindows ?? (mMaskedWindows = new List<RDialog>());

    #region Mask and UnMask
    /// <summary>
    /// mIsMasked makes Mask and UnMask safe to repeat, so nested dialogs never add the mask twice.
    /// </summary>
    protected internal void Mask() {
      if(mIsMasked)
        return;
      mIsMasked = true;
      Children.Add(MaskRect);
    }

    protected internal void UnMask() {
      if(!mIsMasked)
        return;
      Children.Remove(MaskRect);
      mIsMasked = false;
    }

    /// <summary>
    /// Parents that were already masked are recorded, so that closing this dialog leaves their
    /// masks to the dialog that applied them. Example: A masks the main window; B, opened from A,
    /// masks A and finds the main window already masked; closing B unmasks only A.
    /// </summary>
    void MaskParents() {
      for(var parent = ParentWin; parent != null; parent = parent.ParentWin) {
        if(parent.mIsMasked)
          MaskedWindows.Add(parent);
        parent.Mask();
      }
    }

    void UnMaskParents() {
      // Unmasks the direct parent even if it was recorded as already masked; the loop then visits
      // it again, which has no further effect.
      mParent.UnMask();
      for(var parent = ParentWin; parent != null; parent = parent.ParentWin)
        if(mMaskedWindows == null || !mMaskedWindows.Contains(parent))
          parent.UnMask();
    }
    #endregion

    bool mOKCancel;
    bool mOK;
    string mCaption;
    double mCaptionHeight;
    double mPadding;
    readonly RDialog mParent;
    Rectangle mMaskRect;
    List<RDialog> mMaskedWindows;
    bool mIsMasked;
    protected const int ButtonBarWidth = 84;
    readonly bool mMaskMain;
    readonly bool mMsgTarget;
    readonly Panel mPanel;
    RLabel mCaptionLbl;
    readonly Rectangle mRect;
    readonly Line mHLine, mVLine;
    protected VerticalToolbar mButtonBar;
    readonly bool mSmallCaption;
    RLabel mErrMsg;
    Rectangle mErrRect;
    Point mErrPosition;
    double mErrWidth;
    protected RToolbar mToolBar;
    readonly EAppState mState;
  }

  internal class AutoShutdownMgr : INotifyRAPropChanged {
    public static AutoShutdownMgr It => sIt ?? (sIt = new AutoShutdownMgr());

    /// <summary>
    /// Returns early while a check is already running or when auto-shutdown is turned off. The
    /// start time anchors the timeout, and a single timer is created once and reused.
    /// </summary>
    public void BatterModeEnabled() {      
      if(mIsAlreadyInBatteryPower || !MLib.General.Maintenance.AllowAutoShutdown)  //already being checked or emergency functionality turned off
        return;
      mIsAlreadyInBatteryPower = true;
      mBatteryPowerTime = DateTime.Now;
      if(mTimer == null) {
        mTimer = new Timer() { Interval = 500 };
        mTimer.Elapsed += OnTimerElapsed;
      }
      mTimer.Enabled = true;
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why DoAction marshals
    /// its UI work to the main window's dispatcher.
    /// </summary>
    void OnTimerElapsed(object o, ElapsedEventArgs e) {
      var isInBatteryPower = IsInBatteryPower;
      // On low battery the timer is stopped, so only one delayed shutdown is scheduled.
      if(IsBatteryLow) {
        mTimer.Enabled = false;
        Task.Delay(3000).ContinueWith(t => { DoAction(true, 1065.X()); });
        return;
      }
      // Monitoring ends either after ShutdownTimeout seconds on battery or as soon as mains power
      // returns. It shuts down in the first case and restarts in the second.
      if((DateTime.Now - mBatteryPowerTime).TotalSeconds > MLib.General.Maintenance.ShutdownTimeout || !isInBatteryPower) {       
        mIsAlreadyInBatteryPower = false;
        DoAction(isInBatteryPower, isInBatteryPower ? 1066.X() : 1067.X());
      }
    }

    void DoAction(bool shutdown, string msg) {
      mTimer.Enabled = false;
      var hp = RA.MainWin;
      hp.Dispatcher.Invoke(() => {
        // The finally block ensures the mode change, message and shutdown or restart still happen
        // if a CloseWindow watcher throws.
        try {
          PFire(ERAProp.CloseWindow);
        }
        finally {
          hp.GoToMode(EMasterMode.Home);
          Toast.Error(msg);
          if(shutdown)
            hp.ShutDown();
          else
            hp.Restart(true);
        }
      });
    }

    #region INotifyRAPropChanged impl
    /// <summary>
    /// The caller's file and line are passed along with the handler at registration.
    /// </summary>
    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) {
      RA.PWatch(ref mPropChangedHandler, handler, file, line);
    }

    public void PUnwatch(RAPropChangedHandler handler) { RA.PUnwatch(ref mPropChangedHandler, handler); }

    public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
    #endregion

    /// <summary>
    /// Both battery flags are read from device status bits through DataComm.
    /// </summary>
    static bool IsInBatteryPower => DataComm.It.ReadStatus(StatusAdr.BatteryPower, StatusAdr.BatterPowerPos);

    static bool IsBatteryLow => DataComm.It.ReadStatus(StatusAdr.BatteryLow, StatusAdr.BatterLowPos);

    static AutoShutdownMgr sIt;
    RAPropChangedHandler mPropChangedHandler;
    Timer mTimer;
    DateTime mBatteryPowerTime;
    bool mIsAlreadyInBatteryPower;
  }
}
