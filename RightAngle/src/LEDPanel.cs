/*
 * Draws a vertical list of labels, each preceded by a circular indicator. The row whose index
 * equals Selection gets SelectionBrush and the "on" pen, and every other row gets the panel
 * background and the "off" pen. Label text is built once in the constructor. The Selection and
 * SelectionBrush setters only trigger a repaint when the value actually changes.
 */
using System.Windows;
using System.Windows.Media;

namespace RightAngle
{
    internal class LEDPanel : RControl
    {
        /// <summary>
        /// Indicator diameter as a fraction of the row height; OnRender halves it to get the
        /// radius, so a 24-unit row gives a circle of radius 7.2.
        /// </summary>
        const double Factor = 0.6;

        private int mSelection;
        private readonly FormattedText[] mTextUI;

        private Brush mSelectionBrush = RBrushes.LEDPanelSelection;

        public LEDPanel(string[] labels)
        {
            this.FontFamily = UILib.BigFont;
            this.FontSize = 18.0;
            this.Width = 186;
            // One font line per label, which matches the ySpacing OnRender uses to place each row.
            this.Height = FontFamily.GetHeight(FontSize) * labels.Length;

            mTextUI = new FormattedText[labels.Length];

            Typeface typeface = FontFamily.GetNormalTypeface();

            for (int i = 0; i < labels.Length; i++) {
                mTextUI[i] = UI.MakeText(labels[i], this.FontSize, typeface);
            }
        }

        public int Selection
        {
            get { return mSelection; }
            set {
                // The value is not range-checked, so a Selection outside 0..labels-1 leaves every
                // row unhighlighted.
                if (mSelection != value) {
                    mSelection = value;
                    InvalidateVisual();
                }
            }
        }

        public Brush SelectionBrush
        {
            get { return mSelectionBrush; }
            set {
                if (mSelectionBrush == value) {
                    return;
                }

                mSelectionBrush = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            Brush bg = RBrushes.LEDPanelBgrd;
            Brush sel = SelectionBrush;
            double ySpacing = FontFamily.GetHeight(FontSize);
            double it = ySpacing * Factor / 2;

            for (int i = 0; i < mTextUI.Length; i++) {
                Brush fill = bg;
                Pen pen = RPens.LEDPanelOff;

                if (i == Selection) {
                    fill = sel;
                    pen = RPens.On;
                }

                // The circle's centre sits at 1 + radius, which puts its left edge one unit in,
                // and vertically at mid-row. The text starts one row height in, which leaves room
                // for the circle.
                dc.DrawEllipse(fill, pen, new Point(1 + it, (i + 0.5) * ySpacing), it, it);
                dc.DrawText(mTextUI[i], new Point(ySpacing, i * ySpacing));
            }
        }
    }
}
