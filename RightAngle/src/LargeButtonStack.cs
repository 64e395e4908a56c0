/*
 * Shows a vertical stack of rounded square buttons, each with an icon and a text label to its
 * right. Pressing the mouse on a row shrinks that square with a scale animation. Releasing it
 * restores the square, sets Option and fires ERAProp.Click to handlers registered through PWatch;
 * leaving the control while pressed restores the square without a click. mDownOption holds the
 * pressed row and mUpOption the row animating back, and OnRender applies the single shared
 * ScaleTransform only to those rows. Regenerate rebuilds the labels, Width and ConnectionPts, and
 * runs again on Language or BigFont changes.
 */
using Flux.API;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RightAngle
{
    internal class LargeButtonStack : RControl, INotifyRAPropChanged
    {
        const double Gap = 12;
        const double Radius = 8;
        const double RectSize = 80;
        const double TextSize = 24;
        /// <summary>
        /// Height of one row: the 80-unit square plus the 12-unit gap, so row i starts at y = 92 *
        /// i.
        /// </summary>
        const double YPitch = RectSize + Gap;
        const double ScaleFactor = 0.9;

        readonly EButton[] mStringIDs;
        readonly string[] mIcons;

        private Point[] mConnectionPts;
        private ScaleTransform mXfm = null!;
        private FormattedText[] mTransText = null!;
        private DoubleAnimation mAnimation = null!;
        private RAPropChangedHandler? mPropChangedHandler;

        /// <summary>
        /// -1 means no row; Option stays -1 until the first click.
        /// </summary>
        private int mOption = -1;
        private int mDownOption = -1;
        private int mUpOption = -1;

        public LargeButtonStack(EButton[] stringIDs, string[] icons)
        {
            // mXfm and mAnimation stay null unless CanAnimate, which is why Animate and OnRender
            // test CanAnimate again before using them.
            if (CanAnimate) {
                InitAnimation();
            }

            this.mStringIDs = stringIDs;
            this.mIcons = icons;
            // The gap after the last row is dropped, so three buttons give 3 * 92 - 12 = 264.
            Height = ((double)mStringIDs.Length) * YPitch - Gap;

            Regenerate();
        }

        public Point[] ConnectionPts => mConnectionPts;

        public int Option
        {
            get { return mOption; }
            set {
                mOption = value;
                // Click fires on every assignment, even when the same row is chosen again.
                this.PFire(ERAProp.Click);
            }
        }

        public EButton LastClicked
        {
            get { return mStringIDs[IntExtensions.Clamp(Option, 0, mStringIDs.Length)]; }
        }

        public void Regenerate()
        {
            mTransText = new FormattedText[mStringIDs.Length];
            mConnectionPts = new Point[mStringIDs.Length];
            // Width starts at one pitch, where the labels begin, and grows to fit the widest label
            // plus that offset.
            this.Width = YPitch;

            for (int i = 0; i < mStringIDs.Length; i++) {
                mTransText[i] = UI.MakeText(mStringIDs[i].X(), TextSize);
                // Each connection point is at the left edge and the vertical middle of its square,
                // offset by the control's Left and Top; row 1 gives y = Top + 132.
                mConnectionPts[i] = new Point(this.Left, ((double)i) * YPitch + RectSize / 2 + this.Top);
                var texWidth = mTransText[i].Width + YPitch;

                if (this.Width < texWidth) {
                    this.Width = texWidth;
                }
            }

            InvalidateVisual();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(this);
            // A press in the gap below a square counts as that square's row, e.g. y = 85 gives row
            // 0.
            int downOption = (int)(pos.Y / YPitch);

            if (downOption >= 0 && downOption < mStringIDs.Length) {
                mDownOption = downOption;
                Animate(mDownOption, 1.0, ScaleFactor);
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (mDownOption != -1) {
                Animate(mDownOption, ScaleFactor, 1.0);
                // Keeping the row in mUpOption makes OnRender keep the transform on it while it
                // scales back to 1.0.
                mUpOption = mDownOption;
                mDownOption = -1;
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (mDownOption != -1) {
                Option = mDownOption;
                Animate(mDownOption, ScaleFactor, 1.0);
                mUpOption = mDownOption;
                mDownOption = -1;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            for (int i = 0; i < mStringIDs.Length; i++) {
                // The pushed transform scales around the centre that Animate set for the pressed
                // square.
                if (CanAnimate && ((mDownOption == i) || (mUpOption == i))) {
                    dc.PushTransform(mXfm);
                }

                var y = ((double)i) * YPitch;
                dc.DrawRoundedRectangle(RBrushes.CtrlBgrd, null, new Rect(0, y, RectSize, RectSize), Radius, Radius);
                var img = ResUtils.GetImage(mIcons[i] + ".png");
                dc.DrawImage(img, new Rect(Radius, y + Radius, img.Width, img.Height));
                dc.DrawText(mTransText[i], new Point(YPitch, y + RectSize / 2 - mTransText[i].Height / 2));

                if (CanAnimate && ((mDownOption == i) || (mUpOption == i))) {
                    dc.Pop();
                }
            }

            // Cleared after one render, so later renders draw the released row without the
            // transform.
            mUpOption = -1;
        }

        protected override void UILibPropertyChanged(object sender, ERAProp prop)
        {
            if (prop == ERAProp.Language || prop == ERAProp.BigFont) {
                Regenerate();
            }
        }

        void InitAnimation()
        {
            mXfm = new ScaleTransform();
            mAnimation = new DoubleAnimation() { Duration = TimeSpan.FromSeconds(0.2) };
        }

        void Animate(int location, double from, double to)
        {
            if (!CanAnimate) {
                return;
            }

            mAnimation.From = from;
            mAnimation.To = to;

            mXfm.CenterX = RectSize / 2;
            // The centre is the middle of the target square; location 2 gives 2 * 92 + 40 = 224.
            mXfm.CenterY = ((double)location) * YPitch + RectSize / 2;

            // One animation drives both axes, so the square scales uniformly.
            mXfm.BeginAnimation(ScaleTransform.ScaleXProperty, mAnimation);
            mXfm.BeginAnimation(ScaleTransform.ScaleYProperty, mAnimation);
            InvalidateVisual();
        }

        public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);
        public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);
        public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
    }
}
