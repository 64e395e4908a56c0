/*
 * Edits a material's bend deduction table in a dialog, changing the caller's list of BDEntry
 * values in place and keeping a copy that Done can restore. Four numeric fields identify an entry
 * by thickness, die opening and punch radius. Each field change looks up a matching entry,
 * retitles the apply button as new, add or update, enables delete only on a match, and raises
 * SelectionChanged so RTable scrolls to that row and marks it. Clicking a row in RTable calls back
 * through OnSelected into SetIndex, which loads that entry into the fields. BDEntry holds one row
 * and supplies the tolerant lookup and sort order used by both the dialog and the bend settings.
 */
using Flux.API;
using Petrel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RightAngle
{
    class BDTable : RDialog, ITableInfo
    {
        /// <summary>
        /// Set by any add, update or delete, and cleared only when Done restores the backup; its
        /// final value becomes the DialogResult.
        /// </summary>
        private bool mDirty = false;
        private readonly Action<int> OnChanged;
        private UIElement mFocus;
        private const int BSize1 = 19, BSize2 = 20;

        private readonly RTable mTable;
        private readonly List<BDEntry> mEntries;
        /// <summary>
        /// Copy of the entries taken at construction; because BDEntry is a struct, later edits to
        /// mEntries leave these values untouched.
        /// </summary>
        private readonly List<BDEntry> mBackUp;

        private RNumericEdit mThick, mPunch, mDie, mBDValue;
        private BPunch mPunchT;
        private BDie mDieT;
        private RButton mPickPunch, mPickDie, mApply, mDelete;

        public BDTable(RDialog parent, string matName, List<BDEntry> entries, MatlSettings settings = null, bool maskMain = false)
            : base(parent, maskMain, false, true, false, true, double.NaN, 0)
        {
            mEntries = entries;

            Background = RBrushes.DlgBgrd;
            Height = 450; Width = 780;

            mTable = new RTable(this) { Width = 330, Height = 450, Top = 45 };
            Children.Add(mTable);
            Caption = string.Format("{0} Bend Deduction Tables ".X(450), matName);

            // Row clicks in RTable come back through OnSelected to this delegate, so a click loads
            // that entry into the fields.
            OnChanged = SetIndex;
            PopulateUI();
            // With settings, the fields show the caller's tools and thickness and focus goes to
            // the deduction; otherwise the first row is loaded if there is one. PopulateUI has
            // already pointed mFocus at the thickness field, so OnLoaded always has a target.
            if (settings != null)
            {
                SetVal(settings); mFocus = mBDValue;
            }
            else
            {
                if (mEntries.Count > 0)
                {
                    SetIndex(0); mFocus = mThick;
                }
            }

            // Taken after the fields are filled; SetVal and SetIndex only read mEntries, so the
            // backup equals the list as passed in.
            mBackUp = new List<BDEntry>(mEntries);
            Loaded += OnLoaded;
        }

        public bool Dirty { get { return mDirty; } }

        #region ITableInfo
        /// <summary>
        /// Cell text for RTable: columns 0 to 3 are thickness, die opening, punch radius and
        /// deduction, in the order GetTitles gives; any other column yields an empty string.
        /// </summary>
        public string this[int row, int column]
        {
            get
            {
                BDEntry entry = mEntries[row];
                switch (column)
                {
                    case 0: return entry.Thickness.ToSWithoutUnit(-1, EMeasure.Length);
                    case 1: return entry.VWidth.ToSWithoutUnit(-1, EMeasure.Length);
                    case 2: return entry.PRadius.ToSWithoutUnit(-1, EMeasure.Length);
                    case 3: return entry.Deduction.ToSWithoutUnit(-1, EMeasure.Length);
                }
                return "";
            }
        }

        public int ColumnCount { get { return 4; } }
        public int Count { get { return mEntries.Count; } }
        public Action<int> OnSelected { get { return OnChanged; } }

        /// <summary>
        /// Row whose thickness, die opening and punch radius all match the current field values
        /// within 0.01, or -1; RTable marks this row.
        /// </summary>
        public int GetIndex() { return BDEntry.GetIndex(mEntries, mThick.Value, mDie.Value, mPunch.Value); }

        public string[] GetTitles()
        {
            return new string[] { "Thick".X(451), "VW".X(54), "PR".X(53), "Deduction".X(452) };
        }

        /// <summary>
        /// True where thickness changes from the previous row; since entries are sorted by
        /// thickness first, RTable draws a dotted line between thickness groups.
        /// </summary>
        public bool IsSeperateRow(int rowNo) { return rowNo > 0 && !mEntries[rowNo].Thickness.EQ(mEntries[rowNo - 1].Thickness); }
        public event Action<int> SelectionChanged;
        #endregion ITableInfo

        /// <summary>
        /// Detaches every handler that PopulateUI and the constructor attached, before the base
        /// close runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            mPickPunch.PUnwatch(PickPunch);
            mPickDie.PUnwatch(PickDie);
            mButtonBar.PUnwatch(Action);
            mApply.PUnwatch(Apply);
            mDelete.PUnwatch(Delete);
            Loaded -= OnLoaded; base.OnClosed(e);
        }

        private void OnLoaded(object sender, RoutedEventArgs e) { mFocus.Focus(); }

        /// <summary>
        /// On Done with unsaved edits, the prompt decides the result: when AskYesNo returns false,
        /// the list is refilled from the backup and the dirty flag cleared, so DialogResult ends
        /// false; otherwise it is true. With no edits it is false.
        /// </summary>
        private void Action(object o, ERAProp prop)
        {
            if (mButtonBar.ClickedCmd == ECmd.Done)
            {
                if (Dirty)
                {
                    if (!PromptBox.AskYesNo(this, "Changes made to the table will be lost.\nContinue ?".X(453), true))
                    {
                        mEntries.Clear();
                        mEntries.AddRange(mBackUp);
                        mDirty = false;
                    }
                }
                DialogResult = mDirty;
            }
        }

        /// <summary>
        /// Adds a new entry when no row matches the three key fields; otherwise rewrites the
        /// matching row's deduction. Returns without marking dirty when the data is invalid or the
        /// new deduction is within 0.01 of the stored one (e.g. 1.50 stored, 1.505 entered).
        /// </summary>
        private void AddOrUpdate()
        {
            if (!IsValidData) { return; }

            int idx = GetIndex();
            if (idx == -1)
            {
                mEntries.Add(new BDEntry { Thickness = mThick.Value, PRadius = mPunch.Value, VWidth = mDie.Value, Deduction = mBDValue.Value });
                // Sort uses BDEntry.CompareTo, so the new row lands within its thickness group,
                // then die group, then radius order.
                mEntries.Sort();
            }
            else
            {
                BDEntry entry = mEntries[idx];
                float ded = (float)mBDValue.Value;
                if (entry.Deduction.EQ(ded, 0.01)) { return; }

                // BDEntry is a struct, so the changed copy must be written back into the list.
                entry.Deduction = ded; mEntries[idx] = entry;
            }

            mDirty = true; mTable.InvalidateVisual();
        }

        /// <summary>
        /// Key fields must lie within their Min/Max; the deduction field accepts NaN (NanOK), so it
        /// is checked with IsValidNumber instead.
        /// </summary>
        private bool IsValidData { get { return mThick.IsWithinRange && mPunch.IsWithinRange && mDie.IsWithinRange && mBDValue.Value.IsValidNumber(); } }

        /// <summary>
        /// Builds the right-hand editor: a button bar showing only Done, then rows for thickness,
        /// die opening with a tool picker, punch radius with a tool picker and deduction, then the
        /// apply and delete buttons. Every field reports changes to OnTextChanged.
        /// </summary>
        private void PopulateUI()
        {
            ButtonBar = true; mButtonBar.AvailableHeight = Height;
            mButtonBar.Splits = new int[] { 0 };
            mButtonBar.Cmds = new ECmd[] { ECmd.None, ECmd.None, ECmd.Done };
            mButtonBar.IsSeparatorReq = false; mButtonBar.PWatch(Action);

            // Rows start at top 59 and step down by 40; each edit sits 190 to the right of its
            // label and each picker 355.
            int left = 320, top = 59;
            Children.Add(new RLabel("Thickness".X(51), 180, double.NaN, null, double.NaN, TextAlignment.Right)
            { Left = left, Top = top });
            Children.Add(mThick = new RNumericEdit(0, 120, EMeasure.Length) { Left = (left + 190), Top = top + 1, Height = 30, Min = BendMaterial.MinThickness, Max = BendMaterial.MaxThickness, Owner = this });
            // Default focus target; the constructor may replace it with the deduction field.
            if (mFocus == null) { mFocus = mThick; }
            Children.Add(UI.MakeUnitLabel(EMeasure.Length, mThick));
            mThick.ValChanged += OnTextChanged;

            top += 40;
            Children.Add(new RLabel("Die Opening".X(67), 180, double.NaN, null, double.NaN, TextAlignment.Right)
            { Left = left, Top = top });
            Children.Add(mDie = new RNumericEdit(0, 120, EMeasure.Length) { Left = (left + 190), Top = top + 1, Height = 30, Min = 1, Max = 200, Owner = this });
            mDie.ValChanged += OnTextChanged;
            Children.Add(UI.MakeUnitLabel(EMeasure.Length, mDie));
            Children.Add(mPickDie = new RButton(ERTag.PickTool, 90, 30, null, BSize1, true, TextAlignment.Center, 4) { Left = left + 355, Top = top + 1 });
            mPickDie.PWatch(PickDie);

            top += 40;
            Children.Add(new RLabel("Punch Radius".X(64), 180, double.NaN, null, double.NaN, TextAlignment.Right)
            { Left = left, Top = top });
            Children.Add(mPunch = new RNumericEdit(0, 120, EMeasure.Length) { Left = (left + 190), Top = top + 1, Height = 30, Min = 0.1, Max = 200, Owner = this });
            mPunch.ValChanged += OnTextChanged;
            Children.Add(UI.MakeUnitLabel(EMeasure.Length, mPunch));
            Children.Add(mPickPunch = new RButton(ERTag.PickTool, 90, 30, null, BSize1, true, TextAlignment.Center, 4) { Left = left + 355, Top = top + 1 });
            mPickPunch.PWatch(PickPunch);

            top += 40;
            Children.Add(new RLabel("Deduction".X(62), 180, double.NaN, null, double.NaN, TextAlignment.Right)
            { Left = left, Top = top });
            // NanOK lets the deduction stay blank, which SetVal relies on when no entry matches.
            Children.Add(mBDValue = new RNumericEdit(0, 120, EMeasure.Length) { NanOK = true, Left = (left + 190), Top = top + 1, Height = 30, Min = 0, Max = 999, Owner = this });
            mBDValue.ValChanged += OnTextChanged;
            Children.Add(UI.MakeUnitLabel(EMeasure.Length, mBDValue));

            top += 60;
            Children.Add(mApply = new RButton(ERTag.NewEntry, 415, 36, null, BSize2, true, TextAlignment.Center, 5) { Left = left + 30, Top = top });
            mApply.PWatch(Apply);

            top += 46;
            // Delete starts disabled until the fields match an existing row.
            Children.Add(mDelete = new RButton(ERTag.DeleteEntry, 415, 36, null, BSize2, true, TextAlignment.Center, 5)
            { Left = left + 30, Top = top, IsDisabled = true });
            mDelete.PWatch(Delete);
        }

        /// <summary>
        /// Refreshes button state after any field change. Invalid data shows NewEntry with delete
        /// off; valid data with no match shows AddEntry; a match shows UpdateDeduction, enables
        /// delete and raises SelectionChanged so the table scrolls to the row.
        /// </summary>
        private void OnTextChanged(RNumericEdit edit, double oldVal, double newVal)
        {
            int idx = GetIndex();
            if (!IsValidData)
            {
                mApply.RTag = ERTag.NewEntry; mDelete.IsDisabled = true;
                return;
            }

            if (idx == -1)
            {
                mApply.RTag = ERTag.AddEntry; mDelete.IsDisabled = true;
            }
            else
            {
                SelectionChanged?.Invoke(idx);
                mApply.RTag = ERTag.UpdateDeduction; mDelete.IsDisabled = false;
            }
        }

        /// <summary>
        /// Loads the caller's punch radius, die opening and thickness, then shows the matching
        /// deduction, or NaN (blank) when the table has no such entry.
        /// </summary>
        private void SetVal(MatlSettings settings)
        {
            mPunch.Value = settings.Punch.Radius;
            mDie.Value = settings.Die.VWidth;
            mThick.Value = settings.Thickness;

            int idx = GetIndex();
            mBDValue.Value = idx == -1 ? double.NaN : mEntries[idx].Deduction;
            mBDValue.Focus();
        }

        /// <summary>
        /// Copies row idx into all four fields; idx must be within the list, which RTable checks
        /// before calling.
        /// </summary>
        private void SetIndex(int idx)
        {
            BDEntry entry = mEntries[idx];
            mThick.Value = entry.Thickness; mPunch.Value = entry.PRadius;
            mDie.Value = entry.VWidth; mBDValue.Value = entry.Deduction;
        }

        /// <summary>
        /// Re-runs OnTextChanged with the thickness unchanged so the buttons reflect the new state;
        /// after an add, the fields now match a row and the button turns to UpdateDeduction.
        /// </summary>
        private void Apply(object o, ERAProp prop)
        {
            AddOrUpdate();
            OnTextChanged(mThick, mThick.Value, mThick.Value);
        }

        /// <summary>
        /// Removes the row matching the fields; the fields keep their values, so the refresh turns
        /// the button back to AddEntry.
        /// </summary>
        private void Delete(object o, ERAProp prop)
        {
            int idx = GetIndex();
            if (idx != -1)
            {
                mEntries.RemoveAt(idx);
                mDirty = true;
                OnTextChanged(mThick, mThick.Value, mThick.Value);
                mTable.InvalidateVisual();
            }
        }

        /// <summary>
        /// Opens the tool inventory on the last picked die, or on the library default the first
        /// time; if a tool was chosen, its V width goes into the die opening field.
        /// </summary>
        private void PickDie(object o, ERAProp prop)
        {
            mDieT = (mDieT == null) ? TLibrary.It.DefaultDie : mDieT;
            ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickDie, mDieT);
            if (ToolInventoryPanel.Tool != null)
            {
                mDieT = ToolInventoryPanel.Tool as BDie;
                mDie.Value = mDieT.VWidth;
            }
        }

        /// <summary>
        /// Works like PickDie for punches, copying the chosen punch's radius into the punch field.
        /// </summary>
        private void PickPunch(object o, ERAProp prop)
        {
            mPunchT = (mPunchT == null) ? TLibrary.It.DefaultPunch : mPunchT;
            ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickPunch, mPunchT);
            if (ToolInventoryPanel.Tool != null)
            {
                mPunchT = ToolInventoryPanel.Tool as BPunch;
                mPunch.Value = mPunchT.Radius;
            }
        }
    }

    /// <summary>
    /// Scrolling, read-only grid drawn from an ITableInfo: a title row, a page of Lines rows 30
    /// units apart, dotted lines where IsSeperateRow says, a square beside the row GetIndex
    /// returns, and up/down arrows at the right edge when rows are hidden.
    /// </summary>
    class RTable : RControl
    {
        private const int Size = 18;
        private const int RowHeight = 30;
        private FormattedText[] mColumnTitles;
        private readonly ITableInfo mTable;
        /// <summary>
        /// Index of the first visible row.
        /// </summary>
        private int mTop;
        public int ColumnWidth { get; set; } = 70;

        public RTable(ITableInfo tableInfo)
        {
            mTable = tableInfo;
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            tableInfo.SelectionChanged += OnSelectionChanged;
        }

        protected override void OnRender(DrawingContext dc)
        {
            int idx = mTable.GetIndex();

            for (int i = 0; i < ColumnTitles.Length; i++)
            {
                // Titles and cells share the x position (i+1)*ColumnWidth and are right aligned,
                // so with width 70 column 0 ends at 70 and column 3 at 280.
                int x = (i + 1) * ColumnWidth;
                dc.DrawText(ColumnTitles[i], new Point(x, 0));
            }

            for (int k = 0; k < Lines; k++)
            {
                if (k + mTop < mTable.Count)
                {
                    // Row k sits one row below the title row, at y = (k+1)*30.
                    int y = (k + 1) * RowHeight;
                    for (int j = 0; j < mTable.ColumnCount; j++)
                    {
                        int x = (j + 1) * ColumnWidth;
                        dc.DrawText(mTable[k + mTop, j], UIExtensions.GetNormalTypeface(UILib.BigFont), Size, RBrushes.Text, x, y, TextAlignment.Right);
                    }
                    // k > 0 skips a line above the first visible row.
                    if (k > 0 && mTable.IsSeperateRow(k + mTop))
                    {
                        dc.DrawLine(RPens.GrayDot, 10, y - 3, Width - 30, y - 3);
                    }

                    if (k + mTop == idx)
                    {
                        dc.DrawRectangle(RBrushes.Text, null, new Rect(8, y + 6, 6, 6));
                    }
                }
            }

            // Up arrow only when scrolled down; down arrow only while rows remain below the page.
            if (mTop > 0)
            {
                dc.DrawArrow(RBrushes.ToolbarText, Width - 10, 5, false, 4);
            }
            if (mTop + Lines <= mTable.Count - 1)
            {
                dc.DrawArrow(RBrushes.ToolbarText, Width - 10, Height - 65, true, 4);
            }
        }

        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(this);
            // A hit is within 40 units (1600 squared) of an arrow's anchor; the down arrow
            // responds only while rows remain below.
            if (pos.DistToSq(new Point(Width - 10, 5)) < 1600)
            {
                Scroll(true); InvalidateVisual();
            }
            else if (pos.DistToSq(new Point(Width - 10, Height - 65)) < 1600 && mTop + Lines <= mTable.Count - 1)
            {
                Scroll(false);
            }
            else
            {
                if (pos.X < Width - 10)
                {
                    // Maps the click's y position to a row, e.g. y 65 with mTop 0: 64/30 - 1 =
                    // 1.13, which truncates to 1, the row drawn at y 60.
                    int idx = (int)((pos.Y - 1) / RowHeight - 1) + mTop;
                    if (idx >= 0 && idx < mTable.Count)
                    {
                        mTable.OnSelected?.Invoke(idx);
                    }
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Scrolls a page at a time until row n lies within mTop to mTop+Lines-1; the downward
        /// clamp at Count-Lines ends the loop on the last page for any n below Count.
        /// </summary>
        private void OnSelectionChanged(int n)
        {
            while (n < mTop) { Scroll(true); }
            while (n > mTop + Lines - 1) { Scroll(false); }

            InvalidateVisual();
        }

        private void Scroll(bool iUp)
        {
            if (iUp) { mTop = Math.Max(mTop - (Lines - 1), 0); }
            else { mTop = Math.Min(mTop + Lines - 1, mTable.Count - Lines); }
            InvalidateVisual();
        }

        /// <summary>
        /// Rows per page: the height in rows minus 3, e.g. 450/30 - 3 = 12; 12 when no height is
        /// set.
        /// </summary>
        private int Lines { get { return !Height.IsNaN() ? (int)(Height / RowHeight) - 3 : 12; } }

        /// <summary>
        /// Built once from GetTitles on first use and reused for every later render.
        /// </summary>
        private FormattedText[] ColumnTitles
        {
            get
            {
                if (mColumnTitles == null)
                {
                    string[] titles = mTable.GetTitles();
                    mColumnTitles = new FormattedText[titles.Length];
                    for (int i = 0; i < titles.Length; i++)
                    {
                        mColumnTitles[i] = UI.MakeText(titles[i], Size, null, RBrushes.HighlightText, TextAlignment.Right);
                    }
                }

                return mColumnTitles;
            }
        }
    }

    /// <summary>
    /// One table row, keyed by thickness, die V width and punch radius with a 0.01 tolerance.
    /// </summary>
    public struct BDEntry : IComparable<BDEntry>
    {
        public double Deduction, Thickness, PRadius, VWidth;

        public override string ToString()
        {
            // Placeholders are reordered so the text reads thickness, V width, radius, deduction.
            return string.Format("T:{0} Vw:{2} Pr:{1} Bded:{3}", Thickness, PRadius, VWidth, Deduction);
        }

        /// <summary>
        /// Deduction for the settings' thickness, die and punch from the material's table, or NaN
        /// when either tool is null or no row matches.
        /// </summary>
        public static double GetDeduction(MatlSettings set)
        {
            BPunch punch = set.Punch;
            BDie die = set.Die;
            if (punch == null || die == null) { return double.NaN; }

            int idx = GetIndex(set.Material.BDEntries, set.Thickness, die.VWidth, punch.Radius);
            if (idx == -1) { return double.NaN; }

            return set.Material.BDEntries[idx].Deduction;
        }

        /// <summary>
        /// Linear search for the first row whose three keys all lie within 0.01 of the given
        /// values, e.g. thickness 2.005 matches a 2.0 row; returns -1 when none does.
        /// </summary>
        public static int GetIndex(List<BDEntry> mEntries, double thickness, double vWidth, double radius)
        {
            for (int i = 0; i < mEntries.Count; i++)
            {
                BDEntry entry = mEntries[i];
                if (entry.Thickness.EQ(thickness, 0.01) && entry.PRadius.EQ(radius, 0.01) && entry.VWidth.EQ(vWidth, 0.01)) { return i; }
            }
            return -1;
        }

        /// <summary>
        /// Orders by thickness, then V width, then punch radius, treating values within 0.01 as
        /// equal, so rows that GetIndex would match compare as 0.
        /// </summary>
        public int CompareTo(BDEntry other)
        {
            if (!Thickness.EQ(other.Thickness, 0.01)) { return Thickness.CompareTo(other.Thickness); }
            if (!VWidth.EQ(other.VWidth, 0.01)) { return VWidth.CompareTo(other.VWidth); }
            return (!PRadius.EQ(other.PRadius, 0.01)) ? PRadius.CompareTo(other.PRadius) : 0;
        }
    }
}
