/*
 * Lists titled values taken from IPgmInfo, one row for each title that mInfo.Skip does not
 * exclude. Each row shows the title on the left and its value right-aligned in a monospaced font;
 * highlighted values are drawn over a rounded patch. Title text is built once per Titles
 * assignment in Regenerate, while values are fetched fresh on every render and in PossibleWidth. A
 * click maps the row under the pointer back to its index in Titles, stores it in Selection and
 * fires ERAProp.Selection to watchers.
 */
using Flux.API;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RightAngle
{
    internal class RInfoPanel : RControl, INotifyRAPropChanged
    {
        const double RMargin = 15;
        const double TRMargin = 5;
        const double TLMargin = 3;
        const double LMargin = 15;

        const int YStep = 24;

        RAPropChangedHandler? mPropChangedHandler;

        private EInfo[] mTitles = System.Array.Empty<EInfo>();
        private FormattedText[]? mTitlesUI;
        private readonly Typeface mValueTF;
        private readonly IPgmInfo mInfo;

        public RInfoPanel(IPgmInfo pgmInfo, double width)
        {
            // Lines and shapes in this control are drawn without edge anti-aliasing.
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);

            this.mInfo = pgmInfo;
            this.Width = width;
            this.FontFamily = UILib.BigFont;
            this.FontSize = 15;
            this.mValueTF = UILib.MonospacedFont.GetNormalTypeface();
            this.Regenerate();
        }

        // 0 is always upper-left.
        public int Selection { get; private set; }

        public EInfo[] Titles {
            get { return mTitles; }
            set {
                this.mTitles = value;
                Regenerate();
                // Height counts every title, including skipped ones, so five titles give 5 * 24 +
                // 1 = 121.
                Height = mTitles.Length * YStep + 1;
            }
        }

        public int PossibleWidth()
        {
            // The widest title plus all four margins (38 units) plus the widest current value.
            // mTitlesUI is built in the constructor, so it is set here.
            double titlesWidth = mTitlesUI!.Max(a => a.Width) + TRMargin + LMargin + TLMargin + RMargin;

            double valuesWidth = 0;

            for (int i = 0; i < mTitles.Length; i++) {
                var vals = UI.MakeText(mInfo.GetInfo(mTitles[i]), FontSize, mValueTF, RBrushes.HighlightText,
                    alignment: TextAlignment.Right);

                if (valuesWidth < vals.Width) {
                    valuesWidth = vals.Width;
                }
            }

            return (int)(titlesWidth + valuesWidth);
        }

        private void Regenerate()
        {
            var tf = FontFamily.GetNormalTypeface();

            mTitlesUI = new FormattedText[mTitles.Length];

            for (int i = 0; i < mTitles.Length; i++) {
                var cur = UI.MakeText(mTitles[i].X(), FontSize, tf);
                mTitlesUI[i] = cur;
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(this);

            if (pos.X < Width) {
                // Build the actual displayed set of fields.
                var displayedStuff = mTitles.Where(a => !mInfo.Skip(a)).ToList();

                // Convert the index into the selected field.
                int i = ((int)(pos.Y / YStep)).Clamp(0, displayedStuff.Count - 1);
                // Maps the row back to its position in mTitles. For titles A, B, C with B skipped,
                // a click in the second row selects C, which is index 2.
                this.Selection = mTitles.IndexOf(displayedStuff[i]).Clamp(0, mTitles.Length - 1);
                this.PFire(ERAProp.Selection);
            }

            base.OnMouseUp(e);
        }

        protected override void OnRender(DrawingContext dc)
        {
            int y = 0;

            for (int i = 0; i < mTitles.Length; i++) {
                if (mInfo.Skip(mTitles[i])) {
                    continue;
                }

                // Every shown row except the one for the first title gets a dotted separator just
                // above it.
                if (i > 0) {
                    dc.DrawLine(RPens.GrayDot, new Point(LMargin, y - 2), new Point(Width - TRMargin, y - 2));
                }

                dc.DrawText(mTitlesUI![i], new Point(LMargin + TLMargin, y + 2));

                bool highlight = mInfo.Highlight(mTitles[i]);

                Brush text = highlight ? RBrushes.Contrast : RBrushes.HighlightText;
                var vals = UI.MakeText(mInfo.GetInfo(mTitles[i]),
                    FontSize, mValueTF, text, alignment: TextAlignment.Right);

                // Right-aligned text is drawn ending at this x, so values line up 20 units from
                // the right edge.
                Point pos = new Point(Width - TRMargin - LMargin, y + 2);

                if (highlight) {
                    double pad = vals.Width + 5;
                    var rect = new Rect(pos.X - vals.Width / 2 - pad / 2, pos.Y, pad, vals.Height);
                    dc.DrawRoundedRectangle(RBrushes.HighlightText, null, rect, 3, 3);
                }

                dc.DrawText(vals, new Point(Width - TRMargin - LMargin, y + 2));

                // y advances only for shown rows, which keeps rows packed and consistent with the
                // row mapping in OnMouseUp.
                y += YStep;
            }
        }

        public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", 
            [CallerLineNumber] int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);
        public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);
        public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
    }
}
