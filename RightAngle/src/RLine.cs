/*
 * Draws one straight line between two points fixed at construction, using the given pen; the
 * second constructor accepts raw coordinates instead. With iAliased set, the line is drawn without
 * edge anti-aliasing.
 */
using System.Windows;
using System.Windows.Media;

namespace RightAngle
{
    internal class RLine : RControl
    {
        private Point mStart;
        private Point mEnd;
        private readonly Pen mPen;

        public RLine(Point start, Point end, Pen pen, bool iAliased = false)
        {
            mStart = start;
            mEnd = end;
            mPen = pen;

            if (iAliased) {
                RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            }
        }

        public RLine(double x1, double y1, double x2, double y2, Pen pen, bool iAliased = false) :
            this(new Point(x1, y1), new Point(x2, y2), pen, iAliased)
        {
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawLine(mPen, mStart, mEnd);
        }
    }
}
