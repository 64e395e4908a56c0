/*
 * Draws line segments with one pen, one for each point pair that ForEachPair yields from the array
 * given at construction. With iAliased set, edges are drawn without anti-aliasing.
 */
using System.Windows;
using System.Windows.Media;

namespace RightAngle
{
    internal class RLineStrip : RControl
    {
        private readonly Point[] mPoints;
        private readonly Pen mPen;

        public RLineStrip(Point[] points, Pen pen, bool iAliased = false)
        {
            mPoints = points;
            mPen = pen;

            if (iAliased) {
                RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            mPoints.ForEachPair((s, e) => {
                dc.DrawLine(mPen, s, e);
            });
        }
    }
}
