/*
 * Runs a bend program on the press brake and drives the operator screen for it. The constructor
 * loads the program and the current bend into the real-time brake, lays out the panels, subscribes
 * to brake, machine, keyboard and data-comm events, and starts the timers; UnLoadEvents, called
 * from OnClosed, undoes this. Completed steps arrive through OnStepCompleted, which either counts
 * another repeat, reloads the same bend, moves to the next bend or bump step, or counts a finished
 * part and may move on to a linked program. The class also answers the info-panel and live-axis
 * queries from the current BendStep and the brake's BendStepInfo, and Exit compares the program
 * with a clone taken at start to decide whether to save.
 */
using Flux.API;
using Petrel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Timers;
using Timer = System.Timers.Timer;

namespace RightAngle
{
    [PStatic]
    internal abstract partial class PgmRunner : RDialog, IBendInfo, IBendNavigator, IPgmInfo, ILiveInfo
    {
        /// <summary>
        /// Holds the open runner. The constructor sets it and UnLoadEvents clears it, so it is null
        /// while no runner is open.
        /// </summary>
        public static PgmRunner It => sIt;
        private static PgmRunner sIt;

        public int BendCnt => mPgm.Count;

        /// <summary>
        /// The setter stores the bend, then lets the subclass react through SetCurrentBend before
        /// the panel, the status strip and the button highlights are refreshed. Setting the same
        /// bend again still runs every step and resets the repeat count.
        /// </summary>
        public int CurrentBend
        {
            get => mCurrentBend;

            set
            {
                var prevBend = mCurrentBend;
                mCurrentBend = value;
                SetCurrentBend(value);
                RedrawDetailPanel();
                mStatus.UpdateCurrentBendStatus();
                HighlightButtonBar();
                // A new bend starts at bump step 0 and bypasses the virtual setter. Re-assigning
                // the same bend keeps the step but passes it through the virtual CurrentStep
                // setter, so overrides see it again. PrevBend and GoToNextBend use this before
                // they overwrite the step.
                if (prevBend != value) mCurrentStep = 0;
                else CurrentStep = mCurrentStep;
                // Every bend assignment restarts counting at the first repeat.
                CurrentRepeat = 1;
            }
        }

        private int mCurrentBend;

        /// <summary>
        /// Zero-based bump-step index within the current bend. DrawDisplayNo shows it as step + 1.
        /// </summary>
        public virtual int CurrentStep
        {
            get => mCurrentStep;
            set => mCurrentStep = value;
        }
        private int mCurrentStep;

        public int CurrentRepeat
        {
            // Clamped to at least 1, so the initial field value 0 reads as repeat 1.
            get => Math.Max(1, mCurrentRepeat);
            set
            {
                // Redraws only on a real change. A field of 0 set to 1 still counts as a change
                // and redraws.
                if (mCurrentRepeat == value) return;
                mCurrentRepeat = value;
                RedrawDetailPanel();
            }
        }
        private int mCurrentRepeat;

        protected abstract void SetCurrentBend(int bendNo);

        /// <summary>
        /// If any bend's error text matches one of these strings, OnLoaded adds one extra alert.
        /// </summary>
        private readonly List<string> mAlertMessages = [668.X()];
        /// <summary>
        /// The message from the last OnStepStarted, shown in the StartAxes row.
        /// </summary>
        private string mStartInfo = "";
        protected BendStatus mStatus;
        private LiveAxisPanel mLiveAxis;
        private RNumericEdit mLiveEdit;
        protected BendProgram mPgm;
        protected BendProgram mClone;
        protected RInfoPanel mDetailPanel;
        /// <summary>
        /// System.Timers raise Elapsed on pool threads, so both handlers push their work to the UI
        /// thread. The live timer runs only in numeric mode. The update timer runs from the
        /// constructor until UnLoadEvents.
        /// </summary>
        private readonly Timer mLiveTimer = new Timer { Interval = 200 };
        private readonly Timer mUpdateTimer = new Timer { Interval = 100 };
        internal readonly RotarySwitch mModeSelector;
        /// <summary>
        /// Width of the live-axis panel, also used to centre it in the gap between the detail panel
        /// and the button bar.
        /// </summary>
        private readonly int mInfoPanelWidth = 690;
        protected IRTBrake mRTBrake;
        private readonly LEDPanel mCycleStatus;
        /// <summary>
        /// When set, Exit saves without asking, even if nothing changed.
        /// </summary>
        protected bool mAlwaysSave;
        private RLabel mTitle;
        /// <summary>
        /// Set by GoToPgm when the run continues into a linked program. UnLoadEvents then leaves
        /// the brake mode alone instead of switching to Program.
        /// </summary>
        private bool mContinuePgm;
        /// <summary>
        /// One live edit per unit, created on first need and reused, so switching between axes of
        /// different measures only swaps visibility.
        /// </summary>
        private Dictionary<EMeasure, RNumericEdit> mLiveEdits = new Dictionary<EMeasure, RNumericEdit>();

        #region IBendInfo

        /// <summary>
        /// Lazy per-bend caches: mError holds the joined message text, mMessages the raw (severity,
        /// text) entries, and mTitles the detail-panel rows built once.
        /// </summary>
        string[] mError;
        Tuple<ELog, string>[][] mMessages;
        EInfo[] mTitles;

        public string GetDisplayNo(int bendNo) => mPgm[bendNo].GetDisplayString();

        /// <summary>
        /// Draws a fraction only for bends with more than one bump step. It always uses the current
        /// step, e.g. step 1 of 4 bumps draws 2/4.
        /// </summary>
        public void DrawDisplayNo(DrawingContext dc, int bendNo, Typeface tf, double fontSize, Brush brush, int x, int y)
        {
            BendStep bendStep = mPgm[bendNo];
            if (bendStep.BumpSteps > 1)
                RUtils.DrawFraction(dc, mCurrentStep + 1, bendStep.BumpSteps, UILib.BigFont, fontSize, brush, x, y);
        }

        /// <summary>
        /// A bend with 0 repeats counts as skipped only in Auto. GoToNextBend(considerRepeat: true)
        /// passes over such bends in the same way.
        /// </summary>
        public bool IsBendSkipped(int bendNo) => mRTBrake.Mode == EOpMode.Auto && mPgm.Steps[bendNo].Repeat == 0;

        /// <summary>
        /// True once messages are loaded and the bend has no Error entry, which includes a bend
        /// with no entries at all. IsInfo likewise holds for an empty entry list.
        /// </summary>
        public bool IsWarning(int bendNo) => mMessages != null && !mMessages[bendNo].Any(a => a.Item1 == ELog.Error);
        public bool IsInfo(int bendNo) => mMessages != null && mMessages[bendNo].All(a => a.Item1 == ELog.Info);

        /// <summary>
        /// Clears only the joined strings, so the next GetErrorMessage asks the brake again and
        /// overwrites that bend's entries.
        /// </summary>
        public void RecomputeErrorMessages()
        {
            for (int i = 0; i < Error.Length; i++) Error[i] = null;
            mStatus.UpdateCurrentBendStatus();
        }

        /// <summary>
        /// On a cache miss it asks the brake for the entries. A thrown exception becomes a single
        /// Error entry carrying its message. Duplicate texts are dropped and the rest joined with a
        /// bullet, e.g. "A","A","B" gives "A • B". No entries gives "", which is non-null and
        /// therefore stays cached.
        /// </summary>
        public string GetErrorMessage(int bendNo)
        {
            if (Error[bendNo] == null)
            {
                try
                {
                    Messages[bendNo] = mRTBrake.GetErrorMessage(bendNo);
                }
                catch (Exception ex)
                {
                    Messages[bendNo] = new[] { Tuple.Create(ELog.Error, ex.Message) };
                }
                Error[bendNo] = string.Join(" • ", Messages[bendNo].Select(s => s.Item2).Distinct());
            }
            return Error[bendNo];
        }

        /// <summary>
        /// Allocated on first use with one slot per bend of mPgm.
        /// </summary>
        string[] Error => mError ?? (mError = new string[mPgm.Count]);

        /// <summary>
        /// Runs GetErrorMessage over the indices generated from the bend count, so OnLoaded can
        /// scan every bend's entries.
        /// </summary>
        void PopulateAllMessage()
        {
            LinqExtensions.Generate(Messages.Length).ForEach(a => GetErrorMessage(a));
        }


