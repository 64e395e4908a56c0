/*
 * Holds display preferences and provides a dialog for editing a user color theme. Changing
 * ColorTheme asks for confirmation in the open settings editor, which then regenerates and saves
 * the settings and restarts the main window. While the User theme is active, Filter exposes the
 * EditColors command, which opens UserColorSettings. That dialog shows most RBrushes properties
 * with a color button for each and reads saved colors from user.thm. Any color the file lacks
 * falls back to the current brush, and Done writes every color back to the file.
 */
using Petrel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RightAngle {
    public class DisplaySettings {
        private EColorTheme mColorTheme;
        [GroupSettings(6)]
        [Regen]
        public EColorTheme ColorTheme {
            get => mColorTheme;
            // The new theme is stored only if the settings editor is loaded and the user confirms
            // in Update; otherwise the field keeps its old value.
            set {
                if (value != mColorTheme) {
                    Update(value);
                }
            }
        }

        EModeVal mAllowTablePgm;
        public EModeVal AllowTablePgm { get => mAllowTablePgm; set => mAllowTablePgm = value; }

        EModeVal mAllowManualPgm;
        public EModeVal AllowManualPgm { get => mAllowManualPgm; set => mAllowManualPgm = value; }

        EModeVal mAllowDeleteBtn = EModeVal.Yes;
        [Level(3)]
        public EModeVal AllowDeleteBtn { get => mAllowDeleteBtn; set => mAllowDeleteBtn = value; }

        /// <summary>
        /// Default 2; the Range attribute declares 1 to 6.
        /// </summary>
        int mDecimalPlaces = 2;

        [Range(1, 6)]
        public int DecimalPlaces { get => mDecimalPlaces; set => mDecimalPlaces = value; }

        [RACmd]
        [Regen]
        [Skip]
        public void EditColors() {
            new UserColorSettings().ShowDialog();
        }

        /// <summary>
        /// EditColors is offered only while the User theme is selected; every other name passes.
        /// </summary>
        public bool Filter(string name) {
            if (name == "EditColors") return mColorTheme == EColorTheme.User;
            return true;
        }

        /// <summary>
        /// A saved LORMETOR theme falls back to Dark when that theme is turned off.
        /// </summary>
        public void RAPostLoad(int version) {
            if (!Experimental.LORMETORTheme && mColorTheme == EColorTheme.LORMETOR) {
                mColorTheme = EColorTheme.Dark;
            }
        }

        /// <summary>
        /// The choices for ColorTheme. LORMETOR is added only when its experimental flag is on,
        /// which matches the fallback in RAPostLoad.
        /// </summary>
        public List<EColorTheme> GetColorThemeValues() {
            List<EColorTheme> values = new List<EColorTheme> () { EColorTheme.Dark, EColorTheme.Light, EColorTheme.User };
            if (Experimental.LORMETORTheme) values.Add(EColorTheme.LORMETOR);
            return values;
        }

        /// <summary>
        /// A yes stores the theme before regenerating and restarting, and a no leaves the field
        /// unchanged.
        /// </summary>
        void Update(EColorTheme theme) {
            if (EditSettings.It != null && EditSettings.It.IsLoaded) {
                if (PromptBox.AskYesNo(EditSettings.It, 661.X(), false)) {
                    mColorTheme = theme;
                    EditSettings.RegenerateAndSave(false);
                    RA.MainWin.Restart(false);
                }
            }
        }
    }

    /// <summary>
    /// A two-column grid of color buttons, one per listed RBrushes property, each of which opens a
    /// color picker. Done writes every color as a "Name = value" line to user.thm.
    /// </summary>
    sealed class UserColorSettings : RDialog {
        private readonly RButton[] mColorButtons;
        private readonly string[] mColorNames, mRBrushNames;
        private const int BtnWidth = 60;
        private readonly int mLabelWidth;
        private readonly int mColorCount;
        private readonly string mFileName = RA.DataFile("user.thm");
        /// <summary>
        /// These brush names get no button, and they are neither read from nor written to the file.
        /// </summary>
        private readonly string[] mSkips = ["BendlineMountain", "BendlineValley", "BendlineEdited",
            "Color108", "Color160", "Color192", "Color200"];
        public UserColorSettings() : base(EditSettings.It, true, false, true, false, true) {
            var tf = UIExtensions.GetNormalTypeface(FontFamily);
            // Row height for a size-21 font plus 10. It serves as the minimum label width and as
            // the padding added to each measured text.
            int dh = (int)UIExtensions.GetHeight(FontFamily, 21) + 10;
            double max = dh;
            mRBrushNames = [.. typeof(RBrushes).GetProperties().Select(a => a.Name).Where(a => !mSkips.Contains(a))
                .OrderBy(a => a)];

            mColorCount = mRBrushNames.Length;
            mColorNames = new string[mColorCount];
            mColorButtons = new RButton[mColorCount];
            // Translates each name and tracks the widest label, so max ends as dh plus the widest
            // text width.
            for (int i = 0; i < mColorCount; i++) {
                mColorNames[i] = AllSettings.Translate(mRBrushNames[i]);
                var fn = UI.MakeText(mColorNames[i], 21, tf, RBrushes.Text, TextAlignment.Left);
                max = Math.Max(max, dh + fn.Width);
            }

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = RBrushes.DlgBgrd;
            // Leaves room for two columns of label plus button. For example, max 185 gives 50 +
            // 370 + 120 = 540.
            Width = 50 + max * 2 + 120;
            Height = 750;
            Left = 610;
            Top = 60;
            Caption = 3001.X();
            mLabelWidth = (int)max;
            AddUI();

            // Each line is split on '='. Lines with an unknown name or no '=' are skipped, and a
            // later line for the same name overwrites an earlier one.
            if (File.Exists(mFileName))
                foreach (var line in File.ReadAllLines(mFileName)) {
                    var arr = line.Split('=');
                    int idx = Array.IndexOf(mRBrushNames, arr[0].Trim());
                    if (idx < 0 || arr.Length < 2) continue;
                    mColorButtons[idx].Background = arr[1].ToBrush();
                }


            // Fill all those not known in the file
            for (int i = 0; i < mColorCount; i++) {
                // A button still has no background only when the file gave none, since AddUI
                // created it with a null brush. In that case the current RBrushes value is used,
                // converted to text and back through ToBrush.
                if (mColorButtons[i].Background == null) {
                    var prop = typeof(RBrushes).GetProperty(mRBrushNames[i]);
                    mColorButtons[i].Background = prop.GetValue(this, null).ToString().ToBrush();
                }
            }
        }

        protected override void OnClosed(EventArgs e) {
            mToolBar.PUnwatch(Action);
            mColorButtons.ForEach(a => a.PUnwatch(Action));
            base.OnClosed(e);
        }

        /// <summary>
        /// Shared by the toolbar and every color button. Done saves all colors in name order and
        /// closes, and Cancel closes without writing.
        /// </summary>
        void Action(object o, ERAProp prop) {
            if (mToolBar.ClickedCmd == ECmd.Done) {
                var arr = mColorButtons.Select(a => a.Background.ToString()).ToList();
                var lines = new List<string>();
                for (int i = 0; i < mColorCount; i++) {
                    lines.Add(mRBrushNames[i] + " = " + arr[i]);
                }

                File.WriteAllLines(mFileName, lines);
                DialogResult = true;
            }
            else if (mToolBar.ClickedCmd == ECmd.Cancel) {
                DialogResult = false;
            }

            // The color picker is reached only on Windows 6.1 or later; older systems get an error
            // toast instead.
            if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1)) {
                Toast.Error("Operating system not supported");
                return;
            }

            if (o is RButton) {
                RButton b = o as RButton;
                var picker = new System.Windows.Forms.ColorDialog();
                if (picker.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    // System.Drawing.Color.Name is the hex ARGB text for an unnamed color, so it
                    // gets a '#' prefix, turning ff336699 into #ff336699. A named color keeps its
                    // name.
                    var newColor = picker.Color.IsNamedColor ? picker.Color.Name : "#" + picker.Color.Name;
                    b.Background = newColor.ToBrush();
                }
            }
        }

        /// <summary>
        /// Places buttons in pairs. i advances twice per pass, the second button goes in the right
        /// column, and top moves down only after a full pair. With five colors, rows sit at 50, 90
        /// and 130, and the last row holds only the fifth.
        /// </summary>
        void AddUI() {
            int top = 50;
            for (int i = 0; i < mColorCount; i++) {
                int left = 20;
                // mColorButtons[i] is still null here, so each button starts with no background;
                // the constructor fills it in afterwards.
                mColorButtons[i] = MakeColorButton(mColorNames[i], left, top, mColorButtons[i]?.Background);
                mColorButtons[i].PWatch(Action);
                left = 20 + mLabelWidth + BtnWidth + 10;
                i++;
                if (i != mColorCount) {
                    mColorButtons[i] = MakeColorButton(mColorNames[i], left, top, mColorButtons[i]?.Background);
                    mColorButtons[i].PWatch(Action);
                    top += 40;
                }
            }
            OKCancel = true;
            mToolBar.PWatch(Action);

            UILib.DoAfter(0, () => {
                mColorButtons[0].Focus();
            });
        }

        /// <summary>
        /// Puts the button just right of its label column; the label starts at left and spans
        /// mLabelWidth.
        /// </summary>
        RButton MakeColorButton(string name, int left, int top, Brush col) {
            var btn = new RButton(ERTag.RawText, double.NaN, 30, null, double.NaN, false, TextAlignment.Center, double.NaN)
            { Left = left + mLabelWidth, Top = top, Width = BtnWidth, Background = col, Text = "" };
            btn.Owner = this;
            Children.Add(btn);
            Children.Add(new RLabel(AllSettings.Translate(name), double.NaN, double.NaN, null, double.NaN, TextAlignment.Left, null)
            { Left = left, Top = top, Width = mLabelWidth });
            return btn;
        }
    }
}
