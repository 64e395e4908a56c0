/*
 * Draws a grid of on/off lights with one row per supplied row name and a fixed number of columns,
 * reading each light's state from the ILEDStatusInfo on every render. A row can be preceded by
 * header text from the same source, and dotted lines separate headed groups and columns. After
 * drawing, the panel sets its own Height from how far down it drew.
 */
using System.Windows;
using System.Windows.Media;

namespace RightAngle
{
    class BitWisePanel : RControl
    {
        private readonly Typeface mMainTF;
        private readonly ILEDStatusInfo mInfo;
        private readonly int mRow;
        readonly int mColumn;
        readonly string[] mRowNames;
        /// <summary>
        /// Column pitch in pixels, read through CX for both header text and light positions.
        /// </summary>
        int mCX = 64;

        public int TextFont { get; set; } = 11;
        public int VerticalGap { get; set; } = 6;
        public Brush TextColor { get; set; } = Brushes.White;

        public BitWisePanel(ILEDStatusInfo info, string[] rowNames, int coloumnCnt, FontFamily fontFamily = null)
        {
            mRow = rowNames.Length;
            mRowNames = rowNames;
            mColumn = coloumnCnt;
            mInfo = info;

            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            // Width is fixed here from the column count (3 columns give 300) and does not follow
            // later changes to CX.
            Width = mColumn * 100;
            mMainTF = UIExtensions.GetNormalTypeface(fontFamily ?? UILib.BigFont);
        }

        public int CX
        {
            get { return mCX; }
            set { mCX = value; }
        }

        public int LightVerticalOffset { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            var y = DY;
            const int lineX = 80;
            for (int i = 0; i < mRow; i++)
            {
                // A null header means the row is drawn directly under the previous one, with no
                // header text or separator.
                var header = mInfo.GetRowHeader(i);
                if (header != null)
                {
                    // A separator goes above every headed row except the first, 7 pixels lower
                    // than the normal row advance.
                    if (i > 0)
                    {
                        y += 7;
                        dc.DrawLine(RPens.GrayDot, Geo.Pt(0, y - 3), Geo.Pt(Width, y - 3));
                    }
                    for (int j = 0; j < header.Length; j++)
                    {
                        dc.DrawText(header[j], mMainTF, TextFont, TextColor, lineX + 13 + j * CX + CX / 2, y, TextAlignment.Center);
                    }
                    y += DY;
                }

                dc.DrawText(mRowNames[i], mMainTF, TextFont, TextColor, lineX, y, TextAlignment.Right);

                for (var j = 0; j < mColumn; j++)
                {
                    // Lights are centred in each column: with CX = 64 the first centre is 80 + 13
                    // + 32 = 125.
                    DrawLSLight(dc, lineX + 13 + j * CX + CX / 2, y + LightVerticalOffset, mInfo.GetStatus(i, j));
                }

                y += DY;
            }

            // vertical lines
            var end = mInfo.GetRowHeader(0) == null ? TextFont : 0;
            // Vertical lines start at 17 (11 + 6 with the defaults) when the first row has no
            // header, and at 6 otherwise. They stop half a gap above the next unused row position.
            for (var i = 0; i < mColumn; i++)
            {
                dc.DrawLine(RPens.GrayDot, Geo.Pt(lineX + 13 + i * CX, end + VerticalGap), Geo.Pt(lineX + 13 + i * CX, y - VerticalGap / 2));
            }
            y += DY;
            // With two unheaded rows, y goes 17, 34, 51, and the extra DY gives a Height of 68.
            Height = y;
        }

        private void DrawLSLight(DrawingContext dc, int left, int top, bool state)
        {
            Brush brush = null;
            Pen pen = RPens.DarkGreen;

            // A set bit draws a filled red box with no outline; a clear bit draws only a dark
            // green outline.
            if (state)
            {
                brush = Brushes.Red;
                pen = null;
            }
            // The box is 40 wide and TextFont tall, centred on left and pushed down by half the
            // vertical gap.
            dc.DrawRectangle(brush, pen, new Rect(left - 20, top + VerticalGap / 2, 40, TextFont));
        }

        /// <summary>
        /// Row pitch: with the defaults 11 + 6 = 17.
        /// </summary>
        private int DY => TextFont + VerticalGap;
    }
}