        Tuple<ELog, string>[][] Messages => mMessages ?? (mMessages = new Tuple<ELog, string>[mPgm.Count][]);

        /// <summary>
        /// Text for one live-axis cell. X and R are first aliased to X1 and R1. Position reads live
        /// values, Aim and Correction read the loaded step's BendStepInfo, and any other kind gives
        /// "".
        /// </summary>
        public string GetValue(string name, ELiveInfo info)
        {
            var axisName = name;
            var brake = RUtils.Brake;

            if (axisName == "X") axisName = "X1";
            if (axisName == "R") axisName = "R1";
            switch (info)
            {
                case ELiveInfo.Position:
                    // Manual axes and the four process points have no live position, so they show
                    // blank.
                    if (brake.IsManual(axisName)) return "";
                    switch (axisName)
                    {
                        case "Mute":
                        case "Pinch":
                        case "TDC":
                        case "Decomp":
                            return "";
                        case "Force":
                            return brake.RTBrake.TonnageCached.ToDisplayWithoutUnit(measure: EMeasure.Tonnage);
                        case "Crown":
                            return brake.RTBrake.CrownAimCached.ToDisplayWithoutUnit(measure: EMeasure.LengthMicron);
                        default:
                            return brake[axisName].GetDisPos();
                    }
                case ELiveInfo.Aim:
                    var bsi = brake.RTBrake.BendStepInfo;
                    switch (axisName)
                    {
                        case "Y1": return bsi.Y1.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "Y2": return bsi.Y2.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "Z1": return bsi.Z1.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "Z2": return bsi.Z2.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "X1": return bsi.X1.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "X2": return bsi.X2.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "R1": return bsi.R1.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "R2": return bsi.R2.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "S1": return bsi.S1.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "S2": return bsi.S2.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "Mute": return bsi.SlowDownPosition.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "Pinch": return bsi.PinchPosition.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "TDC": return bsi.OpeningPosition.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "Decomp": return bsi.DecompressionPosition.ToDisplayWithoutUnit(measure: EMeasure.Length);
                        case "Force": return bsi.Tonnage.ToDisplayWithoutUnit(measure: EMeasure.Tonnage);
                        case "Crown": return bsi.CrownAim.ToDisplayWithoutUnit(measure: EMeasure.LengthMicron);
                        // Axes not listed fall through to the generic aim lookup, formatted with
                        // ToDisplay instead of the unit-less form.
                        default: return bsi.GetAim(axisName).ToDisplay(measure: EMeasure.Length);
                    }
                case ELiveInfo.Correction:
                    {
                        bsi = brake.RTBrake.BendStepInfo;
                        var isRamCorrAng = bsi.IsRamCorrAng;
                        switch (axisName)
                        {
                            case "Y1":
                                var val = bsi.Y1Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                                // In ram angle-correction mode the Y cell shows the angle
                                // correction instead of the length adjust. NaN means no correction
                                // and gives a blank cell. Only a non-blank value gets the angle
                                // unit appended, e.g. 0.5 becomes "0.5" followed by that unit.
                                if (isRamCorrAng)
                                    val = double.IsNaN(bsi.Y1AngleCorrection) ? "" : bsi.Y1AngleCorrection.ToSWithoutUnit(measure: EMeasure.Angle);
                                if (isRamCorrAng && !val.IsBlank())
                                    val += UI.GetUnitLengentAfterNum(EMeasure.Angle);
                                return val;
                            case "Y2":
                                val = bsi.Y2Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                                if (isRamCorrAng)
                                    val = double.IsNaN(bsi.Y2AngleCorrection) ? "" : bsi.Y2AngleCorrection.ToSWithoutUnit(measure: EMeasure.Angle);
                                if (isRamCorrAng && !val.IsBlank())
                                    val += UI.GetUnitLengentAfterNum(EMeasure.Angle);
                                return val;
                            case "Z1": return bsi.Z1Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                            case "Z2": return bsi.Z2Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                            case "X1": return bsi.X1Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                            case "X2": return bsi.X2Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                            case "R1": return bsi.R1Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                            case "R2": return bsi.R2Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                            case "S1": return bsi.S1Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                            case "S2": return bsi.S2Adjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                            case "Pinch": return bsi.PinchAdjust.ToDisplayWithoutUnit(measure: EMeasure.Length);
                            case "Force": return bsi.ForceAdjust.ToDisplayWithoutUnit(measure: EMeasure.Tonnage);
                            case "Crown": return bsi.CrownAdjust.ToDisplayWithoutUnit(measure: EMeasure.LengthMicron);
                            default: return bsi.GetAdjust(axisName).ToDisplayWithoutUnit(measure: bsi.GetMeasure(axisName));
                        }
                    }
                default: return "";
            }
        }

        /// <summary>
        /// Unit of a live column: tonnage for Force, micron length for Crown, angle for S1/S2, and
        /// length for everything else, including the unaliased X and R.
        /// </summary>
        public EMeasure GetMeasure(string name)
        {
            switch (name)
            {
                case "Force": return EMeasure.Tonnage;
                case "Crown": return EMeasure.LengthMicron;
                case "S1":
                case "S2":
                    return EMeasure.Angle;
                default: return EMeasure.Length;
            }
        }

        /// <summary>
        /// Foot-pedal indicator: down is checked first, so red wins if both flags are set; white
        /// means neither.
        /// </summary>
        public Brush GetDotColor()
        {
            var rtb = RUtils.Brake.RTBrake;
            if (rtb.FootPedalDown) return Brushes.Red;
            if (rtb.FootPedalUp) return Brushes.Black;
            return Brushes.White;
        }

        /// <summary>
        /// The status text appears only in service mode.
        /// </summary>
        public string GetStatusMsg()
        {
            if (!Parameters.ServiceMode) return "";
            return RUtils.Brake.RTBrake.StatusMsg;
        }

        /// <summary>
        /// Value for one detail-panel row of the current bend. Rows taken from the program step
        /// come first; the default branch reads values the brake computed for the loaded step.
        /// </summary>
        public string GetInfo(EInfo title)
        {
            var bend = mPgm[mCurrentBend];
            switch (title)
            {
                case EInfo.Type:
                    return GetBendTypeName(bend);
                case EInfo.Angle:
                    // Z bends show "-" instead of a single angle.
                    if (bend.BendType == EBendKind.Z) return "-";
                    return Math.Round(bend.Angle, 2).ToSWithUnit(measure: EMeasure.Angle);
                case EInfo.Length:
                    return bend.BendLength.ToSWithUnit(measure: EMeasure.Length);
                case EInfo.Punch:
                    return bend.Punch.Name;
                case EInfo.Die:
                    return bend.Die.Name;
                case EInfo.PHolder:
                    return bend.PunchHolders.Length > 0 ? bend.PunchHolders.First().Name : "-";
                case EInfo.DHolder:
                    return bend.DieHolders.Length > 0 ? bend.DieHolders.First().Name : "-";
                case EInfo.Repeat:
                    // Shows progress such as "2 / 5" only in Auto with more than one repeat;
                    // otherwise just the repeat count.
                    if (bend.Repeat > 1 && mRTBrake.Mode == EOpMode.Auto) return $"{CurrentRepeat} / {bend.Repeat}";
                    return $"{bend.Repeat}";
                case EInfo.Flange:
                    return bend.FlangeHeight.ToSWithUnit(measure: EMeasure.Length);
                case EInfo.PartCount:
                    // With a target set, e.g. 3 done of 10, it reads "3 / 10"; with no target (0)
                    // only the done count.
                    return QtyNeeded > 0 ? $"{QtyDone} / {QtyNeeded}" : $"{QtyDone}";
                case EInfo.LeftPos:
                    // Left edge is the bend centre minus half its length, e.g. X 500 and length
                    // 200 give 400.
                    return (bend.XPosition - bend.BendLength / 2).ToSWithUnit(measure: EMeasure.Length);
                case EInfo.StepChange:
                    return bend.StepChange2.X();
                case EInfo.StartAxes:
                    return mStartInfo;
                // These rows need the brake's step info. Without it, or for a title with no case
                // here such as OEMExpiryDate, the row shows "-".
                default:
                    var brake = mRTBrake.BendStepInfo;
                    if (brake != null)
                    {
                        switch (title)
                        {
                            case EInfo.StepChange: break;
                            case EInfo.OEMExpiryDate: break;
                            case EInfo.Force:
                                return Math.Round(brake.Tonnage, 2).ToSWithUnit(measure: EMeasure.Tonnage);
                            case EInfo.Radius:
                                return brake.Radius.ToSWithUnit(measure: EMeasure.Length);
                            case EInfo.DeflectionY1:
                                return brake.DeflectionY1.ToSWithoutUnit(measure: EMeasure.Length);
                            case EInfo.DeflectionY2:
                                return brake.DeflectionY2.ToSWithoutUnit(measure: EMeasure.Length);
                            case EInfo.Springback:
                                return Math.Round(brake.Springback, 2).ToS();
                            case EInfo.DeflectionTonnage:
                                return Math.Round(brake.TonnageDeflection, 2).ToSWithUnit(measure: EMeasure.Tonnage);
                            case EInfo.Y1Pressure:
                                return Math.Round(brake.Y1Pressure, 2).ToSWithUnit(measure: EMeasure.Pressure);
                            case EInfo.Y2Pressure:
                                return Math.Round(brake.Y2Pressure, 2).ToSWithUnit(measure: EMeasure.Pressure);
                            case EInfo.SheetSupport:
                                if (!brake.IsSheetSupportEnabled) return "-";
                                return 175.X();
                            case EInfo.Source:
                                return brake.TBSSource;
                            case EInfo.BumpAngle:
                                return Math.Round(brake.Angle, 2).ToSWithUnit(measure: EMeasure.Angle);
                            case EInfo.UpperToolHeight:
                                return brake.UpperToolHeight.ToSWithUnit(measure: EMeasure.Length);
                            case EInfo.LowerToolHeight:
                                return brake.LowerToolHeight.ToSWithUnit(measure: EMeasure.Length);
                            case EInfo.SafetyX:
                                return brake.SafetyX.ToSWithUnit(measure: EMeasure.Length);
                        }
                    }
                    return "-";
            }
        }

