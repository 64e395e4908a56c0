/*
 * Three tab pages of a general-adjust screen, each editing per-bend settings of the current step
 * mStep. Each page's CopyCorrections copies its settings to every other bend in the program after
 * a yes/no prompt. RLSCorrect edits the LS mode, station, stop-at-mute choice and tray height;
 * OnLSPropChanged writes every choice back to the step whenever any of them changes, and a locked
 * program makes the page read-only. RSheetSupportCorrect edits the left and right swing
 * adjustments and their enable flags; ROtherAxisCorrect edits the digital output and a correction
 * for each extra axis of type Other. While running, their Update methods show live values from the
 * brake's BendStepInfo.
 */
using Petrel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flux.API;
using static RightAngle.RALib;

namespace RightAngle
{
    class RLSCorrect : RTabContent
    {
        /// <summary>
        /// Its selection index is cast straight to ELSMode, so the order of the choice list must
        /// match the enum order.
        /// </summary>
        private RTextChoice mModeChoice;
        private RTextChoice mStationChoice;
        private RTextChoice mSafetyPointChoice;
        private RNumericEdit mTrayHeight;
        private RLabel mTrayHeightLabel;
        /// <summary>
        /// Set from the program's lock in PopulateUI; it blocks CopyCorrections and disables every
        /// control on the canvas.
        /// </summary>
        private bool mReadOnly;

        // ----------------------------------- publics -------------------------------

        public RLSCorrect(GeneralAdjust ga, bool running) : base(ga, running) { }
        /// <summary>
        /// Update is offered only while running; ECmd.None entries fill the fixed slots.
        /// </summary>
        public override ECmd[] Cmds => new ECmd[] {ECmd.NextBend, ECmd.PrevBend, ECmd.None, ECmd.None, mRunning ? ECmd.Update : ECmd.None, ECmd.Copy, ECmd.Done };
        public override void Apply() { } //Not used
        public override void CopyCorrections()
        {
            // A locked program is never changed by copying.
            if (mReadOnly) return;
            if (!PromptBox.AskYesNo(mOwner, ECmd.CopyToOther.X())) return;

            var pgm = mStep.Pgm;
            // Copies the four LS fields to every bend except this one, matched by reference.
            for (int i = 0; i < pgm.Count; i++)
            {
                var bend = pgm[i];
                if (bend == mStep) continue;
                bend.LSMode = mStep.LSMode;
                bend.LSTrayHeight = mStep.LSTrayHeight;
                bend.LSStopAtMute = mStep.LSStopAtMute;
                bend.LSStation = mStep.LSStation;
            }
        }
        public override void Update() { } //Not used

