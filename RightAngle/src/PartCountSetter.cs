/*
 * Defines three dialogs built on RDialog. Two of them collect integers in RNumericEdit fields.
 * When the toolbar's Done command is clicked, they copy those values into public fields and set
 * DialogResult true; any other clicked command sets it false. The third lists a fixed set of
 * localized instruction lines, sized to fit the screen, and closes on any toolbar click. Callers
 * pass the starting values to the constructor and read QtyDone/QtyNeeded or Repeat back after a
 * true result.
 */
using Flux.API;
using System;
using System.Linq;
using System.Windows;
using static RightAngle.RBrushes;
using static RightAngle.UIExtensions;
using static RightAngle.StringResources;
using System.Windows.Controls;

namespace RightAngle {
  class PartCountSetter : RDialog {
    /// <summary>
    /// Hold the caller's values until Done is clicked; after Done they hold the edited,
    /// non-negative counts.
    /// </summary>
    public int QtyDone;
    public int QtyNeeded;
    readonly RNumericEdit mCount, mMaxCount;
    const int PartQtyMin = 0;
    const int PartQtyMax = 10000;

    public PartCountSetter(RDialog parent, int nPart, int nMax) : base(parent, false, false, true, false, true) {
      Caption = X(383);
      Width = 360;
      Height = 200;
      QtyDone = nPart;
      QtyNeeded = nMax;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Background = DlgBgrd;
      BorderThickness = RBorderThickness;
      Children.Add(new RLabel(X(384)/*Part Count*/, 180d, Double.NaN, null, Double.NaN, TextAlignment.Center, null) { Left = 50, Top = 50 });
      Children.Add(mCount = new RNumericEdit(QtyDone, 100d, EMeasure.None, null, Double.NaN, -1) {
        Left = 240, Top = 50, Height = 30, Owner = this, Min = PartQtyMin, Max = PartQtyMax
      });
      Children.Add(new RLabel(X(385), 180d, Double.NaN, null, Double.NaN, TextAlignment.Center, null) { Left = 50, Top = 90 });
      // A NaN value makes the max field start blank.
      double maxqty = QtyNeeded; if(QtyNeeded <= 0) maxqty = Double.NaN;//QtyNeeded == 0 is undefined
      // NanOK lets the user leave the max field blank; Action turns a blank max back into 0.
      Children.Add(mMaxCount = new RNumericEdit(maxqty, 100d, EMeasure.None, null, Double.NaN, -1) {
        Left = 240, Top = 90, Height = 30, Owner = this, Min = PartQtyMin, Max = PartQtyMax, NanOK = true
      });
      OKCancel = true;
      mToolBar.PWatch(Action);
      // Focus is requested through UILib.DoAfter with zero delay rather than inline in the
      // constructor.
      UILib.DoAfter(0, () => { mCount.Focus(); });
    }
    /// <summary>
    /// Ignores toolbar notifications that are not clicks or have no clicked command, so only a real
    /// button press closes the dialog.
    /// </summary>
    void Action(object o, ERAProp prop) {
      if(mToolBar.ClickedCmd == ECmd.None) return;
      if(prop != ERAProp.Click) return;
      bool isClickDone = mToolBar.ClickedCmd == ECmd.Done;
      if(isClickDone) {
        // Adding .01 before truncating keeps a value stored just under a whole number from
        // dropping by one, e.g. 4.9999 + .01 = 5.0099, which gives 5.
        int qty = (int)(mCount.Value + .01);
        QtyDone = qty;
        if(Double.IsNaN(mMaxCount.Value)) QtyNeeded = 0;
        else QtyNeeded = (int)(mMaxCount.Value + .01);
        // Negative results are clamped to 0.
        if(QtyDone < 0) QtyDone = 0;
        if(QtyNeeded < 0) QtyNeeded = 0;
      }
      DialogResult = isClickDone;
    }
  }

  class RepeatDlg : RDialog {
    public int Repeat;
    readonly RNumericEdit mRepeat;

    /// <summary>
    /// The max argument becomes the upper bound of the repeat field; the lower bound is 0.
    /// </summary>
    public RepeatDlg(RDialog parent, int repeat, int max) : base(parent, false, false, true, false, true) {
      Caption = X(386);
      Width = 360;
      Height = 150;
      Repeat = repeat;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Background = DlgBgrd;
      BorderThickness = RBorderThickness;
      Children.Add(new RLabel(X(114)/*Repeat Count*/, 180, Double.NaN, null, Double.NaN, TextAlignment.Center, null) { Left = 50, Top = 50 });
      Children.Add(mRepeat = new RNumericEdit(Repeat, 100d, EMeasure.None, null, Double.NaN, -1) {
        Left = 240, Top = 50, Height = 30, Owner = this, Min = 0, Max = max
      });
      OKCancel = true;
      mToolBar.PWatch(Action);
      UILib.DoAfter(0, () => { mRepeat.Focus(); });
    }
    void Action(object o, ERAProp prop) {
      if(mToolBar.ClickedCmd == ECmd.None) return;
      if(prop != ERAProp.Click) return;
      bool isClickDone = mToolBar.ClickedCmd == ECmd.Done;
      // Uses the same +.01 truncation as PartCountSetter, and Repeat changes only on Done.
      if(isClickDone) Repeat = (int)(mRepeat.Value + .01);
      DialogResult = isClickDone;
    }
  }

  class ManualPosX : RDialog {
    const int CMargin = 50;
    public ManualPosX(RDialog parent) : base(parent, true, false, true, true, true) {
      Caption = X(520);
      Loaded += OnLoaded;
      Background = DlgBgrd;
      BorderThickness = RBorderThickness;
      var texts = mInstructions.Select(a => UI.MakeText(X(a), 22));
      // Width is the widest text plus 70, capped at the screen width minus 100; a widest line of
      // 600 gives 670.
      Width = Math.Min(UILib.ScreenSize.Item1 - 100, texts.Max(a => a.Width) + CMargin * 2 - 30);
      // Height sums each text height plus a 5 px gap and adds 120, capped at the screen height
      // minus 100; six 30 px lines give 210 + 120 = 330.
      Height = Math.Min(UILib.ScreenSize.Item2 - 100, texts.Sum(a => a.Height + 5) + CMargin * 2 + 20);
      double top = CMargin;
      // Labels are stacked top-down in resource order, each 5 px below the previous one.
      foreach(var t in texts) {
        Children.Add(new RLabel(t.Text, Double.NaN, Double.NaN, null, Double.NaN, TextAlignment.Left, null) { Left = CMargin, Top = top, TMargin = 0, LMargin = 0 });
        top += t.Height + 5;
      }
      OK = true;
      mToolBar.PWatch(Action);
    }
    protected override void OnClosed(EventArgs e) {
      // Unwatching on close stops the toolbar from calling Action on a dialog that is already
      // closed.
      mToolBar.PUnwatch(Action);
      base.OnClosed(e);
    }
    void Action(object o, ERAProp prop) {
      if(prop == ERAProp.Click && o == mToolBar) Close();
    }
    /// <summary>
    /// Once the dialog has loaded, it asks RUtils.Brake.RTBrake to run JogToFrontToPosZ.
    /// </summary>
    void OnLoaded(object sender, RoutedEventArgs e) {
      RUtils.Brake.RTBrake.JogToFrontToPosZ();
    }

    /// <summary>
    /// String resource IDs for the instruction lines, shown one label each in this order.
    /// </summary>
    readonly int[] mInstructions = new int[] { 521, 522, 523, 524, 525, 526 };
  }
}
