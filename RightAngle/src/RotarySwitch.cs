/*
 * Draws a rotary selector: a disc with an arrow pointer rotated toward the selected label. Label
 * positions and pointer angles are defined for indices 0 to 2. A mouse click picks a position,
 * sets Selection and notifies watchers registered through PWatch. An optional error position, -1
 * for none, stays hidden until Error is set. Error then moves the pointer there, turns it red,
 * greys the other labels and blocks clicks.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Flux.API;

namespace RightAngle
{
    internal class RotarySwitch : RControl
    {
        #region Property
        private bool mError;
        private int mSelection;

        public bool Error
        {
            get => mError;
            set
            {
                if (mError == value)
                    return;
                mError = value;
                // Setting Error in either direction forces the selection to the error position,
                // when one exists, without firing the Selection change event.
                if (mErrorState != -1)
                    mSelection = mErrorState;
                UpdateTextBrush();
                InvalidateVisual();
            }
        }

        public int Selection
        {
            get => mSelection;
            set
            {
                if (mSelection == value)
                    return;
                mSelection = value;
                PFire(ERAProp.Selection);
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Indexes mLabels directly, so it relies on Selection staying inside the label array.
        /// </summary>
        public string SelectedItem => mLabels[mSelection];
        #endregion

        private RAPropChangedHandler mPropChangedHandler;

        const int Radius = 30;
        const int XCen = 50;
        const int YCen = 70;
        const int XText = 100;
        static Pline sPline;

        /// <summary>
        /// Index of the label used as the error position, or -1 when the switch has none.
        /// </summary>
        private readonly int mErrorState;
        private Point mCenter = new Point(50, 70);
        /// <summary>
        /// For each label, its drawing point and the pointer angle in degrees used when that label
        /// is selected.
        /// </summary>
        private Tuple<Point, double>[] mTextLoc;
        readonly string[] mLabels;
        FormattedText[] mLabelsUI;

        #region Constructor
        public RotarySwitch(int errorState, params string[] labels)
        {
            mLabels = labels;
            Width = 160;
            Height = 120;
            FontFamily = UILib.BigFont;
            FontSize = 18;

            mErrorState = errorState;

            // Builds the formatted labels and their positions before the first render, which reads
            // both.
            Regenerate();
        }
        #endregion

        #region Method
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // Clicks are ignored while the error state is shown.
            if (mError)
                return;

            Point pt = e.GetPosition(this);
            // With three labels and an error position, only indices 0 and 1 can be chosen by
            // click. Above the centre line gives 1 and below gives 0, flipped left of centre. So
            // (120, 40) selects 1 and (30, 40) selects 0.
            if (mLabels.Length == 3 && mErrorState != -1)
            {
                int sel = pt.Y < YCen ? 1 : 0;
                if (pt.X < XCen)
                    sel = 1 - sel;
                Selection = sel;
                return;
            }

            // Otherwise the label whose drawing point is nearest the click, by squared distance,
            // is selected.
            Selection = mTextLoc.IndexOf(mTextLoc.MinBy(loc => pt.DistToSq(loc.Item1)));
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawEllipse(RBrushes.CtrlBgrd, null, mCenter, Radius, Radius);
            for (int i = 0; i < mLabels.Length; i++)
            {
                // The error label is drawn only while Error is set; the other labels are always
                // drawn.
                if (i != mErrorState || mError)
                    dc.DrawText(mLabelsUI[i], mTextLoc[i].Item1);
            }

            double angle = mTextLoc[Selection].Item2.D2R();
            // Rotates a clone of the cached arrow outline about the disc centre, not the shared
            // instance, using the selected label's angle converted to radians.
            Pline pointer = Switch.Clone().Xform(Matrix2.Rotation(mCenter.ToPoint2(), angle));
            Brush fill = Selection == mErrorState ? Brushes.Red : RBrushes.Text;
            dc.DrawGeometry(fill, null, pointer.ToGeometry());
        }

        public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => RA.PWatch(ref mPropChangedHandler, handler, file, line);

        public void PUnwatch(RAPropChangedHandler handler)
            => RA.PUnwatch(ref mPropChangedHandler, handler);

        /// <summary>
        /// Notifies every watcher registered through PWatch; it is called only when Selection
        /// actually changes.
        /// </summary>
        private void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);

        private void Regenerate()
        {
            Typeface typeface = FontFamily.GetNormalTypeface();
            mLabelsUI = new FormattedText[mLabels.Length];
            for (int i = 0; i < mLabels.Length; i++)
            {
                FormattedText text = UI.MakeText(mLabels[i], FontSize, typeface, null, TextAlignment.Left);
                // The error label is centred on its point and uses the highlight brush.
                // UpdateTextBrush never recolours it.
                if (i == mErrorState)
                {
                    text.TextAlignment = TextAlignment.Center;
                    text.SetForegroundBrush(RBrushes.HighlightText);
                }
                mLabelsUI[i] = text;
            }

            // Rows 0 and 1 are vertically centred on y 90 and y 50, at pointer angles 25 and -25.
            // Index 2 sits at the top at -65.
            double textHeight = FontFamily.GetHeight(FontSize);
            mTextLoc = new[]
            {
                Tuple.Create(new Point(XText, 90 - textHeight / 2), 25.0),
                Tuple.Create(new Point(XText, 50 - textHeight / 2), -25.0),
                Tuple.Create(new Point(75, 0.0), -65.0),
            };
            // Fits the width to the wider of the first two labels. For example, labels 40 and 55
            // wide give 100 + 55 = 155.
            Width = XText + Math.Max(mLabelsUI[0].Width, mLabelsUI[1].Width);
        }

        private void UpdateTextBrush()
        {
            // The normal labels turn grey while the error is shown and return to the text brush
            // when it clears.
            Brush brush = mError ? Brushes.Gray : RBrushes.Text;
            for (int i = 0; i < mLabels.Length; i++)
            {
                if (i != mErrorState)
                    mLabelsUI[i].SetForegroundBrush(brush);
            }
        }

        static Pline Switch
        {
            get
            {
                // An arrow from x 10 to a tip at x 97.5 on the centre line y 70. It is created
                // once and shared by all switches.
                sPline ??= new Pline("M10,62.5 H85 L97.5,70 L85,77.5 H10 Z");
                return sPline;
            }
        }
        #endregion
    }
}
