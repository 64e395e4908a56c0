/*
 * Supplies shared drawing helpers for the UI: cached up and down triangle glyphs, a stacked
 * fraction renderer and a frozen left or right arrow geometry, plus a shortcut to the current
 * press brake.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Flux.API;

namespace RightAngle
{
    public class RUtils
    {
        public static PressBrake Brake => PressBrake.It;


        public static FormattedText Down
        {
            get
            {
                if (sDown == null)
                {
                    // Built once on first access and then reused, with the alignment switched to
                    // right after creation.
                    sDown        = UI.MakeText("▼", 25, null, RBrushes.ToolbarText, TextAlignment.Left);
                    sDown.TextAlignment = TextAlignment.Right;
                }
                return sDown;
            }
        }
        static FormattedText sDown;


        public static FormattedText Up
        {
            get
            {
                if (sUp == null)
                {
                    sUp        = UI.MakeText("▲", 25, null, RBrushes.ToolbarText, TextAlignment.Left);
                    sUp.TextAlignment = TextAlignment.Right;
                }
                return sUp;
            }
        }
        static FormattedText sUp;


        public static void DrawFraction(DrawingContext dc, int numerator, int denominator, FontFamily font, double fontSize, Brush brush, int x, int y)
        {
            // The division line sits one font height plus 2 below y, and the denominator is drawn
            // from that line downward.
            var yLine       = (int)font.GetHeight(fontSize) + 2 + y;
            var denomStr    = denominator.ToString();
            var typeface    = font.GetNormalTypeface();
            var denomText   = UI.MakeText(denomStr, fontSize, typeface, brush, TextAlignment.Center);
            var txtWidth    = (int)denomText.Width;
            // Both numbers are centred on xPos. With x = 10 and a denominator 20 wide, xPos = 10 +
            // 10 - 2 = 18, and the line runs from 8 to 28, centred on 18.
            var xPos        = (int)(x + txtWidth / 2.0 - 2);
            dc.DrawText(numerator.ToString(), typeface, fontSize, brush, xPos, y, TextAlignment.Center);
            dc.DrawText(denomText, new Point(xPos, yLine));
            dc.DrawLine(new Pen(brush, 1), x - 2, yLine, x + txtWidth - 2, yLine);  // hard coded line width
        }


        /// <summary>
        /// Creates a simple left/right arrow.
        /// </summary>
        public static Geometry GetLRArrow(Point tipPoint, bool iLeft = true, int size = 5)
        {
            double xpos = tipPoint.X;
            double ypos = tipPoint.Y;

            // The seven points trace the tip, a barb 3 sizes out, the shaft 1 size either side of
            // the tip's height out to 5 sizes, and the other barb. With iLeft the body extends to
            // the right, so the tip points left. With size 5 the arrow is 25 wide and 30 tall.
            var points = new Point[7];
            var sizeX  = iLeft ? size : -size;
            var sizeY  = size;
            points[0]  = new Point(xpos, ypos);
            points[1]  = new Point(xpos + 3 * sizeX, ypos + 3 * sizeY);
            points[2]  = new Point(xpos + 3 * sizeX, ypos + 1 * sizeY);
            points[3]  = new Point(xpos + 5 * sizeX, ypos + 1 * sizeY);
            points[4]  = new Point(xpos + 5 * sizeX, ypos - 1 * sizeY);
            points[5]  = new Point(xpos + 3 * sizeX, ypos - 1 * sizeY);
            points[6]  = new Point(xpos + 3 * sizeX, ypos - 3 * sizeY);
            var segment = new PolyLineSegment(points.Skip(1), false);
            // Segments are not stroked, but the figure is closed so it fills as a solid arrow.
            // Freezing makes the geometry immutable so it can be shared.
            var fig     = new PathFigure(points[0], new[] { segment }, true);
            var geometry = new PathGeometry(new[] { fig });
            geometry.Freeze();
            return geometry;
        }
    }
}
