/*
 * Draws a two-column table of strings. Keys are right-aligned in the left column and values
 * left-aligned after a vertical dotted divider, with dotted lines between rows. Regenerate
 * measures every string, sets the key column to the widest key (at least mMinKeyWidth), and sets
 * Width and Height. OnRender then splits Height evenly among the rows. Assigning Values rebuilds
 * the value text while the keys stay fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Flux.API;

namespace RightAngle
{
    internal class RKVPair : RControl
    {
        private double mKeyWidth = 0;
        private const double Gap = 8;
        private const double LineThickness = 1;
        private const double RoundVal = 2;
        private readonly string[] mKeys;
        private string[] mValues;
        private FormattedText[] mKeysUI;
        private FormattedText[] mValuesUI;
        private readonly Brush mKeyBrush;
        private readonly Brush mValBrush;
        private readonly FontFamily mKeyFont;
        private readonly FontFamily mValFont;
        private readonly double mMinKeyWidth;
        private readonly double mKeyFontSize = 15;
        private readonly double mValFontSize = 15;
        private readonly double mVerticalGap;
        /// <summary>
        /// Extra length added to the vertical divider below Height; NaN adds nothing. The `new`
        /// modifier hides a base member of the same name.
        /// </summary>
        public new double BottomGap { get; set; } = double.NaN;

        public RKVPair(KeyValuePair<string, string>[] kvpairs, double minWidth = double.NaN, double minKeyWidth = double.NaN,
            FontFamily? keyFont = null, FontFamily? valFont = null, double keyFontSize = double.NaN, double valFontSize = double.NaN,
            Brush? keyBrush = null, Brush? valBrush = null, double verticalGap = 8.0)
        {
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);

            // For each optional numeric argument, NaN means the default is kept.
            if (!minWidth.IsNaN()) {
                this.MinWidth = minWidth;
            }

            if (!minKeyWidth.IsNaN()) {
                this.mMinKeyWidth = minKeyWidth;
            }

            this.mKeyFont = keyFont ?? UILib.BigFont;
            this.mValFont = valFont ?? UILib.MonospacedFont;

            if (!keyFontSize.IsNaN()) {
                this.mKeyFontSize = keyFontSize;
            }

            if (!valFontSize.IsNaN()) {
                this.mValFontSize = valFontSize;
            }

            this.mKeyBrush = keyBrush ?? RBrushes.Text;
            this.mValBrush = valBrush ?? RBrushes.Text;

            this.mKeys = kvpairs.Select(a => a.Key).ToArray();
            this.mValues = kvpairs.Select(a => a.Value).ToArray();
            this.mVerticalGap = verticalGap;

            Regenerate();
        }

        public string[] Values
        {
            set {
                mValues = value;
                Regenerate();
                InvalidateVisual();
            }
        }

        /// <summary>
        /// X of the vertical divider, e.g. a 60-unit key column puts it at 68.
        /// </summary>
        public double XCenterPos => mKeyWidth + Gap;

        protected override void OnRender(DrawingContext dc)
        {
            // Rows share Height equally, so 110 over three rows gives about 36.7 each.
            double each = Height / mKeysUI.Length;

            for (int i = 0; i < mKeysUI.Length; i++) {
                double rowY = (i * each).Round(RoundVal);
                // Keys are right-aligned and end at mKeyWidth. Values start at mKeyWidth + 16, one
                // Gap past the divider.
                dc.DrawText(mKeysUI[i], new Point(mKeyWidth.Round(RoundVal), rowY + mVerticalGap));
                dc.DrawText(mValuesUI[i], new Point((mKeyWidth + Gap * 2).Round(RoundVal), rowY + mVerticalGap));
                if (i > 0) {
                    dc.DrawLine(RPens.GrayDot, new Point(0, rowY), new Point(Width.Round(RoundVal), rowY));
                }
            }

            double midBarX = (mKeyWidth + Gap).Round(RoundVal);
            dc.DrawLine(RPens.GrayDot, new Point(midBarX, 0), new Point(midBarX,
                (Height + (double.IsNaN(BottomGap) ? 0 : BottomGap)).Round(RoundVal)));
        }

        private void Regenerate()
        {
            // With no keys the text arrays are never built and the size is left unchanged.
            if (mKeys.Length == 0) {
                return;
            }

            Typeface keyTypeface = mKeyFont.GetNormalTypeface();
            Typeface valTypeface = mValFont.GetNormalTypeface();

            double maxValWidth = 0;

            mKeysUI = new FormattedText[mKeys.Length];
            mValuesUI = new FormattedText[mValues.Length];

            for (int i = 0; i < mKeys.Length; i++) {
                var keyText = UI.MakeText(mKeys[i], mKeyFontSize, typeface: keyTypeface,
                    brush: mKeyBrush, alignment: TextAlignment.Right);

                var valText = UI.MakeText(mValues[i], mValFontSize, typeface: valTypeface,
                    brush: mValBrush, alignment: TextAlignment.Left);

                // mKeyWidth starts from its previous value, so across Regenerate calls it can only
                // stay the same or grow.
                this.mKeyWidth = Math.Max(this.mKeyWidth, keyText.Width);
                maxValWidth = Math.Max(maxValWidth, valText.Width);

                mKeysUI[i] = keyText;
                mValuesUI[i] = valText;
            }

            this.mKeyWidth = Math.Max(this.mKeyWidth, mMinKeyWidth);

            // Value 100 plus key 60 plus 16 plus 1 gives 177, unless MinWidth is larger.
            Width = Math.Max(maxValWidth + mKeyWidth + Gap * 2 + LineThickness, MinWidth);

            // Rows times (the taller font's line height + 2 vertical gaps), plus one unit per
            // separator. For example, 3 rows, a 20-unit line and a gap of 8 give 3 * 36 + 2 = 110.
            Height = Math.Round(mKeysUI.Length *
                (Math.Max(mKeyFont.GetHeight(mKeyFontSize), mValFont.GetHeight(mValFontSize)) + 2 * mVerticalGap) +
                (mKeysUI.Length - 1) * LineThickness);

            Height = Height.Round(RoundVal);
        }

    }
}
