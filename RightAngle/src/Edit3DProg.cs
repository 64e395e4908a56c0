/*
 * Runs the full-screen editor for a 3D bend program: the static Run entry point checks that the
 * program matches this machine, builds the dialog, and its result is true only when the user saves
 * on close. The constructor loads the part and its bend technology, then lays out a title and
 * status strip, a tab strip choosing the mode, a vertical command bar and the 3D view. Every
 * button click goes through Action, which changes the shared program, its BendOp for the current
 * bend, or the BendTech, then refreshes the cached per-bend error strings and status. Tab changes
 * rebuild the command bar from per-mode tables, and selection in the 3D view is filtered by mode
 * in SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using Flux.API;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace RightAngle
{
    class Edit3DProg : RDialog, IBendInfo, IBendNavigator
    {
        /// <summary>
        /// Tab order: the int value of each mode is used as the tab index in OnTabChanged and the
        /// constructor, so the first five must stay in the order of the five tab labels.
        /// </summary>
        enum EMode { Sequence, Gauges, Tooling, Simulation, More, Custom }

        /// <summary>
        /// Set by the constructor; cleared in OnClosed, or by Run when construction throws.
        /// </summary>
        static Edit3DProg sIt; public static Edit3DProg It => sIt;

        #region display error messages

        /// <summary>
        /// Pairs each status flag with its message text. ComputeErrorString tests every key against
        /// a bend's status, so one bend can collect several messages.
        /// </summary>
        static readonly Dictionary<EBStatus, string> sErrorMsgPair = new Dictionary<EBStatus, string>()
        {
            { EBStatus.enErrConflictPunchOrDie,                             StringExtensions.X(246) },
            { EBStatus.enErrSetBack,                                     StringExtensions.X(247) },
            { EBStatus.enErrFrontClearance,                              StringExtensions.X(248) },
            { EBStatus.enErrScrapTooSmall,                               StringExtensions.X(249) },
            { EBStatus.enErrScrapInterference,                           StringExtensions.X(250) },
            { EBStatus.enErrSegmentPiercing,                             StringExtensions.X(251) },
            { EBStatus.enErrSetbackCenter,                               StringExtensions.X(252) },
            { EBStatus.enErrFrontHeightExceedsFrame,                     StringExtensions.X(253) },
            { EBStatus.enErrRearHeightExceedsFrame,                      StringExtensions.X(254) },
            { EBStatus.enErrRearHeightExceedsMaxOpening,                 StringExtensions.X(255) },
            { EBStatus.enErrTopImpossible,                               StringExtensions.X(256) },
            { EBStatus.enErrPlaceImpossible,                             StringExtensions.X(257) },
            { EBStatus.enErrPunchDeselected,                             StringExtensions.X(258) },
            { EBStatus.enErrBackgaugeImpossible,                         StringExtensions.X(259) },
            { EBStatus.enErrBackgaugeRange,                              StringExtensions.X(260) },
            { EBStatus.enErrOverbend,                                    StringExtensions.X(261) },
            { EBStatus.enErrRearTooling,                                 StringExtensions.X(262) },
            { EBStatus.enErrUnderbend,                                   StringExtensions.X(263) },
            { EBStatus.enErrSpringback,                                  StringExtensions.X(264) },
            { EBStatus.enErrLowCrowning,                                 StringExtensions.X(265) },
            { EBStatus.enErrZBendOverPunch,                              StringExtensions.X(266) },
            { EBStatus.enErrZBendConflict,                               StringExtensions.X(267) },
            { EBStatus.enErrTonnageExceeded,                             StringExtensions.X(268) },
            { EBStatus.enErrClampingTonnageExceeded,                     StringExtensions.X(269) },
            { EBStatus.enErrRearRightHeightExceedsFrame,                 StringExtensions.X(270) },
            { EBStatus.enErrRearLeftHeightExceedsFrame,                  StringExtensions.X(271) },
            { EBStatus.enErrRearGripTonnageExceeded,                     StringExtensions.X(272) },
            { EBStatus.enErrGripTonnageExceeded,                         StringExtensions.X(273) },
            { EBStatus.enErrRearGripOnSetback,                           StringExtensions.X(274) },
            { EBStatus.enErrGripOnSetback,                               StringExtensions.X(275) },
            { EBStatus.enErrBackGaugeInterference,                       StringExtensions.X(276) },
            { EBStatus.enErrRearBackGaugeInterference,                   StringExtensions.X(277) },
            { EBStatus.enErrTopStackTooSlender,                          StringExtensions.X(278) },
            { EBStatus.enErrBottomStackTooSlender,                       StringExtensions.X(279) },
            { EBStatus.enErrRearFrontClearance,                          StringExtensions.X(280) },
            { EBStatus.enErrRearSetBack,                                 StringExtensions.X(281) },
            { EBStatus.enErrBendDegrees,                                 StringExtensions.X(529) },
        };

        /// <summary>
        /// Cache of one joined message per bend, indexed by bend number. Null means stale; it is
        /// rebuilt on the next read.
        /// </summary>
        string[] mError;
        StringBuilder mStringBldr;

        /// <summary>
        /// Bends are shown one-based: bend 0 is displayed as "1".
        /// </summary>
        public string GetDisplayNo(int bendNo) => (bendNo + 1).ToString();
        public void DrawDisplayNo(DrawingContext dc, int bendNo, Typeface tf, double fontSize, Brush brush, int x, int y) { }
        public bool IsBendSkipped(int bendNo) => mPgm[bendNo].Op.IsSkipped;

        public void RecomputeErrorMessages() => mError = null;
        /// <summary>
        /// A bend counts as a warning only when it has no errors and at least one warning.
        /// </summary>
        public bool IsWarning(int bendNo) => mPgm[bendNo].Op.ErrorCount == 0 && mPgm[bendNo].Op.WarningCount > 0;
        public bool IsInfo(int bendNo) => false;
        /// <summary>
        /// Builds the cache lazily when it has been cleared by RecomputeErrorMessages.
        /// </summary>
        public string GetErrorMessage(int bendNo) { if (mError == null) ComputeErrorString(); return mError[bendNo]; }

        /// <summary>
        /// Builds the message for each bend from its status flags and returns the cached array when
        /// it is still valid. Example: flags for messages A and B give "|A|B", then dropping the
        /// first separator gives "A|B", and replacing separators gives "A • B". A bend with no
        /// flags gets an empty string.
        /// </summary>
        public string[] ComputeErrorString()
        {
            if (mError != null) return mError;

            mStringBldr = new StringBuilder();
            mError = new string[BendCnt];
            for (int i = 0; i < BendCnt; i++)
            {
                mStringBldr.Clear();
                EBStatus status = mPgm[i].State;
                sErrorMsgPair.ForEach(m =>
                {
                    // Each message is written with a leading separator so no check for the first
                    // item is needed; the extra one is removed below.
                    if (status.HasFlag(m.Key)) mStringBldr.Append('|').Append(m.Value);
                });
                if (mStringBldr.Length > 1)
                {
                    mStringBldr.Remove(0, 1);
                    mStringBldr.Replace("|", " • ");
                }
                mError[i] = mStringBldr.ToString();
            }
            return mError;
        }
        #endregion

        /// <summary>
        /// Ten bar slots per mode; None leaves a slot empty. Slots 3 and 4 of the Sequence array
        /// are overwritten in place by UpdateToolBar, so the stored array keeps the last choice.
        /// </summary>
        readonly Dictionary<EMode, ECmd[]> mCmds = new Dictionary<EMode, ECmd[]>(5)
        {
            [EMode.Sequence] = new[] { ECmd.Forward, ECmd.Backward, ECmd.SkipBend, ECmd.PreBend, ECmd.Group, ECmd.None, ECmd.Recompute, ECmd.Run, ECmd.Display, ECmd.Done },
            [EMode.Gauges] = new[] { ECmd.AutoPlace, ECmd.None, ECmd.None, ECmd.Surface,  ECmd.FlipPart, ECmd.AxisTargets, ECmd.None, ECmd.Run, ECmd.Display, ECmd.Done },
            [EMode.Tooling] = new[] { ECmd.AddMount, ECmd.EditMount, ECmd.DelMount, ECmd.DragStation, ECmd.NewSetup, ECmd.AssignSetup, ECmd.Recompute, ECmd.Run, ECmd.Display, ECmd.Done },
            [EMode.Simulation] = new[] { ECmd.Cycle, ECmd.CycleAll, ECmd.NextStage, ECmd.None, ECmd.Stop, ECmd.None, ECmd.None, ECmd.Run, ECmd.Display, ECmd.Done },
            [EMode.More] = new[] { ECmd.Corrections, ECmd.EditCycle, ECmd.None, ECmd.None, ECmd.None,  ECmd.AxisTargets, ECmd.None, ECmd.Run, ECmd.Display, ECmd.Done }
        };
        /// <summary>
        /// Used when the program is locked: same slot layout as mCmds, with every editing command
        /// replaced by None, so only viewing, simulation, run and done remain.
        /// </summary>
        readonly Dictionary<EMode, ECmd[]> mReadOnlyCmds = new Dictionary<EMode, ECmd[]>(5)
        {
            [EMode.Sequence] = new[] { ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.Run, ECmd.Display, ECmd.Done },
            [EMode.Gauges] = new[] { ECmd.None, ECmd.None, ECmd.None, ECmd.Surface, ECmd.None, ECmd.AxisTargets, ECmd.None, ECmd.Run, ECmd.Display, ECmd.Done },
            [EMode.Tooling] = new[] { ECmd.None, ECmd.None, ECmd.None, ECmd.DragStation, ECmd.None, ECmd.None, ECmd.None, ECmd.Run, ECmd.Display, ECmd.Done },
            [EMode.Simulation] = new[] { ECmd.Cycle, ECmd.CycleAll, ECmd.NextStage, ECmd.None, ECmd.Stop, ECmd.None, ECmd.None, ECmd.Run, ECmd.Display, ECmd.Done },
            [EMode.More] = new[] { ECmd.Corrections, ECmd.EditCycle, ECmd.None, ECmd.None, ECmd.None, ECmd.AxisTargets, ECmd.None, ECmd.Run, ECmd.Display, ECmd.Done }
        };
        const string Backward = "backward";
        const string Forward = "forward";
        const string PreBend = "pre-bend";
        const string SkipBend = "skip bend";
        const string GroupBend = "group";
        const string Cycle = "cycle";
        const string CycleAll = "cycle all";
        const string NextStage = "next stage";
        const string Stop = "stop";
        const string AutoPlace = "auto-place";
        const string AxisTargets = "axis targets";
        const string FlipPart = "flip part";
        const string Surface = "surface";
        const string AddMount = "add mount";
        const string AssignSetup = "assign setup";
        const string DelMount = "del mount";
        const string DragStation = "drag station";
        const string EditMount = "edit mount";
        const string NewSetup = "new setup";
        const string Recompute = "recompute";
        const string Display = "display";
        const string Done = "done";
        const string SRun = "run";
        const string Corrections = "corrections";
        const string EditCycle = "edit cycle";
        const string UngroupBend = "ungroup";
        const string BumpBend = "step count";

        /// <summary>
        /// The dialog opens on the Simulation tab; the constructor selects this tab and applies it
        /// through OnTabChanged.
        /// </summary>
        EMode mCurrentMode = EMode.Simulation;
        Part mPart; BendTech mTech;
        readonly UserControl mFXPanel;
        /// <summary>
        /// Order matters here: mPgm must be set before LoadModel, because CanEdit reads it, and
        /// GetTitle must run before BendStatus is built, because it sets mStatusWidth.
        /// </summary>
        private Edit3DProg(Pgm3D pgm, bool setDirty) : base(null, false, false, true, true, false, state: Petrel.EAppState.Edit3D)
        {

            sIt = this; Name = ERNames.EditProgram.ToString();
            ShowErrorBelow = true;
            Toast.Show(StringExtensions.X(239));

            // A copy of the program as read from its file; Done compares against it to decide
            // whether to offer saving.
            mPgm = pgm; mBackup = BendProgram.GetFromFile(pgm.FileName, -1).Item1;
            Children.Add(mPanel);

            // On failure the InvalidOperationException is caught by Run, which then returns false.
            if (!LoadModel(pgm))
            {
                // OnClosed never runs for a dialog that fails to open, so what RDialog registered is undone here.
                AutoShutdownMgr.It.PUnwatch(OnEmergencyShutdown);
                StateManager.Pop();
                throw new InvalidOperationException(StringExtensions.X(316));
            }

            // Five tab labels, one per mode from Sequence to More; Custom has no tab.
            mTab = new RTab(new[] { StringExtensions.X(240), StringExtensions.X(241), StringExtensions.X(242), StringExtensions.X(243), StringExtensions.X(244) }, UILib.ScreenSize.Item1);
            var t = GetTitle();
            mStatus = new BendStatus(this, mStatusWidth, false, false);
            var l1 = new Line { X1 = 0, X2 = Width, Stroke = RBrushes.Separator };
            // Title on the left, status on the right and a separator along the bottom of the top
            // strip.
            var top = new DockPanel { Children = { l1, mStatus, t }, LastChildFill = false };
            WPFExtensions.SetDock(t, Dock.Left);
            WPFExtensions.SetDock(mStatus, Dock.Right);
            WPFExtensions.SetDock(l1, Dock.Bottom);
            mPanel.Children.Add(top);
            WPFExtensions.SetDock(top, Dock.Top);
            var l2 = new Line { Y1 = 0, Y2 = Height, Stroke = RBrushes.Separator, StrokeThickness = 2 };
            var side = new DockPanel { Children = { l2, mBar } };
            mPanel.Children.Add(side);
            WPFExtensions.SetDock(side, Dock.Right);

            mBar.AvailableHeight = UILib.ScreenSize.Item2 - 62;
            mBar.Name = ERNames.ButtonBar.ToString();

            mPanel.Children.Add(mTab);
            WPFExtensions.SetDock(mTab, Dock.Bottom);
            mTab.Name = ERNames.BottomTab.ToString();

            // Added last to mPanel, so it takes the space left between the docked strips.
            mFXPanel = UILib.CreateVisibleLuxPanel();
            new PartEditor(mPart, PartEditor.ESkin.LaserOther);
            mPanAndZoom = new RModelViewChanger(UILib.CurrentUIScene, true);
            mPanel.Children.Add(mPanAndZoom);
            WPFExtensions.SetDock(mPanAndZoom, Dock.Left);

            mBar.Margin = new Thickness(RMisc.LeftGap, 5, RMisc.RightGap, 5);
            mPanel.Children.Add(mFXPanel);

            mBar.Disable(ECmd.Stop);
            mBar.PWatch(Action);
            mTab.PWatch(OnTabChanged);
            mTech.PropertyChanged += OnBendTechChanged;
            // Sets the tab to the starting mode; the explicit OnTabChanged call below applies that
            // mode to the toolbar and view.
            mTab.Selection = (int)mCurrentMode;

            Toast.Kill();

            OnTabChanged(null, ERAProp.Click);

            mFXPanel.InvalidateVisual();
            {
                // Builds a throwaway toolbar holding every command of every mode, only to measure
                // it, so the bar never gets narrower than its widest layout when modes switch.
                var tempCmds = new VerticalToolbar { Cmds = Cmds.Values.SelectMany(a => a).ToArray() };
                mBar.MinWidth = tempCmds.Width;
            }
            // Clears any dirty flag raised while setting up, unless Run found a machine mismatch
            // and wants the program to stay marked for saving.
            if (!setDirty) mTech.CodeDirty = false;
            UpdateToolBar();
            Loaded += OnLoaded;
        }
        private void HideLuxPanel()
        {
            if (mFXPanel != null) mFXPanel.Visibility = Visibility.Collapsed;
        }
        private void ShowLuxPanel()
        {
            if (mFXPanel != null) mFXPanel.Visibility = Visibility.Visible;
        }
        readonly Pgm3D mPgm;
        int mStatusWidth = 560, mTitleWidth;
        /// <summary>
        /// Builds the title label and decides how much width the status gets. Example: on a
        /// 1920-wide screen a 1400-wide full title leaves 1920 - 1400 - 50 = 470 for status, below
        /// 560, so the title drops material and thickness and status is fixed at 560.
        /// </summary>
        RLabel GetTitle()
        {
            var name = mPgm.Name;
            var text = $"{StringExtensions.X(282)}  •  {name}  •  {mPgm.MatlName}  •  {mPart.Info.Thickness.ToSWithUnit()}";
            var t = new RLabel(text, Double.NaN, Double.NaN, UILib.BigFont, 25);
            mStatusWidth = (int)(UILib.ScreenSize.Item1 - t.Width - 50);
            if (mStatusWidth < 560)
            {
                text = $"{StringExtensions.X(282)}  •  {name}";
                t = new RLabel(text, Double.NaN, Double.NaN, UILib.BigFont, 25);
                mStatusWidth = 560;
            }
            t.Margin = Geo.Thk(10, 10, 0, 0);
            mTitleWidth = (int)t.Width;
            return t;
        }

        readonly RModelViewChanger mPanAndZoom;
        readonly RTab mTab;
        readonly BendStatus mStatus;
        readonly VerticalToolbar mBar = new VerticalToolbar();
        readonly DockPanel mPanel = new DockPanel { Width = UILib.ScreenSize.Item1, Height = UILib.ScreenSize.Item2 };

        public int BendCnt => mTech.BendCount;
        /// <summary>
        /// Setting this also moves the BendTech to the bend. In Sequence mode it refreshes the bar
        /// so the PreBend/StepCount and Group/UnGroup slots follow the new bend's op.
        /// </summary>
        public int CurrentBend { get { return mCurrentBend; } set { if (mCurrentBend != value) { mCurrentBend = value; mTech.CurrentBend = value; if (mCurrentMode == EMode.Sequence) UpdateToolBar(true); } } }
        int mCurrentBend;

        #region Action

        /// <summary>
        /// Only clicks are handled; the clicked command is read back from the bar.
        /// </summary>
        void Action(object o, ERAProp prop)
        {
            if (prop != ERAProp.Click) return;

            Action(mBar.ClickedCmd);
        }
        /// <summary>
        /// Carries out one command on the current bend. Most edits end by refreshing the error
        /// messages and marking the code dirty so that Done offers a save.
        /// </summary>
        void Action(ECmd cmd)
        {
            switch (cmd)
            {
                #region general settings
                case ECmd.AxisTargets:
                {
                    var p = mBar.GetDlgLoc(ECmd.AxisTargets);
                    new AxisTargetEditor(this, mPgm[mCurrentBend], this, 350, 54).ShowDialog2(p, true);
                    RefreshErrorMessages();
                    break;
                }
                #endregion
                #region default bend op settings
                case ECmd.PreBend:
                {
                    var op = Op;
                    // The op decides whether pre-bend can change at all. If a non-hem pre-bend is
                    // on, the user is only asked whether to remove it; otherwise a dialog seeded
                    // with the current angle sets the pre-bend angle.
                    if (!op.CanModifyPrebend) return;
                    bool prebendSet = false;
                    if(!op.IsHemPrebend && op.Prebending)
                    {
                        if(PromptBox.AskYesNo(this, StringExtensions.X(283)))
                        {
                            op.Prebending = false;
                            prebendSet = true;
                        }
                    }
                    else
                    {
                        var p = mBar.GetDlgLoc(ECmd.PreBend);
                        var v = new PrebendAngleDlg(this, (int)op.IntAngle, op.IsHemPrebend);
                        prebendSet = v.ShowDialog2(p, true) == true;
                        if(prebendSet)
                        {
                            op.Prebending = true;
                            op.PrebendAngle = v.Target;
                        }
                    }
                    // Cancelled dialogs leave the program untouched and skip the step rebuild.
                    if (!prebendSet) return;
              
                    OnBendCountChanged();
                    break;
                }
                // Grouping is two clicks. The first arms Group mode, empties the collected bend
                // ops and ends Forward/Backward. Bends picked meanwhile are gathered by
                // SelectionChanged. The second click groups the selected ops, as a Z-bend when
                // exactly two are picked and they form one.
                case ECmd.Group:
                {
                    if (mBar.IsModal(ECmd.Group))
                    {
                        var sel = mTech.Ops.Where(a => a.IsSelected).ToArray();
                        var glob = new BendOpsGlob(sel);
                        // Fewer than two selected ops are ignored, but the mode is still ended
                        // below.
                        if (sel.Length >= 2)
                        {
                            bool isZBend = sel.Length == 2 && sel[0].MakesZBendWith(sel[1]);
                            glob.GroupBends(isZBend);
                        }

                        mBar.ClearModal(ECmd.Group);
                        Sys.Selection = null;
                        UpdateToolBar();
                    }
                    else
                    {
                        mBendOpObjs.Clear();
                        mBar.ClearModal(ECmd.Forward).ClearModal(ECmd.Backward);
                        mBar.SetModal(ECmd.Group);
                    }
                    break;
                }
                case ECmd.UnGroup:
                {
                    Op.Ungroup();
                    UpdateToolBar(true);
                    break;
                }

                // Steps the simulation frame (bend, stage, fraction) by half a fraction. Stage
                // moves only once the fraction passes 1, stage 5 is skipped, and after stage 9 it
                // wraps to stage 0 of the next bend, modulo the bend count. Example: (2, 4, 0.6)
                // gives 1.1, so stage 5 is skipped and the frame becomes (2, 6, 0). From (2, 9,
                // 0.7) it becomes (3, 0, 0).
                case ECmd.NextStage:
                {
                    var t = mTech.SimFrame;
                    double f = t.Item3 + 0.5;
                    int s = t.Item2, b = t.Item1;
                    if (f > 1)
                    {
                        if (s == 9)
                        {
                            b = (b + 1) % BendCnt;
                            s = 0;
                        }
                        else s++;
                        if (s == 5) s++;
                        f = 0;
                    }
                    mTech.SimFrame = Tuple.Create(b, s, f);
                    break;
                }

                case ECmd.AssignSetup:
                {
                    // With one setup or none there is nothing to assign.
                    if (mTech.Setups.Length <= 1) return;
                    var p = mBar.GetDlgLoc(ECmd.AssignSetup);
                    new SetupAssigner(this, mPart, mTech, Op).ShowDialog2(p, false);
                    break;
                }

                case ECmd.NewSetup:
                {
                    var p = mBar.GetDlgLoc(ECmd.NewSetup);
                    new SetupAssigner(this, mPart, mTech, Op, true).ShowDialog2(p, false);
                    break;
                }
                #endregion

                #region bends
                #region gauges
                case ECmd.AutoPlace:
                {
                    // Repeated presses on the same bend pass an increasing index so that each
                    // press asks for the next placement. Moving to another bend restarts at 0.
                    // Example: pressing three times on bend 3 passes 0, 1, 2.
                    if (mAutoCurrentBend != mCurrentBend) mAutoPlace = 0; else mAutoPlace++;
                    mAutoCurrentBend = mCurrentBend;
                    Op.AutoPlaceBG(mAutoPlace);
                    RefreshErrorMessages();
                    break;
                }
                case ECmd.FlipPart:
                {
                    Op.IsFlipped = !Op.IsFlipped;
                    RefreshErrorMessages();
                    break;
                }
                case ECmd.Surface:
                {
                    var p = mBar.GetDlgLoc(ECmd.Surface);
                    new GaugeSurfaceDlg(this, Op, CanEdit).ShowDialog2(p);
                    RefreshErrorMessages();
                    break;
                }
                #endregion
                #region sequence mode
                // Forward and Backward are mutually exclusive modal states. Each restarts the
                // manual sequence from bend 0 with a stage tag "F0" or "B0".
                case ECmd.Forward:
                {
                    mTech.CurrentBend = 0; mTech.ManualSeqStage = "F0"; mBar.SetModal(ECmd.Forward); mBar.ClearModal(ECmd.Backward);
                    break;
                }

                case ECmd.Backward:
                {
                    mTech.CurrentBend = 0;
                    mTech.ManualSeqStage = "B0"; mBar.SetModal(ECmd.Backward); mBar.ClearModal(ECmd.Forward);
                    break;
                }
                case ECmd.SkipBend:
                {
                    // Refuses to skip the last bend that is still active, so at least one bend
                    // always remains.
                    if (mTech.Ops.Count(a => !a.IsSkipped) == 1 && !Op.IsSkipped)
                    {
                        Toast.Error(StringExtensions.X(315)); return;
                    }
                    Op.IsSkipped = !Op.IsSkipped;
                    // Passes 0 when the bend has just been skipped and 1 when it has just been
                    // restored.
                    mTech.GoToPartInsert(mCurrentBend, Op.IsSkipped ? 0 : 1);
                    OnBendCountChanged();
                    break;
                }
                case ECmd.StepCount:
                {
                    new BumpBendCounter(this, Op).ShowDialog2(mBar.GetDlgLoc(ECmd.StepCount), false);
                    break;
                }
                #endregion
                #region simulation mode
                case ECmd.Cycle:
                {
                    Simulate(true);
                    break;
                }
                case ECmd.CycleAll:
                {
                    // Holding either Ctrl key makes Cycle All repeat without end until Stop.
                    Simulate(false, Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
                    break;
                }
                case ECmd.Stop:
                {
                    mBar.Disable(ECmd.Stop);
                    mTech.SimTransport(BendTech.ESimTransport.Stop, 1);
                    break;
                }
                #endregion
                #region tooling mode
                // Offers every punch and die in inventory. When a mount is selected, it also
                // offers extender adapters that fit its tool: adapters that can hold the selected
                // punch or die, or, for a selected adapter, adapters whose valency meets its top
                // (punch side) or bottom (die side).
                case ECmd.AddMount:
                {
                    var o = Op;
                    // An op without a setup gets a new one first, so the new mount has somewhere
                    // to go.
                    if (o.Setup == null) o.Setup = new BendSetup(mTech);
                    var m = Op.Setup.Mounts.FirstOrDefault(a => a.IsSelected);

                    var tools = new List<BTool>();
                    tools.AddRange(TLibrary.It.InventoryTools.Where(a => a.Kind == BTool.EKind.Punch || a.Kind == BTool.EKind.Die));

                    if (m != null)
                        switch (m.Tool.Kind)
                        {
                            case BTool.EKind.Punch:
                                tools.AddRange(TLibrary.It.InventoryTools.Where(a => a.Kind == BTool.EKind.PunchAdapter).OfType<BAdapter>().Where(a => a.IsExtender && a.CanHold(m.Tool as BPunch)));
                                break;
                            case BTool.EKind.Die:
                                tools.AddRange(TLibrary.It.InventoryTools.Where(a => a.Kind == BTool.EKind.DieAdapter).OfType<BAdapter>().Where(a => a.IsExtender && a.CanHold(m.Tool as BDie)));
                                break;
                            case BTool.EKind.PunchAdapter:
                                tools.AddRange(TLibrary.It.InventoryTools.Where(a => a.Kind == BTool.EKind.PunchAdapter).OfType<BAdapter>().Where(a => a.IsExtender && a.BottomValency == m.Tool.TopValency));
                                break;
                            case BTool.EKind.DieAdapter:
                                tools.AddRange(TLibrary.It.InventoryTools.Where(a => a.Kind == BTool.EKind.DieAdapter).OfType<BAdapter>().Where(a => a.IsExtender && a.TopValency == m.Tool.BottomValency));
                                break;
                        }
                    try
                    {
                        if (ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickGivenTools, null, tools))
                        {
                            var tool = ToolInventoryPanel.Tool;
                            if (tool != null)
                            {
                                RA.AddMount(Op, tool, m);
                                Op.Setup.DeSelectAll();
                                RefreshErrorMessages();
                                mTech.CodeDirty = true;
                            }
                        }
                    }
                    catch (Exception a) { Toast.Error(a.Message); }
                    break;
                }
                case ECmd.DelMount:
                {
                    if (Op.Setup == null) break;
                    var m = Op.Setup.Mounts.FirstOrDefault(a => a.IsSelected);
                    if (m == null) break;
                    m.Remove();
                    RefreshErrorMessages();
                    mTech.CodeDirty = true;

                    break;
                }
                case ECmd.DragStation:
                {
                    if (Op.Setup == null) break;
                    var p = mBar.GetDlgLoc(ECmd.DragStation);
                    if (new StationPositionDlg(this, mTech, Op, CanEdit).ShowDialog2(p, true) != true) break;
                    mTech.CodeDirty = true;
                    break;
                }
                case ECmd.EditMount:
                {
                    if (Op.Setup == null) break;
                    var m = Op.Setup.Mounts.FirstOrDefault(a => a.IsSelected);
                    if (m == null) break;

                    var p = mBar.GetDlgLoc(ECmd.EditMount);
                    new MountInspector(mTech, Op, m).ShowDialog2(p, false, 0.1);
                    break;
                }
                #endregion
                #region more mode
                // Reruns automatic tooling with new settings. In Sequence mode the user must
                // confirm first, because the sequence is recomputed and the steps are rebuilt. The
                // 3D panel is hidden only while the prompt is up.
                case ECmd.Recompute:
                {
                    var sequenceMode = mCurrentMode == EMode.Sequence;
                    HideLuxPanel();
                    if (sequenceMode && !PromptBox.AskYesNo(this, StringExtensions.X(310))) { ShowLuxPanel(); break; }
                    ShowLuxPanel();

                    // The K-factor at 90 degrees is compared before and after the settings dialog;
                    // only if it changed is the new value pushed to every op.
                    var kOld = mPgm.MtlSettings.GetKFactor(Math.PI/2);
                    if (!PgmSettings.Run(this, mPgm.MtlSettings, mPgm.Thickness, PgmSettings.EMode.AutoTooling, CanEdit)) break;

                    var kNew = mPgm.MtlSettings.GetKFactor(Math.PI/ 2);
                    if (!kOld.EQ(kNew)) mTech.Ops.ForEach(a => { a.KFactor = kNew; });

                    Toast.Show(sequenceMode ? StringExtensions.X(311) : StringExtensions.X(312));
                    try
                    {
                        // The last argument is true outside Sequence mode and false in it.
                        RA.AutoTool(mPgm.MtlSettings, mTech, !sequenceMode);
                        mPgm.MtlSettings = PgmSettings.MatlSettings;
                        RefreshErrorMessages();
                        mTech.CodeDirty = true;
                        if (sequenceMode) mPgm.PopulateSteps(-1, false); 
                    }
                    catch { Toast.Error(StringExtensions.X(313)); }
                    Toast.Kill();
                    break;
                }
                case ECmd.Run:
                {
                    // Closes through Done (which may save) and queues the run on the main window,
                    // so it starts after this dialog has closed.
                    Action(ECmd.Done);
                    UILib.DoAfter(0, () => RA.MainWin.CheckAndRun(mPgm.FileName, -1, HomePage.ESetupSheet.ShowIfNecessary));
                    break;
                }
                case ECmd.Display:
                {
                    var p = mBar.GetDlgLoc(ECmd.Display);
                    new ViewSettings(Lux.UIScene, mTech, UILib.ScreenSize.Item1 - mBar.Width, UILib.ScreenSize.Item2 - 60).ShowDialog2(p);
                    break;
                }
                case ECmd.Done:
                {
                    // Turns off the Sequence-mode highlights before leaving.
                    mTech.ViewMask &= ~(BendTech.EView.HighlightF | BendTech.EView.HighlightT | BendTech.EView.Bends);
                    // A save is offered when the code is marked dirty or the program no longer
                    // matches the copy read at open. Only a yes answer gives DialogResult true,
                    // which is what Run returns.
                    if (mTech.CodeDirty || !mPgm.SameAs(mBackup))
                    {
                        HideLuxPanel();
                        if (PromptBox.AskYesNo(this, StringExtensions.X(314)))
                        {
                            Save();
                            DialogResult = true;
                            break;
                        }
                    }
                    DialogResult = false;
                    break;
                }
                case ECmd.Corrections:
                {
                    new GeneralAdjust(this, mPgm[mCurrentBend], this, false,Double.NaN).ShowDialog();
                    // Refreshes the highlight of the bar after the adjustment dialogs close, since
                    // they may add or remove adjustments.
                    HighlightButtonBar();
                    break;
                }
                case ECmd.EditCycle:
                {
                    new BendTimeline(mPgm[mCurrentBend], this, false, !mPgm.IsLocked).ShowDialog();
                    HighlightButtonBar();
                    break;
                }
                    #endregion
                    #endregion
            }
        }
        #endregion Action

        #region Support functions
        /// <summary>
        /// A locked program opens read-only: mReadOnlyCmds is used and the editing dialogs get this
        /// flag.
        /// </summary>
        bool CanEdit => !mPgm.IsLocked;
        /// <summary>
        /// The op of the current bend's step; most commands act only on it.
        /// </summary>
        BendOp Op => mPgm[mCurrentBend].Op;
        BendSetup Setup => mTech.Setup;
        readonly BendProgram mBackup;
        #region overridable funcs
        /// <summary>
        /// Saves before the base shutdown handling runs.
        /// </summary>
        protected override void OnEmergencyShutdown(object o, ERAProp prop) { Save(); base.OnEmergencyShutdown(o, prop); }
        /// <summary>
        /// Undoes what the constructor and OnLoaded attached, stops any running simulation, and
        /// clears the singleton last.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            mBar.PUnwatch(Action); mTab.PUnwatch(OnTabChanged); mTech.PropertyChanged -= OnBendTechChanged;
            Loaded -= OnLoaded;
            mTech.Active = false;
            if (Sys.Simulating) Action(ECmd.Stop);
            UILib.ResetScene();

            base.OnClosed(e);
            sIt = null;
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            mTech.Active = true;
            // Deferred so that positioning at bend 0 runs after the load event has finished.
            UILib.DoAfter(0, () => { mTech.GoToBending(0, 0); mTech.GoToPartInsert(0, 0); });
        }
        #endregion overridables
        /// <summary>
        /// Loads the current mode's commands and their group splits into the bar. bendChanging is
        /// true when only the bend changed; the bar's clicked command is then left as it is instead
        /// of being reset to Forward.
        /// </summary>
        void UpdateToolBar(bool bendChanging = false)
        {
            switch (mCurrentMode)
            {
                case EMode.Sequence:
                    mBar.Splits = new[] { 6 };
                    var cmds = Cmds[EMode.Sequence];
                    if (CanEdit)
                    {
                        if (!bendChanging) mBar.ClickedCmd = ECmd.Forward;
                        var op = Op;
                        // Large-radius bends use Step Count in place of Pre-bend and have no
                        // grouping. Other bends get Pre-bend and Group, or UnGroup if already
                        // grouped.
                        if (op.IsLargeR)
                        {
                            cmds[3] = ECmd.StepCount;
                            cmds[4] = ECmd.None;
                        }
                        else
                        {
                            cmds[3] = ECmd.PreBend;
                            cmds[4] = op.IsGroupBend ? ECmd.UnGroup : ECmd.Group;
                        }
                    }
                    // The Forward/Backward modal state is read before the command list is replaced
                    // and applied again after, so the chosen direction stays marked.
                    var f = mBar.IsModal(ECmd.Forward); var b = mBar.IsModal(ECmd.Backward);
                    mBar.Cmds = cmds;
                    if (f) mBar.SetModal(ECmd.Forward);
                    if (b) mBar.SetModal(ECmd.Backward);
                    break;
                case EMode.Gauges:
                    mBar.Splits = new[] { 2, 7 };
                    mBar.Cmds = Cmds[EMode.Gauges];
                    break;
                case EMode.Tooling:
                    mBar.Splits = new[] { 4, 7 };
                    mBar.Cmds = Cmds[EMode.Tooling];
                    break;
                case EMode.Simulation:
                    mBar.Splits = new[] { 3, 7 };
                    mBar.Cmds = Cmds[EMode.Simulation];
                    break;
                case EMode.More:
                    mBar.Splits = new[] { 4, 7 };
                    mBar.Cmds = Cmds[EMode.More];
                    break;
            }
        }
        /// <summary>
        /// Used after edits that change which bends run or how: invalidates messages, updates
        /// status, marks the code dirty and rebuilds the program steps.
        /// </summary>
        void OnBendCountChanged()
        {
            RecomputeErrorMessages();
            mStatus.UpdateCurrentBendStatus();
            mTech.CodeDirty = true;
            mPgm.PopulateSteps(-1, false);
        }
        void Save()
        {
            // The part is unfolded to 2D before the program is written to the part's file.
            mPart.UnfoldTo2D(false);
            mPgm.Save(mPart.Info.FileName);
        }
        /// <summary>
        /// Enables Stop and starts the transport. When the run ends, continuous mode schedules the
        /// next Cycle All; otherwise Stop is disabled again.
        /// </summary>
        void Simulate(bool iOneCycle, bool iContinuous = false)
        {
            mBar.Enable(ECmd.Stop);
            var t = iOneCycle ? BendTech.ESimTransport.OneCycle : BendTech.ESimTransport.Forward;
            mTech.SimTransport(t, 1, () =>
            {
                if (iContinuous) UILib.DoAfter(1, () => Simulate(false, true));
                else { mBar.Disable(ECmd.Stop); }
            }
            );
        }

        /// <summary>
        /// Only the More tab shows these highlights; they mark the current bend's cycle adjustments
        /// and corrections.
        /// </summary>
        void HighlightButtonBar()
        {
            if (mCurrentMode == EMode.More)
            {
                var s = mPgm[mCurrentBend];
                mBar.Highlight(ECmd.EditCycle, s.HasCycleAdjustments);
                mBar.Highlight(ECmd.Corrections, s.HasCorrections);
            }
        }
        /// <summary>
        /// Builds the bend technology for this machine, then the steps, and only then reads Tech,
        /// which comes from that build. Any exception is reported and turns into false.
        /// </summary>
        bool LoadModel(BendProgram pgm)
        {
            try
            {
                mPart = pgm.Part;
                mPart.MakeBendTech(RALib.BMC, CanEdit);
                mPgm.PopulateSteps(-1, true);
                mTech = mPgm.Tech;
            }
            catch { Toast.Error(StringExtensions.X(316)); return false; }

            return true;
        }
        #region Initiation, unrelated tasks....

        void OnBendTechChanged(object o, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentBend")
            {
                // Writes the field directly, not the property, so the change is not sent back to
                // BendTech.
                mCurrentBend = mTech.CurrentBend;
                if (mCurrentMode == EMode.Sequence) RecomputeErrorMessages();
                mStatus.UpdateCurrentBendStatus();
                HighlightButtonBar();
            }
            if (e.PropertyName == "BendSequence")
            {
                mPgm.PopulateSteps(-1, false);
                RA.SetTrayMode(mTech);
            }
            if (e.PropertyName == "Repaint") Modified(null);
        }

        /// <summary>
        /// Applies the newly selected tab as the mode: clears selection, reloads the bar, stops
        /// simulation and drops any manual sequence stage. Sequence turns on bend highlights (and
        /// Forward when editable); other modes turn them off and position at part insert, passing 1
        /// for Gauges and 0 for the rest.
        /// </summary>
        void OnTabChanged(object o, ERAProp prop)
        {
            if (prop != ERAProp.Click) return;
            mCurrentMode = (EMode)mTab.Selection;
            Sys.Selection = null; UpdateToolBar(); Action(ECmd.Stop);
            mTech.ManualSeqStage = null;
            switch (mCurrentMode)
            {
                case EMode.Sequence:
                    if (CanEdit) Action(ECmd.Forward);
                    mTech.ViewMask = BendTech.EView.HighlightF | BendTech.EView.HighlightT | BendTech.EView.Bends;
                    break;
                case EMode.Gauges:
                case EMode.Tooling:
                case EMode.Simulation:
                case EMode.More:
                    mTech.ViewMask &= ~(BendTech.EView.HighlightF | BendTech.EView.HighlightT | BendTech.EView.Bends);
                    mTech.GoToPartInsert(CurrentBend, mCurrentMode == EMode.Gauges ? 1 : 0);
                    break;
            }
            HighlightButtonBar();
        }
        int mAutoPlace; int mAutoCurrentBend;
        Dictionary<EMode, ECmd[]> Cmds => CanEdit ? mCmds : mReadOnlyCmds;
        #region unchanged funcs
        /// <summary>
        /// Unlike RecomputeErrorMessages, this rebuilds the messages at once and updates the status
        /// bar.
        /// </summary>
        void RefreshErrorMessages() { RecomputeErrorMessages(); ComputeErrorString(); mStatus.UpdateCurrentBendStatus(); }
        #endregion
        #region IGaugeInfo interface
        /// <summary>
        /// Called when the view reports a repaint and from the dialogs given this object; it
        /// rebuilds steps and messages.
        /// </summary>
        public void Modified(object a) { mPgm.PopulateSteps(-1, false); RefreshErrorMessages(); }
        #endregion

        #endregion
        #endregion

        #region Public interface

        /// <summary>
        /// Opens the editor and returns true only if the user saved on Done. A program made for
        /// another machine is rebuilt for this one and marked dirty, after an alert naming the old
        /// machine, unless it is locked, in which case it is refused.
        /// </summary>
        public static bool Run(Pgm3D pgm)
        {
            bool setDirty = false;
            if(pgm.MachineID != RALib.MachineID)
            {
                if (pgm.IsLocked) { Toast.Error(StringExtensions.X(672)); return false; }
                var mid = pgm.MachineID;
                pgm.Part.MakeBendTech(RALib.BMC, true);
                pgm.PopulateSteps(-1, true);
                pgm.Part.BendTech.CodeDirty = true;
                PromptBox.Alert(RA.MainWin, string.Format(StringExtensions.X(245), mid), false);
                setDirty = true;
            }
            Edit3DProg dlg;
            try { dlg = new Edit3DProg(pgm, setDirty); }
            catch (InvalidOperationException) { sIt = null; return false; }
            return dlg.ShowDialog() == true;
        }
        /// <summary>
        /// Filters each selection by the name of the object's type. Tooling rejects names starting
        /// with "BG", Gauges accepts only those, and read-only mode rejects both. Sequence keeps
        /// only BendOp picks while Group mode is armed. Simulation and More always clear.
        /// </summary>
        public void SelectionChanged(object obj)
        {
            if (obj == null) return;

            var s = obj.GetType().Name;
            bool clearSel = false;
            switch (mCurrentMode)
            {
                case EMode.Tooling:
                    clearSel = !CanEdit || s.StartsWith("BG");
                    break;
                case EMode.Gauges:
                    clearSel = !CanEdit || !s.StartsWith("BG");
                    break;
                case EMode.Sequence:
                    if (mBar.IsModal(ECmd.Group))
                        if (s.StartsWith("BendOp"))
                        {
                            // Toggles membership in the group list. Example: picking A gives [A],
                            // which is kept quietly; picking B gives [A, B], which is published;
                            // picking A again removes it, leaving [B], which is published too. A
                            // lone entry is never removed.
                            var contains = mBendOpObjs.Contains(obj);
                            var reset = mBendOpObjs.Count > 1 & contains;
                            if (!contains) mBendOpObjs.Add(obj);
                            if (reset) mBendOpObjs.Remove(obj);
                            if (mBendOpObjs.Count > 1 | reset) Sys.Selection = mBendOpObjs; //triggers selectionChanged
                            return;
                        }
                        else if (obj is System.Collections.IList s2 && s2.Count > 1 && s2[0].GetType().Name.StartsWith("BendOp")) 
                            return;
                    clearSel = true;
                    break;
                case EMode.Simulation: case EMode.More: 
                    clearSel = true;
                    break;
            }
            if (clearSel) Sys.Selection = null;
        }
        #endregion
        /// <summary>
        /// Bend op objects collected while Group mode is armed. It is emptied when the mode starts
        /// and published as the selection.
        /// </summary>
        readonly List<Object> mBendOpObjs = new List<Object>();
    }
}
