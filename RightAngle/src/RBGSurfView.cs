/*
 * Draws a scaled side view of the BG surface profile and highlights the surface used by the
 * current bend step with a rectangle. The outline comes from the gauge's flat surfaces; each
 * control builds it once and caches it. Each render works out where the step puts the highlight,
 * pads the view so the rectangle stays visible, and scales everything to the control. SetBend
 * swaps the step and repaints.
 */
using Flux.API;
using System.Windows;
using System.Windows.Media;

namespace RightAngle;

class RBGSurfView : RControl
{
  #region Construction
  public RBGSurfView(BendStep step, double width, double height)
  {
    mStep = step;
    Width = width;
    Height = height;
  }
  #endregion

  #region Public functions
  public void SetBend(BendStep step)
  {
    mStep = step;
    InvalidateVisual();
  }
  #endregion

  #region Rendering
  const int BGLastSurfLen = 10;
  protected override void OnRender(DrawingContext dc)
  {
    base.OnRender(dc);

    var surfs = mStep.Pgm.GetBGSurfaces(0).OfType<FlatBGSurfDef>().ToList();
    Point2 highlightPoint = new();
    for (int ii = 0; ii < surfs.Count; ii++)
    {
      var surf = surfs[ii];
      // The highlight is moved by the difference between the gauge position from
      // GetBGPosWithoutOffset and the step's X1 and R1. Its 50-wide rectangle ends at the surface
      // centre plus dx. If no surface matches, the point stays at (0, 0).
      if (mStep.NBGSurface1 == ii)
      {
        Point3 posWithoutOffset = GetBGPosWithoutOffset();
        double dx = posWithoutOffset.Y - mStep.X1;
        double dy = posWithoutOffset.Z - mStep.R1;
        highlightPoint = new Point2(surf.Cen.Y - 50 + dx, surf.Cen.Z + dy);
      }
    }

    double maxX = surfs.Max(a => a.Cen.Y) + BGLastSurfLen;
    double maxY = surfs.Max(a => a.Cen.Z + a.DZ);
    double xShift = 0, xPad = 0, yShift = 0, yPad = 0;
    // Negative highlight coordinates shift the drawing by that amount and also add it to the
    // extent. A highlight past the profile's far end or top only adds padding.
    if (highlightPoint.X < 0)
    {
      xShift = -highlightPoint.X;
      xPad = xShift;
    }
    else
      xPad = Math.Max(0, highlightPoint.X + 50 - maxX);
    if (highlightPoint.Y < 0)
    {
      yShift = -highlightPoint.Y;
      yPad = yShift;
    }
    else
      yPad = Math.Max(0, highlightPoint.Y + mStep.Pgm.Thickness - maxY);
    // A uniform scale fits both axes. Example: a 200 by 100 control with an extent of 110 by 50
    // gives min(1.82, 2) = 1.82.
    double scale = Math.Min(Width / (maxX + xPad), Height / (maxY + yPad));
    // This moves the origin to the bottom-right corner, then negates both axes, so model Y grows
    // to the left and Z grows upward. The three Pops below undo these pushes.
    dc.PushTransform(new TranslateTransform(Width, Height));
    dc.PushTransform(new ScaleTransform(-scale, -scale));
    dc.PushTransform(new TranslateTransform(xShift, yShift));
    dc.DrawGeometry(RBrushes.ShapesBgrd, null, BGGeometry);
    for (int ii = 0; ii < surfs.Count; ii++)
    {
      if (mStep.NBGSurface1 == ii)
        dc.DrawRectangle(RBrushes.HighlightText, null, new Rect(highlightPoint.X, highlightPoint.Y, 50, mStep.Pgm.Thickness));
    }
    dc.Pop();
    dc.Pop();
    dc.Pop();
  }
  #endregion

  #region Private functions
  static Geometry GetBGGeometry()
  {
    var surfs = RALib.BMC.Gauges[0].Surfaces.OfType<FlatBGSurfDef>().ToList();
    Pline pline = new() { IsClosed = true };
    for (int ii = 0; ii < surfs.Count; ii++)
    {
      FlatBGSurfDef curSurf = surfs[ii];
      double curSurfZ = curSurf.DZ + curSurf.Cen.Z;
      // Each surface adds a vertical edge at its Y, from its base Z up to Z + DZ. Between surfaces
      // of different heights, a 45-degree step with an equal change in Y and Z leads to the next
      // surface's base.
      pline.Add(Geo.P2(curSurf.Cen.Y, curSurf.Cen.Z)).Add(Geo.P2(curSurf.Cen.Y, curSurfZ));
      if (ii != surfs.Count - 1)
      {
        double nextDZ = surfs[ii + 1].Cen.Z - curSurfZ;
        if (!nextDZ.IsZero())
          pline.Add(Geo.P2(curSurf.Cen.Y + nextDZ, nextDZ + curSurfZ));
      }
    }

    double maxX = surfs.Max(a => a.Cen.Y) + BGLastSurfLen;
    double maxY = surfs.Max(a => a.Cen.Z + a.DZ);
    // The outline is closed along the far end, BGLastSurfLen beyond the last surface centre, and
    // back down to the first surface's base.
    pline.Add(Geo.P2(maxX, maxY)).Add(Geo.P2(maxX, surfs[0].Cen.Z));
    return pline.ToGeometry();
  }

  /// <summary>
  /// Positions highlighted BGSurface1, used when highlighting it on the curve control.
  /// </summary>
  Point3 GetBGPosWithoutOffset()
  {
    var deltasFromOrigin = mStep.GetDeltaFromSurface(0, mStep.NBGSurface1);
    double dx = deltasFromOrigin.y;
    double dy = deltasFromOrigin.z;
    // The Y position is the flange height less half the bend deduction, and the Z position is the
    // die height. The deltas from surface 0 to NBGSurface1 move both of them.
    return new Point3(0, mStep.FlangeHeight - mStep.BendDeduction / 2 + dx, mStep.DieHeight + dy);
  }
  #endregion

  #region Private data
  private Geometry? mBgGeometry;
  private BendStep mStep;
  private Geometry BGGeometry => mBgGeometry ?? (mBgGeometry = GetBGGeometry());
  #endregion
}  // RBGSurfView