        // ----------------------------------- privates -------------------------------
        private void OnLSPropChanged(object o, ERAProp prop)
        {
            // All controls are read on every change, whichever one fired.
            mStep.LSMode = (ELSMode)mModeChoice.Selection;

            SetTrayHeightVisiblility();

            // The stop-at-mute choice exists only when SupportStopAtMute is set; index 0 means
            // stop at mute.
            if (mSafetyPointChoice is not null)
                mStep.LSStopAtMute = (mSafetyPointChoice.Selection == 0);

            // When only Station1 is available, the list has one entry, so the index can only be 0.
            mStep.LSStation = (ELSStation)mStationChoice.Selection;
        }
        private void SetTrayHeightVisiblility()
        {
            // The tray height is shown only in Tray mode and only when tray height is supported.
            var vis = ((mStep.LSMode == ELSMode.Tray) && Parameters.SupportTrayHeight) ? Visibility.Visible : Visibility.Collapsed;
            mTrayHeightLabel.Visibility = mTrayHeight.Visibility = vis;

            // A label in mUnitCanvas with the same "LSTrayHeight" tag given to MakeEdit gets the
            // same visibility.
            if (mUnitCanvas.Children.OfType<RLabel>().FirstOrDefault(a => a.Tag as string == "LSTrayHeight") is RLabel label)
                label.Visibility = vis;
        }
        protected override void OnLoaded() { } //Not used
        protected override void OnUnloaded()
        {
            // Mirrors the PWatch calls in PopulateUI; the stop-at-mute choice is watched only when
            // it was created.
            mModeChoice.PUnwatch(OnLSPropChanged);
            mStationChoice.PUnwatch(OnLSPropChanged);
            if (mSafetyPointChoice is not null)
                mSafetyPointChoice.PUnwatch(OnLSPropChanged);
        }
        protected override void PopulateUI()
        {
            // The lock is read on every repopulate, so moving to another bend picks up its
            // program's state.
            mReadOnly = mStep.Pgm.IsLocked;

            ClearUI(false);

            // Rows are 40 apart from 62, and the stop-at-mute row adds 15 more: mode 62, station
            // 102, stop-at-mute 142, tray height 197; without stop-at-mute the tray height sits at
            // 142.
            int top = 62;
            var height = 40;

            mCanvas.Children.Add(new RLabel(166.X(), 240) { Top = top });

            // The fourth mode choice exists only when SupportRearMuted is set.
            List<string> list = (Parameters.SupportRearMuted) ? [167.X(), 168.X(), 169.X(), 636.X()] : [167.X(), 168.X(), 169.X()];
            mModeChoice = new RTextChoice(250, 30, RBrushes.CtrlBgrd, 20)
            {
                Choices = list,
                LMargin = 4, TMargin = 4,
                Left = 250, Top = top
            };
            mCanvas.Children.Add(mModeChoice);
            // The choice is set from the step before the handler is attached.
            mModeChoice.Selection = (int)mStep.LSMode;
            mModeChoice.PWatch(OnLSPropChanged);
            
            top += height;

            mCanvas.Children.Add(new RLabel(170.X(), 240) {  Top = top });
            var temp = Parameters.AvailableStations == EOperatorStation.Station1
                ? [171.X()]
                : new List<string> {171.X(), 172.X(), 173.X()};
            mStationChoice = new RTextChoice(250, 30, RBrushes.CtrlBgrd, 20)
            {
                Choices = temp,
                LMargin = 4, TMargin = 4,
                Left = 250, Top = top
            };
            mCanvas.Children.Add(mStationChoice);
            mStationChoice.Selection = (int)mStep.LSStation;
            mStationChoice.PWatch(OnLSPropChanged);

            top += height;

            if (Parameters.SupportStopAtMute)
            {
                mCanvas.Children.Add(new RLabel(174.X(), 365) { Top = top });
                mSafetyPointChoice = new RTextChoice(125, 30, RBrushes.CtrlBgrd, 20)
                {
                    Choices = [175.X(), 176.X()],
                    LMargin = 4,
                    TMargin = 4,
                    Left = 375, Top = top
                };
                mCanvas.Children.Add(mSafetyPointChoice);
                mSafetyPointChoice.Selection = mStep.LSStopAtMute ? 0 : 1;
                mSafetyPointChoice.PWatch(OnLSPropChanged);

                top += height + 15;
            }

            mCanvas.Children.Add(mTrayHeightLabel = new RLabel(177.X(), 240) { Left = 125, Top = top });

            mCanvas.Children.Add(mTrayHeight = MakeEdit(375, top, 125, EMeasure.Length, "LSTrayHeight", true));
            // The tray height limits are the BoxHeight limits for this step.
            var (min, max) = BendSheet.GetLimits(BendSheet.E.BoxHeight, mStep);
            mTrayHeight.Min = min;
            mTrayHeight.Max = max;
            // Called after the limits are set, so the tray height starts with the correct
            // visibility for the step's mode.
            SetTrayHeightVisiblility();

            top += height;

            // Adjust width
            double[] widths = [Width, mModeChoice.Left + mModeChoice.Width + 10, mStationChoice.Left + mStationChoice.Width + 10];
            // The page widens to fit both choice controls plus a 10-unit margin and never shrinks
            // below its current width.
            Width = widths.Max();

            // The live panel is added only while running.
            if (mRunning)
                mCanvas.Children.Add(new LSLivePanel(Parameters.IsBeamStatusAvailable) { Top = top, Left = 150 });

            // Runs last so that every canvas child, the live panel included, follows the read-only
            // state.
            mCanvas.Children.OfType<UIElement>().ForEach(a => a.IsEnabled = !mReadOnly);
        }
    }

