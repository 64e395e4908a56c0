/*
 * Draws a parsed trace as a single DrawingVisual: each visible signal becomes a polyline, plus two
 * vertical cursor lines, all beneath one shared MatrixTransform. Setting Xfm only replaces that
 * transform's matrix, caches its inverse and rescales the pens, so panning and zooming never
 * rebuild geometry; SetFile does the rebuild. The cursors are drawn at x = 0 and shifted by their
 * own TranslateTransforms, which PosX and Pos2X move in data units. Clicked routes a data-space
 * point to the cursor picked by SelectionIdx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Tracer
{
  internal class TracerElem : FrameworkElement
  {
    public TracerElem()
    {
      _children = new VisualCollection(this);
      Loaded += OnLoaded;

      // One frozen brush and pen per palette colour; each signal uses the pen of its stored colour.
      foreach (Color c in TraceParser.sColors)
      {
        SolidColorBrush scb = new(c);
        scb.Freeze();
        mPens.Add(new Pen(scb, PenThick));
      }

      mLeftCursorPen = new Pen(TimeLineBrush, PenThick);
      mRightCursorPen = new Pen(TimeLineBrush, PenThick);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      // Unsubscribes so the fit happens only on the first load.
      Loaded -= OnLoaded;

      ZoomExtents();
      InvalidateVisual();
    }

    public string FileName { get => mFileName; }

    public int PosX
    {
      get => mTrace.Position;
      set
      {
        mLeftXfm.X = value;
        mTrace.Position = value;
        InvalidateVisual();
      }
    }

    public int Pos2X
    {
      get => mTrace.Position2;
      set
      {
        mRightXfm.X = value;
        mTrace.Position2 = value;
        InvalidateVisual();
      }
    }

    /// <summary>
    /// Any value is clamped, so 5 selects the second cursor and -1 the first.
    /// </summary>
    public int SelectionIdx { get => mSelectionIdx; set => mSelectionIdx = value.Clamp(0, 1); }

    public Trace Trace { get => mTrace; }

    const double PenThick = 1.0;

    public Matrix Xfm
    {
      get => mXfmTransform.Matrix;
      set
      {
        mXfmTransform.Matrix = value;

        // A singular matrix leaves the previous inverse in place.
        if (value.HasInverse)
        {
          mInvXfm = value;
          mInvXfm.Invert();
        }

        // Scale is the length of the transformed unit x vector, and pens get 1/scale so strokes
        // stay about one unit wide on screen; for example, scale 4 gives thickness 0.25, with a
        // floor of 0.01.
        Vector xV = value.Transform(new Vector(1.0, 0.0));

        double scale = xV.Length;
        mPens.ForEach(a => a.Thickness = Math.Max(0.01, 1.0 / scale));
        mLeftCursorPen.Thickness = Math.Max(0.01, 1.0 / scale);
        mRightCursorPen.Thickness = Math.Max(0.01, 1.0 / scale);
      }
    }

    public Matrix InvXfm { get => mInvXfm; }

    public void SetFile(string fileName)
    {
      mFileName = fileName;

      _children.Clear();

      mTrace = new TraceParser(fileName).Process();

      DrawingVisual drawingVisual = new DrawingVisual();

      DrawingContext drawingContext = drawingVisual.RenderOpen();

      drawingContext.PushTransform(mXfmTransform);

      int colorCount = TraceParser.sColors.Length;

      for (int i = 0; i < mTrace.DataPts.Count; i++)
      {
        List<Point> dataPoint = mTrace.DataPts[i];

        // A fully transparent colour hides the signal.
        if (mTrace.Colors[i].A == 0)
          continue;

        StreamGeometry myStreamGeometry = new();

        if (dataPoint.Count >= 2)
        {
          using (var geometryContext = myStreamGeometry.Open())
          {
            geometryContext.BeginFigure(dataPoint.First(), isFilled: false, isClosed: false);

            foreach (Point pt in dataPoint.Skip(1))
              geometryContext.LineTo(pt, isStroked: true, isSmoothJoin: false);
          }

          myStreamGeometry.Freeze();
          // The pen whose brush matches the signal colour is used; if none matches, the signal
          // index modulo the palette size picks one.
          int penIdx = mPens.FindIndex(p => ((SolidColorBrush)p.Brush).Color == mTrace.Colors[i]);
          drawingContext.DrawGeometry(null, mPens[penIdx >= 0 ? penIdx : i % colorCount], myStreamGeometry);
        }
      }

      // The cursor line spans this fixed range in data y, drawn at x = 0 and moved sideways by the
      // cursor transform.
      double lineL = -10000.0;
      double lineH = 10000.0;

      LineGeometry lineGeometry = new()
      {
        StartPoint = new Point(0, lineL),
        EndPoint = new Point(0, lineH),
      };
      lineGeometry.Freeze();

      // These pushes sit inside the Xfm push, which is popped last, so the cursors pan and zoom
      // with the signals.
      drawingContext.PushTransform(mLeftXfm);
      drawingContext.DrawGeometry(null, mLeftCursorPen, lineGeometry);
      drawingContext.Pop();

      drawingContext.PushTransform(mRightXfm);
      drawingContext.DrawGeometry(null, mRightCursorPen, lineGeometry);
      drawingContext.Pop();

      drawingContext.Pop();
      drawingContext.Close();

      _children.Add(drawingVisual);

      ZoomExtents();
      InvalidateVisual();
    }

    public void Clicked(Point pt)
    {
      if (SelectionIdx == 0)
        PosX = (int)pt.X;
      else
        Pos2X = (int)pt.X;

      MainWindow.It.RefreshStatus();
    }

    public void ZoomExtents()
    {
      double aW = this.ActualWidth;
      double aH = this.ActualHeight;

      if (aW.IsNaN() || aW.IsZero())
      {
        // Before layout the size is unknown, so a 500 by 500 view is assumed.
        aW = 500.0;
        aH = 500.0;
      }

      Rect r = mTrace.Bound;
      // Picks the scale that fits both directions; a 500 by 500 view and a 1000 by 200 bound give
      // min(0.5, 2.5) = 0.5.
      double ratio = Math.Min(aW / r.Width, aH / r.Height);

      Matrix xfm = new();

      // The bound's centre is moved to the view centre, then scaled about it with y negated so
      // larger data values appear higher.
      xfm.Translate(aW * 0.5 - (r.Left + r.Right) * 0.5, aH * 0.5 - (r.Bottom + r.Top) * 0.5);
      xfm.ScaleAt(ratio, -ratio, aW * 0.5, aH * 0.5);

      Xfm = xfm;
    }

    protected override int VisualChildrenCount { get => _children.Count; }

    protected override Visual GetVisualChild(int index)
    {
      if (index < 0 || index >= _children.Count)
        throw new ArgumentOutOfRangeException("Visual children request more than present");

      return _children[index];
    }
    private Brush TimeLineBrush
    {
      get
      {
        if (this.mTimeLineBrush is null)
        {
          // Built once from the palette colour at the time signal's location, wrapped to the
          // palette length; both cursor pens share it.
          int timeLocation = TraceInfo.It[ETKind.Time].Location;
          Color color = TraceParser.sColors[timeLocation % TraceParser.sColors.Length];

          this.mTimeLineBrush = new SolidColorBrush(color);
          this.mTimeLineBrush.Freeze();
        }

        return mTimeLineBrush;
      }
    }


    private string                      mFileName;
    private Brush                       mTimeLineBrush;
    private Trace                       mTrace;

    private int                         mSelectionIdx = 0;
    private Matrix                      mInvXfm = new();

    private readonly VisualCollection   _children;
    private readonly List<Pen>          mPens = new();
    private readonly Pen                mLeftCursorPen;
    private readonly Pen                mRightCursorPen;

    private readonly TranslateTransform mLeftXfm = new();
    private readonly TranslateTransform mRightXfm = new();
    private readonly MatrixTransform    mXfmTransform = new();
  }
}