        /// <summary>
        /// Built once per runner, so parameter changes after the first read are not picked up. The
        /// array order is the row order of mDetailPanel, and OnDetailPlaneClick indexes it by panel
        /// selection, so both must stay the same array. PartCount sits earlier in Lite than in the
        /// full layout.
        /// </summary>
        EInfo[] Titles
        {
            get
            {
                if (mTitles == null)
                {
                    var list = new List<EInfo> { EInfo.Type, EInfo.Angle, EInfo.BumpAngle, EInfo.Length, EInfo.LeftPos, EInfo.PHolder, EInfo.Punch, EInfo.Die, EInfo.DHolder };
                    if (Parameters.DisplayToolHeights) list.AddM(new[] { EInfo.UpperToolHeight, EInfo.LowerToolHeight });
                    if (Parameters.DisplaySafetyX) list.Add(EInfo.SafetyX);
                    list.AddM(new[] { EInfo.Flange, EInfo.Repeat });
                    if (RA.Lite) list.Add(EInfo.PartCount);
                    list.AddM(new[] { EInfo.StartAxes, EInfo.StepChange, EInfo.Force });
                    if (!RA.Lite) list.Add(EInfo.PartCount);
                    if (MUtil.DebugDeflection) list.AddM(new[] { EInfo.Radius, EInfo.DeflectionY1, EInfo.DeflectionY2, EInfo.Springback, EInfo.DeflectionTonnage, EInfo.Y1Pressure, EInfo.Y2Pressure });
                    if (Parameters.SheetSupport) list.Add(EInfo.SheetSupport);
                    if (MUtil.DebugDeflection) list.Add(EInfo.Source);
                    mTitles = list.ToArray();
                }

                return mTitles;
            }
        }

        /// <summary>
        /// Only the sheet-support row is highlighted, and only while it is enabled for the loaded
        /// step.
        /// </summary>
        public bool Highlight(EInfo title)
        {
            var bsi = mRTBrake.BendStepInfo;
            if (bsi == null) return false;
            return title == EInfo.SheetSupport && bsi.IsSheetSupportEnabled;
        }

        /// <summary>
        /// Hides the bump-angle row for single-step bends and the repeat row when the repeat is
        /// exactly 1. A repeat of 0 still shows.
        /// </summary>
        public bool Skip(EInfo title)
        {
            var bend = mPgm[mCurrentBend];

            if (title == EInfo.BumpAngle && bend.BumpSteps == 1) return true;
            if (title == EInfo.Repeat && bend.Repeat == 1) return true;
            return false;
        }
        #endregion

        /// <summary>
        /// mInfoRight is the left-column width (recomputed in the constructor), mStatusWidth is set
        /// by RefreshTitle, and mGap offsets the live-axis panel horizontally.
        /// </summary>
        protected int mInfoRight = 210, mStatusWidth = 560, mGap;
        /// <summary>
        /// Static, so numeric mode carries over to the next runner.
        /// </summary>
        [PStatic] protected static bool sNumericMode;

