/*
 * Shows a summary of one bend mount's tool: a key/value list of tool and mount properties next to
 * a scaled outline of the tool. The constructor sets the layout widths first, then AddUI builds
 * the list, outline and guide lines on one canvas, and UpdatePosition then sizes the panel from
 * the finished list. UpdatePosition reads mInfo, so it has to run after AddUI.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace RightAngle
{
    internal class RToolInfoPanel : RControl
    {
        #region Constant
        /// <summary>
        /// Vertical layout of the dotted step outline drawn at the end of AddUI; BGYDiff moves it
        /// lower for upper-mounted tools.
        /// </summary>
        private const double BGYDiff = 100;
        private const double BGYStart = 45;
        private const double BGWidth = 80;
        private const double BGHeight = 20;

        private const double ToolXCenter = 130;
        private const double ToolYCenter = 85;
        private const int ToolWidth = 90;
        private const int ToolHeight = 130;
        #endregion

        private readonly BendMount mMount;
        /// <summary>
        /// Stays 0 when the constructor gets no top value, so the list and the dotted line then
        /// start at the canvas top.
        /// </summary>
        private readonly double mTop;
        private RKVPair mInfo;
        private readonly Canvas mCanvas = new Canvas();

        private readonly bool mDirectPgm;
        private readonly double mKeyWidth = 70;
        private readonly double mValWidth = 280;
        private readonly double mGap = 85;

        #region Constructor
        /// <summary>
        /// Each optional argument left as NaN keeps its field's default, so callers can override
        /// only some of the widths.
        /// </summary>
        public RToolInfoPanel(BendMount bm, bool directPgm, double width, double keyWidth = double.NaN,
            double valWidth = double.NaN, double gap = double.NaN, double top = double.NaN)
        {
            mDirectPgm = directPgm;
            if (!keyWidth.IsNaN())
                mKeyWidth = keyWidth;
            if (!valWidth.IsNaN())
                mValWidth = valWidth;
            if (!gap.IsNaN())
                mGap = gap;

            if (!top.IsNaN())
                mTop = top;

            // UpdatePosition replaces this width once the list has been built.
            Width = width;
            mMount = bm;
            Content = mCanvas;

            AddUI();
            UpdatePosition();
        }
        #endregion

        #region Method
        /// <summary>
        /// Builds the rows in a fixed order. Name, kind/group and height come first. Mount length
        /// and pieces appear only outside direct programming. Punch or die details follow, and a
        /// tool that is neither adds no detail rows. The position range, again only outside direct
        /// programming, and the flip state come last.
        /// </summary>
        private void AddUI()
        {
            BPunch tp = mMount.Tool as BPunch;
            BDie td = mMount.Tool as BDie;
            bool isPunch = tp != null;
            bool isDie = td != null;

            List<KeyValuePair<string, string>> items = new()
            {
                new KeyValuePair<string, string>(StringExtensions.X(332), mMount.Tool.Name),
                new KeyValuePair<string, string>(StringExtensions.X(333), $"{mMount.Tool.Kind}, {mMount.Tool.Group}"),
                new KeyValuePair<string, string>(StringExtensions.X(334), $"{mMount.Tool.Height.ToSWithUnit(-1, EMeasure.Length)}"),
            };
            if (!mDirectPgm)
            {
                items.AddM(
                    new KeyValuePair<string, string>(StringExtensions.X(107), $"{mMount.Length.ToSWithUnit(-1, EMeasure.Length)}"),
                    new KeyValuePair<string, string>(StringExtensions.X(335),
                        string.Join(",", mMount.Pieces.Select(a => a.GetS()))));
            }

            if (isPunch)
            {
                items.Add(new KeyValuePair<string, string>(StringExtensions.X(44), $"{Math.Round(tp.Angle, 2).ToSWithUnit(-1, EMeasure.Angle)}"));
                items.Add(new KeyValuePair<string, string>(StringExtensions.X(87), $"{tp.Radius.ToSWithUnit(-1, EMeasure.Length)}"));
                // Punches report the tool's top valency and dies report the bottom one, both under
                // the same label.
                items.Add(new KeyValuePair<string, string>(StringExtensions.X(336), $"{mMount.Tool.TopValency}"));
            }
            else if (isDie)
            {
                items.Add(new KeyValuePair<string, string>(StringExtensions.X(44), $"{Math.Round(td.Angle, 2).ToSWithUnit(-1, EMeasure.Angle)}"));
                items.Add(new KeyValuePair<string, string>(StringExtensions.X(87), $"{td.Radius.ToSWithUnit(-1, EMeasure.Length)}"));
                items.Add(new KeyValuePair<string, string>(StringExtensions.X(337), $"{td.VWidth.ToSWithUnit(-1, EMeasure.Length)}"));
                items.Add(new KeyValuePair<string, string>(StringExtensions.X(336), $"{mMount.Tool.BottomValency}"));
            }

            if (!mDirectPgm)
            {
                // The range runs from LPosition to LPosition + Length, e.g. 100 and 600 for
                // LPosition 100 and Length 500.
                items.Add(new KeyValuePair<string, string>(StringExtensions.X(338), string.Format(StringExtensions.X(339),
                    $"{mMount.LPosition.ToSWithUnit(-1, EMeasure.Length)}",
                    $"{(mMount.LPosition + mMount.Length).ToSWithUnit(-1, EMeasure.Length)}")));
            }

            items.Add(new KeyValuePair<string, string>(StringExtensions.X(340), mMount.IsFlipped ? StringExtensions.X(175) : StringExtensions.X(176)));
            mCanvas.Children.Add(mInfo = new RKVPair(items.ToArray(), mValWidth + mKeyWidth, mKeyWidth, verticalGap: 1));
            // Places the list by its centre position; with the default gap and key width this is
            // 245 + 85 - 70 = 260 minus XCenterPos.
            mInfo.Left = 245 + mGap - (mKeyWidth) - mInfo.XCenterPos;
            mInfo.Top = mTop;

            // Fits the mount's shapes into the tool area around (130, 85). The scaler's X shift
            // then gives the x of the dotted line beside the list.
            var toolTPLine = new PlineScaler(mMount.GetShapes(), ToolXCenter, ToolYCenter, ToolWidth, ToolXCenter, true);
            var tpline =
                new RLine(new Point(toolTPLine.ShiftFromOrgin.X, mTop), new Point(toolTPLine.ShiftFromOrgin.X,
                    mTop + mInfo.Height), RPens.WhiteDot, true);
            mCanvas.Children.Add(tpline);

            Path toolPath = new() { Data = toolTPLine.Geometry, Stroke = Brushes.Black, StrokeThickness = 1, Fill = RBrushes.Color192 };
            mCanvas.Children.Add(toolPath);

            double shiftX = 0;
            double bgY = BGYStart;
            // For an upper mount, bgY becomes 145 instead of 45.
            if (mMount.IsUpper)
                bgY += BGYDiff;
            // A stepped outline 80 wide. With bgY 45 it runs (0,45), (80,45), (80,35), (60,35),
            // (60,25), (0,25), so it is 10 high on the right and 20 high on the left.
            Point[] points =
            {
                new(shiftX, bgY), new(shiftX + BGWidth, bgY), new(shiftX + BGWidth, bgY - 10),
                new(shiftX + 60, bgY - 10), new(shiftX + 60, bgY - BGHeight), new(shiftX, bgY - BGHeight)
            };
            mCanvas.Children.Add(new RLineStrip(points, RPens.WhiteDot, true));
        }

        private void UpdatePosition()
        {
            // Uses a fixed 245 margin plus both column widths, e.g. 70 + 280 + 245 = 595 with the
            // defaults. Any width passed to the constructor is replaced here.
            Width = mKeyWidth + mValWidth + 245;
            Height = mInfo.Height;
        }
        #endregion
    }
}