    class RSheetSupportCorrect : RTabContent
    {
        private RKVPair mSwingInfo;

        //----------------------------------- publics -------------------------------
        public RSheetSupportCorrect(GeneralAdjust ga, bool running) : base(ga, running) { }
        public override ECmd[] Cmds => new ECmd[] {ECmd.NextBend, ECmd.PrevBend, ECmd.None,ECmd.None , mRunning ? ECmd.Update : ECmd.None, ECmd.Copy, ECmd.Done };
        public override void Apply() { }
        public override void CopyCorrections()
        {
            // Copies both swing adjustments and both enable flags to every other bend after
            // confirmation.
            if (!PromptBox.AskYesNo(mOwner, ECmd.CopyToOther.X())) return;

            var pgm = mStep.Pgm;
            for (int i = 0; i < pgm.Count; i++)
            {
                var bend = pgm[i];
                if (bend == mStep) continue;
                bend.LeftBAEnabled = mStep.LeftBAEnabled;
                bend.RightBAEnabled = mStep.RightBAEnabled;
                bend.LeftSwingAdjust = mStep.LeftSwingAdjust;
                bend.RightSwingAdjust = mStep.RightSwingAdjust;
            }
        }
        /// <summary>
        /// Rebuilds the swing readout (S1, S2 as angles) from the brake's current step info,
        /// removing the old one first; it does nothing unless running.
        /// </summary>
        public override void Update()
        {
            if (!mRunning) return;

            mCanvas.Children.Remove(mSwingInfo);
            var brake = RUtils.Brake;
            var info = brake.RTBrake.BendStepInfo;
            var list = new List<KeyValuePair<string, string>>
            {
                new (531.X(), info.S1.ToDisplay(measure: EMeasure.Angle)),
                new (532.X(), info.S2.ToDisplay(measure: EMeasure.Angle))
            };
            mSwingInfo = MakeKVPair(378, 110, list.ToArray());
            mCanvas.Children.Add(mSwingInfo);
        }
        //----------------------------------- privates -------------------------------
        protected override void OnLoaded() { }
        protected override void OnUnloaded() { }
        protected override void PopulateUI()
        {
            ClearUI(false);

            mCanvas.Children.Add(new RLabel(533.X(), 200, double.NaN, null, double.NaN, TextAlignment.Left) { Left = 30, Top = 65 });

            // The checkbox column sits at 225, or at 235 when DisplayAllUnits is set.
            int top = 105, left = 100, left1 = 180 + 45 + (UILib.DisplayAllUnits ? 10 : 0), width = 115;
            mCanvas.Children.Add(MakeLEdit(left, top, width, "S1", nameof(BendStep.LeftSwingAdjust), EMeasure.Angle));
            mCanvas.Children.Add(MakeCheckBox(left1, top + 2, 530.X(), nameof(BendStep.LeftBAEnabled)));
            top += 38;

            mCanvas.Children.Add(MakeLEdit(left, top, width, "S2", nameof(BendStep.RightSwingAdjust), EMeasure.Angle, nameof(BendStep.LeftSwingAdjust)));
            mCanvas.Children.Add(MakeCheckBox(left1, top + 2, 530.X(), nameof(BendStep.RightBAEnabled), nameof(BendStep.LeftBAEnabled)));

            // Fills the live readout right after layout; it has effect only while running.
            Update();
        }
    }

    class ROtherAxisCorrect : RTabContent
    {
        /// <summary>
        /// Holds the Tag of the last focused edit across repopulates, so focus returns to the same
        /// axis when the page is rebuilt.
        /// </summary>
        private static string sFocusedCaption; // Otherwise the first will be selected and will create issue
        private RKVPair mInfo;