        /// <summary>
        /// Order matters: the brake gets its mode and program before the first LoadCurrentBend.
        /// That load passes false because mStatus does not exist yet and RecomputeErrorMessages
        /// would use it. RefreshTitle runs before BendStatus is built because it sets mStatusWidth.
        /// </summary>
        protected PgmRunner(BendProgram pgm) : base(null, false, false, true, true, state: EAppState.RunProgram)
        {
            sIt = this;
            BUtils.ProgramLoaded(pgm);
            mRTBrake = RUtils.Brake.RTBrake;

            ShowErrorBelow = true;

            ButtonBar = true;
            mButtonBar.Top = 60;
            // The button bar fills the screen height below its top offset.
            mButtonBar.AvailableHeight = UILib.ScreenSize.Item2 - mButtonBar.Top;
            mButtonBar.Splits = [5, 8];
            mButtonBar.Cmds = Cmds;
            mButtonBar.PWatch(Action);
            Panel.SetZIndex(mButtonBar, 1);

            mPgm = pgm;
            SetMode(sRunMode);
            mRTBrake.LoadBendProgram(mPgm);
            LoadCurrentBend(false);

            mDetailPanel = new RInfoPanel(this, 210) { Top = 270, Titles = Titles };
            mDetailPanel.PWatch(OnDetailPlaneClick);
            Panel.SetZIndex(mDetailPanel, 1);
            // Natural width of the detail panel, widened below so the mode selector plus 20 px
            // fits.
            var pw = mDetailPanel.PossibleWidth();

            var extra = 170;
            // Lite on screens 800 px tall or less lifts the selector 130 px from the bottom
            // instead of 170.
            if (RA.Lite && UILib.ScreenSize.Item2 <= 800) extra = 130;
            mModeSelector = new RotarySwitch(2, [347.X(), 348.X(), 349.X()]) { Top = UILib.ScreenSize.Item2 - extra };
            pw = Math.Max(pw, (int)mModeSelector.Width + 20);
            var dpPercent = 0.25;
            var dpGap = -40;
            if (RA.Lite)
            {
                dpPercent = 0.3;
                dpGap = 0;
            }
            // Capped at 25% (30% in Lite) of screen width, e.g. a 1920 px screen and pw 400 give
            // min(400, 480) = 400.
            mDetailPanel.Width = Math.Min(pw, dpPercent * UILib.ScreenSize.Item1);
            // Half the space left after the detail panel and the 690 px info panel, then shifted
            // by -40 (0 in Lite). For example, button bar left 1600 and pw 400 give
            // (1600-400-690)/2 - 40 = 215.
            mGap = (int)((mButtonBar.Left - pw - mInfoPanelWidth) / 2) + dpGap;
            // AddLines draws the column divider at mInfoRight, so it must run after this.
            mInfoRight = (int)mDetailPanel.Width;

            AddLines();

            RefreshTitle();
            mStatus = new BendStatus(this, mStatusWidth, mPgm.IsPrevProgramAvailable, mPgm.IsNextProgramAvailable)
            {
                Left = UILib.ScreenSize.Item1 - mStatusWidth,
                Top = 0
            };
            mStatus.NavClicked += OnNavigationClicked;
            Children.Add(mStatus);

            mCycleStatus = new LEDPanel([341.X(), 342.X(), 343.X(), 344.X(), 345.X(), 346.X()]);
            Children.Add(mCycleStatus);
            RegisterEvent(mCycleStatus);
            mCycleStatus.Left = 22;
            mCycleStatus.Top = 80;

            // Centres the selector in the left column, never less than 10 px from the edge.
            mModeSelector.Left = Math.Max(10, (mInfoRight - mModeSelector.Width) / 2 - 10);
            Children.Add(mModeSelector);
            Panel.SetZIndex(mModeSelector, 2);
            // Selection 0 is Auto and 1 is SemiAuto; UpdateMode and OnModeChanged use the same
            // mapping.
            mModeSelector.Selection = sRunMode == EOpMode.Auto ? 0 : 1;
            mModeSelector.PWatch(OnModeChanged);

            Children.Add(mDetailPanel);

            // Snapshot used by Exit to detect edits made during the run.
            mClone = mPgm.Clone();

            StartLoadingPgm();

            mRTBrake.StepStarted += OnStepStarted;
            mRTBrake.StepCompleted += OnStepCompleted;
            PressBrake.RTMachine.ControlStateChanged += OnControlStateChanged;
            if (Parameters.CanLogTrace) PressBrake.RTMachine.TraceCompleted += OnTraceCompleted;

            // Deferred until after construction; any failure is only logged as a warning. 3D
            // programs get an invisible Lux panel in numeric mode or in the diagnostic runner.
            UILib.DoAfter(0, () =>
            {
                try
                {
                    if (mPgm is Pgm3D && (sNumericMode || this is PgmDiagnosticRunner))
                        UILib.CreateInvisibleLuxPanel();

                    AttachOrDetachNumericEdit();
                }
                catch (Exception ex)
                {
                    PLog.OutL(ELog.Warning, ex.Message);
                }
            });

            // The live timer is enabled later by AttachOrDetachNumericEdit; the update timer
            // starts here.
            mLiveTimer.Elapsed += OnLiveTimerTick;
            mStatus.BendChanged += OnBendCellChanged;
            mUpdateTimer.Elapsed += OnUpdateTimerElapsed;
            mUpdateTimer.Enabled = true;

            HighlightButtonBar();

            UILib.DoAfter(0, () => { Focus(); });

            KeyboardManager.OnDataReceived += OnDataReceived;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Reverses the constructor's subscriptions. It returns the brake to Program mode unless a
        /// linked program follows, aborts the loaded step, stops both timers and clears It.
        /// </summary>
        internal void UnLoadEvents()
        {
            KeyboardManager.OnDataReceived -= OnDataReceived;
            mButtonBar.PUnwatch(Action);
            mModeSelector.PUnwatch(OnModeChanged);
            mDetailPanel.PUnwatch(OnDetailPlaneClick);
            mRTBrake.StepStarted -= OnStepStarted;
            mRTBrake.StepCompleted -= OnStepCompleted;
            PressBrake.RTMachine.ControlStateChanged -= OnControlStateChanged;
            PressBrake.RTMachine.TraceCompleted -= OnTraceCompleted;
            if (!mContinuePgm) SetMode(EOpMode.Program);
            StopLoadingPgm();
            mRTBrake.AbortCurrentBendStep();
            mLiveTimer.Enabled = mUpdateTimer.Enabled = false;
            mStatus.BendChanged -= OnBendCellChanged;
            mStatus.NavClicked -= OnNavigationClicked;
            mLiveAxis?.PUnwatch(OnLiveAxisClicked);
            sIt = null;
        }

        /// <summary>
        /// Saves the program without asking before the base shutdown handling.
        /// </summary>
        protected override void OnEmergencyShutdown(object o, ERAProp prop)
        {
            Save();
            base.OnEmergencyShutdown(o, prop);
        }

        /// <summary>
        /// Base close runs first, then event and timer teardown.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            UnLoadEvents();
        }

        /// <summary>
        /// Collects start-up warnings from the parameters, the program's steps, every bend's cached
        /// messages and the program's load errors. They are shown 500 ms later, one alert each.
        /// </summary>
        void OnLoaded(object o, RoutedEventArgs args)
        {
            List<string> alertMessages = [];
            if (Parameters.SheetSupport)
            {
                if (mPgm.Steps.Any(a => a.LeftBAEnabled || a.RightBAEnabled))
                    alertMessages.Add(534.X());
            }
            if (Parameters.RGStations && !mRTBrake.IsRobotHandlingPart) alertMessages.Add(673.X());
            if (Parameters.HemSupportTable && mPgm.Steps.Any(a => a.IsHemTableMoving())) alertMessages.Add(689.X());

            PopulateAllMessage();
            // Compared with EqualsIC against mAlertMessages; one match anywhere adds a single
            // alert.
            if (Messages.SelectMany(a => a).Any(a => mAlertMessages.Any(b => b.EqualsIC(a.Item2))))
                alertMessages.Add(669.X());
            alertMessages.AddRange(mPgm.LoadErrors);
            if (PressBrake.IsManualBGAdded) alertMessages.Add(706.X());

            // The dialog may have closed during the delay, hence the IsLoaded check. The machine
            // is paused while the alerts are open.
            void Alert(List<string> messages)
            {
                if (!IsLoaded) return;
                Pause();
                foreach (var str in messages) PromptBox.Alert(this, str, true);
                Resume();
            }
            if (alertMessages.Count > 0)
                UILib.DoAfter(500, () => Alert(alertMessages));

            // With trace logging enabled, a trace is armed as soon as the screen loads.
            if (Parameters.CanLogTrace) Action(ECmd.Trigger);
        }

        /// <summary>
        /// With PraxisLink set, reaching the target closes the run and the done count cannot be
        /// edited by hand.
        /// </summary>
        private static bool AllowPgmOverProduce => !RALib.PraxisLink;
        private static bool AllowPartsDoneEditing => !RALib.PraxisLink;

        /// <summary>
        /// Setting the same count does nothing. Reaching the target (e.g. 10 of 10) stops the cycle
        /// and alerts, and without over-production the run is closed by a queued Done. A target of
        /// 0 means no limit.
        /// </summary>
        protected int QtyDone
        {
            set
            {
                if (mPgm.QtyDone == value) return;
                mPgm.QtyDone = value;
                if (mPgm.QtyNeeded > 0 && mPgm.QtyDone >= mPgm.QtyNeeded)
                {
                    Stop();
                    PromptBox.Alert(this, 376.X(), true);
                    if (!AllowPgmOverProduce) UILib.UIExec(() => Action(ECmd.Done));
                }
            }
            get => mPgm.QtyDone;
        }

        protected int QtyNeeded
        {
            set => mPgm.QtyNeeded = value;
            get => mPgm.QtyNeeded;
        }

        /// <summary>
        /// Sends the current bend, step and repeat to the brake. Recomputing messages needs
        /// mStatus, so it is skipped only when the caller knows nothing changed.
        /// </summary>
        public void LoadCurrentBend(bool updateBendStatus = true)
        {
            mRTBrake.LoadBendStep(CurrentBend, CurrentStep, CurrentRepeat);
            if (updateBendStatus)
                RecomputeErrorMessages();
        }

        /// <summary>
        /// Aborts the running step before reloading, so the brake never holds a step from the old
        /// program data.
        /// </summary>
        public void LoadCurrentPgm()
        {
            mRTBrake.AbortCurrentBendStep();
            mRTBrake.LoadBendProgram(mPgm);
        }

        /// <summary>
        /// If only the part count changed, it is copied into the clone, and a matching clone is
        /// saved silently, except for Praxis files. Any other difference asks to save; declining
        /// still writes the clone when the count changed, keeping the count but dropping the other
        /// edits. An empty program just closes.
        /// </summary>
        public void Exit()
        {
            if (mPgm.Count > 0)
            {
                var save = false;
                var isSameAs = false;
                var qtyChanged = mClone.QtyDone != mPgm.QtyDone;
                if (qtyChanged)
                {
                    mClone.QtyDone = mPgm.QtyDone;
                    isSameAs = mPgm.SameAs(mClone);
                    save = !isSameAs;
                    if (isSameAs && !PX.IsPraxisFile(mPgm.FileName)) SaveClone();
                }
                else save = !mPgm.SameAs(mClone);
                if (save || mAlwaysSave)
                {
                    Pause();
                    MaskBgrd();
                    try
                    {
                        if (mAlwaysSave || PromptBox.AskYesNo(this, 102.X(), false)) Save();
                        else
                        {
                            if (qtyChanged) SaveClone();
                        }
                    }
                    finally { Resume(); }
                }
            }
            Close();
        }

