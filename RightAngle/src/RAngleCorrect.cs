/*
 * Provides a tab for correcting a bend step's angle and a small dialog that stores a copy choice
 * in a static field. The tab's selector has four modes: 0, 1 and 2 show one (centre), two (left
 * and right) or three measured-angle edits, and 3 shows direct Y1/Y2, crown and force adjustment
 * edits. PopulateUI builds the selector, disables modes the step or machine cannot use, and calls
 * AngleCountChanged, which rebuilds the whole edit canvas on each selection change and after each
 * reading. OnDataReceived normalises each incoming angle and fills left, right and centre in turn
 * through mCorrectState; Apply sends the measured angles on and resets that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static RightAngle.StringResources;

namespace RightAngle
{
    /// <summary>
    /// Two-button dialog; whichever button fires sets Option and closes it.
    /// </summary>
    class CopyOptionsDlg : RDialog
    {
        /// <summary>
        /// Static so the choice outlives the dialog; the constructor resets it to None, and it
        /// stays None if the dialog closes without a button press.
        /// </summary>
        public static CopyOption Option;
        private readonly RButton mCopyAll;
        private readonly RButton mCopyParallel;

        public CopyOptionsDlg(RDialog parent) : base(parent)
        {
            Background = RBrushes.DlgBgrd;
            Width = 470;
            Height = 140;
            mCopyAll = new RButton(ERTag.CopySimilar, 430.0, 40.0) { Left = 20.0, Top = 30.0 };
            Children.Add(mCopyAll);
            mCopyParallel = new RButton(ERTag.CopyParallelSimilar, 430.0, 40.0) { Left = 20.0, Top = 80.0 };
            Children.Add(mCopyParallel);
            Option = CopyOption.None;
            mCopyAll.PWatch(Action);
            mCopyParallel.PWatch(Action);
        }

        /// <summary>
        /// Unwatching stops the buttons from calling Action after the dialog is gone.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            mCopyAll.PUnwatch(Action);
            mCopyParallel.PUnwatch(Action);
            base.OnClosed(e);
        }

        private void Action(object o, ERAProp prop)
        {
            // Any sender other than mCopyAll, with any property, counts as Parallel.
            Option = o == mCopyAll ? CopyOption.All : CopyOption.Parallel;
            Close();
        }
    }

    /// <summary>
    /// Measurement state (mLeftAngle, mCentralAngle, mRightAngle, mCorrectState) survives canvas
    /// rebuilds and is set back to the step's target angle in InitializeAngleCorrectState.
    /// </summary>
    class RAngleCorrect : RTabContent
    {
        /// <summary>
        /// Static, so the last chosen mode carries over to later instances; PopulateUI restores it
        /// only for a running angle bend.
        /// </summary>
        private static int AngleSelect;
        private Radiobutton mAngleSelect;
        private RKVPair mAngleInfo;
        private RCheckbox mDepthCollision;
        /// <summary>
        /// Visible measured-angle edits in left-to-right order; Apply passes their values in this
        /// order.
        /// </summary>
        private readonly List<RNumericEdit> mMeasuredAngle = new List<RNumericEdit>();
        private readonly RCanvas mAngleCanvas = new RCanvas();
        /// <summary>
        /// Which reading comes next: 0 is left (and seeds all three), 1 is right, 2 is centre.
        /// </summary>
        private int mCorrectState;
        private double mLeftAngle;
        private double mCentralAngle;
        private double mRightAngle;
        private bool mReadOnly;

        public RAngleCorrect(GeneralAdjust ga, bool running = false) : base(ga, running) { }

        public void GoToAngleCorrection(int selection)
        {
            mAngleSelect.Selection = selection;
        }

        /// <summary>
        /// None entries keep the array at seven slots; TwoAngles is hidden in mode 3 and SMD
        /// appears only while running.
        /// </summary>
        public override ECmd[] Cmds =>
            new[] { ECmd.NextBend, ECmd.PrevBend, mAngleSelect.Selection != 3 ? ECmd.TwoAngles : ECmd.None, ECmd.General, mRunning ? ECmd.SMD : ECmd.None,
                mGeneralCorrection ? ECmd.None : ECmd.CrownAdjustInfo, ECmd.Done }; // In general correction we do not need correcting status

        public override void Action(ECmd cmd)
        {
            base.Action(cmd);
            // Mode 3 has no measured edits, so Reset restores them to the target angle only in
            // modes 0 to 2.
            if (cmd == ECmd.Reset && mAngleSelect.Selection != 3)
            {
                ClearAngleCorrections();
            }
        }

        public override void Apply()
        {
            // we still need to apply angle correction when the content changed.
            if (mMeasuredAngle.Any(a => !a.Value.EQ(mStep.Angle)))
            {
                // If any edit is out of range nothing is sent, yet the edits are still cleared
                // below.
                if (mMeasuredAngle.All(a => a.IsWithinRange))
                {
                    RUtils.Brake.RTBrake.AngleCorrect(mMeasuredAngle.Select(a => a.Value).ToArray());
                }
            }
            // Because the edits are cleared and the state reset after every Apply, the next Apply
            // sends nothing until new angles are entered.
            ClearAngleCorrections();
            InitializeAngleCorrectState();
        }

        public override void CopyCorrections()
        {
            if (mReadOnly)
            {
                return;
            }

            var choice = new[] { ECmd.CopyToSimilar, ECmd.CopyToGeneral, ECmd.CopyCancel };
            // Choose's result is shifted to a zero-based index; a result of 0 yields -1 and
            // returns, and CopyCancel matches neither branch below.
            var idx = ChoiceChooser.Choose(mOwner, choice) - 1;
            if (idx == -1)
            {
                return;
            }

            if (choice[idx] == ECmd.CopyToSimilar)
            {
                var pgm = mStep.Pgm;
                for (var i = 0; i < pgm.Count; i++)
                {
                    var bend = pgm[i];
                    // mStep itself is skipped by reference; all four adjustments and the
                    // depth-collision flag are copied onto each matching bend.
                    if (bend != mStep && bend.Angle.EQ(mStep.Angle, 0.5))
                    {
                        bend.Y1Adjust = mStep.Y1Adjust;
                        bend.Y2Adjust = mStep.Y2Adjust;
                        bend.ForceAdjust = mStep.ForceAdjust;
                        bend.CrownAdjust = mStep.CrownAdjust;
                        bend.DepthCollisionOK = mStep.DepthCollisionOK;
                    }
                }
            }
            else if (choice[idx] == ECmd.CopyToGeneral && PromptBox.AskYesNo(mOwner, X(128)))
            {
                var pgm = mStep.Pgm;
                var info = RUtils.Brake.RTBrake.BendStepInfo;
                // Linear Y adjustments become program angle adjustments by negating them, dividing
                // by the sensitivity and clamping to ±90; e.g. Y1Adjust 0.02 with sensitivity 0.01
                // gives -2. With an invalid sensitivity the Y angles stay unchanged, but force and
                // crown are still copied.
                if (info.AngleSensitivity.IsValidNumber())
                {
                    pgm.Y1AdjustAngle = (-mStep.Y1Adjust.ToValidNumber() / info.AngleSensitivity).Clamp(-90, 90);
                    pgm.Y2AdjustAngle = (-mStep.Y2Adjust.ToValidNumber() / info.AngleSensitivity).Clamp(-90, 90);
                }
                pgm.ForceAdjust = mStep.ForceAdjust;
                pgm.CrownAdjust = mStep.CrownAdjust;

                // Once the values are moved to the program, the step's own values are set to NaN
                // so it carries no corrections of its own; the UI is then rebuilt.
                mStep.Y1Adjust = mStep.Y2Adjust = double.NaN;
                mStep.ForceAdjust = mStep.CrownAdjust = double.NaN;
                PopulateUI();
                mOwner.HighlightGeneralCorrections();
            }
        }

        protected override void OnPropChanged(string propName)
        {
            base.OnPropChanged(propName);
            // A Y1AdjustAngle change is mirrored into the Y2AdjustAngle edit, which exists only in
            // mode 3 under general correction; only that edit's shown value is set here.
            if (propName == nameof(BendProgram.Y1AdjustAngle))
            {
                var twin = mAngleCanvas.Children.OfType<RNumericEdit>().FirstOrDefault(a => a.Tag as string == nameof(BendProgram.Y2AdjustAngle));
                if (twin != null)
                {
                    twin.Value = mStep.Pgm.Y1AdjustAngle;
                }
            }
        }

        public override void Update()
        {
            // The info panel appears only while running outside general correction; each call
            // removes the old panel and builds a new one from the live BendStepInfo.
            if (mRunning && !mGeneralCorrection)
            {
                mCanvas.Children.Remove(mAngleInfo);
                var info = RUtils.Brake.RTBrake.BendStepInfo;
                var kv = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(X(129), info.Y1.ToDisplay()),
                    new KeyValuePair<string, string>(X(130), info.Y2.ToDisplay()),
                    new KeyValuePair<string, string>(X(131), info.CrownAim.ToDisplay(measure: EMeasure.LengthMicron)),
                    new KeyValuePair<string, string>(X(132), info.Tonnage.ToDisplay(measure: EMeasure.Tonnage)),
                };
                // Measured modes list the linear Y adjustments plus the sensitivity rounded to 3
                // places; mode 3 lists angle corrections instead; force bends get neither
                // sensitivity nor angle corrections.
                if (mAngleSelect.Selection != 3)
                {
                    kv.Add(new KeyValuePair<string, string>(X(133), info.Y1Adjust.ToDisplay()));
                    kv.Add(new KeyValuePair<string, string>(X(134), info.Y2Adjust.ToDisplay()));
                    if (!mStep.IsForceBend)
                    {
                        kv.Add(new KeyValuePair<string, string>(X(704), Math.Round(info.AngleSensitivity, 3).ToDisplay(measure: EMeasure.AngleSensitivity)));
                    }
                }
                else if (!mStep.IsForceBend)
                {
                    kv.Add(new KeyValuePair<string, string>(X(133), info.Y1AngleCorrection.ToDisplay(measure: EMeasure.Angle)));
                    kv.Add(new KeyValuePair<string, string>(X(134), info.Y2AngleCorrection.ToDisplay(measure: EMeasure.Angle)));
                }

                mAngleInfo = MakeKVPair(370, 65, kv.ToArray());
                mCanvas.Children.Add(mAngleInfo);
            }
        }

        /// <summary>
        /// Runs as the selector's handler and is also called directly after setup and after each
        /// reading with ERAProp.Dirty. Only Selection resets the measurement state, so Dirty
        /// rebuilds keep the readings and move focus to the next expected edit.
        /// </summary>
        private void AngleCountChanged(object o, ERAProp prop)
        {
            if (prop == ERAProp.Selection)
            {
                InitializeAngleCorrectState();
            }
            // Cmds depends on the selection, so the commands are refreshed.
            mRefreshCmds?.Invoke();
            var rra = (Radiobutton)o;
            mAngleCanvas.Children.Clear();
            ClearUI(true);
            mMeasuredAngle.Clear();
            RNumericEdit edit, first = null, active = null;
            var leftEdge = 0;
            var top = 0;
            AngleSelect = rra.Selection;
            switch (rra.Selection)
            {
                case 0:
                case 1:
                case 2:
                    // In measured modes the edits sit at x 40, 170 and 300 on y 250 with labels
                    // below; the force edit goes at left 300, top 330 unless mode 0 moves it.
                    leftEdge = 300;
                    top = 330;
                    mAngleCanvas.Children.Add(new RLabel(X(136), 100, double.NaN, null, double.NaN, TextAlignment.Left) { Left = 40, Top = 215 });
                    mAngleCanvas.Children.Add(new RLine(30, 285, 410, 285, RPens.ThickHighlightText));

                    for (var i = 0; i < 3; i++)
                    {
                        var visible = true;
                        var val = mLeftAngle;
                        // Mode 0 shows only the centre edit, mode 1 shows left and right, and mode
                        // 2 shows all three with their stored values.
                        switch (mAngleSelect.Selection)
                        {
                            case 0:
                                visible = i == 1;
                                if (visible)
                                {
                                    // In mode 0 the force edit moves left to 170, or stays further
                                    // right if the X(143) label plus 5 is wider than that.
                                    leftEdge = (int)Math.Max(170, new RLabel(X(143)).Width + 5);
                                }
                                val = mCentralAngle;
                                break;
                            case 1:
                                visible = i != 1;
                                val = i == 0 ? mLeftAngle : mRightAngle;
                                break;
                            case 2:
                                switch (i)
                                {
                                    case 0: val = mLeftAngle; break;
                                    case 1: val = mCentralAngle; break;
                                    case 2: val = mRightAngle; break;
                                }
                                break;
                        }
                        if (visible)
                        {
                            var x = 130 * i + 40;
                            var y = 250;
                            edit = MakeEdit(x, y, 100, EMeasure.Angle, "");
                            mAngleCanvas.Children.Add(edit);
                            edit.Value = val;
                            // Measured entries are limited to 1 to 180.
                            edit.Min = 1;
                            edit.Max = 180;
                            mMeasuredAngle.Add(edit);
                            mAngleCanvas.Children.Add(new RLabel(new[] { X(137), X(138), X(139) }[i], 100, double.NaN, null, double.NaN, TextAlignment.Left) { Left = x, Top = y + 36 });
                            if (first == null)
                            {
                                first = edit;
                            }
                            // Marks the edit for the next expected reading: left at state 0, right
                            // at state 1, centre at state 2. For example, in mode 1 the state is 1
                            // after the first reading, so the right edit gets focus.
                            var activeCond = i == 2 ? mCorrectState == 1 : mCorrectState == 2;
                            if (i == 0)
                                activeCond = mCorrectState == 0;
                            if (activeCond)
                            {
                                active = edit;
                            }
                        }
                    }
                    break;
                case 3:
                    // leftEdge grows to fit the widest of the X(140) to X(142) labels plus 5;
                    // under general correction the Y edits are unitless program angle adjustments,
                    // otherwise they are step adjustments.
                    leftEdge = 265;
                    top = 225;
                    var measure = mGeneralCorrection ? EMeasure.Unitless : EMeasure.Angle;
                    for (int i = 140; i < 143; i++)
                    {
                        leftEdge = (int)Math.Max(new RLabel(X(i)).Width + 5, leftEdge);
                    }
                    mAngleCanvas.Children.Add(new RLabel(X(140), leftEdge - 5) { Top = top - 1 });
                    mAngleCanvas.Children.Add(edit = MakeEdit(leftEdge, top, 100, measure, mGeneralCorrection ? nameof(BendProgram.Y1AdjustAngle) : nameof(BendStep.Y1Adjust)));
                    first = edit;
                    top += 35;
                    mAngleCanvas.Children.Add(edit = MakeEdit(leftEdge, top, 100, measure, mGeneralCorrection ? nameof(BendProgram.Y2AdjustAngle) : nameof(BendStep.Y2Adjust)));
                    mAngleCanvas.Children.Add(new RLabel(X(141), leftEdge - 5) { Top = top - 1 });
                    top += 35;
                    // The crown edit appears only when crown is installed; each row sits 35 below
                    // the last.
                    if (Parameters.IsCrownInstalled)
                    {
                        mAngleCanvas.Children.Add(MakeEdit(leftEdge, top, 100, EMeasure.LengthMicron, nameof(BendStep.CrownAdjust)));
                        mAngleCanvas.Children.Add(new RLabel(X(142), leftEdge - 5) { Top = top - 1 });
                        top += 35;
                    }
                    break;
            }
            // The force edit is added in every mode, below the last row placed above it.
            mAngleCanvas.Children.Add(MakeEdit(leftEdge, top, 100, EMeasure.Tonnage, nameof(BendStep.ForceAdjust)));
            mAngleCanvas.Children.Add(new RLabel(X(143), leftEdge - 5) { Top = top - 1 });
            var upperTop = top + 60;
            if (!mGeneralCorrection)
            {
                // The checkbox sits 60 below the force row and writes straight to mStep through
                // DepthCollisionChanged.
                mAngleCanvas.Children.Add(mDepthCollision = MakeCheckbox(X(144), 40, upperTop));
                mDepthCollision.Checked = mStep.DepthCollisionOK;
                mDepthCollision.PWatch(DepthCollisionChanged);
            }

            // Focus priority from lowest to highest: the first edit, then an edit with the same
            // Tag as the one focused before the rebuild, then the edit for the next expected
            // reading.
            var lastFocused = Keyboard.FocusedElement as RNumericEdit;
            var sameTag = mAngleCanvas.Children.OfType<RNumericEdit>().FirstOrDefault(a => a.Tag == lastFocused?.Tag);
            if (sameTag != null)
            {
                first = sameTag;
            }
            if (active != null)
            {
                first = active;
            }

            Keyboard.Focus(first);
            // Update runs here because the info rows depend on the selected mode.
            Update();
        }

        private void ClearAngleCorrections()
        {
            // Setting every edit back to the target angle makes the next Apply see no change.
            mMeasuredAngle.ForEach(a => a.Value = mStep.Angle);
        }

        private static RCheckbox MakeCheckbox(string text, int left, int top)
        {
            return new RCheckbox(text) { Left = left, Top = top, WhiteTick = true };
        }

        protected override void PopulateUI()
        {
            ClearUI();
            InitializeAngleCorrectState();
            // The old selector is unwatched before it is replaced, so it no longer triggers
            // rebuilds.
            if (mAngleSelect != null)
            {
                DetachEventHandler();
            }

            mAngleSelect = new Radiobutton(new[]
            {
                X(148),
                X(122),
                X(123),
                X(124),
            })
            { DotMargin = 3, DotBgrdBrush = RBrushes.RadioBtnBgrd, DotBrush = RBrushes.RadioBtn };
            mCanvas.Children.Add(mAngleSelect);

            // When not running, under general correction, or for a non-angle bend, mode 0 is
            // disabled and mode 3 forced; modes 1 and 2 are disabled further down, leaving only
            // mode 3.
            if (!mRunning || mGeneralCorrection || !mStep.IsAngleBend)
            {
                mAngleSelect.DisableChoice(0, X(125));
                mAngleSelect.Selection = 3;
            }
            else
            {
                mAngleSelect.Selection = AngleSelect;
            }

            var des = X(126);
            var limit = Parameters.TwoAngleCorrectLimt;
            // Modes 1 and 2 need the bend length to reach their limits; X(126) is formatted with
            // that limit.
            if (mStep.BendLength < limit)
            {
                mAngleSelect.DisableChoice(1, string.Format(des, limit));
            }
            limit = Parameters.ThreeAngleCorrectLimit;
            if (mStep.BendLength < limit)
            {
                mAngleSelect.DisableChoice(2, string.Format(des, limit));
            }
            if (RUtils.Brake.CwnModel == null || !Parameters.IsCrownInstalled)
            {
                mAngleSelect.DisableChoice(2, X(127));
            }

            if (!mRunning || mGeneralCorrection || !mStep.IsAngleBend)
            {
                mAngleSelect.DisableChoice(1, X(125));
                mAngleSelect.DisableChoice(2, X(125));
            }

            // Mode 2 is also disabled when its length limit exceeds the table length.
            if (Parameters.ThreeAngleCorrectLimit > RALib.BMC.TableLength)
            {
                mAngleSelect.DisableChoice(2, X(125));
            }

            // Falls back to mode 0 when the chosen mode is disabled, e.g. a remembered mode 2 on a
            // short running angle bend, where mode 0 stays enabled.
            if (!mAngleSelect.IsChoiceEnabled(mAngleSelect.Selection))
            {
                mAngleSelect.Selection = 0;
            }

            // angle correction
            mAngleSelect.Left = 40;
            mAngleSelect.Top = 60;
            mCanvas.Children.Add(mAngleCanvas);
            // The first layout comes from a direct call with Selection, which resets the
            // measurement state, before the handler is watched.
            AngleCountChanged(mAngleSelect, ERAProp.Selection);
            mAngleSelect.PWatch(AngleCountChanged);
            Update();

            // The tab is read-only when the program is locked and MUtil.DisableCorrInLock is set;
            // every element on the main canvas is then disabled, and CopyCorrections does nothing.
            mReadOnly = mStep.Pgm.IsLocked && MUtil.DisableCorrInLock;
            mCanvas.Children.OfType<UIElement>().ForEach(a => a.IsEnabled = !mReadOnly);
            if (mRunning && mAngleInfo != null)
            {
                // Widens the tab to fit the info panel plus a margin of 10.
                Width = Math.Max(Width, mAngleInfo.Left + mAngleInfo.Width + 10);
            }
        }

        protected override void OnLoaded()
        {
            // move focus to first item
            Keyboard.Focus(mAngleCanvas.Children.OfType<RNumericEdit>().FirstOrDefault());
        }

        protected override void OnUnloaded()
        {
            // Unloading drops any partial readings as well as the handlers.
            DetachEventHandler();
            InitializeAngleCorrectState();
        }

        private void DetachEventHandler()
        {
            mAngleSelect.PUnwatch(AngleCountChanged);
            mDepthCollision?.PUnwatch(DepthCollisionChanged);
        }

        private void DepthCollisionChanged(object o, ERAProp prop)
        {
            mStep.DepthCollisionOK = mDepthCollision.Checked;
        }

        public override void OnDataReceived(double value)
        {
            var val = value;
            var angleType = Parameters.OCBMeasureType;
            // Negative types flip the sign, and exterior types become interior as 180 - val; e.g.
            // a NegativeExteriorAngle reading of -45 gives 45, then 135.
            if (angleType == EOCBMeasureType.NegativeExteriorAngle || angleType == EOCBMeasureType.NegativeInteriorAngle)
            {
                val = -val;
            }
            if (angleType == EOCBMeasureType.NegativeExteriorAngle || angleType == EOCBMeasureType.ExteriorAngle)
            {
                val = 180 - val;
            }

            // A reading outside the tolerance raises an error but is still stored.
            if (Math.Abs(mStep.Angle - val) > Parameters.AngleTolerance + 1e-6)
            {
                HomePage.RaiseError(EMessage.Error, X(454));
            }

            switch (mCorrectState)
            {
                // State 0 seeds all three angles. State 1 sets the right angle and averages the
                // centre, e.g. 89 and 91 give 90. State 2 overwrites that centre with a measured
                // value.
                case 0: mLeftAngle = mCentralAngle = mRightAngle = val; break;
                case 1: mRightAngle = val; mCentralAngle = (mLeftAngle + mRightAngle) / 2; break;
                case 2: mCentralAngle = val; break;
            }
            // Cycles modulo Selection + 1: mode 0 stays at 0, mode 1 alternates 0 and 1, and mode
            // 2 goes 0, 1, 2.
            mCorrectState = (mCorrectState + 1) % (mAngleSelect.Selection + 1);

            // After a full cycle, auto-correct fires CloseWindow if any of the three angles is
            // within tolerance; the event is sent through DoAfter with delay 0 rather than inline.
            if (Parameters.AutoCorrectAngle && mCorrectState == 0)
            {
                var ary = new[] { mLeftAngle, mCentralAngle, mRightAngle };
                if (ary.Any(a => Math.Abs(mStep.Angle - a) < Parameters.AngleTolerance + 1e-6))
                {
                    UILib.DoAfter(0, () => PFire(ERAProp.CloseWindow));
                }
            }
            // Dirty keeps the new readings while the canvas is rebuilt to show them.
            AngleCountChanged(mAngleSelect, ERAProp.Dirty);
        }

        private void InitializeAngleCorrectState()
        {
            // Resets all three angles to the target and waits for a left reading.
            mLeftAngle = mCentralAngle = mRightAngle = mStep.Angle;
            mCorrectState = 0;
        }
    }
}