        //----------------------------------- publics -------------------------------
        public ROtherAxisCorrect(GeneralAdjust ga, bool running) : base(ga, running) { }
        public override ECmd[] Cmds => new ECmd[] {ECmd.NextBend, ECmd.PrevBend, ECmd.None,ECmd.None , mRunning ? ECmd.Update : ECmd.None, ECmd.Copy, ECmd.Done };
        public override void Apply() { }
        public override void CopyCorrections()
        {
            if (!PromptBox.AskYesNo(mOwner, ECmd.CopyToOther.X())) return;

            var pgm = mStep.Pgm;
            for (int i = 0; i < pgm.Count; i++)
            {
                var bend = pgm[i];
                if (bend == mStep) continue;
                // The digital output is copied only when it is configured; axis corrections are
                // copied by axis name.
                if (Parameters.DOConfigured)
                    bend.DigitalOutput1 = mStep.DigitalOutput1;
                ExtraAxes.ForEach(a => bend.SetPosCorrection(a.Name, mStep.GetPosCorrection(a.Name)));
            }
        }
        public override void Update()
        {
            // Without a running machine or extra axes, there is no readout to show.
            if (!mRunning || ExtraAxes.None()) return;

            mCanvas.Children.Remove(mInfo);
            var brake = RUtils.Brake;
            var info = brake.RTBrake.BendStepInfo;
            var list = new List<KeyValuePair<string, string>>();
            foreach (var axis in ExtraAxes)
            {
                // Shows each axis's aim from the live step info as a length.
                list.Add(new(axis.DisplayName, info.GetAim(axis.Name).ToDisplay("---", -1, EMeasure.Length)));
            }
            mInfo = new RKVPair(list.ToArray(), double.NaN, double.NaN, null, null, keyFontSize: 13, valFontSize: 15,
                keyBrush: RBrushes.ToolbarText, valBrush: RBrushes.HighlightValueText, verticalGap: 2)
            {
                Left = 380, Top = 110
            };
            mCanvas.Children.Add(mInfo);
        }
        //----------------------------------- privates -------------------------------
        protected override void OnLoaded() { }
        protected override void OnUnloaded() { }
        protected override void PopulateUI()
        {
            // Must run before ClearUI, while the focused edit still exists, to record its tag.
            KillEdits();
            ClearUI(false);

            mCanvas.Children.Add(new RLabel(572.X(), 200, double.NaN, null, double.NaN, TextAlignment.Left) { Left = 30, Top = 65 });

            int top = 105, left = 100;
            if (Parameters.DOConfigured)
            {
                var lbl = new RLabel(573.X(), minWidth: double.NaN) { Left = 60, Top = top };
                // With the output row present, the edit column moves past its label: a label 120
                // wide gives left 190, which the axis rows also use.
                left = (int)lbl.Width + 60 + 10;

                mCanvas.Children.Add(lbl);
                mCanvas.Children.Add(MakeCheckBox(left, top + 2, 530.X(), nameof(BendStep.DigitalOutput1)));
                top += 38;
            }

            foreach (var axis in ExtraAxes)
            {
                // One row per extra axis, 38 apart; the bound property name is built from the
                // axis's string form plus "Adjust".
                mCanvas.Children.Add(MakeLEdit(left, top, 115, axis.DisplayName, $"{axis}Adjust", Axis.GetMeasure(axis.Name)));
                top += 38;
            }

            // Focus goes back to the edit whose Tag matches the saved caption, otherwise to the
            // first edit, and is null when there are none.
            var focus = mCanvas.Children.OfType<RNumericEdit>().FirstOrDefault(a => sFocusedCaption == (a.Tag as string)) ??
                        mCanvas.Children.OfType<RNumericEdit>().FirstOrDefault();

            UILib.DoAfter(0, () => Keyboard.Focus(focus));

            Update();
        }

        private static void KillEdits()
        {
            // Records the Tag of the focused RNumericEdit, or an empty string when focus is
            // elsewhere.
            sFocusedCaption = ((Keyboard.FocusedElement as RNumericEdit)?.Tag ?? "").ToString();
        }
        /// <summary>
        /// Evaluated on each access, selecting the brake's extra axes of type Other.
        /// </summary>
        private static IEnumerable<Axis> ExtraAxes => RUtils.Brake.ExtraAxes.Where(a => a.Type == Axis.EType.Other);
    }
}