        /// <summary>
        /// A click outside the visible live edit hides it without committing.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (mLiveEdit != null && mLiveEdit.Visibility == Visibility.Visible)
            {
                var pos = e.GetPosition(this);
                var rect = new Rect(mLiveEdit.Left, mLiveEdit.Top, mLiveEdit.Width, mLiveEdit.Height);
                if (!rect.Contains(pos))
                    KillEdit();
            }
        }

        /// <summary>
        /// Only Enter commits; the edit handles every other key itself.
        /// </summary>
        void OnLiveEditKeyDown(object o, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitEdit();
                KillEdit();
            }
        }

        /// <summary>
        /// Tag holds comma-separated BendStepInfo property names, each set by reflection to the
        /// edited value; names with no matching property are skipped. For Y1 the Tag lists the Y1
        /// and Y2 names, e.g. "Y1Adjust,Y2Adjust", so one entry sets both sides. The cycle is
        /// stopped and the bend reloaded so the brake uses the new value.
        /// </summary>
        void CommitEdit()
        {
            if (mLiveEdit.Tag is string prop)
            {
                var info = mRTBrake.BendStepInfo;
                var t = info.GetType();
                foreach (var s in prop.Split(','))
                {
                    var p = t.GetProperty(s);
                    if (p != null)
                        p.SetValue(info, mLiveEdit.Value);
                }
                Stop();
                LoadCurrentBend(updateBendStatus: true);
                HighlightButtonBar();
            }
        }

        void KillEdit() => (mLiveEdit).Visibility = Visibility.Collapsed;

        /// <summary>
        /// Ignored for a locked program when DisableCorrInLock is set, and for anything but a
        /// click.
        /// </summary>
        void OnLiveAxisClicked(object o, ERAProp prop)
        {
            if (mPgm.IsLocked && MUtil.DisableCorrInLock) return;
            if (prop != ERAProp.Click) return;

            var bs = mRTBrake.BendStepInfo;
            var aName = mLiveAxis.LastClicked;
            if (aName == "X") aName = "X1";
            if (aName == "R") aName = "R1";

            // Maps an axis to its correction property; in ram angle-correction mode Y1/Y2 map to
            // angle corrections. Axes without a mapping give "" and the click is ignored.
            string GetPropName(string aname, IBendStepInfo bs)
            {
                var prop = "";
                switch (aname)
                {
                    case "Y1":
                        prop = bs.IsRamCorrAng ? "Y1AngleCorrection" : "Y1Adjust";
                        break;
                    case "Y2":
                        prop = bs.IsRamCorrAng ? "Y2AngleCorrection" : "Y2Adjust";
                        break;
                    case "X1": prop = "X1Adjust"; break;
                    case "X2": prop = "X2Adjust"; break;
                    case "Z1": prop = "Z1Adjust"; break;
                    case "Z2": prop = "Z2Adjust"; break;
                    case "R1": prop = "R1Adjust"; break;
                    case "R2": prop = "R2Adjust"; break;
                    case "Force": prop = "ForceAdjust"; break;
                    case "Crown": prop = "CrownAdjust"; break;
                }
                return prop;
            }
            var name = GetPropName(aName, bs);
            var names = name;
            if (aName == "Y1") names += "," + GetPropName("Y2", bs);
            if (name.IsBlank()) return;

            // Picks the BendSheet key whose limits bound the edit for this axis; unmapped axes use
            // None.
            BendSheet.E GetSheet(string axis)
            {
                switch (axis)
                {
                    case "X1":
                    case "X": return BendSheet.E.TotalY1Corr;
                    case "X2": return BendSheet.E.TotalY2Corr;
                    case "Z1": return BendSheet.E.TotalX1Corr;
                    case "Z2": return BendSheet.E.TotalX2Corr;
                    case "R1":
                    case "R": return BendSheet.E.TotalZ1Corr;
                    case "R2": return BendSheet.E.TotalZ2Corr;
                    default: return BendSheet.E.None;
                }
            }
            var (min, max) = BendSheet.GetLimits(GetSheet(aName), mPgm[mCurrentBend]);

            // If the clicked axis needs a different unit, the current edit is hidden and the
            // cached edit for that unit is used, created on first need.
            var measure = GetLiveMeasure(aName, bs);
            if (measure != mLiveEdit.Unit)
            {
                KillEdit();
                if (!mLiveEdits.TryGetValue(measure, out mLiveEdit))
                    mLiveEdits[measure] = mLiveEdit = MakeLiveEdit(measure);
            }
            mLiveEdit.Min = min;
            mLiveEdit.Max = max;
            mLiveEdit.Visibility = Visibility.Visible;
            mLiveEdit.Left = mLiveAxis.LastClickedLocation.X;
            mLiveEdit.Top = mLiveAxis.LastClickedLocation.Y;
            // Reads the current value through the first property name only; the cast requires that
            // property to be a double.
            mLiveEdit.Value = (double)bs.GetType().GetProperty(name).GetValue(bs, null);
            // Stored for CommitEdit, which writes every listed property.
            mLiveEdit.Tag = names;
            mLiveEdit.Focus();
        }

        /// <summary>
        /// Y1/Y2 use angle when ram angle correction is on, Force uses tonnage, Crown uses micron
        /// length, and every other axis uses the axis's own measure.
        /// </summary>
        internal static EMeasure GetLiveMeasure(string axis, IBendStepInfo bs)
        {
            switch (axis)
            {
                case "Y1":
                case "Y2":
                    if (bs.IsRamCorrAng) return EMeasure.Angle;
                    break;
                case "Force": return EMeasure.Tonnage;
                case "Crown": return EMeasure.LengthMicron;
            }
            return Axis.GetMeasure(axis);
        }

        /// <summary>
        /// Created hidden and accepting NaN, with Enter wired to commit.
        /// </summary>
        private RNumericEdit MakeLiveEdit(EMeasure measure)
        {
            var ret = new RNumericEdit(width: 149, measure: measure)
            { Height = 29, NanOK = true, Visibility = Visibility.Collapsed };
            ret.PreviewKeyDown += OnLiveEditKeyDown;
            Children.Add(ret);
            return ret;
        }

        /// <summary>
        /// The finished trace goes to the log (which keeps the last TraceNoOfBends), then the next
        /// one is armed.
        /// </summary>
        private void OnTraceCompleted()
        {
            // The trace is logged only if its file exists; the re-arm below happens either way.
            if (File.Exists(Trace.FileName)) PLog.SaveTrace(File.ReadAllBytes(Trace.FileName));
            Dispatcher.BeginInvoke(() => Action(ECmd.Trigger));
        }

        /// <summary>
        /// Only input from the configured device counts. The value is parsed with 0.0 as fallback,
        /// and the correction page opens only if none is already open.
        /// </summary>
        void OnDataReceived(string deviceName, string value)
        {
            if (deviceName != Parameters.OCBDeviceName) return;
            if (GeneralAdjust.It == null)
                ShowCorrectionPage(value.ToDouble(0.0));
        }

        /// <summary>
        /// Only Auto and SemiAuto are remembered in sRunMode, so the next runner starts in the last
        /// run mode and never in Program.
        /// </summary>
        protected internal void SetMode(EOpMode mode)
        {
            Toast.Show(377.X());
            mRTBrake.Mode = mode;
            if (mode == EOpMode.SemiAuto || mode == EOpMode.Auto)
                sRunMode = mode;
            Toast.Kill();
        }

        /// <summary>
        /// While subscribed, every external program load reloads the current bend into the brake.
        /// ManualPosZ drops this during manual positioning.
        /// </summary>
        void StartLoadingPgm() => DataComm.It.LoadProgram += OnLoadProgram;

        void StopLoadingPgm() => DataComm.It.LoadProgram -= OnLoadProgram;

        void OnLoadProgram() => LoadCurrentBend(updateBendStatus: false);

        void HighlightButtonBar()
        {
            var b = mPgm[mCurrentBend];
            mButtonBar.Highlight(ECmd.EditCycle, b.HasCycleAdjustments);
            mButtonBar.Highlight(ECmd.Corrections, b.HasCorrections);
            mButtonBar.Highlight(ECmd.Numeric, sNumericMode);
        }

        /// <summary>
        /// The machine is paused for the modal dialog. The angle is NaN from the button and the
        /// received value from the device. Afterwards the bend is reloaded with messages
        /// recomputed, since corrections may have changed.
        /// </summary>
        void ShowCorrectionPage(double angle)
        {
            Pause();
            new GeneralAdjust(this, mPgm[mCurrentBend], this, true, angle).ShowDialog();
            HighlightButtonBar();
            RedrawDetailPanel();
            Resume();
            LoadCurrentBend(updateBendStatus: true);
        }

        /// <summary>
        /// Button-bar adapter: runs the command that was clicked.
        /// </summary>
        private void Action(object o, ERAProp prop) => Action(mButtonBar.ClickedCmd);

        protected virtual void Action(ECmd cmd)
        {
            var bend = mPgm[mCurrentBend];

            switch (cmd)
            {
                case ECmd.Corrections:
                    ShowCorrectionPage(double.NaN);
                    break;
                case ECmd.Trace:
                    var traceview = new TraceView(this, mPgm);
                    traceview.ShowDialog();
                    break;
                // Stops before and after the manual positioning dialog and suspends external
                // program loads while it is open, then reloads the bend.
                case ECmd.ManualPosZ:
                    Stop();
                    StopLoadingPgm();
                    MaskBgrd();
                    new ManualPosX(this).ShowDialog();
                    Stop();
                    StartLoadingPgm();
                    LoadCurrentBend(updateBendStatus: false);
                    UnmaskBgrd();
                    break;
                case ECmd.EditCycle:
                    Pause();
                    new BendTimeline(bend, this, runningPgm: true, allowEditing: !mPgm.IsLocked).ShowDialog();
                    HighlightButtonBar();
                    RedrawDetailPanel();
                    Resume();
                    LoadCurrentBend(updateBendStatus: true);
                    break;
                // Exits first (which may prompt to save), then opens the editor on a later
                // dispatch.
                case ECmd.Edit:
                    Action(ECmd.Done);
                    UILib.DoAfter(0, () => { RA.MainWin.EditProgram(mPgm.FileName); });
                    break;
                case ECmd.Done:
                    Exit();
                    break;
                case ECmd.NextBend:
                    Stop();
                    GoToNextBend();
                    break;
                case ECmd.PrevBend:
                    Stop();
                    // Inside a multi-bump bend it steps back one bump. Re-setting the same bend
                    // keeps the step and resets the repeat before the decrement.
                    if (bend.BumpSteps > 1 && CurrentStep > 0)
                    {
                        var step = CurrentStep;
                        CurrentBend = mCurrentBend;
                        CurrentStep = step - 1;
                    }
                    else
                    {
                        // Otherwise it wraps to the previous bend at its last bump, e.g. from bend
                        // 0 of 5 to bend 4, and with 3 bumps to step 2.
                        CurrentBend = (mCurrentBend - 1 + mPgm.Count) % mPgm.Count;
                        CurrentStep = mPgm[mCurrentBend].BumpSteps > 1 ? mPgm[mCurrentBend].BumpSteps - 1 : 0;
                    }
                    LoadCurrentBend(updateBendStatus: false);
                    break;
                case ECmd.Numeric:
                    sNumericMode = !sNumericMode;
                    AttachOrDetachNumericEdit();
                    break;
                // Toggles sTrace and arms a new trace on the machine.
                case ECmd.Trigger:
                    sTrace = !sTrace;
                    PressBrake.RTMachine.Trigger(TraceAdr.StartTrace, TraceAdr.Status);
                    break;
            }
        }

        private void Save() => mPgm.Save(mPgm.FileName);
        /// <summary>
        /// Writes the clone over the program's own file.
        /// </summary>
        private void SaveClone() => mClone.Save(mPgm.FileName);

        /// <summary>
        /// Pause and Resume are paired around every modal dialog; Stop ends the current cycle.
        /// </summary>
        protected static void Pause() => PressBrake.RTMachine.Pause();

        protected static void Resume() => PressBrake.RTMachine.Resume();

        protected static void Stop() => PressBrake.RTMachine.CycleStop();

        /// <summary>
        /// Advances one bump within a multi-bump bend, otherwise wraps to the next bend, e.g. from
        /// the last of 5 bends to bend 0. With considerRepeat, landing on a bend with 0 repeats is
        /// treated as completed at once via OnStepCompleted, which in Auto advances again, so such
        /// bends are passed over in a chain.
        /// </summary>
        void GoToNextBend(bool considerRepeat = false)
        {
            var bend = mPgm[mCurrentBend];
            if (bend.BumpSteps > 1 && CurrentStep < bend.BumpSteps - 1)
            {
                var step = CurrentStep;
                CurrentBend = mCurrentBend;
                CurrentStep = step + 1;
            }
            else
            {
                CurrentBend = (mCurrentBend + 1) % mPgm.Count;
                CurrentStep = 0;
            }
            if (considerRepeat && mPgm[mCurrentBend].Repeat == 0)
            {
                OnStepCompleted();
                return;
            }
            LoadCurrentBend(updateBendStatus: false);
        }

        #region UI
        /// <summary>
        /// A vertical divider at the left column's edge and a horizontal one at y 240 inside that
        /// column.
        /// </summary>
        void AddLines()
        {
            Children.Add(new RLine(new Point(mInfoRight + 2, 52), new Point(mInfoRight + 2, UILib.ScreenSize.Item2 - 8), RPens.DarkDot, true));
            Children.Add(new RLine(new Point(20, 240), new Point(mInfoRight - 4, 240), RPens.DarkDot, true));
        }

        /// <summary>
        /// Uses the full title unless it leaves less than 560 px for the status strip. For example,
        /// a 1920 px screen and a 1400 px title give 445, so the short title is used and the width
        /// is fixed at 560. The caption height then follows the title.
        /// </summary>
        protected void RefreshTitle()
        {
            Children.Remove(mTitle);
            var name = mPgm.Name;
            var t = $"{378.X()}  •  {name}  •  {mPgm.MatlName}  •  {mPgm.Thickness.ToSWithUnit(measure: EMeasure.Length)}";
            var tempTitle = new RLabel(t, double.NaN, double.NaN, UILib.BigFont, 25);
            tempTitle.Left = 20;
            tempTitle.Top = 12;
            mStatusWidth = (int)(UILib.ScreenSize.Item1 - tempTitle.Width - 75);
            if (mStatusWidth < 560)
            {
                t = $"{378.X()}  •  {name}";
                tempTitle = new RLabel(t, double.NaN, double.NaN, UILib.BigFont, 25);
                tempTitle.Left = 20;
                tempTitle.Top = 12;
                mStatusWidth = 560;
            }
            Children.Add(mTitle = tempTitle);
            CaptionHeight = mTitle.Height + 5;
        }

        /// <summary>
        /// Base version only hides the live-axis panel; subclasses show their own content.
        /// </summary>
        protected virtual void ConnectPgmInfoPanel()
        {
            if (mLiveAxis != null)
                mLiveAxis.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Hooks for subclasses around modal dialogs; the base does nothing.
        /// </summary>
        protected virtual void MaskBgrd()
        {
        }

        protected virtual void UnmaskBgrd()
        {
        }

        /// <summary>
        /// Switches panels, runs the live timer only in numeric mode, and rebuilds the buttons
        /// because Display depends on the mode.
        /// </summary>
        void AttachOrDetachNumericEdit()
        {
            if (sNumericMode) ConnectNumericEdit();
            else ConnectPgmInfoPanel();
            mLiveTimer.Enabled = sNumericMode;
            mButtonBar.Cmds = Cmds;
            HighlightButtonBar();
        }

        /// <summary>
        /// The live-axis panel is built once and only shown again on later calls. It lists axes
        /// that are not dummy or are manual, ordered by type, plus fixed process rows and Crown
        /// when installed. The Length edit is created and cached here, so mLiveEdit exists before
        /// the first click.
        /// </summary>
        protected virtual void ConnectNumericEdit()
        {
            bool IsVisible(Axis a) => !a.Dummy || RUtils.Brake.IsManual(a.Name);

            if (mLiveAxis == null)
            {
                var allAxes = RUtils.Brake.Axes.Where(IsVisible).OrderBy(a => a.Type).ToArray();
                List<ELiveAxis> visible = [ELiveAxis.Mute, ELiveAxis.Pinch, ELiveAxis.Decomp, ELiveAxis.TDC];
                visible.AddM(new[] { ELiveAxis.None, ELiveAxis.Force });
                if (Parameters.IsCrownInstalled) visible.Add(ELiveAxis.Crown);
                mLiveAxis = new LiveAxisPanel(this, allAxes, [.. visible], width: mInfoPanelWidth, height: UILib.ScreenSize.Item2 - mStatus.Height - 15)
                {
                    Left = mInfoRight + 14 + mGap,
                    Top = mStatus.Height,
                    Owner = this
                };
                Children.Add(mLiveAxis);
                mLiveAxis.PWatch(OnLiveAxisClicked);
                mLiveEdit = MakeLiveEdit(EMeasure.Length);
                mLiveEdits[EMeasure.Length] = mLiveEdit;
            }
            mLiveAxis.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Static label per bend kind; standard bends with DirectY get their own label, and unknown
        /// kinds get "".
        /// </summary>
        public static string GetBendTypeName(BendStep step)
        {
            switch (step.BendType)
            {
                case EBendKind.Standard:
                    return step.DirectY ? 624.X() : 92.X();
                case EBendKind.Up:
                case EBendKind.Down: return 93.X();
                case EBendKind.Z: return 379.X();
                case EBendKind.PanEndUp:
                case EBendKind.PanEndDown: return 380.X();
                case EBendKind.BackGaugeToBendSurface: return 381.X();
                case EBendKind.Hem:
                case EBendKind.Flatten: return 76.X();
                default: return "";
            }
        }
        #endregion

        /// <summary>
        /// Maps each machine event to an index into the six LED labels given in the constructor.
        /// </summary>
        private static readonly Dictionary<ERTEvent, int> sEventHandler = new Dictionary<ERTEvent, int>
        {
            {ERTEvent.BDCReached, 4},
            {ERTEvent.BendCycleCompleted, 0},
            {ERTEvent.DecompressionPointReached, 5},
            {ERTEvent.MutePointReached, 2},
            {ERTEvent.PinchPointReached, 3},
            {ERTEvent.TDCLeft, 1},
        };

        /// <summary>
        /// Registers for every ERTEvent except None, and the handler looks up sEventHandler with
        /// the indexer, so every such value needs an entry. The LED change is pushed to the UI
        /// thread.
        /// </summary>
        static void RegisterEvent(LEDPanel lp)
        {
            var evMgr = PressBrake.It.RTBrake.RTEventManager;
            foreach (ERTEvent evEnum in typeof(ERTEvent).GetEnumValues())
            {
                if (evEnum == ERTEvent.None) continue;
                evMgr.RegisterToEvent(evEnum, (RTEventSource, param) =>
                    UILib.UIExec(() => lp.Selection = sEventHandler[evEnum]));
            }
        }

        /// <summary>
        /// Reports start or stop with the program, current bend and done count.
        /// </summary>
        void OnControlStateChanged(bool start) => BUtils.PgmRunStateChanged(mPgm.Name, mCurrentBend, start, mPgm.QtyDone);

        /// <summary>
        /// Queued to the UI thread without waiting; the message feeds the StartAxes row.
        /// </summary>
        private void OnStepStarted(int bendNo, string msg)
        {
            Dispatcher.BeginInvoke(() =>
            {
                mStartInfo = msg;
                RedrawDetailPanel();
                BUtils.BendStepChanged(mPgm.Name, bendNo);
            });
        }

        /// <summary>
        /// Done on UI thread.
        /// </summary>
        internal void OnStepCompleted()
        {
            // Runs synchronously on the UI thread. A bend is complete when its repeat count is
            // reached or is 0; otherwise the repeat count goes up. Only in Auto does a complete
            // bend advance; in every other case the same bend is reloaded.
            Dispatcher.Invoke(() =>
            {
                var stepComplete = false;
                var numRepeats = mPgm.Steps[CurrentBend].Repeat;
                if (CurrentRepeat >= numRepeats || numRepeats == 0)
                {
                    stepComplete = true;
                }
                else CurrentRepeat++;
                if ((mModeSelector.Selection == 0) & stepComplete)
                {
                    // The program counts as finished at the last bend with repeats, on its last
                    // bump and last repeat. For example, repeats [1,2,0] finish at bend 1, repeat
                    // 2. If no bend has repeats, nothing advances.
                    var lastRepeatStepIndex = mPgm.Steps.FindLastIndex(a => a.Repeat > 0);
                    if (lastRepeatStepIndex != -1)
                    {
                        var lastRepeatStep = mPgm.Steps[lastRepeatStepIndex];
                        var pgmCompleted = CurrentBend == lastRepeatStepIndex && CurrentStep == lastRepeatStep.BumpSteps - 1 && CurrentRepeat == lastRepeatStep.Repeat;
                        CurrentRepeat = 1;
                        if (pgmCompleted) OnBendPgmCompleted();
                        else GoToNextBend(considerRepeat: true);
                    }
                }
                else LoadCurrentBend(updateBendStatus: false);
            });
        }

        /// <summary>
        /// Done on UI thread
        /// </summary>
        void OnBendPgmCompleted()
        {
            // Incrementing goes through the QtyDone setter, which may stop and alert at the
            // target. Then the run moves to a linked program or wraps to the first bend that has
            // repeats.
            ++QtyDone;
            BUtils.PgmCompleted(mPgm.Name, QtyDone);
            RALib.PgmSrc.ReportProgress(mPgm.FileName, 1, 0);
            if (RunLinkPgm) GoToPgm(EDir.Right);
            else GoToNextBend(considerRepeat: true);
        }

        /// <summary>
        /// Resets step and repeat and reloads the current bend into the brake after a status-strip
        /// selection.
        /// </summary>
        void OnBendCellChanged(int bendNo)
        {
            Stop();
            CurrentStep = 0;
            CurrentRepeat = 1;
            LoadCurrentBend(updateBendStatus: false);
        }

        /// <summary>
        /// Redraws the live axis values while the numeric view is shown.
        /// </summary>
        void OnLiveTimerTick(object sender, ElapsedEventArgs e) => UILib.UIExec(() => mLiveAxis?.InvalidateVisual());

        /// <summary>
        /// Set around the UIExec call so an overlapping tick returns early.
        /// </summary>
        bool mEntry;

        /// <summary>
        /// Handler for UI updates in Runner 
        /// </summary>
        void OnUpdateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (mEntry) return;
            mEntry = true;
            UILib.UIExec(UpdateMode);
            mEntry = false;
        }

        /// <summary>
        /// Mirrors the brake's mode into the rotary switch every tick; Program or any other mode
        /// shows the error state. The LED brush shows whether a trace is active.
        /// </summary>
        void UpdateMode()
        {
            mModeSelector.Error = false;

            switch (mRTBrake.Mode)
            {
                case EOpMode.SemiAuto:
                    mModeSelector.Selection = 1;
                    break;
                case EOpMode.Auto:
                    mModeSelector.Selection = 0;
                    break;
                case EOpMode.Program:
                default:
                    mModeSelector.Error = true;
                    break;
            }

            // show trace status
            mCycleStatus.SelectionBrush = PressBrake.RTMachine.IsTraceActiveCached ? RBrushes.Text : RBrushes.LEDPanelSelection;
        }

        /// <summary>
        /// Selection 0 gives Auto, 1 gives SemiAuto, and anything else Program. The repeat count
        /// restarts and messages are recomputed, since skipped bends and the repeat display depend
        /// on the mode.
        /// </summary>
        void OnModeChanged(object o, ERAProp prop)
        {
            var mode = EOpMode.Program;
            if (mModeSelector.Selection == 0) mode = EOpMode.Auto;
            else if (mModeSelector.Selection == 1) mode = EOpMode.SemiAuto;
            else if (mModeSelector.Error) mode = EOpMode.Program;

            SetMode(mode);
            CurrentRepeat = 1;
            LoadCurrentBend(updateBendStatus: true);
            RedrawDetailPanel();
        }

        /// <summary>
        /// Selection indexes Titles. Part count is editable when allowed; the repeat row opens only
        /// in Auto with more than one repeat, and a chosen repeat is loaded into the brake at once.
        /// </summary>
        void OnDetailPlaneClick(object o, ERAProp prop)
        {
            if (prop == ERAProp.Selection)
            {
                if (Titles[mDetailPanel.Selection] == EInfo.PartCount && AllowPartsDoneEditing)
                {
                    var pp = new PartCountSetter(this, QtyDone, QtyNeeded);
                    Pause();
                    if (pp.ShowDialog().GetValueOrDefault())
                    {
                        QtyDone = pp.QtyDone;
                        QtyNeeded = pp.QtyNeeded;
                        RedrawDetailPanel();
                    }
                    Resume();
                }
                else if (Titles[mDetailPanel.Selection] == EInfo.Repeat)
                {
                    var step = mPgm.Steps[mCurrentBend];
                    if (step.Repeat > 1 && mRTBrake.Mode == EOpMode.Auto)
                    {
                        var pr = new RepeatDlg(this, CurrentRepeat, step.Repeat);
                        Pause();
                        if (pr.ShowDialog().GetValueOrDefault())
                        {
                            CurrentRepeat = pr.Repeat;
                            Stop();
                            LoadCurrentBend(updateBendStatus: false);
                        }
                        Resume();
                    }
                }

                // In demo mode a click on the first row simulates a completed step.
                if (mDetailPanel.Selection == 0 && MUtil.DemoMode)
                    OnStepCompleted();
            }
        }

        protected void RedrawDetailPanel() => (mDetailPanel).InvalidateVisual();

        #region Statics
        /// <summary>
        /// Warns about tools, then picks the runner: single bend, diagnostic (with the setup for 3D
        /// programs), 3D for non-direct programs, or direct. The runner opens modeless and checks
        /// the program in when closed.
        /// </summary>
        public static void Run(RDialog parent, BendProgram pgm, int setupNo, bool singleBend = false)
        {
            CheckTools(parent, pgm, setupNo);

            BUtils.PgmChanged(pgm.Name, EAppState.RunProgram);
            RDialog runner;
            if (singleBend) runner = new SingleBendRunner(pgm);
            else if (Parameters.ShowDiagnosticPage)
            {
                BendSetup stp = null;
                if (pgm is Pgm3D pgm3D) stp = pgm3D.GetBendSetup(setupNo);
                runner = new PgmDiagnosticRunner(pgm, stp);
            }
            else if (!pgm.DirectPgm) runner = new Pgm3DRunner(pgm, setupNo);
            else runner = new PgmDirectRunner(pgm);

            runner.Show();
            runner.Closed += (o, e) => { PgmWillClose(pgm); };
        }

        static void CheckTools(RDialog parent, BendProgram pgm, int a) // check and warn
        {
            // Tools without inventory, then tools with excess that are not in the first list,
            // combined into one alert with a single line or a bulleted list each.
            var noInventory = pgm.Mounts.Where(b => !TLibrary.It.HasInventory(b.Tool)).Select(f => f.Tool).Distinct().ToList();
            var hasExcess = pgm.Mounts.Where(g => g.HasExcess).Select(i => i.Tool).Distinct().Where(j => !noInventory.Contains(j));
            var bb = noInventory.Count switch
            {
                0 => "",
                1 => 535.X(noInventory[0].Name),
                _ => 536.X() + string.Join("", noInventory.Select(k => "\r\n   • " + k.Name))
            };
            if (hasExcess.Any())
            {
                if (!bb.IsBlank()) bb += "\r\n";
                bb += hasExcess.Many() ? 712.X() + string.Join("", hasExcess.Select(l => "\r\n   • " + l.Name)) :
                711.X(hasExcess.First().Name);
            }
            if (!bb.IsBlank())
                PromptBox.Alert(parent, bb, false);
        }

        /// <summary>
        /// Continue into the linked program only when linking is enabled, one exists, and its setup
        /// is unchanged or a robot handles the part.
        /// </summary>
        internal bool RunLinkPgm => DoContinuePgm && IsLinkPgmAvailable && (IsLinkPgmToolHeightSame || IsLinkPgmUsingRobot);
        private bool IsLinkPgmAvailable => mPgm.IsLinkPgmAvailable;
        private bool? mIsLinkPgmSetupSame;
        /// <summary>
        /// Computed once per runner; loads the next program from file only when one is linked,
        /// otherwise it caches false.
        /// </summary>
        private bool IsLinkPgmToolHeightSame => mIsLinkPgmSetupSame ?? (bool)(mIsLinkPgmSetupSame = IsLinkPgmAvailable &&
            !BendProgram.GetFromFile(mPgm.NextProgram, 0).Item1.SetupChangedSinceLastRun(true));
        private bool IsLinkPgmUsingRobot => Parameters.ShouldConnectAllPgmInRobot && mRTBrake.IsRobotHandlingPart;
        private static bool DoContinuePgm => Parameters.ShouldConnectLinkPgm || Parameters.ShouldConnectAllPgmInRobot;
        
        internal static void PgmWillClose(BendProgram pgm)
        {
            pgm.Checkin();
            if (PX.IsPraxisFile(pgm.FileName))
                RA.MainWin.UpdateSelectedPgm();
        }

        private void OnNavigationClicked(EDir dir)
        {
            Stop();
            GoToPgm(dir);
        }

        /// <summary>
        /// Right with a linked program opens the next file at setup 0. Otherwise the setup rotates,
        /// e.g. SetupNo 0 of 3 gives 2 for Left and 1 for Right. mContinuePgm is set before Done
        /// closes the runner, so UnLoadEvents keeps the brake mode. The setup sheet is forced when
        /// tool heights differ and no robot handles parts.
        /// </summary>
        private void GoToPgm(EDir dir)
        {
            var ecnPgmName = mPgm.FileName;
            var setupNo = 0;
            var setupCnt = mPgm.SetupChangeCount;
            var linkPgmAvailable = IsLinkPgmAvailable;
            if (dir == EDir.Right && linkPgmAvailable) ecnPgmName = mPgm.NextProgram;
            else setupNo = (mPgm.SetupNo + (dir == EDir.Left ? -1 : 1) + setupCnt) % setupCnt;

            var heightsNotSame = !IsLinkPgmToolHeightSame && !IsLinkPgmUsingRobot;
            mContinuePgm = DoContinuePgm && !heightsNotSame && IsLinkPgmAvailable;
            Action(ECmd.Done);

            var opt = heightsNotSame ? HomePage.ESetupSheet.Show : HomePage.ESetupSheet.ShowIfNecessary;
            if (!DoContinuePgm) opt = HomePage.ESetupSheet.ShowIfNecessary;
            UILib.DoAfter(0, () => RA.MainWin.CheckAndRun(ecnPgmName, setupNo, opt));
        }

        /// <summary>
        /// Area left for subclass content: right of the left column, left of the button bar, below
        /// the status strip.
        /// </summary>
        protected double ContentLeft => mInfoRight + 5;
        protected double ContentTop => mStatus.Height;
        protected double ContentWidth => mButtonBar.Left - mInfoRight - 14;
        protected double ContentHeight => UILib.ScreenSize.Item2 - mStatus.Height - 15 - 32;

        protected virtual ECmd[] Cmds
        {
            get
            {
                // Slot 2 is a None placeholder replaced by ManualPosZ when allowed. Trace buttons
                // are optional, and Display appears only outside numeric mode for non-direct
                // programs.
                var ec = new List<ECmd> { ECmd.NextBend, ECmd.PrevBend, ECmd.None, ECmd.Corrections, ECmd.EditCycle };
                if (Parameters.AllowManualPositionZ) ec[2] = ECmd.ManualPosZ;
                if (Parameters.DisplayTrace) ec.AddM(new[] { ECmd.Trace, ECmd.Trigger });

                var right = new[] { ECmd.Numeric, ECmd.Edit, (!sNumericMode && !(mPgm?.DirectPgm ?? false)) ? ECmd.Display : ECmd.None, ECmd.Done };
                ec.AddM(right);
                // Lite with more than 9 buttons drops the None placeholders, e.g. 11 with two
                // placeholders becomes 9.
                if (RA.Lite && ec.Count > 9) ec = [.. ec.Where(a => a != ECmd.None)];
                return ec.ToArray();
            }
        }

        /// <summary>
        /// Static run mode reused by the next runner, SemiAuto by default.
        /// </summary>
        [PStatic] protected static EOpMode sRunMode = EOpMode.SemiAuto;
        private static bool sTrace = false;
        #endregion
    }
}
