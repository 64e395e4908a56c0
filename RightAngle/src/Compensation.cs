/*
 * Edits an axis's compensation table: a list of position/correction pairs shown in an RTable
 * through ITableInfo and edited through two numeric fields. The list is seeded from the axis's
 * Calibrator, kept in position order, and keyed by position, so entering a position that already
 * exists turns Add into Update and enables Delete. Every add, update or delete sets a dirty flag.
 * On Done the user is asked whether to keep the changes, and only a yes rebuilds the axis
 * Calibrator from the list and writes it out.
 */
using Petrel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RightAngle {
    class Compensation : RDialog, ITableInfo {
        /// <summary>
        /// A mutable table entry. Sorting orders by Position and breaks ties by Correction, testing
        /// each with EQ first, so (10, 0.7) sorts after (10, 0.5) and both sort before (20, -1).
        /// </summary>
        class Row : IComparable<Row> {
            public double Position { get; set; }
            public double Correction { get; set; }
            public int CompareTo(Row other) {
                if (!Position.EQ(other.Position)) {
                    return Position.CompareTo(other.Position);
                }
                else if (!Correction.EQ(other.Correction)) {
                    return Correction.CompareTo(other.Correction);
                }
                return 0;
            }
        }

        /// <summary>
        /// Set by any add, update or delete, and cleared only when the user declines to save on
        /// Done.
        /// </summary>
        bool mDirty;

        /// <summary>
        /// Bound to SetIndex in the constructor and exposed as OnSelected, so picking a table row
        /// loads that row into the two edit fields.
        /// </summary>
        readonly Action<int> OnChanged;
        const int BSize2 = 20;

        /// <summary>
        /// Rows in ascending position order. AddOrUpdate never adds a second row for a position
        /// that GetIndex already finds.
        /// </summary>
        readonly List<Row> mValues = new();

        RNumericEdit mPosition, mCorrection;
        RButton mAdd, mDelete;
        readonly RTable mTable;
        readonly Axis mAxis;

        public Compensation(Axis axis) : base(EditSettings.It, true, false, true, false, true) {
            mAxis = axis;
            Caption = string.Format(514.X(), axis.DisplayName);
            Background = RBrushes.DlgBgrd;
            Height = 450;
            Width = 700;
            mTable = new RTable(this) { Width = 250, Height = 450, Top = 45, ColumnWidth = 100 };

            // PopulateUI has to run first, because it creates mPosition and mCorrection, which the
            // code below writes to.
            PopulateUI();
            OnChanged = SetIndex;
            // Without a calibrator the list stays empty and the fields get the defaults below.
            if (axis.Calibrator != null) {
                mValues = axis.Calibrator.Values.Select(a => {
                    return new Row() { Position = a.Item1, Correction = a.Item2 };
                }).ToList();
            }

            // The first row is shown if there is one; otherwise the fields start at position 0
            // with correction 1.
            if (mValues.Count > 0) {
                SetIndex(0);
            }
            else {
                mPosition.Value = 0;
                mCorrection.Value = 1;
            }
        }

        public bool Dirty => mDirty;

        /// <summary>
        /// Cell text for the table: column 0 is the position and any other column is the
        /// correction, both formatted through ToS(3).
        /// </summary>
        public string this[int row, int column] {
            get {
                Row r = mValues[row];
                return (column == 0 ? r.Position : r.Correction).ToS(3);
            }
        }

        public int ColumnCount => 2;
        public int Count => mValues.Count;

        public Action<int> OnSelected => OnChanged;

        /// <summary>
        /// Finds the row whose Position EQs the position field, or returns -1. The correction field
        /// plays no part, so this is how every method decides between add and update.
        /// </summary>
        public int GetIndex() {
            return mValues.IndexOf(a => a.Position.EQ(mPosition.Value));
        }
        public string[] GetTitles() => [338.X(), 515.X()];
        public bool IsSeperateRow(int rowNo) => false;

        public event Action<int> SelectionChanged;

        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            mButtonBar.PUnwatch(Action);
            mPosition.ValChanged -= OnTextChanged;
            mCorrection.ValChanged -= OnTextChanged;
            mAdd.PUnwatch(Apply);
            mDelete.PUnwatch(Delete);
        }

        /// <summary>
        /// Handles the button bar. On Done with unsaved edits, a yes saves and a no drops the dirty
        /// flag. The dialog closes with a true result either way.
        /// </summary>
        void Action(object o, ERAProp prop) {
            if (mButtonBar.ClickedCmd == ECmd.Done) {
                if (Dirty) {
                    if (!PromptBox.AskYesNo(this, 453.X(), true)) {
                        mDirty = false;
                    }
                    else {
                        Save();
                    }
                }
                DialogResult = true;
            }
        }

        /// <summary>
        /// Both fields must be within their Min/Max: position 0 to 99999, and correction -10 to 10.
        /// </summary>
        bool IsValidData => mPosition.IsWithinRange && mCorrection.IsWithinRange;

        /// <summary>
        /// Adds a row for a new position and re-sorts to keep position order, or replaces only the
        /// correction of the matching row. Example: with rows at 0 and 50, entering 25 gives 0, 25,
        /// 50, while entering 50 again changes only that row's correction.
        /// </summary>
        void AddOrUpdate() {
            if (!IsValidData) return;

            int rowIndex = GetIndex();
            if (rowIndex == -1) {
                mValues.Add(new Row() { Position = mPosition.Value, Correction = mCorrection.Value });
                mValues.Sort();
            }
            else {
                Row row = mValues[rowIndex];
                row.Correction = mCorrection.Value;
                // Row is a class, so this stores back the same object that was just changed.
                mValues[rowIndex] = row;
            }

            mDirty = true;
            // Redraws the table, which reads its cells through the indexer.
            mTable.InvalidateVisual();
        }

        /// <summary>
        /// Replaces the axis Calibrator with one built from the rows in their current order, then
        /// calls SaveCurl.
        /// </summary>
        void Save() {
            IEnumerable<Tuple<double, double>> vals = mValues.Select(a => Tuple.Create(a.Position, a.Correction));
            mAxis.Calibrator = AxisCalibrator.Create(vals);
            Flux.API.Sys.SaveCurl(RUtils.Brake, RALib.BrakePath);
        }

        /// <summary>
        /// Copies row idx into the two fields; idx must be a valid index into mValues.
        /// </summary>
        void SetIndex(int idx) {
            Row r = mValues[idx];
            mPosition.Value = r.Position;
            mCorrection.Value = r.Correction;
        }

        void PopulateUI() {
            ButtonBar = true;
            mButtonBar.AvailableHeight = Height;
            mButtonBar.Splits = new int[1];
            mButtonBar.Cmds = [ECmd.None, ECmd.None, ECmd.Done];
            mButtonBar.IsSeparatorReq = false;
            mButtonBar.PWatch(Action);

            int left = 270, top = 59;
            Children.Add(new RLabel(338.X(), 180, double.NaN, null, double.NaN, TextAlignment.Right, null) { Left = left, Top = top });
            Children.Add(mPosition = new RNumericEdit(0, 120, EMeasure.Length, null, double.NaN, -1) { Left = left + 190, Top = top + 1, Height = 30, Min = 0, Max = 99999, Owner = this });
            mPosition.ValChanged += OnTextChanged;

            top += 40;
            Children.Add(new RLabel(515.X(), 180, double.NaN, null, double.NaN, TextAlignment.Right, null) { Left = left, Top = top });
            Children.Add(mCorrection = new RNumericEdit(0, 120, EMeasure.Length, null, double.NaN, -1) { Left = left + 190, Top = top + 1, Height = 30, Min = -10, Max = 10, Owner = this });
            mCorrection.ValChanged += OnTextChanged;

            top += 40;
            top += 60;
            Children.Add(mAdd = new RButton(ERTag.AddEntry, 380, 36, null, 20, true, TextAlignment.Center, 5) { Left = left + 30, Top = top });
            mAdd.PWatch(Apply);
            top += 46;
            // Delete starts disabled and is enabled only while the position field matches an
            // existing row.
            Children.Add(mDelete = new RButton(ERTag.DeleteEntry, 380, 36, null, 20, true, TextAlignment.Center, 5) { Left = left + 30, Top = top, IsDisabled = true });
            mDelete.PWatch(Delete);
            top += 46;
            Children.Add(mTable);
        }

        /// <summary>
        /// Sets the Add button's tag and Delete's enabled state from the fields. Invalid input
        /// shows NewEntry, a new position shows AddEntry, and an existing position shows
        /// UpdateEntry, enables Delete and raises SelectionChanged with that row's index. Apply and
        /// Delete call it too, passing the current value as both old and new.
        /// </summary>
        void OnTextChanged(RNumericEdit edit, double oldVal, double newVal) {
            int idx = GetIndex();
            if (!IsValidData) {
                mAdd.RTag = ERTag.NewEntry;
                mDelete.IsDisabled = true;
            }
            else if (idx == -1) {
                mAdd.RTag = ERTag.AddEntry;
                mDelete.IsDisabled = true;

            }
            else {
                SelectionChanged?.Invoke(idx);
                mAdd.RTag = ERTag.UpdateEntry;
                mDelete.IsDisabled = false;
            }
        }


        /// <summary>
        /// After the row is stored, the position matches a row, so the refresh switches the button
        /// to UpdateEntry and enables Delete.
        /// </summary>
        void Apply(object o, ERAProp prop) {
            AddOrUpdate();
            OnTextChanged(mPosition, mPosition.Value, mPosition.Value);
        }

        /// <summary>
        /// Removes the row keyed by the current position. Afterwards that position matches nothing,
        /// so the refresh returns the buttons to AddEntry with Delete disabled.
        /// </summary>
        void Delete(object o, ERAProp prop) {
            int idx = GetIndex();
            if (idx != -1) {
                mValues.RemoveAt(idx);
                mDirty = true;
                OnTextChanged(mPosition, mPosition.Value, mPosition.Value);
                mTable.InvalidateVisual();
            }
        }

    }
}
