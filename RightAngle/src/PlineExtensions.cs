/*
 * Turns Flux polylines into a frozen WPF StreamGeometry. Each polyline becomes one filled figure
 * starting at its first point, closed only when the polyline is closed. Each segment becomes a
 * straight line or an arc.
 */
using flux = Flux.API;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows;

namespace RightAngle
{
	public static class PlineExtensions
	{
		public static Geometry ToGeometry(this flux.Pline pline)
		{
			return ToGeometry(new flux.Pline[] { pline });
		}

		public static Geometry ToGeometry(this IList<flux.Pline> plines)
		{
			var geom = new StreamGeometry();
			using (var ctx = geom.Open())
			{
				foreach (var pline in plines)
				{
					ctx.BeginFigure(pline.P1.ToPoint(), isFilled: true, isClosed: pline.IsClosed);
					foreach (var seg in pline.Segs)
					{
						if (seg.IsCurved)
						{
                            // Arcs and Circles
                            var d = seg.Center.DistTo(seg.A);
							if (seg.IsCircle)
							{
								// Center minus A, added to Center, gives the point opposite A. A
								// WPF arc whose ends coincide draws nothing, so a full circle is
								// drawn as a half arc to that point, then a second arc to B.
								flux.Vector2 v = seg.Center - seg.A;
                                ctx.ArcTo((seg.Center + v).ToPoint(), new Size(d, d), 0, seg.IsMajorArc, seg.IsCCW ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
							}

                            // Both arcs map counter-clockwise segments to
                            // SweepDirection.Clockwise.
                            ctx.ArcTo(seg.B.ToPoint(), new Size(d, d), 0, seg.IsMajorArc, seg.IsCCW ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
						}
						else
						{
                            ctx.LineTo(seg.B.ToPoint(), isStroked: true, isSmoothJoin: true);
                        }
					}
                }
			}

            // Freezing makes the geometry read-only, so it can be shared and drawn from other
            // threads.
            geom.Freeze();
            return geom;
        }
    }
}
