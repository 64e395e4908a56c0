/*
 * Translates mouse, keyboard and touch input on a Border into view changes and cursor clicks on a
 * TracerElem. Attach subscribes the handlers and Detach removes the same set. A middle-button drag
 * pans by adding the mouse increment to the element's Xfm. Any other button converts the pointer
 * through InvXfm into data coordinates and moves the selected cursor there, again on each move
 * while dragging. Mouse capture bounds each drag, and mLeftDown tells the move handler which kind
 * of drag is running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Tracer
{
  internal class DwgWidget
  {
    public DwgWidget(Border control, TracerElem tracer)
    {
      mControl = control;
      mTracer = tracer;

      // Needed for the border to raise ManipulationDelta for touch pan and pinch.
      mControl.IsManipulationEnabled = true;
    }

    public void Attach()
    {
      mControl.MouseDown += OnMouseDown;
      mControl.MouseMove += OnMouseMove;
      mControl.MouseUp += OnMouseUp;
      mControl.MouseWheel += OnMouseWheel;

      mControl.KeyDown += OnKeyDown;

      mControl.ManipulationDelta += OnManipulationDelta;
    }

    public void Detach()
    {
      mControl.MouseDown -= OnMouseDown;
      mControl.MouseMove -= OnMouseMove;
      mControl.MouseUp -= OnMouseUp;
      mControl.MouseWheel -= OnMouseWheel;

      mControl.KeyDown -= OnKeyDown;

      mControl.ManipulationDelta -= OnManipulationDelta;
    }
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
      if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && e.Key == Key.E)
      {
        mTracer.ZoomExtents();
      }
    }

    /// <summary>
    /// Translation is appended first, then scaling about the manipulation origin, so a pinch zooms
    /// around the fingers in screen space.
    /// </summary>
    private void OnManipulationDelta(object? sender, ManipulationDeltaEventArgs e)
    {
      if (mControl is null)
        return;

      Matrix xfm = mTracer.Xfm;

      Point pt = e.ManipulationOrigin;
      Vector scaling = e.DeltaManipulation.Scale; 
      Vector delta = e.DeltaManipulation.Translation;

      xfm.Translate(delta.X, delta.Y);
      xfm.ScaleAt(scaling.X, scaling.Y, pt.X, pt.Y);

      mTracer.Xfm = xfm;
    }

    private void OnMouseDown(object? sender, MouseButtonEventArgs e)
    {
      // Focus lets KeyDown reach the border, so Ctrl+E works after a click.
      if (!mControl.IsFocused)
        mControl.Focus();

      if (e.ChangedButton == MouseButton.Middle)
      {
        // A middle double click refits the view and still begins a pan.
        if (e.ClickCount == 2)
          mTracer.ZoomExtents();

        this.mLastPanPoint = e.GetPosition(mTracer);
        mControl.CaptureMouse();
      }
      else
      {
        mTracer.Clicked(mTracer.InvXfm.Transform(e.GetPosition(mTracer)));
        mLeftDown = true;
        mControl.CaptureMouse();
      }
    }
    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
      if (Mouse.Captured != mControl)
        return;

      Matrix xfm = mTracer.Xfm;
      Point pt = e.GetPosition(mTracer);

      if (mLeftDown)
      {
        mTracer.Clicked(mTracer.InvXfm.Transform(pt));
      }
      else
      {
        // Only the increment since the last event is added, so moving from (100, 50) to (103, 48)
        // translates by (3, -2).
        Vector delta = pt - mLastPanPoint;
        xfm.Translate(delta.X, delta.Y);
        mTracer.Xfm = xfm;

        mLastPanPoint = pt;
      }
    }

    private void OnMouseUp(object? sender, MouseButtonEventArgs e)
    {
      mControl.ReleaseMouseCapture();
      mLeftDown = false;
    }
    private void OnMouseWheel(object? sender, MouseWheelEventArgs e)
    {
      Matrix xfm = mTracer.Xfm;
      Point pt = e.GetPosition(mTracer);

      // With ZoomFactor at 1.1, each notch scales by 1.1 or about 0.909 around the pointer, so
      // that point stays fixed on screen.
      if (e.Delta > 0)
        xfm.ScaleAt(Lib.ZoomFactor, Lib.ZoomFactor, pt.X, pt.Y);
      else
        xfm.ScaleAt(1.0 / Lib.ZoomFactor, 1.0 / Lib.ZoomFactor, pt.X, pt.Y);

      mTracer.Xfm = xfm;
    }

    private readonly TracerElem mTracer;
    private readonly Border mControl;
    private Point mLastPanPoint;
    private bool mLeftDown;
  }
}
