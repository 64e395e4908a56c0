/*
 * Edits a direct bend program, normally one step at a time in a step editor placed beside a strip
 * of neighbouring bends. When table editing is allowed, all steps can be edited in a table
 * instead, and in lite mode a program with a profile can also be viewed as a profile simulation.
 * All three button bars send their clicks to Action(ECmd). Action first commits pending input from
 * the visible editor, then changes mPgm.Steps and mCurrentBend, then calls RefreshUI to redraw.
 * Done saves to mFileName after a change check against a clone taken at construction, and Run goes
 * through Done before starting the program. The static mode flags keep their values from one
 * editor instance to the next.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RightAngle
{
    /// <summary>
    /// Serves as the bend info and navigator for its own status bar and step editor; every bend
    /// reports no warning, info, skip or error message.
    /// </summary>
    class DirectPgmEditor : RDialog, IBendInfo, IBendNavigator
    {
        /// <summary>
        /// Tells whether the profile simulation shows the flat part (true) or the bent part; being
        /// static, it carries over to the next editor.
        /// </summary>
        private static bool sUnBend = true;
        /// <summary>
        /// When true, the profile simulation replaces the step editor; it is only toggled in lite
        /// mode.
        /// </summary>
        private static bool sProfileSim = false;
        /// <summary>
        /// Requested table mode; it takes effect only through IsInTableMode, which also needs
        /// Parameters.AllowTableEditing.
        /// </summary>
        private static bool sTableMode = false;

        /// <summary>
        /// Set by each constructor to the newest editor and never cleared when that editor closes.
        /// </summary>
        private static DirectPgmEditor sIt;

        /// <summary>
        /// Index into mPgm.Steps. Action writes this field directly instead of going through
        /// CurrentBend, because Action has already committed.
        /// </summary>
        private int mCurrentBend;
        /// <summary>
        /// True while the profile simulation plays its sequence; Bend, UnBend, FlipPart and
        /// AutoPlace are ignored meanwhile.
        /// </summary>
        private bool mInSeq;
        /// <summary>
        /// Done sets this when the user chooses to go back and fix a validation error; Run reads it
        /// right after calling Done.
        /// </summary>
        private bool mDoneKeptOpen;

        /// <summary>
        /// Y of the horizontal divider; the bend strip is laid out in the space below it.
        /// </summary>
        private const int BottomLineTop = 380;
        private const int StatusWidth = 560;
        private const int EditorTop = 82;

        /// <summary>
        /// Slot 2 holds Table only when table editing is allowed. Slot NumericCmdIdx is rewritten
        /// at runtime with Numeric or None, and the same array is then assigned back to the button
        /// bar.
        /// </summary>
        private readonly ECmd[] mEditCmds = [ECmd.NextBend, ECmd.PrevBend, 
            Parameters.AllowTableEditing ? ECmd.Table : ECmd.None, ECmd.Jog, ECmd.Corrections, ECmd.EditCycle, ECmd.None, ECmd.Run, ECmd.None, ECmd.Done];

        private const int LeftButtonBarMargin = 5;
        /// <summary>
        /// Readonly, but the constructor widens it by 60 on screens wider than 1200 pixels.
        /// </summary>
        private readonly int EditorLeft = 440;
        private const int NumericCmdIdx = 6;

        /// <summary>
        /// The last slot, ExplodeCmdIdx, is swapped between Explode and None by UpdateCmds.
        /// </summary>
        private readonly ECmd[] mBendBarCmds = { ECmd.Add, ECmd.Remove, ECmd.MoveUp, ECmd.MoveDown, ECmd.None };
        private const int ExplodeCmdIdx = 4;

        /// <summary>
        /// Built once, on first use, by TableCmds.
        /// </summary>
        private ECmd[] mTableCmds;

        private readonly Canvas mBendPanel = new();
        private readonly Canvas mPgmEditPanel = new();
        private VerticalToolbar mSettingBar;
        private VerticalToolbar mBendBar;
        private RLabel mEmptyMsg;
        private readonly BendStepEditor mBendEditor;
        private RARotTable mTable;
        /// <summary>
        /// True for a program that has no file yet; it decides the file name, the title, and
        /// whether Done always counts the program as changed.
        /// </summary>
        private readonly bool miNewPgm;
        private readonly PgmDirect mPgm;
        private readonly string mFileName;
        /// <summary>
        /// Snapshot used by Done to detect edits; it is null for new programs, which never reach
        /// the comparison.
        /// </summary>
        private readonly BendProgram mClone;
        private RKVPair mMatlInfo;

        private ScrollViewer mViewer;

        /// <summary>
        /// Number of bend rows in the strip; UpdateDimensions recomputes it from the screen height.
        /// </summary>
        private int mPgmDisplayCnt = 3;
        private readonly BendStatus mStatus;

        private ProfileSim mProfileSim;
        private RProfileSimViewChanger mPanAndZoom;

        /// <summary>
        /// Order matters: AddButtonBar must run before the step editor is sized from the bar's
        /// width, and AddTable must run before ToggleTableMode reads mTable. mStatus is created
        /// last, which is why ToggleProfileDisplayMode checks it for null.
        /// </summary>
        public DirectPgmEditor(PgmDirect pgm, bool iNewPgm = true)
            :base(null, false, false, true, true, false, state: Petrel.EAppState.EditDirect)
        {
            sIt = this;
            Name = ERNames.DirectPgm.ToString();

            mPgm = pgm;
            miNewPgm = iNewPgm;
            // Cloned before any edit, so Done compares against the program as it was opened.
            if (!miNewPgm) mClone = pgm.Clone();

            // A screen 1280 wide gives EditorLeft = 500.
            if (UILib.ScreenSize.Item1 > 1200) EditorLeft += 60;

            AddToolIfNotAvailable();
            string initialDir = System.IO.Path.Combine(RALib.ProgramFolder, "Prog~1.fx");
            // A new program gets the next generated file name in the program folder; an existing
            // one keeps its own file name.
            mFileName = miNewPgm ? RA.GenerateNextFilename(initialDir).fileName : pgm.FileName;

            ButtonBar = true;
            Children.Add(mPgmEditPanel);
            AddButtonBar();

            // Fills the screen to the right of EditorLeft and left of the button bar, and below
            // EditorTop.
            mBendEditor = new BendStepEditor(UILib.ScreenSize.Item1 - EditorLeft - mButtonBar.Width, UILib.ScreenSize.Item2 - EditorTop, this);
            mBendEditor.OnValChanged += OnBendPropertyChanged;

            AddTable();
            // Applies the table mode left over from an earlier editor instance.
            ToggleTableMode();
            // Only in this case are mProfileSim and mPanAndZoom created; otherwise they stay null.
            if (RA.Lite && mPgm.Profile != null)
            {
                AddProfileSim();
                ToggleProfileDisplayMode();
            }

            // Raises the button bar above the table and the profile view, which sit at the default
            // Z index.
            Panel.SetZIndex(mButtonBar, 1);

            AddTitle();
            UpdateEmptyMsg();
            AddLines();
            UpdateMaterialPage();
            UpdateDimensions();
            AddBendUI();
            UpdateBendUI();
            UpdateBendDetails();
            mButtonBar.PWatch(Action);
            HighlightButtonBar();

            mStatus = new BendStatus(this, (double)StatusWidth) { Left = UILib.ScreenSize.Item1 - StatusWidth, Top = 0 };
            Children.Add(mStatus);
            mStatus.BendChanged += OnBendChanged;
        }

        public static DirectPgmEditor It => sIt;

        /// <summary>
        /// The setter only acts when the index changes. It commits pending input, then calls
        /// RefreshUI, which rebinds the step editor to the new bend through UpdateBendUI.
        /// </summary>
        public int CurrentBend
        {
            get => mCurrentBend;

            set
            {
                if (mCurrentBend != value)
                {
                    mCurrentBend = value;
                    Commit();
                    RefreshUI();
                }
            }
        }

        public int BendCnt => mPgm.TotalBendCount;

        public bool IsWarning(int bendno) => false;
        public bool IsInfo(int bendNo) => false;
        public bool IsBendSkipped(int bendno) => false;

        /// <summary>
        /// Display numbers are 1-based: index 0 shows "1".
        /// </summary>
        public string GetDisplayNo(int bendNo) => (bendNo + 1).ToString();

        public string GetErrorMessage(int bendNo) => null;
        public void DrawDisplayNo(DrawingContext dc, int bendNo, Typeface tf, double fontSize, Brush brush, int x, int y)
        {
            
        }

        /// <summary>
        /// Saves to mFileName with no prompt and no validation before the base class handles the
        /// shutdown.
        /// </summary>
        protected override void OnEmergencyShutdown(object o, ERAProp prop)
        {
            Save();
            base.OnEmergencyShutdown(o, prop);
        }

        /// <summary>
        /// mBendBar is null-checked because locked programs never get a bend bar.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            mButtonBar.PUnwatch(Action);
            mSettingBar.PUnwatch(SettingsAction);
            mBendBar?.PUnwatch(BendAction);
            mBendEditor.RemoveEventHandlers();
            mBendEditor.OnValChanged -= OnBendPropertyChanged;
            mStatus.BendChanged -= OnBendChanged;
        }

        private void Action(object o, ERAProp prop) => Action(mButtonBar.ClickedCmd);

        private void SettingsAction(object o, ERAProp prop) => Action(mSettingBar.ClickedCmd);

        private void BendAction(object o, ERAProp prop) => Action(mBendBar.ClickedCmd);

        /// <summary>
        /// The Commit at the top puts values from the table or step editor into mPgm before any
        /// command reads or reorders steps. Nested calls such as Run to Done, Numeric to Forward,
        /// and Bend to UnBend commit again, one call per level.
        /// </summary>
        internal void Action(ECmd cmd)
        {
            Commit();

            PressBrake brake = RUtils.Brake;
            switch (cmd)
            {
                // The new step is a copy of the current bend, or a fresh StepDirect when the
                // program is empty. It is appended at the end, not after the current bend, and
                // becomes the current bend.
                case ECmd.Add:
                    if (!CanAddOrRemoveBend()) break;
                    RemoveProfile();
                    BendStep s = mPgm.Steps.Count == 0 ? new StepDirect(mPgm) : mPgm.Steps[mCurrentBend].Clone();
                    mPgm.Steps.Add(s);
                    UpdateStatusBar();
                    // With 4 steps after the add, the current bend becomes index 3.
                    mCurrentBend = mPgm.Count - 1;
                    BendCountChanged();
                    RefreshUI();
                    break;

                // Entering table mode regenerates the rows through BendCountChanged, so the table
                // matches steps edited in the other view.
                case ECmd.Table:
                    sTableMode = !sTableMode;
                    ToggleTableMode();
                    BendCountChanged();
                    RefreshUI();
                    break;

                case ECmd.EditAll:
                    mTable.EditAllRows = !mTable.EditAllRows;
                    SetModalForTable();
                    break;

                // Acts only when the selected table row is a BendSheet.E property. The prompt
                // shows a non-double value as it is, a valid double without its unit, and an
                // invalid double as blank.
                case ECmd.Copy:
                    object o = mTable.SelectedRow;
                    if (!(o is BendSheet.E)) break;
                    BendSheet.E prop = (BendSheet.E)o;

                    string copyPrompt = ECEnumExtensions.X($"Copy # to all rows?", prop.X());
                    o = mTable.SelectedValue;
                    if (o != null)
                    {
                        if (o is double)
                        {
                            double dVal = (double)o;
                            if (dVal.IsValidNumber())
                                copyPrompt = ECEnumExtensions.X($"Copy #=# to all rows?", prop.X(), dVal.ToSWithoutUnit());
                            else copyPrompt = ECEnumExtensions.X($"Copy # (blank) to all rows?", prop.X());
                        }
                        else
                            copyPrompt = ECEnumExtensions.X($"Copy #=# to all rows?", prop.X(), o.X());
                    }

                    // Answering no leaves every row unchanged.
                    if (!PromptBox.AskYesNo(this, copyPrompt)) break;
                    mTable.CopySelectedRowToAll();
                    break;

                case ECmd.Corrections:
                    if (mPgm.Count == 0) break;
                    new GeneralAdjust(this, mPgm[mCurrentBend], this).ShowDialog();
                    RefreshUI();
                    break;

                case ECmd.Run:
                    if (mPgm.Count == 0) break;
                    // Cleared first so that a true left by an earlier Done cannot block this run.
                    mDoneKeptOpen = false;
                    Action(ECmd.Done);
                    // For a new program, Run goes on only if Done saved it. An existing program
                    // already has a file under mFileName, so it runs even without a save, unless
                    // Done kept the editor open.
                    if (mDoneKeptOpen || (DialogResult != true && miNewPgm)) break;
                    // Runs the file on disk under mFileName, not the in-memory program.
                    RA.MainWin.CheckAndRun(mFileName);
                    break;

                // An empty program closes with no prompt and no save. Declining the save prompt
                // also closes, leaving DialogResult unset.
                case ECmd.Done:
                    if (mPgm.Count != 0)
                    {
                        // A new program always counts as changed; an existing one is compared with
                        // mClone.
                        bool changed = miNewPgm || !RA.SameAs(mPgm, mClone, null);
                        if (changed && PromptBox.AskYesNo(this, ECEnumExtensions.X(E.SaveProgram), false))
                        {
                            // Validate returns -1 when there is no error, otherwise a bend index.
                            // For example, 2 moves CurrentBend to 2 (which commits and redraws),
                            // focuses the error and keeps the dialog open. Answering yes to the
                            // error prompt saves anyway.
                            int errNo = BendStepEditor.Validate(mPgm, CurrentBend);
                            if (errNo != -1 && !PromptBox.AskYesNo(this, ECEnumExtensions.X(E.ErrorInProgramSave), false))
                            {
                                CurrentBend = errNo;
                                mBendEditor.FocusError();
                                mDoneKeptOpen = true;
                                break;
                            }
                            Save();
                            // Run reads this to tell whether a new program was saved.
                            DialogResult = true;
                        }
                    }
                    // Reached on every path except the one that keeps the editor open to fix an
                    // error.
                    Close();
                    break;

                // The cycle can only be edited when the program is not locked; the highlight is
                // refreshed afterwards because cycle adjustments may have changed.
                case ECmd.EditCycle:
                    if (mPgm.Count == 0) break;
                    new BendTimeline(mPgm[mCurrentBend], this, false, !mPgm.IsLocked).ShowDialog();
                    HighlightButtonBar();
                    break;

                // The step is removed and reinserted one index lower, and the current bend follows
                // it: moving index 2 leaves it at 1 with mCurrentBend = 1. MoveDown mirrors this
                // one index higher.
                case ECmd.MoveUp:
                    if (mCurrentBend <= 0 || mPgm.Count <= 1) break;
                    BendStep step = mPgm[mCurrentBend];
                    mPgm.Steps.RemoveAt(mCurrentBend);
                    mPgm.Steps.Insert(--mCurrentBend, step);
                    RefreshUI();
                    SeqChanged(-1, true);
                    break;

                case ECmd.MoveDown:
                    if (mCurrentBend >= mPgm.Count - 1 || mPgm.Count <= 1) break;
                    step = mPgm[mCurrentBend];
                    mPgm.Steps.RemoveAt(mCurrentBend);
                    mPgm.Steps.Insert(++mCurrentBend, step);
                    RefreshUI();
                    SeqChanged(-1, true);
                    break;

                case ECmd.PrevBend:
                case ECmd.NextBend:
                    if (mPgm.Count < 1) break;
                    // Adding Count before the modulo keeps the index non-negative and wraps both
                    // ways. With 4 bends, PrevBend from 0 gives (0 - 1 + 4) % 4 = 3, and NextBend
                    // from 3 gives (3 + 1 + 4) % 4 = 0.
                    mCurrentBend = (mCurrentBend + (cmd == ECmd.NextBend ? 1 : -1) + mPgm.Count) % mPgm.Count;
                    RefreshUI();
                    break;

                case ECmd.Remove:
                    // The last remaining step can never be removed.
                    if (mPgm.Count <= 1 || !CanAddOrRemoveBend()) break;
                    RemoveProfile();
                    mPgm.Steps.RemoveAt(mCurrentBend);
                    // Removing the last of 3 steps at index 2 leaves 2 steps, so the current bend
                    // drops to 1.
                    if (mCurrentBend >= mPgm.Count) mCurrentBend--;
                    UpdateStatusBar();
                    BendCountChanged();
                    RefreshUI();
                    break;

                case ECmd.Settings:
                    // Captured before the settings page runs. A changed thickness drops the
                    // profile entirely; otherwise the simulation cache is cleared and redrawn.
                    double thickness = mPgm.Thickness;
                    (bool changes, bool rTgrChanges, bool errorResolving, bool xTgrChanges) = RA.RunSettingsPage(this, mPgm);
                    if (!changes) break;
                    if (!mPgm.Thickness.EQ(thickness)) RemoveProfile();
                    else if (mProfileSim != null) { mProfileSim.ClearCache(); mProfileSim.Refresh(); }

                    // Which columns are refreshed depends on whether the brake moves those axes
                    // together: one combined column or the separate pair.
                    if (rTgrChanges && IsInTableMode)
                    {
                        if (brake.RTogether) mTable.RefreshAllRows(BendSheet.E.Z);
                        else mTable.RefreshAllRows([BendSheet.E.Z1, BendSheet.E.Z2]);
                    }

                    if (xTgrChanges && IsInTableMode)
                    {
                        if (brake.XTogether) mTable.RefreshAllRows(BendSheet.E.Y);
                        else mTable.RefreshAllRows([BendSheet.E.Y1, BendSheet.E.Y2]);
                    }

                    if (rTgrChanges || xTgrChanges || errorResolving) RefreshUI();
                    // The material panel is rebuilt because it reads the material, punch and die
                    // that the settings page may have changed.
                    mPgm.MountDirty();
                    UpdateMaterialPage();
                    break;

                case ECmd.Jog:
                    if (mPgm.Count <= 0) break;
                    // In table mode the current bend's row is refreshed after jogging, then the
                    // view is redrawn.
                    AxisJogPanel.Run(this, mPgm[mCurrentBend]);
                    UpdateCurrentBend();
                    RefreshUI();
                    break;

                case ECmd.Numeric:
                    if (!RA.Lite) break;
                    sProfileSim = !sProfileSim;
                    // Ends a running sequence before the view switches.
                    if (mInSeq) Action(ECmd.Forward);   // Same as 'stop sequence'
                    ToggleProfileDisplayMode();
                    RefreshUI();
                    break;

                case ECmd.UnBend:
                case ECmd.Bend:
                    if (mInSeq) break;
                    bool unbend = cmd == ECmd.UnBend;
                    // Pressing the mode that is already active forces a redraw: the call switches
                    // to the opposite mode, resyncs the simulation's bend, then switches back. For
                    // example, with sUnBend true, UnBend calls Bend (sets false), then UnBend
                    // (sets true).
                    if (sUnBend == unbend)
                    {
                        Action(cmd == ECmd.UnBend ? ECmd.Bend : ECmd.UnBend);
                        OnBendChanged(mCurrentBend);
                        Action(unbend ? ECmd.UnBend : ECmd.Bend);
                    }
                    else
                    { 
                        sUnBend = unbend;
                        mProfileSim.IsFlat = sUnBend;
                        SetModalForProfileDisplay();
                    }
                    break;

                case ECmd.Forward:
                    // The status bar is hidden while the sequence runs and shown again when it
                    // stops.
                    mInSeq = !mInSeq;
                    if (mInSeq)
                    {
                        mStatus.Visibility = Visibility.Hidden;
                        mProfileSim.SeqStarted();
                    }
                    else
                    {
                        mStatus.Visibility = Visibility.Visible;
                        mProfileSim.SeqFinished();
                    }
                    SetModalForProfileDisplay();
                    break;

                // Switches to the flat view first, flips the current step, then has the simulation
                // rebuild with its cache cleared.
                case ECmd.FlipPart:
                    if (mInSeq) break;
                    if (!sUnBend) Action(ECmd.UnBend);
                    BendStep bend = mPgm[mCurrentBend];
                    bend.IsFlipped = !bend.IsFlipped;
                    SeqChanged(mCurrentBend, true);
                    break;

                case ECmd.AutoPlace:
                    if (!mInSeq)
                    {
                        if (!sUnBend) Action(ECmd.UnBend);
                        // Same as FlipPart without the flip, and the simulation keeps its cache.
                        SeqChanged(mCurrentBend, false);
                    }
                    break;

                // Splits a step with more than one bump into that many single-bump steps in place.
                // It refuses when X1 minus FlatWidth falls below the X1 axis minimum (X2 is also
                // checked when the X axes move independently), with a 1e-6 tolerance. For example,
                // X1 = 50 and FlatWidth = 30 give 20, which is refused if the minimum is 25.
                case ECmd.Explode:
                    if (mPgm.Steps.Count == 0 || mPgm.Steps[mCurrentBend].BumpSteps <= 1) break;
                    BendStep src = mPgm.Steps[mCurrentBend];
                    int bend0 = mCurrentBend;

                    bool minWarning = (src.X1 - src.FlatWidth) < brake.X1.MinPos - 1e-6;
                    if (!brake.XTogether) minWarning |= (src.X2 - src.FlatWidth) < brake.X2.MinPos - 1e-6;
                    if (minWarning)
                    {
                        Toast.Error(ECEnumExtensions.X(E.TooSmallFlatwidth));
                        break;
                    }

                    // The clone is taken before the source step is removed, so MakeBend reads bump
                    // geometry from the unchanged program, where bend0 still points at the source.
                    MBendPgm clone = new(mPgm.Clone());
                    mPgm.Steps.RemoveAt(mCurrentBend);
                    // Bump 0 takes the original index. A source at index 2 with 3 bumps fills
                    // indices 2, 3 and 4, and the current bend stays at 2.
                    for (int bump = 0; bump < src.BumpSteps; bump++)
                        mPgm.Steps.Insert(mCurrentBend + bump, MakeBend(clone, src, bend0, bump));
                    BendCountChanged();
                    RefreshUI();
                    break;
            }
        }

        /// <summary>
        /// Only lite mode with a profile asks for confirmation, because adding or removing a bend
        /// drops the profile; otherwise it returns true.
        /// </summary>
        private bool CanAddOrRemoveBend()
        {
            if (!RA.Lite || mPgm.Profile == null) return true;
            return PromptBox.AskYesNo(this, ECEnumExtensions.X(E.ProfileChangeWarning));
        }

        /// <summary>
        /// Leaves the simulation view first if it is shown, then drops the profile and blanks the
        /// Numeric slot so the simulation is no longer offered. IsProfileAvailable turns false
        /// afterwards, so SeqChanged does nothing.
        /// </summary>
        private void RemoveProfile()
        {
            if (!RA.Lite || mPgm.Profile == null) return;
            if (sProfileSim) Action(ECmd.Numeric);
            mPgm.RemoveProfile();
            mEditCmds[NumericCmdIdx] = ECmd.None;
            mButtonBar.Cmds = mEditCmds;
        }

        private void SeqChanged(int bendNo, bool clearCache)
        {
            if (IsProfileAvailable) mProfileSim.SeqChanged(bendNo, clearCache);
        }

        private void UpdateStatusBar() => mStatus.UpdateCurrentBendStatus();

        /// <summary>
        /// mButtonBar comes from the base class. It is loaded with the edit and table commands
        /// together, and its width at that point is recorded as MinWidth, from which AddTable sizes
        /// the table.
        /// </summary>
        private void AddButtonBar()
        {
            mButtonBar.AvailableHeight = UILib.ScreenSize.Item2 - 40;
            mButtonBar.Top = 60;
            mButtonBar.Splits = [3, 8];
            mButtonBar.Cmds = mEditCmds.Concat(TableCmds).ToArray();
            mButtonBar.MinWidth = mButtonBar.Width;

            mSettingBar = new VerticalToolbar { Cmds = [ECmd.Settings] };
            Panel.SetZIndex(mSettingBar, 1);
            mPgmEditPanel.Children.Add(mSettingBar);
            mSettingBar.PWatch(SettingsAction);
            mSettingBar.Top = EditorTop - 2;
            mSettingBar.Left = EditorLeft - mSettingBar.Width - LeftButtonBarMargin;

            // A locked program gets no bend bar; mBendBar stays null, and UpdateCmds and OnClosed
            // check for that.
            if (!mPgm.IsLocked)
            {
                mPgmEditPanel.Children.Add(mBendBar = new VerticalToolbar()
                {
                    Cmds = mBendBarCmds,
                    Name = ERNames.EditProgram.ToString(),
                    IsSeparatorReq = false
                });
                mBendBar.PWatch(BendAction);
                mBendBar.Left = EditorLeft - mBendBar.Width - LeftButtonBarMargin;
                mBendBar.Top = 400;
            }
        }

        /// <summary>
        /// Without table editing mTable stays null, which ToggleTableMode and RefreshUI check. The
        /// table is editable only when the program is not locked.
        /// </summary>
        private void AddTable()
        {
            if (!Parameters.AllowTableEditing) return;
            mTable = new RARotTable(new BendSheet(mPgm), !mPgm.IsLocked)
            {
                Width = UILib.ScreenSize.Item1 - mButtonBar.MinWidth - 30,
                Height = UILib.ScreenSize.Item2 - 60 - 10
            }.SetLeft(10).SetTop(60);
            Children.Add(mTable);
        }

        private void AddLines()
        {
            RLine leftLine = new(new Point(EditorLeft, EditorTop - 2), new Point(EditorLeft, (UILib.ScreenSize.Item2 - 18d).Round(2)), RPens.DarkDot, true);
            RLine bottomLine = new(new Point(40, BottomLineTop), new Point(EditorLeft, BottomLineTop), RPens.DarkDot, true);
            mPgmEditPanel.Children.Add(leftLine);
            mPgmEditPanel.Children.Add(bottomLine);
        }

        /// <summary>
        /// A non-blank result is a message. The mount is then marked dirty, and the message is
        /// shown only for an existing program.
        /// </summary>
        private void AddToolIfNotAvailable()
        {
            string validationResult = mPgm.MtlSettings.ValidateAndChangeToolData(true);
            if (validationResult.IsBlank()) return;
            mPgm.MountDirty();
            if (miNewPgm) return;
            PromptBox.Alert(RA.MainWin, validationResult);
        }

        /// <summary>
        /// Rebuilt from scratch on each call, using the first step's tools, or a temporary
        /// StepDirect when there are no steps.
        /// </summary>
        private void UpdateMaterialPage()
        {
            mPgmEditPanel.Children.Remove(mViewer);
            BendStep tStep = mPgm.Steps.Count == 0 ? new StepDirect(mPgm) : mPgm.Steps[0];

            KeyValuePair<string, string>[] lines =
            [
                new KeyValuePair<string, string>(ECEnumExtensions.X(E.Material), mPgm.MatlName),
                new KeyValuePair<string, string>(ECEnumExtensions.X(E.Punch), tStep.Punch.Name),
                new KeyValuePair<string, string>(ECEnumExtensions.X(E.Die), tStep.Die.Name),
                new KeyValuePair<string, string>(ECEnumExtensions.X(E.Tonnage), Math.Round(tStep.Punch.Angle, 2).ToSWithUnit(-1, EMeasure.Angle)),
                new KeyValuePair<string, string>(ECEnumExtensions.X(E.VWidth), tStep.Die.VWidth.ToSWithUnit(-1, EMeasure.Length)),
                new KeyValuePair<string, string>(ECEnumExtensions.X(E.Radius), tStep.Die.Radius.ToSWithUnit(-1, EMeasure.Length))
            ];
            mMatlInfo = new RKVPair(lines, double.NaN, 120, null, null, 17, 18, RBrushes.HighlightValueText, null, 2);
            mMatlInfo.Name = ERNames.MaterialInfo.ToString();

            mViewer = UI.MakeScrollViewer(mMatlInfo, panningMode: PanningMode.HorizontalFirst);

            // With EditorLeft 440 and a settings bar 60 wide, w = 440 - 60 - 5 - 30 = 345. Content
            // wider than that gets w = 365 and is drawn from left = 10.
            double w = EditorLeft - mSettingBar.Width - LeftButtonBarMargin - 30;
            double left = 30;
            if (mMatlInfo.Width > w)
            {
                double half = w + 20; // Take half of the 20 px space.
                left = 10;
                w = half;
            }

            mViewer.Width = w;
            Canvas.SetTop(mViewer, 70); Canvas.SetLeft(mViewer, left);
            // When the content overflows, the right end is shown.
            mViewer.ScrollToRightEnd();
            mPgmEditPanel.Children.Add(mViewer);
        }

        private void AddTitle()
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(mFileName);
            string title = ECEnumExtensions.X(miNewPgm ? E.NewSingleBendProgram : E.EditSingleBendProgram) + "  •  " +
                            ECEnumExtensions.X(E.Epa5pro) + "  •  " + name;
            Caption = title;
        }

        /// <summary>
        /// The table scroll is queued through UILib.DoAfter instead of running inline.
        /// </summary>
        private void RefreshUI()
        {
            UpdateEmptyMsg();
            UpdateBendUI();
            UpdateBendDetails();
            HighlightButtonBar();
            mStatus.UpdateCurrentBendStatus();
            if (mTable != null) UILib.DoAfter(0, () => mTable.ScrollTo(mCurrentBend));
            UpdateCmds();
        }

        private void Save() => mPgm.Save(mFileName);

        /// <summary>
        /// The old label is removed first, so repeated calls never stack labels. In table mode the
        /// label is centred on the area left of the button bar; otherwise it is centred between
        /// EditorLeft and the button bar.
        /// </summary>
        private void UpdateEmptyMsg()
        {
            Children.Remove(mEmptyMsg);
            if (mPgm.Count != 0) return;

            if (IsInTableMode)
            {
                mEmptyMsg = new RLabel(ECEnumExtensions.X(E.NoBend));
                mEmptyMsg.Left = (UILib.ScreenSize.Item1 - mButtonBar.Width - mEmptyMsg.Width) / 2;
                mEmptyMsg.Top = UILib.ScreenSize.Item2 / 2 - mEmptyMsg.Height / 2;
            }
            else
            {
                mEmptyMsg = new RLabel(ECEnumExtensions.X(E.ClickPlus)) { Top = 340 };
                mEmptyMsg.Left = EditorLeft + (mButtonBar.Left - EditorLeft) / 2 - mEmptyMsg.Width / 2;
            }
            Children.Add(mEmptyMsg);
        }

        private void HighlightButtonBar()
        {
            // Between fails for an empty program, so nothing is indexed.
            if (!mCurrentBend.Between(0, mPgm.Count - 1)) return;
            BendStep step = mPgm[mCurrentBend];
            mButtonBar.Highlight(ECmd.EditCycle, step.HasCycleAdjustments);
            mButtonBar.Highlight(ECmd.Corrections, step.HasCorrections);
        }

        /// <summary>
        /// The step editor is added the first time steps exist, and is not removed again when the
        /// program becomes empty.
        /// </summary>
        private void UpdateBendUI()
        {
            if (mPgm.Count > 0)
            {
                if (!mPgmEditPanel.Children.Contains(mBendEditor)) mPgmEditPanel.Children.Add(mBendEditor);
                mBendEditor.Step = mPgm[mCurrentBend];
            }
        }

        private void AddBendUI()
        {
            mPgmEditPanel.Children.Add(mBendPanel);
            if (mPgm.Count > 0)
                mPgmEditPanel.Children.Add(mBendEditor);
        }

        /// <summary>
        /// With integer division, a screen 1080 high gives height = 1080 - 380 - 18 = 682, a count
        /// of (682 - 70) / 100 = 6 rows of 100 pixels, and a top margin of (682 - 600) / 2 = 41, so
        /// the strip starts at y = 421.
        /// </summary>
        private void UpdateDimensions()
        {
            Canvas.SetLeft(mBendPanel, 40);
            int height = UILib.ScreenSize.Item2 - BottomLineTop - 18;
            mPgmDisplayCnt = (height - 70) / 100;
            int remainingTopBottomAlignment = (height - mPgmDisplayCnt * 100) / 2;
            Canvas.SetTop(mBendPanel, BottomLineTop + remainingTopBottomAlignment);
            mBendEditor.Left = EditorLeft;
            mBendEditor.Top = EditorTop;
        }

        /// <summary>
        /// The window is centred on the current bend. With 6 rows it shows the bends from current -
        /// 3 to current + 2; indices outside the program leave their rows blank.
        /// </summary>
        private void UpdateBendDetails()
        {
            mBendPanel.Children.Clear();
            for (int i = 0; i < mPgmDisplayCnt; i++)
            {
                int bendNo = mCurrentBend + i - mPgmDisplayCnt / 2;
                if (bendNo < 0 || bendNo >= mPgm.Count) continue;

                BendStep step = mPgm[bendNo];

                KeyValuePair<string, string>[] lines =
                [
                    new KeyValuePair<string, string>(ECEnumExtensions.X(E.BumpAngle), step.DirectY ? "-" : step.Angle.ToSWithUnit(2, EMeasure.Angle)),
                    new KeyValuePair<string, string>(ECEnumExtensions.X(E.BendLength), step.BendLength.ToSWithUnit(-1, EMeasure.Length))
                ];

                Brush angleColor = Brushes.Gray;
                Brush dataColor = Brushes.Gray;
                Brush numberColor = Brushes.Gray;
                // Only the current bend is drawn in highlight colours; the others are grey.
                if (bendNo == mCurrentBend)
                {
                    angleColor = RBrushes.HighlightText;
                    dataColor = numberColor = RBrushes.Text;
                }

                RKVPair bendLine = new(lines, double.NaN, double.NaN, null, null, 19, 19, angleColor, dataColor, 2)
                {
                    Left = 70,
                    Top = 100 * i - 7,
                    BottomGap = 20,
                    Name = ERNames.BendDetails.ToString()
                };
                mBendPanel.Children.Add(bendLine);

                mBendPanel.Children.Add(new RLabel((bendNo + 1).ToString(), double.NaN, double.NaN, null, 43, TextAlignment.Right, numberColor)
                {
                    Left = 5,
                    Top = 100 * i + 5
                });
            }

            int bendCnt = mPgm.Count;
            // Exactly one step uses the NoAdjustments text; any other count, including 0, is
            // formatted into AdjustmentsCnt.
            string countStr = bendCnt == 1 ? ECEnumExtensions.X(E.NoAdjustments) : string.Format(ECEnumExtensions.X(E.AdjustmentsCnt), bendCnt);
            // The offset is taken from the panel's own top, so the line lands about 55 pixels
            // above the bottom of the screen.
            RLabel statusLine = new(countStr, double.NaN, double.NaN, null, 19) { Left = -7, Top = UILib.ScreenSize.Item2 - Canvas.GetTop(mBendPanel) - 55 };
            mBendPanel.Children.Add(statusLine);

            UpdateCmds();
        }

        private void OnBendPropertyChanged(BendSheet.E prop, object o)
        {
            // Only a StepCount change refreshes the bend bar, since the bar offers Explode based
            // on the bump count.
            if (prop == BendSheet.E.StepCount) UpdateCmds();
        }

        #region DIRECT STEP TABLE 

        private static bool IsInTableMode => sTableMode && Parameters.AllowTableEditing;

        /// <summary>
        /// The table is regenerated only while it is shown.
        /// </summary>
        private void BendCountChanged()
        {
            if (IsInTableMode) mTable.Regenerate();
        }

        private void UpdateCurrentBend()
        {
            if (IsInTableMode) mTable.RefreshValues(mCurrentBend);
        }

        /// <summary>
        /// Swaps which panel is visible and replaces the button bar's commands with the matching
        /// set.
        /// </summary>
        private void ToggleTableMode()
        {
            if (IsInTableMode)
            {
                mPgmEditPanel.Visibility = Visibility.Hidden;
                mTable.Visibility = Visibility.Visible;
                mButtonBar.Cmds = TableCmds;
                mButtonBar.Highlight(ECmd.Table, true);
                SetModalForTable();
            }
            else
            {
                mPgmEditPanel.Visibility = Visibility.Visible;
                if (mTable != null) mTable.Visibility = Visibility.Hidden;
                mButtonBar.Cmds = mEditCmds;
                mButtonBar.Highlight(ECmd.Table, false);
            }
        }

        private void SetModalForTable()
        {
            if (mTable.EditAllRows) mButtonBar.SetModal(ECmd.EditAll);
            else mButtonBar.ClearModal(ECmd.EditAll);
        }

        /// <summary>
        /// Pushes pending input from whichever view is visible into mPgm.
        /// </summary>
        private void Commit()
        {
            if (IsInTableMode) mTable.Commit();
            else mBendEditor.Commit();
        }

#endregion   

        #region PROFILE_SIM

        /// <summary>
        /// Turns false once RemoveProfile has dropped the profile.
        /// </summary>
        public bool IsProfileAvailable => RA.Lite && (mPgm.Profile != null);

        /// <summary>
        /// The view is inset by its Left margin on both sides.
        /// </summary>
        private void AddProfileSim()
        {
            if (!IsProfileAvailable) return;
            Children.Add(mProfileSim = new ProfileSim(mPgm) { Left = 60, Top = 60 });
            mProfileSim.Width = Width - mProfileSim.Left - mProfileSim.Left;
            mProfileSim.Height = Height - mProfileSim.Top;
            Children.Add(mPanAndZoom = new RProfileSimViewChanger(mProfileSim, true) { Left = 3, Top = 200 });
        }

        /// <summary>
        /// The simulation view gets its own command set. Leaving it restores mEditCmds with Numeric
        /// back in its slot. mStatus is null-checked because the constructor calls this method
        /// before creating the status bar.
        /// </summary>
        private void ToggleProfileDisplayMode()
        {
            if (sProfileSim)
            {
                mPgmEditPanel.Visibility = Visibility.Hidden;
                mButtonBar.Cmds = [ECmd.UnBend, ECmd.Bend, ECmd.FlipPart, ECmd.AutoPlace, ECmd.Forward, ECmd.Numeric, ECmd.Settings, ECmd.None, ECmd.Done];
                mButtonBar.Highlight(ECmd.Numeric, false);
                mProfileSim.Visibility = Visibility.Visible;
                mPanAndZoom.Visibility = Visibility.Visible;
                SetModalForProfileDisplay();
                mProfileSim.IsFlat = sUnBend;
                mProfileSim.BendNo = mCurrentBend;
                // The zoom is queued through UILib.DoAfter, not run at once.
                UILib.DoAfter(0, mProfileSim.ZoomExtends);
            }
            else
            {
                mPgmEditPanel.Visibility = Visibility.Visible;
                mEditCmds[NumericCmdIdx] = ECmd.Numeric;
                mButtonBar.Cmds = mEditCmds;
                mPanAndZoom.Visibility = Visibility.Hidden;
                mProfileSim.Visibility = Visibility.Hidden;
                if (mStatus != null) mStatus.Visibility = Visibility.Visible;
                mButtonBar.Highlight(ECmd.Numeric, true);
            }
        }

        /// <summary>
        /// Forward is modal while a sequence runs, and exactly one of UnBend and Bend is modal, as
        /// sUnBend says.
        /// </summary>
        private void SetModalForProfileDisplay()
        {
            if (mInSeq) mButtonBar.SetModal(ECmd.Forward);
            else mButtonBar.ClearModal(ECmd.Forward);

            if (sUnBend)
            {
                mButtonBar.SetModal(ECmd.UnBend);
                mButtonBar.ClearModal(ECmd.Bend);
            }
            else
            {
                mButtonBar.SetModal(ECmd.Bend);
                mButtonBar.ClearModal(ECmd.UnBend);
            }
        }

        #endregion

        /// <summary>
        /// Raised by the status bar. Only the simulation and the bend bar follow it; mCurrentBend
        /// is not changed here.
        /// </summary>
        private void OnBendChanged(int bendNo)
        {
            if (mProfileSim != null) mProfileSim.BendNo = bendNo;
            UpdateCmds();
        }

        private void UpdateCmds()
        {
            // Skipped in table mode, for an empty program, and when there is no bend bar because
            // the program is locked.
            if (IsInTableMode || mPgm.Count < 1 || mBendBar == null) return;
            mBendBarCmds[ExplodeCmdIdx] = mPgm[mCurrentBend].BumpSteps > 1 ? ECmd.Explode : ECmd.None;
            mBendBar.Cmds = mBendBarCmds;
        }

        /// <summary>
        /// Built on first use: empty without table editing, and with the Add and Remove slots
        /// blanked for a locked program.
        /// </summary>
        private ECmd[] TableCmds
        {
            get
            {
                if (mTableCmds != null) return mTableCmds;

                if (!Parameters.AllowTableEditing) mTableCmds = [];
                else
                {
                    mTableCmds = [ECmd.Add, ECmd.Remove, ECmd.Table, ECmd.Jog, ECmd.EditAll, ECmd.Copy, ECmd.None, ECmd.Run, ECmd.Settings, ECmd.Done];
                    if (mPgm.IsLocked) mTableCmds[0] = mTableCmds[1] = ECmd.None;
                }

                return mTableCmds;
            }
        }

        /// <summary>
        /// Copies the source step, takes the angle, X1 and X2 of this bump from pgm, sets BumpSteps
        /// to 1, and moves FlangeHeight by the same amount X1 moved. For example, a source X1 of
        /// 100 and a bump X1 of 92 lower FlangeHeight by 8.
        /// </summary>
        internal static BendStep MakeBend(MBendPgm pgm, BendStep source, int bendNo, int bumpNo)
        {
            BendStep clone = source.Clone();
            MBendStep mStep = pgm.GetBendStep(bendNo, bumpNo, 1, true);
            double liftInflate = mStep.X1 - clone.X1;
            clone.Angle = mStep.Angle;
            clone.X1 = mStep.X1;
            clone.X2 = mStep.X2;
            clone.BumpSteps = 1;
            clone.FlangeHeight += liftInflate;
            return clone;
        }
    }
}
