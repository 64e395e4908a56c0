/*
 * Shows and edits the X, Z and R park positions of the current bend step and can copy them to the
 * other steps of the program. PopulateUI remembers the focused edit's Tag in a static field,
 * rebuilds the edits with one or two columns according to the brake's Together settings, restores
 * focus and calls Update. Update adds a live position panel only while running. CopyCorrections
 * reads values from the current step by each edit's Tag, so it depends on the edits PopulateUI
 * created.
 */
using Flux.API;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace RightAngle
{
    class RBGPark : RTabContent
    {
        /// <summary>
        /// Tag of the last focused park edit; it is static, so all instances share it and it is
        /// kept across rebuilds.
        /// </summary>
        static string sBGFocusedCaption;
        /// <summary>
        /// Live-position panel that Update replaces on each call while running.
        /// </summary>
        RKVPair mBGInfo;

        /// <summary>
        /// Maps a Tag to the axis caption used by the single-value copy option; a Tag not found
        /// here produces no such option.
        /// </summary>
        readonly Dictionary<string, string> mCopyNames = new Dictionary<string, string>()
        {
            { "X1ParkPos",   "X1".X() },
            { "X2ParkPos",   "X2".X() },
            { "Z1ParkPos",   "Z1".X() },
            { "Z2ParkPos",   "Z2".X() },
            { "R1ParkPos",   "R1".X() },
            { "R2ParkPos",   "R2".X() },
            { "XParkPos",    "X Together".X() },
            { "RParkPos",    "R Together".X() }
        };

        public RBGPark(GeneralAdjust ga, bool running) : base(ga, running)
        {
        }

        public override ECmd[] Cmds
        {
            get
            {
                return new ECmd[]
                {
                    ECmd.NextBend,
                    ECmd.PrevBend, 
                    ECmd.None,
                    ECmd.None, 
                    mRunning?ECmd.Running: ECmd.None,
                    ECmd.Copy, 
                    ECmd.Done
                };
            }
        }

        public override void Apply()
        {
        }

        /// <summary>
        /// Offers copy to other steps and cancel, putting a copy-just-this-value option in front
        /// when the focused edit maps to a caption.
        /// </summary>
        public override void CopyCorrections() // RBGPark.CopyCorrections
        {
            List<ECmd> cmds = new List<ECmd>() { ECmd.CopyToOther, ECmd.CopyCancel };
            List<string> options = new List<string>() { ECmd.CopyToOther.X(), ECmd.CopyCancel.X() };
            var focus = mCanvas.Children.OfType<RNumericEdit>().FirstOrDefault(a => a.IsFocused);

            // Copies each edit's Tag-named BendStep property from the current step to every other
            // step by reflection; it assumes each edit's Tag is the name of a BendStep property.
            void CopyAdjustmentsFromEdit(IEnumerable<RNumericEdit> values)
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
                            var pi = typeof(BendStep).GetProperty(tag);
                            pi.SetValue(step, pi.GetValue(mStep));
                        }
                    }
                }
            }

            // If a non-Together edit is focused, add an option to apply just that one.
            var tag = focus?.Tag as string;
            if (tag != null)
            {
                var brake = RUtils.Brake;
                // Together mode folds any X or R tag to the first axis key, so the caption becomes
                // that of X1 or R1; the copy still uses the focused edit's own Tag.
                if (brake.XTogether && tag.StartsWith("X"))
                    tag = "X1ParkPos";
                if (brake.RTogether && tag.StartsWith("R"))
                    tag = "R1ParkPos";
                string s = null;
                if (mCopyNames.TryGetValue(tag, out string rtxt))
                {
                    var v = focus.Value;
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

            // The result is taken as one-based; with the single option present, 1 selects
            // CopyToSingle and 3 selects CopyCancel, which matches no branch.
            var choice = ChoiceChooser.Choose(mOwner, cmds.ToArray(), options.ToArray()) - 1;

            if (cmds[choice] == ECmd.CopyToOther)
            {
                // Only numeric edits are passed, so labels are never looked up.
                CopyAdjustmentsFromEdit(mCanvas.Children.OfType<RNumericEdit>());
            }
            else if (cmds[choice] == ECmd.CopyToSingle)
            {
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
                    new KeyValuePair<string,string>("BGX1Pos".X(), bsi.X1.ToDisplay("---")),
                    new KeyValuePair<string,string>("BGZ1Pos".X(),bsi.Z1.ToDisplay("---")),
                    new KeyValuePair<string,string>("BGZ2Pos".X(), bsi.Z2.ToDisplay("---")),
                    new KeyValuePair<string,string>("BGR1Pos".X(), bsi.R1.ToDisplay("---"))
                };
                // Starting from X1, Z1, Z2, R1, a separate X splits the first row into X1 and X2,
                // and a separate R relabels the last row and appends R2, giving six rows when both
                // are separate.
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
                mBGInfo = new RKVPair(pairs.ToArray()) { Left = 380, Top = 110 };
                mCanvas.Children.Add(mBGInfo);
            }
        }

        static void KillEdits()
        {
            // Stores an empty string when nothing is focused, so the X1ParkPos default in
            // PopulateUI applies only before the first rebuild.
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
        /// Rows are laid out 38 apart from 120: X at 120, Z at 158 and R at 196.
        /// </summary>
        protected override void PopulateUI()
        {
            KillEdits();
            int v = 120;
            ClearUI(false); // false - do not clear the cmd bar

            mCanvas.Children.Add(new RLabel("BGCorrAdjust".X(), 200, double.NaN, null, double.NaN, TextAlignment.Left) { Left = 30, Top = 65 });
            mCanvas.Children.Add(new RLabel("1", 100, double.NaN, null, double.NaN, TextAlignment.Right) { Left = 118, Top = 90 });
            mCanvas.Children.Add(new RLabel("2", 100, double.NaN, null, double.NaN, TextAlignment.Right) { Left = 238, Top = 90 });

            var brake = RUtils.Brake;
            if (brake.XTogether)
            {
                // In Together mode one 240-wide edit on the first axis spans both columns, ending
                // at 340 like the second column's 225 + 115.
                mCanvas.Children.Add(MakeLEdit(100, v, 240, "X", "X1ParkPos", EMeasure.Length, "", BendSheet.E.None, true));
            }
            else
            {
                mCanvas.Children.Add(MakeLEdit(100, v, 115, "X", "X1ParkPos", EMeasure.Length, "", BendSheet.E.None, false));
                mCanvas.Children.Add(MakeLEdit(225, v, 115, null, "X2ParkPos", EMeasure.Length, "", BendSheet.E.None, true));
            }
            v += 38;

            mCanvas.Children.Add(MakeLEdit(100, v, 115, "Z", "Z1ParkPos", EMeasure.Length, "", BendSheet.E.None, false));
            mCanvas.Children.Add(MakeLEdit(225, v, 115, null, "Z2ParkPos", EMeasure.Length, "", BendSheet.E.None, true));
            v += 38;

            if (brake.RTogether)
            {
                mCanvas.Children.Add(MakeLEdit(100, v, 240, "R", "R1ParkPos", EMeasure.Length, "", BendSheet.E.None, true));
            }
            else
            {
                mCanvas.Children.Add(MakeLEdit(100, v, 115, "R", "R1ParkPos", EMeasure.Length, "", BendSheet.E.None, false));
                mCanvas.Children.Add(MakeLEdit(225, v, 115, null, "R2ParkPos", EMeasure.Length, "", BendSheet.E.None, true));
            }
            v += 38;

            // Restores focus to the edit with the remembered Tag, or to the first numeric edit
            // when that Tag is no longer shown.
            if (sBGFocusedCaption == null)
                sBGFocusedCaption = "X1ParkPos";
            var edit = mCanvas.Children.OfType<RNumericEdit>().FirstOrDefault(a => sBGFocusedCaption == (string)a.Tag);
            if (edit == null)
                edit = mCanvas.Children.OfType<RNumericEdit>().First();
            Keyboard.Focus(edit);

            // Update comes last so the live panel is added after ClearUI has emptied the canvas.
            Update();
        }
    }
}
