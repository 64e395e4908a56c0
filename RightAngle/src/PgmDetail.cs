/*
 * Opens a program file as a zip archive and reads an optional "Thumbnail" image and a "Summary"
 * entry of INI-style key/value data. From these it draws a cell showing the name, an optional job
 * line with setup bubbles, material, bend count and customer, the size when selected, and a lock
 * icon. GetDetails fills the raw fields through PopulateImage and PopulateDetails, and Regenerate
 * turns those fields into FormattedText. Draw only reads that text, so Regenerate must run after
 * loading and before drawing. Any exception while loading sets mErrorWhileLoading; after that,
 * Regenerate does nothing and Draw shows only the centred error text.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static RightAngle.RALib;

namespace RightAngle
{
    internal class PgmDetail : CellDetail
    {
        private const int LockWidth = 14;
        private const int LockHeight = 10;
        private const double BigFontSize = 17.0;
        private const double SmallFontSize = 13.0;
        /// <summary>
        /// Height reserved for the bottom block of small text: Draw starts that block this far
        /// above the cell's bottom edge.
        /// </summary>
        private readonly double SmallFontTotalSize = 52.0;
        private const double TextGap = 16.0;
        private const double TopMargin = 2.0;
        private const double LeftMargin = 2.0;
        private const double ImageSize = 96.0;
        private const double ImageMargin = 1.0;
        private const double ImageTextGap = 4.0;

        // Important for this to be static, since it is used by all PgmDetails.
        static readonly Pen GrayPen = new Pen(Brushes.LightGray, 1);

        /// <summary>
        /// Centre alignment lets Draw place the message by its horizontal midpoint at half the cell
        /// width.
        /// </summary>
        internal static readonly FormattedText sError = UI.MakeText(E.ErrorWhileLoading, BigFontSize,
            brush: RBrushes.HighlightText, alignment: TextAlignment.Center);

        private bool mErrorWhileLoading;
        private int mBendCount = 0;
        private int mQtyNeeded;
        private int mQtyDone;
        double mPartWidth = 0.0;
        double mPartHeight = 0.0;
        string mMatlName = "";
        string mProgName = "";
        string mJobName = "";
        string mCustomer = "";
        ImageSource? mSource;
        double mThickness = 0.0;
        string? mNextPgm;
        string? mSetupID;
        bool mIsPgmLocked;

        FormattedText mName = null!;
        FormattedText mMatlDetails = null!;
        FormattedText mBendDetails = null!;
        FormattedText mSize = null!;
        FormattedText mJobDetails = null!;
        FormattedText[]? mSetups;


        public override string? NextPgm => mNextPgm;
        public override bool IsPgmLocked => mIsPgmLocked;

        public override void Draw(DrawingContext dc, Rect size)
        {
            if (mErrorWhileLoading) {
                dc.DrawText(sError, new Point(size.Width / 2, size.Height / 2 - sError.Height / 2));
                return;
            }

            // Text starts at x = 100, just right of the 96-unit thumbnail area. Without thumbnails
            // it moves to LeftMargin. With thumbnails on but no image loaded, x stays 100 and the
            // area is left blank.
            double x = 100;
            double y = size.Top + 2;

            if (RALib.ShowThumbnails) {
                if (mSource is not null) {
                    dc.DrawImage(mSource, new Rect(1, 1, 96.0, 96.0));
                }
            } else {
                x = LeftMargin;
            }

            dc.DrawText(mName, new Point(x, y));
            // Drops y to the bottom block: with Top 0 and Height 100, y becomes 2 + 48 = 50.
            y += ((double)(size.Height - SmallFontTotalSize));

            if (mJobDetails != null) {
                // A job line lifts the block by one small-font line, and setups lift it another 15
                // for the bubble row. Tracing from 50: 37, then 22 for the bubbles at 20, then the
                // job line at 38, material at 54, bends at 70 and size at 86.
                y -= SmallFontSize;

                if (mSetups != null) {
                    y -= 15;
                    double left = x + 4;
                    double bubbletop = y - 2;
                    int dia = 8;

                    foreach (FormattedText text in mSetups) {
                        // Each circle of radius 8 is centred on the middle of its text, with the
                        // text drawn from the same top-left point.
                        var pos = new Point(left + text.Width / 2, bubbletop + text.Height / 2 + 0.5);
                        dc.DrawEllipse(Brushes.Transparent, GrayPen, pos, dia, dia);
                        dc.DrawText(text, new Point(left, bubbletop));
                        // Each bubble advances past the wider of its circle and its text.
                        left += Math.Max(2 * dia, text.Width) + 2;
                    }

                    y += TextGap;
                }

                dc.DrawText(mJobDetails, new Point(x, y));
                y += TextGap;
            }

            dc.DrawText(mMatlDetails, new Point(x, y));
            y += TextGap;

            dc.DrawText(mBendDetails, new Point(x, y));
            y += TextGap;

            if (IsSelected) {
                dc.DrawText(mSize, new Point(x, y));
            }

            if (IsPgmLocked) {
                double top = size.Top + 2;
                // The lock sits to the right of the material text, clamped so it stays inside the
                // cell's right edge. Vertically it is placed below the name, level with the
                // material line.
                Point pos = new Point(Math.Min(x + mMatlDetails.Width + 2 + LockWidth, size.Right - LockWidth - 2),
                    top + mName.Height + mMatlDetails.Height / 2 + 5);

                if (RALib.ShowThumbnails) {
                    // With thumbnails shown, the lock moves to the bottom-left corner instead.
                    pos = new Point(LockWidth, size.Height - LockHeight - 2);
                }

                DrawLock(dc, pos);
            }
        }

        protected override void GetDetails(string progFilename)
        {
            try {
                using (var stm = PgmSrc.Open(progFilename)) {
                    var zip = new System.IO.Compression.ZipArchive(stm,
                        System.IO.Compression.ZipArchiveMode.Read, leaveOpen: false);

                    // The thumbnail bytes are copied into memory so the bitmap reads from this
                    // stream rather than from the archive entry.
                    var ms = new System.IO.MemoryStream();

                    var entry = zip.GetEntry("Thumbnail");
                    if (entry != null) {
                        var zstm = new ZipReadStream(entry.Open(), entry.Length);
                        zstm.CopyTo(ms);
                        zstm.Dispose();
                        ms.Position = 0;
                        // It is critical that this step happen outside
                        // the zstm.Dispose() step.
                        PopulateImage(ms);
                    }

                    // Any exception from opening the file, reading the thumbnail or parsing the
                    // summary lands in the catch below.
                    PopulateDetails(zip.Open("Summary"));
                }
            } catch {
                // The exception itself is discarded; only this flag records that loading failed.
                this.mErrorWhileLoading = true;
            }
        }

        public override void Regenerate()
        {
            if (this.mErrorWhileLoading) {
                return;
            }

            Typeface tf = new Typeface(UILib.SmallFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

            mName = UI.MakeText(mProgName, BigFontSize);

            // Material name followed by the thickness with its unit.
            string text = string.Format("{0} {1}", mMatlName, mThickness.ToSWithUnit(-1, EMeasure.Length));
            mMatlDetails = UI.MakeText(text, SmallFontSize, typeface: tf);

            // Count 1 selects the singular format and any other count the plural.
            text = string.Format(mBendCount == 1 ? E.BendStrC1 : E.BendStrC2, mBendCount);

            if (!mCustomer.IsBlank()) {
                text += "  • " + mCustomer;
            }

            mBendDetails = UI.MakeText(text, SmallFontSize, typeface: tf);

            // Only the height carries the unit. A zero width blanks the string, so a selected cell
            // shows no size.
            string size = string.Format("{0} x {1}", mPartWidth.ToSWithoutUnit(-1, EMeasure.Length),
                mPartHeight.ToSWithUnit(-1, EMeasure.Length));

            if (mPartWidth.IsZero()) {
                size = "";
            }

            mSize = UI.MakeText(size, SmallFontSize, typeface: tf);

            // Do not compare with the empty string. The string could be very long with
            // a lot of spaces, and in those cases the empty test will wrongly fail.
            if (!mJobName.IsBlank()) {
                text = mJobName;

                // Quantities appear only when a total is known, e.g. "J100 • 3/10".
                if (mQtyNeeded > 0) {
                    text += $" • {mQtyDone}/{mQtyNeeded}";
                }

                // mJobDetails is assigned only for a non-blank job name; otherwise it stays null
                // and Draw skips the job line.
                mJobDetails = UI.MakeText(text, SmallFontSize);
            }

            if (!mSetupID.IsBlank()) {
                // Each comma-separated setup id becomes one bubble, so "A,B" draws two.
                mSetups = mSetupID!.Split(',').Select(x => UI.MakeText(x, SmallFontSize, typeface: tf)).ToArray();
            }
        }

        private static void DrawLock(DrawingContext dc, Point center)
        {
            double cx = center.X;
            double cy = center.Y;

            // The local function below captures x, y and center from this scope.
            double x = cx, y = cy;

            Pen pen = RPens.HighlightText;
            DrawLock(pen);

            void DrawLock(Pen pen)
            {
                const int LLockW = 7;
                const int LLockH = 5;
                const int SHeight = LLockH;
                // The body is a 14 x 10 rectangle from (x - 7, y - 5), centred on the given point.
                // The shackle is two 5-unit uprights 3 units in from each side, joined by an arc
                // through a point 3 units above their tops. A small dot marks the centre.
                double top = y - LLockH;
                double right = x + LLockW;
                double left = x - LLockW;

                var rect = new Rect(left, top, LockWidth, LockHeight);
                dc.DrawRectangle(null, pen, rect);

                dc.DrawLine(pen, left + 3, top, left + 3, top - SHeight);
                dc.DrawLine(pen, right - 3, top, right - 3, top - SHeight);
                var p0 = Geo.P2(right - 3, top - SHeight);
                var p2 = Geo.P2(left + 3, top - SHeight);
                var pm = Geo.P2(x, top - SHeight - 3);
                dc.DrawArc(pen, p2, pm, p0);

                dc.DrawEllipse(RBrushes.HighlightText, null, center, 1.5, 1.5);
            }
        }

        private void PopulateImage(System.IO.Stream stm)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = stm;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            bitmap.Freeze();

            this.mSource = bitmap;
        }

        private void PopulateDetails(System.IO.Stream stm)
        {
            using (var ini = new IniFile(stm, "")) {
                ini.Section = "Basic";

                // The default name is the file name without its extension; the Name key may
                // replace it below.
                this.mProgName = System.IO.Path.GetFileNameWithoutExtension(this.FileName);
                this.mMatlName = ini.GetS("MatlName");
                this.mThickness = ini.GetD("Thickness");
                this.mNextPgm = ini.GetS("raNextPgm");
                this.mIsPgmLocked = ini.GetB("raLockPgm");

                // The next-program value is kept only when IsFile accepts it, so NextPgm otherwise
                // reports null.
                if (!this.mNextPgm.IsFile()) {
                    this.mNextPgm = null;
                }

                string bnd = ini.GetS("Bound2");

                if (!bnd.IsBlank()) {
                    // Bound2 splits on commas and colons, and entries 0..3 are read as min x, min
                    // y, max x, max y. For example "0,0:120,45" gives 120 by 45. A bad number or
                    // fewer than four values throws, which marks the cell as failed.
                    double[] bounds = bnd.Split(',', ':')
                        .Select(sub => double.Parse(sub)).ToArray();

                    mPartWidth = bounds[2] - bounds[0];
                    mPartHeight = bounds[3] - bounds[1];
                }

                ini.Section = "Bending";
                this.mBendCount = ini.GetN("Count");

                // A Bending Count of 0 falls back to Basic/BendCount, and also replaces the
                // material and thickness read above with RMaterial and RThickness.
                if (this.mBendCount == 0) {
                    ini.SetSection("Basic");
                    this.mBendCount = ini.GetN("BendCount");
                    this.mMatlName = ini.GetS("RMaterial");
                    this.mThickness = ini.GetD("RThickness");
                }

                // When PX.IsPraxisFile returns true for the name, the Name key replaces the file
                // name and a non-blank pxRawMaterial overrides the material. It also reads the
                // quantity, job, customer and setup fields that Regenerate uses for the job line
                // and bubbles.
                if (PX.IsPraxisFile(this.mProgName)) {
                    ini.Section = "Basic";
                    this.mProgName = ini.GetS("Name");
                    string iList = ini.GetS("pxRawMaterial");
                    if (!iList.IsBlank()) {
                        mMatlName = iList;
                    }
                    this.mQtyNeeded = ini.GetN("pxQtyTotal");
                    this.mQtyDone = ini.GetN("pxQtyDone");
                    this.mJobName = ini.GetS("JobNumber");
                    this.mCustomer = ini.GetS("Customer");
                    this.mSetupID = ini.GetS("pxBendSetups");
                }
            }
        }
    }
}
