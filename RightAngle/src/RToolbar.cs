/*
 * Draws a toolbar of icon buttons, one per ECmd, each loaded from "<cmd>.png", or from
 * "p<cmd>.png" while pressed when HightlightSelected is set. Icons step by mPitch, and with Spread
 * the last icon is pushed to the right edge. Under IsLORMETORTheme with Spread and more than one
 * button, the width is split evenly and each icon is centred in its slot. Mouse down captures the
 * mouse, hit-tests the slots to set ClickedCmd, and fires MouseDown. Mouse up fires Click only if
 * a button was hit, then fires MouseUp and clears ClickedCmd.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using Flux.API;

namespace RightAngle
{
  internal sealed class RToolbar : RControl, INotifyRAPropChanged
  {
    private ECmd mClickedCmd = ECmd.None;
    private RAPropChangedHandler mPropChangedHandler;
    private const int Gap = 10; //Gap between icons.
    private double mXLast;
    private double mGap;
    private ECmd[] mCmds;
    private readonly double mPitch;
    private readonly bool mDrawLine;
    private bool mMousePressed;
    private int mCmdsLen;
    private double mBtnWidth;

    private bool mCenterAlign;

    public RToolbar(double width, double height, double pitch = double.NaN, bool drawLine = true)
    {
      // The default pitch is 60 px.
      mPitch = 60;
      if (!double.IsNaN(pitch))
        mPitch = pitch;
      Width = width;
      Height = height;
      Name = nameof(ERNames.ToolBar);
      Background = Brushes.Transparent;
      mDrawLine = drawLine;

      Stylus.SetIsPressAndHoldEnabled(this, false);
      Stylus.SetIsFlicksEnabled(this, false);
      Stylus.SetIsTapFeedbackEnabled(this, false);
      Stylus.SetIsTouchFeedbackEnabled(this, false);
    }

    public ECmd ClickedCmd
    {
      get => mClickedCmd;
      set => mClickedCmd = value;
    }

    public bool Spread { get; set; }

    /// <summary>
    /// Highlight selected icon
    /// </summary>
    public bool HightlightSelected { get; set; }

    public void SetButtons(params ECmd[] cmds)
    {
      mCmds = cmds;
      mCmdsLen = mCmds.Length;
      // Even slot width used in centre mode; for example, 300 px and 5 commands give 60.
      mBtnWidth = Width / mCmdsLen;
      mCenterAlign = UILib.IsLORMETORTheme && mCmdsLen > 1 && Spread;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      mMousePressed = true;
      // Capturing the mouse lets OnMouseUp run even if the button is released outside the toolbar.
      Mouse.Capture(this);
      var pt = e.GetPosition(this);
      // Hit areas use mXLast from the last render, so clicks line up only after one
      // render has run.
      double dx = mCenterAlign ? mBtnWidth : mPitch;  //Invisible-button interval
      double w = mCenterAlign ? mBtnWidth : mPitch;          //Invisible-button width
      for (int i = 0; i < mCmdsLen; i++)
      {
        // A None entry has no button, so it is skipped like in rendering.
        if (mCmds[i] == ECmd.None)
          continue;
        double x = i * dx;
        // With Spread, the last slot starts where the last icon was drawn, or at the right-most
        // even slot in centre mode.
        if (Spread && i == mCmdsLen - 1)
          x = mCenterAlign ? Width - mBtnWidth : mXLast;
        var x1 = x + w;
        if (pt.X < x || pt.X > x1)
          continue;
        // The loop does not stop at a match, so a point on an edge shared by two slots keeps the
        // later command.
        ClickedCmd = mCmds[i];
        PFire(ERAProp.MouseDown);
        InvalidateVisual();
      }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
      base.OnMouseUp(e);

      Mouse.Capture(null);
      mMousePressed = false;

      // A press that missed every button still fires MouseUp, but not Click.
      if (ClickedCmd != ECmd.None)
        PFire(ERAProp.Click);
      PFire(ERAProp.MouseUp);

      ClickedCmd = ECmd.None;
      InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
      if (mDrawLine)
      {
        //  Fill in the background and draw the lines
        dc.DrawRectangle(RBrushes.FolderViewBgrd, null, new(0, 0, Width, Height));
        dc.DrawLine(RPens.ThickDot32, new(0, 1), new(Width, 1));
      }

      for (var i = 0; i < mCmdsLen; i++)
      {
        var cmd = mCmds[i];
        if (cmd == ECmd.None)
          continue;

        var file = cmd.ToString();
        if (HightlightSelected)
        {
          if (mMousePressed && ClickedCmd == cmd)
            file = "p" + cmd;
        }

        var im = ResUtils.GetImage(file + ".png");
        // In centre mode the gap centres the icon in its slot; for example, a 60 px slot and a 32
        // px icon give 14. Otherwise the gap is a fixed 10 px.
        mGap = mCenterAlign ? mBtnWidth / 2 - im.Width / 2 : Gap;
        var x = i * mPitch + mGap;
        if (Spread && i == mCmdsLen - 1)
          mXLast = x = Width - im.Width - mGap;
        dc.DrawImage(im, new(x, Gap, im.Width, im.Height));
      }
    }

    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);

    public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);

    public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
  }
}
