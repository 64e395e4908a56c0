/*
 * Shows and edits the per-bend X, Z and R correction values of the current bend step. Outside
 * general-correction mode it also shows the retraction and two check options, and it can copy the
 * values to other steps or to the program level. PopulateUI rebuilds the canvas, restores the
 * previously focused edit through the static sBGFocusedCaption, and then calls Update, which adds
 * a live position panel only while running. Last, it disables every element when the program is
 * locked and corrections are disabled in lock. CopyCorrections depends on mReadOnly and on the
 * controls PopulateUI placed, because it reads values from the current step by each control's Tag.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RightAngle
{
    class RBGCorrect : RTabContent
    {
        const string CopyAllAdjustments = "Copy Adjustments to Other Bends";
        const string CopyToGeneral = "Copy Adjustments to General (All Bends)";
        const string Cancel = "Cancel";

        /// <summary>
        /// Tag of the numeric edit that had keyboard focus before the last rebuild; it is static,
        /// so every instance shares it and it outlives a recreated tab.
        /// </summary>
        static string sBGFocusedCaption;
        /// <summary>
        /// Live-position panel added by Update while running; Update removes the previous one
        /// before adding a new one, and PopulateUI reads its size to widen the control.
        /// </summary>
        RKVPair mBGInfo;
        /// <summary>
        /// Set by PopulateUI; when true, CopyCorrections returns at once and all canvas elements
        /// are disabled.
        /// </summary>
        bool mReadOnly;

        /// <summary>
        /// Maps a focused edit's Tag, or the Together key it is folded into, to the axis caption
        /// shown in the single-value copy option; a Tag not found here gets no single option.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, string> mCopyNames = new Dictionary<string, string>()
        {
            { "X1Adjust",   "X1".X() },
            { "X2Adjust",   "X2".X() },
            { "Z1Adjust",   "Z1".X() },
            { "Z2Adjust",   "Z2".X() },
            { "R1Adjust",   "R1".X() },
            { "R2Adjust",   "R2".X() },
            { "XAdjust",    "X Together".X() },
            { "RAdjust",    "R Together".X() },
            { "Retraction1", "Retraction1".X() }
        };

        public RBGCorrect(GeneralAdjust ga, bool running) : base(ga, running)
        {
        }

        /// <summary>
        /// The Running slot appears only while running, and SetGeneral is offered only when this
        /// tab edits a step rather than general corrections.
        /// </summary>
        public override ECmd[] Cmds
        {
            get
            {
                return new ECmd[]
                {
                    ECmd.NextBend,
                    ECmd.PrevBend,
                    ECmd.None,
                    ECmd.General,
                    mRunning ? ECmd.Running : ECmd.None,
                    mGeneralCorrection? ECmd.None : ECmd.SetGeneral, 
                    ECmd.Done
                };
            }
        }

        public override void Apply()
        {
        }

        /// <summary>
        /// Builds a choice list of copy to other steps, copy to general and cancel, puts a
        /// copy-just-this-value option in front when the focused edit's Tag is in mCopyNames, then
        /// carries out the chosen action.
        /// </summary>
        public override void CopyCorrections() // RBGCorrect.CopyCorrections
        {
            if (mReadOnly)
                return;

            List<ECmd> cmds = new List<ECmd>() { ECmd.CopyToOther, ECmd.CopyToGeneral, ECmd.CopyCancel };
            List<string> options = new List<string>() { ECmd.CopyToOther.X(), ECmd.CopyToGeneral.X(), ECmd.CopyCancel.X() };
            var focus = mCanvas.Children.OfType<RNumericEdit>().FirstOrDefault(a => a.IsFocused);

            // Copies, by reflection, each control's Tag-named BendStep property from the current
            // step to every other step in the program; controls with no string Tag, or a Tag that
            // is not a BendStep property, are skipped.
            void CopyAdjustmentsFromEdit(IEnumerable<Control> values)
            {
                BendProgram pgm = mStep.Pgm;
                for (int i = 0; i < pgm.Count; i++)
                {
                    BendStep step = pgm[i];
                    if (step != mStep)
                    {
                        foreach (var value in values)
                        {
                            var tag = value.Tag as string;
                            if (tag != null)
                            {
                                var pi = typeof(BendStep).GetProperty(tag);
                                if (pi != null)
                                {
                                    pi.SetValue(step, pi.GetValue(mStep));
                                }
                            }
                        }
                    }
                }
            }

            // If a non-Together edit is focused, add an option to apply just that one.
            var tag = focus?.Tag as string;
            if (tag != null)
            {
                var brake = RUtils.Brake;
                // With X1 and X2 edited together, any X tag is folded to XAdjust so the option
                // reads "X Together"; the copy itself still uses the focused edit's own Tag.
                // Retraction1 also begins with R, so it is kept out of the R fold.
                if (brake.XTogether && tag.StartsWith("X"))
                    tag = "XAdjust";
                if (brake.RTogether && tag.StartsWith("R") && tag != "Retraction1")
                    tag = "RAdjust";
                string s = null;
                if (mCopyNames.TryGetValue(tag, out string rtxt))
                {
                    var v = focus.Value;
                    // A NaN value gets the not-available format instead of a number.
                    if (v.IsNaN())
                        s = string.Format("CopyCorrectionsValueNA".X(), rtxt);
                    else
                        s = string.Format("CopyCorrectionsValueX".X(), rtxt, focus.Value.ToSWithoutUnit());
                    // Inserting at index 0 in both lists keeps cmds and options aligned entry for
                    // entry.
                    cmds.Insert(0, ECmd.CopyToSingle);
                    options.Insert(0, s);
                }
            }

            // The chooser's result is taken as one-based, so subtracting one indexes cmds; with
            // the single option present, 1 selects CopyToSingle and 4 selects CopyCancel, which
            // matches no branch and changes nothing.
            var choice = ChoiceChooser.Choose(mOwner, cmds.ToArray(), options.ToArray()) - 1;

            if (cmds[choice] == ECmd.CopyToOther)
            {
                CopyAdjustmentsFromEdit(mCanvas.Children.OfType<Control>());
            }
            else if (cmds[choice] == ECmd.CopyToGeneral)
            {
                // After confirmation, the six axis adjustments (not Retraction1) move to the
                // program level and are set to NaN on this step; the UI is rebuilt to show the
                // cleared values and the owner highlights the general corrections.
                if (PromptBox.AskYesNo(mOwner, "BGMoveFromStepToGeneral".X(), true))
                {
                    var pgm = mStep.Pgm;
                    pgm.Z1Adjust = mStep.Z1Adjust;
                    pgm.Z2Adjust = mStep.Z2Adjust;
                    pgm.X1Adjust = mStep.X1Adjust;
                    pgm.X2Adjust = mStep.X2Adjust;
                    pgm.R1Adjust = mStep.R1Adjust;
                    pgm.R2Adjust = mStep.R2Adjust;
                    mStep.Z1Adjust = mStep.Z2Adjust = double.NaN;
                    mStep.X1Adjust = mStep.X2Adjust = double.NaN;
                    mStep.R1Adjust = mStep.R2Adjust = double.NaN;
                    PopulateUI();
                    mOwner.HighlightGeneralCorrections();
                }
            } 
            else if (cmds[choice] == ECmd.CopyToSingle)
            {
                // Only the focused edit's own property is copied, even when its caption was folded
                // to a Together key.
                CopyAdjustmentsFromEdit(new[] { focus });
            }
        }

        public override void Update()
        {
            // Controller can be running and UI can have not shown these items if they do not syncronize with the device
            if (mRunning)
            {
                // The panel is rebuilt on each call so its rows follow the latest BendStepInfo and
                // the current Together settings.
                mCanvas.Children.Remove(mBGInfo);
                var brake = RUtils.Brake;
                var bsi = brake.RTBrake.BendStepInfo;
                var pairs = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string,string>("BGX1Pos".X(),bsi.X1.ToDisplay("---")),
                    new KeyValuePair<string,string>("BGZ1Pos".X(),bsi.Z1.ToDisplay("---")),
                    new KeyValuePair<string,string>("BGZ2Pos".X(),bsi.Z2.ToDisplay("---")),
                    new KeyValuePair<string,string>("BGR1Pos".X(),bsi.R1.ToDisplay("---"))
                };
                // Rows start as X1, Z1, Z2, R1. A separate X splits row 0 into X1 and X2, and a
                // separate R relabels the last row and appends R2, so with both separate the panel
                // has six rows: X1, X2, Z1, Z2, R1, R2.
                if (!brake.XTogether)
                {
                    pairs[0] = new KeyValuePair<string, string>("BGX1Pos1".X(), bsi.X1.ToDisplay("---"));
                    pairs.Insert(1, new KeyValuePair<string, string>("BGX2Pos2".X(), bsi.X2.ToDisplay("---")));
                }
                if (!brake.RTogether)
                {
                    pairs[pairs.Count - 1] = new KeyValuePair<string, string>("BGR1Pos1".X(), bsi.R1.ToDisplay("---"));
                    pairs.Add(new KeyValuePair<string, string>("BGR2Pos2".X(), bsi.R2.ToDisplay("---")));
                }
                mBGInfo = MakeKVPair(400, 110, pairs.ToArray());
                mCanvas.Children.Add(mBGInfo);
            }
        }

        static void KillEdits()
        {
            // Stores an empty string rather than null when no numeric edit has focus, so the
            // X1Adjust default in PopulateUI applies only before the first rebuild.
            sBGFocusedCaption = ((Keyboard.FocusedElement as RNumericEdit)?.Tag ?? "").ToString();
        }

        protected override void OnLoaded()
        {
            Keyboard.Focus(mCanvas.Children.OfType<RNumericEdit>().FirstOrDefault());
        }

        protected override void OnUnloaded()
        {
        }

        /// <summary>
        /// Captures the focused Tag before ClearUI removes the edits. It then lays out rows 38
        /// apart from 120: X at 120, Z at 158, R at 196, and outside general mode retraction at
        /// 234, parallel retract at 272 and park optimization at 310.
        /// </summary>
        protected override void PopulateUI() // RBGCorrect.PopulateUI
        {
            KillEdits();
            int v = 120;
            ClearUI(false); // false - do not clear the cmd bar

            mCanvas.Children.Add(new RLabel("BGCorrAdjust".X(), 200, double.NaN, null, double.NaN, TextAlignment.Left) { Left = 30, Top = 65 });
            mCanvas.Children.Add(new RLabel("1", 100, double.NaN, null, double.NaN, TextAlignment.Right) { Left = 118, Top = 90 });
            mCanvas.Children.Add(new RLabel("2", 100, double.NaN, null, double.NaN, TextAlignment.Right) { Left = 238, Top = 90 });

            var brake = RUtils.Brake;

            // In Together mode a single 240-wide edit bound to the first axis spans both columns,
            // since 100 + 240 ends where the second column, 225 + 115, ends.
            if (brake.XTogether)
            {
                mCanvas.Children.Add(MakeLEdit(100, v, 240, "X", "X1Adjust", EMeasure.Length, "", BendSheet.E.YCorr, true));
            }
            else
            {
                mCanvas.Children.Add(MakeLEdit(100, v, 115, "X", "X1Adjust", EMeasure.Length, "", BendSheet.E.Y1Corr, false));
                mCanvas.Children.Add(MakeLEdit(225, v, 115, null, "X2Adjust", EMeasure.Length, "", BendSheet.E.Y2Corr, true));
            }
            v += 38;

            mCanvas.Children.Add(MakeLEdit(100, v, 115, "Z", "Z1Adjust", EMeasure.Length, "", BendSheet.E.X1Corr, false));
            mCanvas.Children.Add(MakeLEdit(225, v, 115, null, "Z2Adjust", EMeasure.Length, "", BendSheet.E.X2Corr, true));
            v += 38;

            if (brake.RTogether)
            {
                mCanvas.Children.Add(MakeLEdit(100, v, 240, "R", "R1Adjust", EMeasure.Length, "", BendSheet.E.ZCorr, true));
            }
            else
            {
                mCanvas.Children.Add(MakeLEdit(100, v, 115, "R", "R1Adjust", EMeasure.Length, "", BendSheet.E.Z1Corr, false));
                mCanvas.Children.Add(MakeLEdit(225, v, 115, null, "R2Adjust", EMeasure.Length, "", BendSheet.E.Z2Corr, true));
            }
            v += 38;

            RCheckbox setGeneral = null;
            if (!mGeneralCorrection)
            {
                RNumericEdit retraction;
                // Retraction is limited to 0 through 1000, and its caption sits to its left,
                // right-aligned, instead of a row label.
                mCanvas.Children.Add(retraction = MakeEdit(225, v, 115, EMeasure.Length, "Retraction1", false, "", BendSheet.E.None, true));
                retraction.Min = 0;
                retraction.Max = 1000;
                mCanvas.Children.Add(new RLabel("Retraction1".X(), 220, double.NaN, null, double.NaN, TextAlignment.Right) { Top = v });

                v += 38;
                mCanvas.Children.Add(MakeCheckBox(100, v, BendSheet.E.ParallelRetract.X(), "BGParallelRetract", ""));
                v += 38;
                mCanvas.Children.Add(setGeneral = MakeCheckBox(100, v, "ParkOptimization".X(), "BGCollidePathOK", ""));
            }

            // Restores focus to the edit with the remembered Tag, falling back to the first
            // numeric edit, for example when a Together switch removed the X2Adjust edit.
            if (sBGFocusedCaption == null)
                sBGFocusedCaption = "X1Adjust";
            var edit = mCanvas.Children.OfType<RNumericEdit>().FirstOrDefault(a => sBGFocusedCaption == (string)a.Tag);
            if (edit == null)
                edit = mCanvas.Children.OfType<RNumericEdit>().First();
            Keyboard.Focus(edit);

            // Update runs before the read-only pass so the live panel it adds is disabled as well.
            Update();

            mReadOnly = mStep.Pgm.IsLocked && MUtil.DisableCorrInLock;
            mCanvas.Children.OfType<UIElement>().ForEach(a => a.IsEnabled = !mReadOnly);

            // mBGInfo is non-null here because Update has just created it while running.
            if (mRunning)    // Extend the control gray rectangle to cover mBGInfo.
                Width = Math.Max(Width, mBGInfo.Left + mBGInfo.Width + 10);

            if (setGeneral != null)   // Extend the control gray rectangle to cover setGeneral.
                Width = Math.Max(Width, setGeneral.Left + setGeneral.Width + 10);
        }
    }
}
