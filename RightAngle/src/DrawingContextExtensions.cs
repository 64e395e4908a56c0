/*
 * Draws the program's shapes onto a WPF DrawingContext. Arcs and arrows are built as Flux
 * polylines and drawn through the ToGeometry extension and DrawGeometry. Lights, lines and text
 * use the context's own primitives. DrawTool fits outlines into a box through PlineScaler.
 */
using flux = Flux.API;
using System.Windows.Media;
using System.Windows;

namespace RightAngle
{
	public static class DrawingContextExtensions
	{
		/// <summary>
		/// Draws only the outline, because the geometry is passed with no fill brush.
		/// </summary>
		public static void DrawArc(this DrawingContext dc, Pen pen, flux.Point2 start, flux.Point2 cen, flux.Point2 end, bool clockwise)
		{
			var pline = flux.Pline.MakeArc(start, cen, end, clockwise);
			var geom = pline.ToGeometry();
			dc.DrawGeometry(null, pen, geom);
		}

		/// <summary>
		/// Builds the arc through start, mid and end from copies of the three points. It then
		/// rebuilds the polyline from its own ToString text before making geometry.
		/// </summary>
		public static void DrawArc(this DrawingContext dc, Pen pen, flux.Point2 start, flux.Point2 mid, flux.Point2 end)
		{
			var s = new flux.Point2(start.X, start.Y);
			var m = new flux.Point2(mid.X, mid.Y);
			var e = new flux.Point2(end.X, end.Y);
			var pline = flux.Pline.MakeArc(s, m, e);
			var pl = new flux.Pline(pline.ToString());
			var geom = pl.ToGeometry();
            dc.DrawGeometry(null, pen, geom);
        }

		/// <summary>
		/// Fills a closed seven-point arrow whose tip is at (x, y). With size 5 and iDown false,
		/// the head corners are (x-15, y+15) and (x+15, y+15), and the 10-wide shaft runs to y+25.
		/// iDown negates every vertical offset.
		/// </summary>
		public static void DrawArrow(this DrawingContext dc, Brush brush, double x, double y, bool iDown, int size=5)
		{
            var pa = new flux.Pline { IsClosed = true };
            int w = size;
            int h = iDown ? -size : size;
            pa.Add(Geo.P2(x, y))
				.Add(Geo.P2(x - 3 * w, y + 3 * h));
            pa.Add(Geo.P2(x - w, y + 3 * h))
				.Add(Geo.P2(x - w, y + 5 * h));
            pa.Add(Geo.P2(x + w, y + 5 * h))
				.Add(Geo.P2(x + w, y + 3 * h));
            pa.Add(Geo.P2(x + 3 * w, y + 3 * h));

            var geom = pa.ToGeometry();

            dc.DrawGeometry(brush, null, geom);
        }

		/// <summary>
		/// When on, draws a red-filled rectangle with no border. When off, draws only a dark green
		/// outline.
		/// </summary>
		public static void DrawLSLight(this DrawingContext dc, double left, double top, double width, double height, bool state)
		{
			Brush brush = null;
			Pen pen = RPens.DarkGreen;
			if (state)
			{
				brush = Brushes.Red;
				pen = null;
			}

			var rect = new Rect(left, top, width, height);
			dc.DrawRectangle(brush, pen, rect);
		}

		/// <summary>
		/// Draws a circle whose diameter is height, centred across width. For example, (0, 0, 20,
		/// 10) gives centre (10, 5) and radius 5.
		/// </summary>
		public static void DrawOnOff(this DrawingContext dc, double left, double top, double width, double height, bool state)
		{
			Brush brush = null;
			Pen pen = RPens.Off;
			if (state)
			{
				brush = RBrushes.HighlightText;
				pen = RPens.On;
			}

			var rad = height / 2;
            var p = new Point(left + width / 2, top + rad);
            dc.DrawEllipse(brush, pen, p, rad, rad);
        }

		public static void DrawLine(this DrawingContext dc, Pen pen, double x1, double y1, double x2, double y2)
		{
			dc.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
		}

        /// <summary>
        /// Returns the formatted text so callers can measure what was drawn.
        /// </summary>
        public static FormattedText DrawText(this DrawingContext dc, string text, Typeface tf, double fontSize, Brush brush, Point origin, TextAlignment alignment = TextAlignment.Left)
        {
            var ft = UI.MakeText(text, fontSize, tf, brush, alignment);
            dc.DrawText(ft, origin);
            return ft;
        }

        public static FormattedText DrawText(this DrawingContext dc, string text, Typeface tf, double fontSize, Brush brush, double x, double y, TextAlignment alignment = TextAlignment.Left)
        {
            return dc.DrawText(text, tf, fontSize, brush, new Point(x, y), alignment);
        }

		// For tool point and such
		public static void DrawTool(this DrawingContext dc, flux.Pline[] shapes, int xCen, int yCen, int dx, int dy)
		{
			PlineScaler scaler = new(shapes, xCen, yCen, dx, dy, true, false);

			var mt = flux.Matrix2.Scaling(flux.Point2.Zero, scaler.Scale, scaler.Scale) *
					 flux.Matrix2.Translation(scaler.ShiftFromOrgin.X, scaler.ShiftFromOrgin.Y);
			var pOrigin = flux.Point2.Zero * mt;
			dc.DrawLine(RPens.GrayDot, new Point(xCen - dx / 2, pOrigin.Y), new Point(xCen + dx / 2, pOrigin.Y));
			dc.DrawGeometry(RBrushes.Color192, RPens.ThickBlack, scaler.Geometry);
		}
	}
}
