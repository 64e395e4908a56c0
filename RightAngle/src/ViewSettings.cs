/*
 * Draws a small dialog with a 3 by 3 grid of viewpoint icons and four rounded check boxes with
 * text labels. Clicking an icon sets the scene's Viewpoint from the rotation pair at the same
 * index. Clicking a box flips that box's flag in the BendTech ViewMask and repaints. The
 * constructor measures the labels to size the window, then places it so its bottom right corner
 * sits at the given point. OnRender, OnMouseDown and the two position helpers all use the same
 * layout constants, so hit areas always line up with what is drawn.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static RightAngle.UILib;
using static RightAngle.Geo;

namespace RightAngle
{
    /// <summary> Dialog to choose the viewpoint and which parts of the view are shown </summary>
    class ViewSettings : RDialog
    {
        private const int XStartGap = 23;
        private const int YStartGap = 30;
        private const int XGap = 15;
        private const int YGap = 15;
        private const int IconSize = 40;
        private const int MaskStartLocation = 220;
        private const int MaskSize = 35;
        private const int MaskYStartGap = 20;
        private const int MaskYGap = 10;

        private const int TextGap = 10;
        private const double DefaultHeight = 212;     // Looks like 212 is right
        private const int TextSize = 21;

        /// <summary>
        /// Labels for the four check boxes, in the same row order as GetView, so row 0 labels Wall
        /// and row 3 labels Corner.
        /// </summary>
        private static readonly string[] sText = new string[]
        {
            "X = 0, Y = 0,\nZ = 0\nMiddle of side wall".X(387),
            "On top of web".X(388),
            "On back of flange".X(389),
            "Outside of Back Gage".X(390),
        };
        /// <summary>
        /// Indexed by view-button row, in the same order as the image names loaded in ImagesSrc.
        /// Each pair is passed unchanged to the Viewpoint constructor when that icon is clicked.
        /// </summary>
        private static readonly Tuple<double, double>[] sRotation = new Tuple<double, double>[]
        {
            Tuple.Create(-60d, -135d), Tuple.Create(-90d, 180d), Tuple.Create(-60d, 135d),
            Tuple.Create(-90d, 90d), Tuple.Create(0d, 0d), Tuple.Create(-90d, -90d),
            Tuple.Create(-60d, 45d), Tuple.Create(-90d, 0d), Tuple.Create(-60d, -45d)
        };
        static List<BitmapSource> sImgs;
        FormattedText[] mFText;
        readonly BendTech mBendTech;
        readonly Scene mUIScene;

        public ViewSettings(Scene scene, BendTech bendTech, double right, double bottom) : base(null, false, true, true, false)
        {   // Position our window so its bottom right corner is at the given point
            WindowStartupLocation = WindowStartupLocation.Manual;
            Topmost = true;
            mUIScene = scene;
            mBendTech = bendTech;
            Height = DefaultHeight;
            // Regenerate sets Width from the measured label text, so it must run before Left is
            // computed from Width.
            Regenerate();
            Left = right - Width;
            Top = bottom - Height;
            Background = Brushes.Transparent;
            BorderBrush = RBrushes.HighlightText;
            BorderThickness = RBorderThickness;
        }
        /// <summary> Based on the user clicking, set the view appropriately </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            Point pt = e.GetPosition(this);
            for (int row = 0; row < 9; ++row)
            {
                Rect rect = GetViewButtonPos(row);
                // Hit areas grow by 5 pixels on each side (4 for the check boxes), so a click just
                // outside an icon still counts. The icon grid is tested first, and the first match
                // wins.
                rect.Inflate(5, 5);
                if (rect.Contains(pt.X, pt.Y))
                {
                    mUIScene.Viewpoint = new Viewpoint(sRotation[row].Item1, sRotation[row].Item2);
                    return;
                }
            }
            for (int row = 0; row < 4; ++row)
            {
                Rect rect = GetMaskButtonPos(row);
                rect.Inflate(4, 4);
                if (rect.Contains(pt.X, pt.Y))
                {
                    BendTech.EView view = GetView(row);
                    // A flag that is set is cleared and one that is clear is set, so each click
                    // toggles exactly that view's bit.
                    if ((int)(view & mBendTech.ViewMask) > 0)
                    {
                        mBendTech.ViewMask &= ~view;
                    } else
                    {
                        mBendTech.ViewMask |= view;
                    }
                    InvalidateVisual();
                    return;
                }
            }
        }
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(RBrushes.DlgBgrd, null, new Rect(0, 0, Width, Height));
            for (int row = 0; row < 9; ++row)
            {
                dc.DrawImage(ImagesSrc[row], GetViewButtonPos(row));
            }
            for (int row = 0; row < 4; ++row)
            {
                Rect rect = GetMaskButtonPos(row);
                dc.DrawRoundedRectangle(RBrushes.DisplayCheckBox, RPens.Border, rect, 3, 3);
                BendTech.EView view = GetView(row);
                // Rows whose view shares a bit with 5 draw a tick when their flag is set in
                // ViewMask. Every other row draws a tick when its flag is clear, so for those rows
                // a set flag shows as unchecked.
                bool check = (int)(view & (BendTech.EView)5) > 0 ? mBendTech.ViewMask.HasFlag(view) : !mBendTech.ViewMask.HasFlag(view);
                if (check)
                {
                    dc.DrawRoundedRectangle(RBrushes.CheckboxSelection, RPens.SelectionBorder, rect, 3, 3);
                    dc.DrawLine(RPens.GreenTick, Pt(rect.Left + 8, rect.Top + 18), Pt(rect.Left + 13, rect.Top + 23));
                    dc.DrawLine(RPens.GreenTick, Pt(rect.Left + 13, rect.Top + 23), Pt(rect.Left + 26, rect.Top + 10));
                }
                // The label x is 220 + 35 + 10 = 265, just right of the box, and its y is 6 pixels
                // below the box top; for example, the row 1 box top is 65 and its label is at 71.
                dc.DrawText(mFText[row], Pt(MaskStartLocation + MaskSize + TextGap, row * (MaskSize + MaskYGap) + 26));
            }
        }
        /// <summary> Which view does this button correspond to (rows start at 0)</summary>
        static BendTech.EView GetView(int row)
        {
            switch (row)
            {
                case 0: return BendTech.EView.Wall;
                case 1: return BendTech.EView.Web;
                case 2: return BendTech.EView.Flange;
                case 3: return BendTech.EView.Corner;
                default: return 0;
            }
        }
        /// <summary> Where is the button </summary>
        static Rect GetViewButtonPos(int row)
        {
            // Lays out nine icons, three per row, at a 55-pixel pitch. Row 4 (Top) lands at x =
            // 1*55 + 23 = 78 and y = 1*55 + 30 = 85, and row 8 ends at y = 140 + 40 = 180.
            int x = row % 3 * (IconSize + XGap) + XStartGap;
            int y = row / 3 * (IconSize + YGap) + YStartGap;
            return new Rect(x, y, IconSize, IconSize);
        }
        static Rect GetMaskButtonPos(int row)
        {
            // Boxes stack at a 45-pixel pitch from y = 20, so the last one (row 3) spans 155 to
            // 190, inside the 212-pixel default height.
            return new Rect(MaskStartLocation, row * (MaskSize + MaskYGap) + MaskYStartGap, MaskSize, MaskSize);
        }
        void Regenerate()
        {
            Typeface typeface = new Typeface(BigFont, FontStyles.Normal, FontWeights.Thin, FontStretches.Normal);
            mFText = new FormattedText[sText.Length];
            double maxWidth = 0;
            for (int i = 0; i < sText.Length; i++)
            {
                mFText[i] = sText[i].MakeText(TextSize, typeface);
                if (maxWidth < mFText[i].Width) { maxWidth = mFText[i].Width; }
            }
            // 265 is where the label text starts, and the extra 23 leaves a right margin equal to
            // XStartGap, so the widest label just fits.
            Width = 265 + maxWidth + 23;
        }

        static List<BitmapSource> ImagesSrc
        {
            get
            {
                // Images are loaded on first use and kept in a static list that every instance of
                // the dialog shares.
                if (sImgs == null)
                {
                    string[] srcs = new string[] { "BackLeft", "Back", "BackRight", "Left", "Top", "Right", "FrontLeft", "Front", "FrontRight" };
                    sImgs = srcs.Select(a => ResUtils.GetImage(a + ".png")).ToList();
                }
                return sImgs;
            }
        }
    }
}
