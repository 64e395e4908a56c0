/*
 * Fits a set of polylines into a target rectangle and exposes the result as WPF geometry. The
 * transform scales uniformly about the midpoint of the polylines' bounds, optionally mirroring
 * either axis, and then translates by the offset from that midpoint to (xCen, yCen). The scale
 * factor and the place where the origin lands are kept alongside the geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Flux.API;
using RightAngle;
using Path = System.IO.Path;


namespace RightAngle
{
    class PlineScaler
    {
        public PlineScaler(IEnumerable<Pline> plines, double xCen, double yCen, double width, double height, bool iYMirror=true, bool iXMirror = false)
        {
            var bound = plines.Bound();
            // The smaller ratio keeps the whole bound inside both limits: a 200x100 bound fitted
            // into 100x100 gives min(0.5, 1) = 0.5. Empty input keeps scale 1.
            Scale     = bound.IsEmpty ? 1 : Math.Min(width / bound.Width, height / bound.Height);
            var cen   = bound.MidPoint();
            var xform = Matrix2.Scaling(cen, Scale * (iXMirror ? -1 : 1), Scale * (iYMirror ? -1 : 1)) * Matrix2.Translation(xCen - cen.X, yCen - cen.Y);

            // where the origin ends up after the transform
            var shift = Point2.Zero * xform;
            ShiftFromOrgin = new Vector2(shift.X, shift.Y);

            Geometry = plines.Select(a => a.Clone().Xform(xform)).ToList().ToGeometry();
        }

        public Geometry Geometry { get; private set; }
        public double   Scale    { get; private set; }

        public Vector2  ShiftFromOrgin { get; private set; }
    }
}
