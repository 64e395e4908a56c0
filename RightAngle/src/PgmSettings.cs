/*
 * Shows a modal dialog for a part's bending settings and edits a MatlSettings object directly:
 * material, thickness, punch, die, both holders, the bend deduction method and some mode-dependent
 * extras. The constructor stores the caller's object in the static sMatlSettings, and every
 * handler writes to it; Run snapshots the object before showing the dialog and restores it on
 * cancel. Widget watch handlers lead into tool pickers and hint changes, and most changes end in
 * UpdateDetails, which rebuilds the panel of punch, die and K-factor values. SetLastRunProgram and
 * LastRun save and reload the last program and setup, whose mounted tools feed the use-setup
 * option.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Flux.API;

namespace RightAngle
{
    /// <summary>
    /// Dialog class whose static material settings and retain flag are shared by every instance and
    /// by the static Run, LastRun and MatlSettings members.
    /// </summary>
    [PStatic]
	class PgmSettings : RDialog
	{
        /// <summary>
        /// Selects which controls the constructor builds. AutoTooling omits material and thickness.
        /// DirectPgm shows flip checkboxes instead of lock checkboxes and skips the automatic die
        /// and Auto shortcuts. Extrusion adds the extrusion length edit, and Import2D3D can add the
        /// retain option.
        /// </summary>
        public enum EMode
        {
            DirectPgm, 
            Extrusion,
            AutoTooling,
            Import2D3D,
            Default
        }

		/// <summary>
		/// Lays the controls out top to bottom, advancing yDisplay by each row's height. It then
		/// widens the label column and tool buttons to fit the longest text, and grows the dialog
		/// when the details panel would not fit. The passed settings object becomes the shared
		/// sMatlSettings, so edits made here reach the caller at once; Run undoes them on cancel.
		/// </summary>
		PgmSettings(RDialog parent, MatlSettings settings, double thickness, EMode mode, bool allowEdit, bool showRetainOption)
			: base(parent, false, false, true, false, true, 730, Petrel.EAppState.None)
		{
            Background = RBrushes.DlgBgrd;
            BorderThickness = RBorderThickness;

            mMode = mode;
            mReadOnly = !allowEdit;

            sMatlSettings = settings;
            // Written before any control is built, so the thickness edit, the details panel and
            // the deduction all start from the passed value.
            sMatlSettings.Thickness = thickness;

			Caption = "Part Settings";
            // Running vertical position of the next row; each row adds 40 or more.
            double yDisplay = 60;

            OKCancel = true;
            mToolBar.PWatch(Action);

            //Material thickness
            RLabel tickLabel = null;
            RLabel thickUnitLabel = null;
            List<RLabel> measLblList = new List<RLabel>();
            RNumericEdit thicknessEdit = null;
            // Left edge of the value column. It stays 184 in AutoTooling mode; otherwise it
            // becomes the wider of the two labels plus 20.
            double keyDisplayWidth = 184;
            double valueDisplayWidth = 25;
            // AutoTooling has no material or thickness row, so mMatlChoice and thicknessEdit stay
            // null and the null checks in the layout fix-up below skip them.
            if(mode != EMode.AutoTooling)
            {
                RLabel matLabel;
                RLabel thickLabel;
                
                Children.Add(matLabel = new RLabel("Material:", 164, double.NaN, null) { Left = 10, Top = yDisplay});
                Children.Add(thickLabel = new RLabel("Thickness:", 164, double.NaN, null) { Left = 10, Top = yDisplay + 40 });
                keyDisplayWidth = Math.Max(matLabel.Width, thickLabel.Width) + 20;
                measLblList.AddRange(new[] { matLabel, thickLabel });

                Children.Add(mMatlChoice = new RTextChoice(210, 33, RBrushes.CtrlBgrd, 21, null)
                {
                    Left = keyDisplayWidth,
                    Top = yDisplay,
                    TMargin = 2,
                    LMargin = 2,
                    Name = ERNames.Material.ToString(),
                });

                mMatlChoice.Choices = BendMaterial.All.Select((BendMaterial a) => a.Name);
                // The selection is the material's position in BendMaterial.All, so the choice list
                // and the index must come from the same collection in the same order.
                mMatlChoice.Selection = BendMaterial.All.IndexOf(sMatlSettings.Material);
                yDisplay += 40;
                mMatlChoice.PWatch(Action);
                mMatlChoice.Focusable = true;

                UILib.DoAfter(0, () => mMatlChoice.Focus());

                Children.Add(thicknessEdit = new RNumericEdit(thickness, 140, EMeasure.Length) 
                {
                    Name = ERNames.Thickness.ToString(),
                    Left = keyDisplayWidth, 
                    Top = yDisplay, 
                    MinHeight = 30d,
                    Padding = new Thickness(2, 2, 0, 0), 
                    Min = BendMaterial.MinThickness,
                    Max = BendMaterial.MaxThickness,
                    Owner = this});
                // Each thickness change is written to the settings. A suitable die is then chosen
                // for it unless the die is locked (ForceUse) or the mode is DirectPgm, and the
                // details panel is rebuilt to show the new die and K factor.
                thicknessEdit.ValChanged += (RNumericEdit o, double oldVal, double newVal) =>
                {
                    sMatlSettings.Thickness = newVal;
                    if (sMatlSettings.DieHint != EToolHint.ForceUse && mode != EMode.DirectPgm)
                    {
                        SetDie(sMatlSettings.GetSuitableDie(null, newVal));
                    }
                    UpdateDetails();
                };
                Children.Add(thickUnitLabel = UI.MakeUnitLabel(EMeasure.Length, thicknessEdit));
                yDisplay += 40;
            }

            yDisplay += 20;
            // The use-setup checkbox exists only when the last run program has mounts.
            // GetToolFromSetup relies on that, since it reads LastRun.Item2 again without a null
            // check. LastRun reloads the files on every access.
            if (LastRun.Item2 != null)
            {
                Children.Add(mUseSetup = new RCheckbox("Use tools from setup ?   ", null, double.NaN, 33)
                {
                    Left = valueDisplayWidth,
                    Top = yDisplay,
                    WhiteTick = true,
                });

                mUseSetup.Checked = settings.UseSetupMounted;
                mUseSetup.PWatch(OnUseSetupChanged);
                yDisplay += 50;
            }

            List<RCheckbox> cbList = new List<RCheckbox>();
            RCheckbox toolCheck;
            // Top of the punch row; UpdateDetails aligns the details panel to it.
            mYKeyDisplay = (int)yDisplay;
            Children.Add(mPunch = new RButton(ERTag.RawText, 210, double.NaN, null) { Left = keyDisplayWidth, Top = yDisplay, Name = ERNames.Punch.ToString()});
            mPunch.Text = GetToolName(settings.PunchHint, settings.Punch);
            mPunch.PWatch(OnPunchChanged);
            
            Children.Add(tickLabel = new RLabel("Punch: ", 164, double.NaN, null) { Left = 10, Top = yDisplay });
            measLblList.Add(tickLabel);
            // maxX is only an initial left edge for the checkbox; every checkbox in cbList is
            // moved later, once the column widths are known.
            double maxX = Math.Max(415, 10 + mPunch.Width + tickLabel.Width);
            // DirectPgm gets flip checkboxes and other modes get lock checkboxes. Only one field
            // of each pair is set and the other stays null, which is why handlers and OnClosed use
            // null-conditional access.
            if (mode == EMode.DirectPgm)
            {
                toolCheck = mPunchFlip = MakeCheckBox("Flip in Y", maxX, yDisplay, settings.FlipPunch, OnPunchFlipChanged);
                toolCheck.Name = ERNames.FlipPunch.ToString();
            }
            else
            {
                toolCheck = mPunchLock = MakeCheckBox("Lock tool", maxX, yDisplay, settings.PunchHint == EToolHint.ForceUse, OnPunchLocked);
                toolCheck.Name = ERNames.LockPunch.ToString();
            }

            Children.Add(toolCheck);
            cbList.Add(toolCheck);
            yDisplay += 40;

            //die
            Children.Add(mDie = new RButton(ERTag.RawText, 210, double.NaN, null) { Left = keyDisplayWidth, Top = yDisplay, Name = ERNames.Die.ToString()});
            mDie.Text = GetToolName(settings.DieHint, settings.Die);
            mDie.PWatch(OnDieChanged);
            Children.Add(tickLabel = new RLabel("Die: ", 164, double.NaN, null) { Left = 10, Top = yDisplay });
            measLblList.Add(tickLabel);
            maxX = Math.Max(415, 10 + mDie.Width + tickLabel.Width);
            if (mode == EMode.DirectPgm)
            {
                toolCheck = mDieFlip = MakeCheckBox("Flip in Y", maxX, yDisplay, settings.FlipDie, OnDieFlipChanged);
                toolCheck.Name = ERNames.FlipDie.ToString();
            }
            else
            {
                toolCheck = mDieLock = MakeCheckBox("Lock tool", maxX, yDisplay, settings.DieHint == EToolHint.ForceUse, OnDieLocked);
                toolCheck.Name = ERNames.LockDie.ToString();
            }
            Children.Add(toolCheck);
            cbList.Add(toolCheck);
            yDisplay += 40;

            //punch holder
            Children.Add(mPunchHolder = new RButton(ERTag.RawText, 210, double.NaN, null) { Left = keyDisplayWidth, Top = yDisplay, Name = ERNames.PunchHolder.ToString()});
            mPunchHolder.Text = GetToolName(settings.PunchHolderHint, settings.PunchHolder);
            mPunchHolder.PWatch(OnPunchHolderChanged);
            Children.Add(tickLabel = new RLabel("Punch Holder: ", 164, double.NaN, null) { Left = 10, Top = yDisplay });
            measLblList.Add(tickLabel);
            maxX = Math.Max(415, 10 + mPunchHolder.Width + tickLabel.Width);
            if (mode == EMode.DirectPgm)
            {
                toolCheck = mPunchHolderFlip = MakeCheckBox("Flip in Y", maxX, yDisplay, settings.FlipPunchHolder, OnPunchHolderFlipChanged);
                toolCheck.Name = ERNames.FlipPunchHolder.ToString();
            }
            else
            {
                // Holder locks start checked for both ForceUse and ForceNone, because a holder can
                // be locked to having no tool. Punch and die locks cover only ForceUse.
                toolCheck = mPunchHolderLock = MakeCheckBox("Lock tool", maxX, yDisplay,
                    settings.PunchHolderHint == EToolHint.ForceUse || settings.PunchHolderHint == EToolHint.ForceNone, OnPunchHolderLocked);
                toolCheck.Name = ERNames.LockPunchHolder.ToString();
            }
            Children.Add(toolCheck);
            cbList.Add(toolCheck);
            yDisplay += 40;

            //die holder
            Children.Add(mDieHolder = new RButton(ERTag.RawText, 210, double.NaN, null) { Left = keyDisplayWidth, Top = yDisplay, Name = ERNames.DieHolder.ToString()});
            mDieHolder.Text = GetToolName(settings.DieHolderHint, settings.DieHolder);
            mDieHolder.PWatch(OnDieHolderChanged);
            Children.Add(tickLabel = new RLabel("Die Holder: ", 164, double.NaN, null) { Left = 10, Top = yDisplay });
            measLblList.Add(tickLabel);
            maxX = Math.Max(415, 10 + mDieHolder.Width + tickLabel.Width);
            if(mode == EMode.DirectPgm)
            {
                toolCheck = mDieHolderFlip = MakeCheckBox("Flip in Y", maxX, yDisplay, settings.FlipDieHolder, OnDieHolderFlipChanged);
                toolCheck.Name = ERNames.FlipDieHolder.ToString();
            }
            else
            {
                toolCheck = mDieHolderLock = MakeCheckBox("Lock tool", maxX, yDisplay,
                    settings.DieHolderHint == EToolHint.ForceUse || settings.DieHolderHint == EToolHint.ForceNone, OnDieHolderLocked);
                toolCheck.Name = ERNames.LockDieHolder.ToString();
            }
            Children.Add(toolCheck);
            cbList.Add(toolCheck);
            yDisplay += 40;

            RLabel extLabel = null;
            // Only Extrusion mode creates mExtrusion and extLabel; the width fix-up below touches
            // them under the same mode check.
            if (mode == EMode.Extrusion) {
                Children.Add(tickLabel = new RLabel(Labels.HeightTooling, 164, double.NaN, null) { Left = 10, Top = yDisplay });
                measLblList.Add(tickLabel);
                Children.Add(mExtrusion = new RNumericEdit(sMatlSettings.ExtrudeLength, 140, EMeasure.Length)
                {
                    Name = ERNames.ExtrusionLength.ToString(),
                    Left = keyDisplayWidth,
                    Top = yDisplay,
                    MinHeight = 30d,
                    Padding = Geo.Thk(2, 2, 0, 0),
                    Owner = this
                });
                (mExtrusion.Min, mExtrusion.Max) = RUtils.Brake.ExtrutionLimit;
                Children.Add(extLabel = UI.MakeUnitLabel(EMeasure.Length, mExtrusion));
                mExtrusion.ValChanged += (RNumericEdit o, double oldVal, double newVal) =>
                {
                    sMatlSettings.ExtrudeLength = newVal;
                };
                yDisplay += 40;
            }
            yDisplay += 15;
            // The three options at indexes 0, 1 and 2 must stay in the order of the EDeduction
            // values KFactor, BDTable and Custom. The selection is cast from DeductType here, and
            // OnKFactorChangedImp switches on the index.
            Children.Add(mKFactor = new Radiobutton((Parameters.UseTBS ? EStr.TBS.X() : "K-Factor              "), 
                "BD Table", "Custom (Use Thickness)")
            {
                Name = ERNames.DeductionCalculation.ToString(),
                DotMargin = 3,
                DotBgrdBrush = RBrushes.RadioBtnBgrd,
                DotBrush = RBrushes.RadioBtn
            });
            mKFactor.Left = 25;
            mKFactor.Top = yDisplay;
            mKFactor.Selection = (int)sMatlSettings.DeductType;

            // The radio group's handler is attached after Selection is set; the saved method is
            // applied by the deferred call below.
            Children.Add(mEditBDTable = new RButton(ERTag.Edit, 100, 30) { Left = 415, Top = yDisplay + 36, Name = ERNames.EditBDTable.ToString() });
            mEditBDTable.PWatch(OnEditBDTable);
            mKFactor.PWatch(OnKFactorChanged);

            yDisplay += 115;
            Children.Add(mDeductionLabel = new RLabel(Labels.Deduction, 164, double.NaN, null) { Left = 10, Top = yDisplay });
            // 3.15 is only a starting value. UpdateDetails and the deferred OnKFactorChangedImp
            // overwrite it from the settings. In Custom mode with no recorded value, the value
            // shown seeds CustomDeduct.
            Children.Add(mDeduction = new RNumericEdit(3.15, 140, EMeasure.Length)
            {
                Name = ERNames.CustomDeduction.ToString(),
                MinHeight = 30d,
                Left = keyDisplayWidth,
                Top = yDisplay,
                Margin = new Thickness(2, 2, 0, 0),
                Owner = this
        });
            // OnDeductionChanged is not attached here; OnKFactorChangedImp attaches it only in
            // Custom mode.
            mDeduction.LostFocus += OnDeductionLostFocus;
            // Applying the saved deduction method is deferred, so it runs after the constructor,
            // including after the read-only loop. Focus moves to the deduction edit only in
            // AutoTooling mode, where no material choice takes the focus. A BD table lookup that
            // finds nothing can open a warning dialog from this call.
            UILib.DoAfter(0, () => OnKFactorChangedImp(mode == EMode.AutoTooling));
            Children.Add(mDeductionAngleLabel = new RLabel(Labels.DegAngle, double.NaN, double.NaN, null, 16) { Left = keyDisplayWidth + 140 + 5, Top = yDisplay + 6 });
            yDisplay += 60;

            // The retain option appears only for 2D/3D import when the caller asks for it. Its
            // initial state is the static sRetainGeoBendProp, set by the last use of the checkbox.
            if (mode == EMode.Import2D3D & showRetainOption)
            {
                Children.Add(mRetain = MakeCheckBox("  Retain bend radius and deduction", 
                    valueDisplayWidth, 
                    yDisplay, sRetainGeoBendProp, 
                    OnRetainChecked));
                mRetain.Name = ERNames.RetainSourceBD.ToString();

                // Called once directly so the settings flag and the disabled state of the
                // deduction controls match the initial checkbox state.
                OnRetainChecked(mRetain, ERAProp.Click);
                yDisplay += 60;
            }

            mToolBar.Top = yDisplay - 10;
            Height = yDisplay + 50;

            //Max Width
            double startX = Math.Max(keyDisplayWidth, measLblList.Max((RLabel a) => a.Width) + 20); //fit longest word
            if(startX > keyDisplayWidth)
            {
                mPunch.Left = mDie.Left = mPunchHolder.Left = mDieHolder.Left = startX;
                if (mode == EMode.Extrusion)
                {
                    // Unit labels are shifted by the offset computed from the edit's old Left
                    // before the edit moves, so each keeps its gap.
                    extLabel.Left += startX - mExtrusion.Left;
                    mExtrusion.Left = startX;
                }
                if(mMatlChoice != null)
                {
                    mMatlChoice.Left = startX;
                }
                if (thicknessEdit != null)
                {
                    thickUnitLabel.Left += startX - thicknessEdit.Left;
                    thicknessEdit.Left = startX;
                }
                // Every label gets the column width minus the 20 gap, so all labels line up.
                measLblList.ForEach((RLabel a) => a.SetMinWidth(startX - 20));
            }

            RButton[] rbtns = new RButton[] {mPunch, mDie, mPunchHolder, mDieHolder};
            double maxWidth = rbtns.Max((RButton a) => a.Width);
            // Buttons are equalised only when one has grown past the default 210.
            if(maxWidth > 210)
            {
                rbtns.ForEach((RButton a) => a.SetMinWidth(maxWidth));
            }

            // Checkboxes sit 10 to the right of the widest tool button, so they form one column
            // whatever the mode.
            cbList.ForEach((RCheckbox a) => a.Left = startX + maxWidth + 10);

            // Must run before the width check, because mPairs.Width is read on the next line.
            UpdateDetails();
            // Required width: the value column's start, the widest button, the gap, the widest
            // checkbox with both panel margins, and the details panel.
            double maxXPos = startX + maxWidth + 10 + cbList.Max((RCheckbox A) => A.Width + KVPairLeftMargin + KVPairRightMargin) + mPairs.Width;
            if(maxXPos > this.Width)
            {
                // The toolbar's Action watch is removed while SetWidth runs and restored
                // afterwards. The width is capped at UILib.ScreenSize.Item1.
                mToolBar.PUnwatch(Action);
                SetWidth(Math.Min(maxXPos, UILib.ScreenSize.Item1));
                mToolBar.PWatch(Action);
            }

            // Read-only disables every child except the toolbar, and radio buttons also need
            // DisableAll. Later code re-enables controls only through !mReadOnly checks.
            if (mReadOnly)
            {
                foreach (UIElement i in Children.OfType<UIElement>())
                {
                    i.IsEnabled = (i is RToolbar);
                    if (i is Radiobutton)
                    {
                        (i as Radiobutton).DisableAll();
                    }
                }
            }
        }

        /// <summary>
        /// Set once from !allowEdit; every handler that re-enables a control tests it, so read-only
        /// stays in force.
        /// </summary>
        bool mReadOnly;
        /// <summary>
        /// Detaches every handler the constructor or OnKFactorChangedImp attached. The
        /// null-conditional calls cover controls that exist only in some modes: the material
        /// choice, the lock or flip checkboxes, use-setup and retain. Removing OnDeductionChanged
        /// from the event does nothing when it was never added.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            mToolBar.PUnwatch(Action);
            mMatlChoice?.PUnwatch(Action);
            mKFactor.PUnwatch(OnKFactorChanged);
            mPunch.PUnwatch(OnPunchChanged);
            mDie.PUnwatch(OnDieChanged);
            mPunchHolder.PUnwatch(OnPunchHolderChanged);
            mDieHolder.PUnwatch(OnDieHolderChanged);
            mPunchLock?.PUnwatch(OnPunchLocked);
            mDieLock?.PUnwatch(OnDieLocked);
            mPunchHolderLock?.PUnwatch(OnPunchHolderLocked);
            mDieHolderLock?.PUnwatch(OnDieHolderLocked);
            mEditBDTable.PUnwatch(OnEditBDTable);
            mUseSetup?.PUnwatch(OnUseSetupChanged);
            mDieFlip?.PUnwatch(OnDieFlipChanged);
            mPunchFlip?.PUnwatch(OnPunchFlipChanged);
            mDieHolderFlip?.PUnwatch(OnDieHolderFlipChanged);
            mPunchHolderFlip?.PUnwatch(OnPunchHolderFlipChanged);
            mDeduction.ValChanged -= OnDeductionChanged;
            mDeduction.LostFocus -= OnDeductionLostFocus;
            mRetain?.PUnwatch(OnRetainChecked);
            base.OnClosed(e);
        }

        /// <summary>
        /// Sets the initial Checked value in the initializer and registers the handler only
        /// afterwards, so that assignment happens before the handler is attached.
        /// </summary>
        static RCheckbox MakeCheckBox(string name, double left, double top, bool isChecked, 
            RAPropChangedHandler handler)
        {
            RCheckbox cb = new RCheckbox(name, null, double.NaN, 33)
            {
                Left = left, 
                Top = top, 
                WhiteTick = true,
                Checked = isChecked
            };
            cb.PWatch(handler);
            return cb;
        }

        /// <summary>
        /// Rebuilds the details panel from scratch: the old RKVPair is removed and a new one is
        /// added, sized by its content and right-aligned in the dialog. Punch values show "-" while
        /// the punch hint is Auto. Die values are always read, so sMatlSettings.Die is expected
        /// non-null. K factor and deduction are taken for a 90 degree bend (PI/2). The deduction
        /// edit's text is rewritten here too.
        /// </summary>
        void UpdateDetails()
        {
            Children.Remove(mPairs);
            List<KeyValuePair<string, string>> details = new List<KeyValuePair<string, string>>();

            //punch
            string radius = "-";
            string angle = "-";
            string height = "-";
            if(sMatlSettings.PunchHint != EToolHint.Auto)
            {
                var punch = sMatlSettings.Punch;
                radius = punch.Radius.ToSWithUnit(-1, EMeasure.Length);
                // Rounded to one decimal before formatting; for example, 88.46 shows as 88.5.
                angle = Math.Round(punch.Angle, 1).ToSWithUnit(-1, EMeasure.Angle);
                height = punch.Height.ToSWithUnit(-1, EMeasure.Length);
            }

            details.Add(new KeyValuePair<string, string>("Punch Radius", radius));
            details.Add(new KeyValuePair<string, string>("Punch Angle", angle));
            details.Add(new KeyValuePair<string, string>("Punch Height", height));

            //die
            BDie die = sMatlSettings.Die;
            details.Add(new KeyValuePair<string, string>("Die Width", die.VWidth.ToSWithUnit(-1, EMeasure.Length)));
            details.Add(new KeyValuePair<string, string>("Die Angle", Math.Round((double)die.Angle, 1).ToSWithUnit(-1, EMeasure.Angle)));
            details.Add(new KeyValuePair<string, string>("Die Height", die.Height.ToSWithUnit(-1, EMeasure.Length)));
            details.Add(new KeyValuePair<string, string>("Die Min Corner Radius", (die.Radius.ToSWithUnit(-1, EMeasure.Length))));
            // K factor at 90 degrees, shown with two decimals.
            details.Add(new KeyValuePair<string, string>("K Factor", (sMatlSettings.GetKFactor(Math.PI / 2).ToS(2))));

            Children.Add
                (mPairs = new RKVPair(details.ToArray(),
                double.NaN,
                double.NaN,
                keyFontSize: 13.33,
                valFontSize: 14.66,
                keyBrush: RBrushes.ToolbarText,
                valBrush: RBrushes.HighlightValueText)
                {
                    Top = mYKeyDisplay - 4
                }
            );

            // Right-aligned: with a width of 730 and a panel 200 wide, Left = 730 - 200 - 30 =
            // 500.
            mPairs.Left = Width - mPairs.Width - KVPairRightMargin;
            mDeduction.Text = sMatlSettings.GetDeduction(Math.PI / 2).ToSWithoutUnit(-1, EMeasure.Length);
        }

        /// <summary>
        /// The initial 100 is replaced in the constructor by the top of the punch row.
        /// </summary>
        readonly int mYKeyDisplay = 100;
        /// <summary>
        /// Gaps around the details panel. The right one positions the panel in UpdateDetails, and
        /// both count in the constructor's width calculation.
        /// </summary>
        int KVPairRightMargin = 30;
        int KVPairLeftMargin = 20;
        RKVPair mPairs;
        readonly RTextChoice mMatlChoice;
        readonly RButton mPunch;
        readonly RButton mDie;
        readonly RButton mPunchHolder;
        readonly RButton mDieHolder;
        readonly RButton mEditBDTable;
        readonly RCheckbox mPunchLock;
        readonly RCheckbox mDieLock;
        readonly RCheckbox mPunchHolderLock;
        readonly RCheckbox mDieHolderLock;
        readonly RCheckbox mUseSetup;
        readonly RCheckbox mPunchFlip;
        readonly RCheckbox mDieFlip;
        readonly RCheckbox mPunchHolderFlip;
        readonly RCheckbox mDieHolderFlip;
        /// <summary>
        /// Shared by all instances and static members. The constructor replaces it with the
        /// caller's object, and the MatlSettings property recreates a Steel default if it is ever
        /// null.
        /// </summary>
        [PStatic]
        static MatlSettings sMatlSettings = new MatlSettings("Steel");
        readonly RNumericEdit mDeduction;
        readonly RNumericEdit mExtrusion;
        readonly Radiobutton mKFactor;
        readonly EMode mMode;
        readonly RCheckbox mRetain;
        readonly RLabel mDeductionLabel;
        readonly RLabel mDeductionAngleLabel;

        /// <summary>
        /// Text for a tool button. Auto and the two None hints map to fixed labels. Use and
        /// ForceUse show the tool's name, falling back to the Auto label when no tool is set. Any
        /// other hint gives an empty string.
        /// </summary>
        static string GetToolName(EToolHint hint, BTool tool)
        {
            switch (hint)
            {
                case EToolHint.Auto: return StringExtensions.X(ERTag.Auto);
                case EToolHint.None:
                case EToolHint.ForceNone: return StringExtensions.X(ERTag.NoTool);
                case EToolHint.Use:
                case EToolHint.ForceUse: return tool?.Name ?? StringExtensions.X(ERTag.Auto);
                default: return "";
            }
        }

        /// <summary>
        /// Shared handler for the toolbar and the material choice. A toolbar mouse-up with a
        /// command sets DialogResult to true for Done and to false for any other command. A
        /// material selection looks the material up by its name and refreshes the details.
        /// </summary>
        private void Action(object o, ERAProp prop)
        {
            if(prop == ERAProp.MouseUp)
			{
				if(o == mToolBar && mToolBar.ClickedCmd != ECmd.NA)
				{
                    DialogResult = (mToolBar.ClickedCmd == ECmd.Done);
				}
			}
            if(prop == ERAProp.Selection)
            {
                if(o == mMatlChoice)
                {
                    sMatlSettings.Material = BendMaterial.Get(mMatlChoice.SelectedChoice);
                    UpdateDetails();
                }
            }
        }

        /// <summary>
        /// Locations of the last run setup and program in the data folder. SetLastRunProgram writes
        /// them; LastRunSetup and LastRun read them.
        /// </summary>
        static readonly string sLastRunBendSetup = Path.Combine(RALib.DataFolder, "recent.fxsetup");
        static readonly string sLastRunBendPgm = Path.Combine(RALib.DataFolder, "recent.fx");

        /// <summary>
        /// Opens the bend deduction table editor on the current material's entries, passing the
        /// shared settings. BendMaterial.Save runs only when the editor returns true.
        /// </summary>
        void OnEditBDTable(object sender, ERAProp prop)
        {
            var dlg = new BDTable(this, sMatlSettings.Material.Name, sMatlSettings.Material.BDEntries, sMatlSettings, true);
            if (dlg.ShowDialog() == true)
            {
                BendMaterial.Save();
            }
        }

        /// <summary>
        /// Entry point. The dialog edits settings directly, so a copy is taken with SaveTo before
        /// showing it and is restored into the same object when the result is not OK. Returns true
        /// only for OK. allowEdit false gives a read-only dialog; showRetainOption matters only in
        /// Import2D3D mode.
        /// </summary>
        public static bool Run(RDialog parent, MatlSettings settings, double thickness, EMode mode, bool allowEdit = true, bool showRetainOption = false)
        {
            var tmp = new Dictionary<string, string>();
            settings.SaveTo(tmp);
            var dlg = new PgmSettings(parent, settings, thickness, mode, allowEdit, showRetainOption) { Name = ERNames.PartSettings.ToString() };
            bool res = dlg.ShowDialog() == true;
            if(!res)
            {
                // Fully qualified because this class's static MatlSettings property hides the type
                // name here.
                RightAngle.MatlSettings.Get(tmp, settings);
            }

            return res;
        }

        /// <summary>
        /// Lazily recreates a Steel default when the static field is null. Handlers use this
        /// property and sMatlSettings interchangeably, since both refer to the same object.
        /// </summary>
        public static MatlSettings MatlSettings => sMatlSettings ?? (sMatlSettings = new MatlSettings("Steel"));

        /// <summary>
        /// Records the last run. A null program deletes both files. A PgmDirect saves only the
        /// program and deletes the setup file. Any other program saves both, so setup must then be
        /// non-null. A clone of the program is saved rather than pgm itself.
        /// </summary>
        public static void SetLastRunProgram(BendProgram pgm, BendSetup setup)
        {
            if(pgm == null)
            {
                File.Delete(sLastRunBendSetup);
                File.Delete(sLastRunBendPgm);
                return;
            }
            pgm.Clone().Save(sLastRunBendPgm);
            if (pgm is PgmDirect)
            {
                File.Delete(sLastRunBendSetup);
                return;
            }

            setup.Save(sLastRunBendSetup);
        }

        /// <summary>
        /// Reads the saved setup; any exception from loading gives null.
        /// </summary>
        public static BendSetup LastRunSetup
        {
            get
            {
                try
                {
                    return BendSetup.Load(sLastRunBendSetup);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reloads the last run on every access and returns its setup and mounts. The stream is
        /// used only to check the part: a part that is neither a direct program nor has a BendTech
        /// gives (null, null). The program is then loaded again by path. A Pgm3D takes its mounts
        /// from the saved setup; other programs give a null setup and their own mounts. Any
        /// exception, including a null setup reaching setup.Mounts, gives (null, null).
        /// </summary>
        public static (BendSetup, BendMount[]) LastRun
        {
            get
            {
                try
                {
                    using (Stream strm = RALib.PgmSrc.Open(sLastRunBendPgm))
                    {
                        if (strm == null)
                        {
                            return (null, null);
                        }

                        Part fxPart = Part.LoadFX(strm);

                        if ((!BendProgram.IsDirectPgm(fxPart)) && fxPart.BendTech == null)
                        {
                            return (null, null);
                        }
                        var pgm = BendProgram.GetFromFile(sLastRunBendPgm, -1, false).Item1;
                        if (pgm is Pgm3D)
                        {
                            var setup = LastRunSetup;
                            return (setup, setup.Mounts);
                        }
                        else
                        {
                            return (null, pgm.Mounts);
                        }
                    }
                }
                catch
                {
                    return (null, null);
                }
            }
        }

        /// <summary>
        /// Static, so the retain choice becomes the checkbox's initial state the next time the
        /// dialog is built.
        /// </summary>
        [PStatic]
        static bool sRetainGeoBendProp = false;

        /// <summary>
        /// When checked, copies tools from the last run mounts into the settings. Punch and die
        /// change only if the setup has one; a missing holder sets its hint to None with the
        /// no-tool label. Outside DirectPgm, all four lock checkboxes are then checked. The Pick
        /// calls run first, so they set hints from the locks' earlier state. Unchecking only clears
        /// UseSetupMounted and keeps the chosen tools.
        /// </summary>
        void OnUseSetupChanged(object sender, ERAProp prop)
        {
            if(mUseSetup.Checked)
            {
                BTool tool;
                if((tool = GetToolFromSetup(BTool.EKind.Punch)) != null)
                {
                    PickPunch(tool as BPunch);
                }
                if((tool = GetToolFromSetup(BTool.EKind.Die)) != null)
                {
                    SetDie(tool as BDie);
                }

                if((tool = GetToolFromSetup(BTool.EKind.PunchHolder)) != null)
                {
                    PickPunchHolder(tool as BAdapter);
                }
                else
                {
                    sMatlSettings.PunchHolderHint = EToolHint.None;
                    mPunchHolder.Text = StringExtensions.X(ERTag.NoTool);
                }
                if((tool = GetToolFromSetup(BTool.EKind.DieHolder)) != null)
                {
                    PickDieHolder(tool as BAdapter);
                }
                else
                {
                    sMatlSettings.DieHolderHint = EToolHint.None;
                    mDieHolder.Text = StringExtensions.X(ERTag.NoTool);
                }

                if(mMode != EMode.DirectPgm)
                {
                    mPunchHolderLock.Checked = mDieHolderLock.Checked = true;
                    mPunchLock.Checked = mDieLock.Checked = true;
                }
                
                UpdateDetails();
            }
            sMatlSettings.UseSetupMounted = mUseSetup.Checked;
        }

        /// <summary>
        /// Returns the tool of the first mount of the given kind, or null when there is none. It
        /// reads LastRun.Item2 again and relies on it still being non-null, as it was when the
        /// use-setup checkbox was created.
        /// </summary>
        static BTool GetToolFromSetup(BTool.EKind kind)
        {
            return LastRun.Item2.FirstOrDefault((BendMount a) => { return a.Tool.Kind == kind; })?.Tool;
        }

        void OnKFactorChanged(object o, ERAProp prop)
        {
            OnKFactorChangedImp(true);
        }

        /// <summary>
        /// Applies the selected deduction method to the settings and the deduction edit. The edit
        /// is disabled and OnDeductionChanged detached first, so values written for K factor or BD
        /// table do not overwrite CustomDeduct; only the Custom case reattaches the handler and
        /// enables the edit. Removing before adding also keeps at most one subscription across
        /// repeated calls.
        /// </summary>
        void OnKFactorChangedImp(bool focusDeduction)
        {
            mDeduction.IsEnabled = false;
            mDeduction.ValChanged -= OnDeductionChanged;
            switch (mKFactor.Selection)
            {
                case 0: // k factor
                    sMatlSettings.DeductType = EDeduction.KFactor;
                    mDeduction.Value = sMatlSettings.GetDeduction(Math.PI / 2);
                    break;
                case 1: // bd table
                    double deduction = BDEntry.GetDeduction(sMatlSettings);
                    // NaN is the lookup's no-result value for the current material and settings.
                    if (double.IsNaN(deduction))
                    {
                        // A warning offers to open the table editor. If accepted, the editor opens
                        // and the lookup is retried; success switches to BD table. A failed retry
                        // or a declined warning puts the selection back on K factor.
                        var dlg = new WarnNoBendTable(this);

                        if (dlg.ShowDialog() == true)
                        {
                            OnEditBDTable(mEditBDTable, ERAProp.Click);
                            deduction = BDEntry.GetDeduction(sMatlSettings);
                            if (!double.IsNaN(deduction)) //succssfully got bd table,
                            {
                                mDeduction.Value = deduction;
                                sMatlSettings.DeductType = EDeduction.BDTable;
                            }
                            else //fail to add bd table for current material
                            {
                                mKFactor.Selection = 0; //revert 
                            }
                        }
                        else //skip and revert to kfactor
                        {
                            mKFactor.Selection = 0;
                        }

                    }
                    else
                    {
                        sMatlSettings.DeductType = EDeduction.BDTable;
                        mDeduction.Value = deduction;
                    }
                    break;

                case 2: //custom
                    sMatlSettings.DeductType = EDeduction.Custom;
                    mDeduction.ValChanged += OnDeductionChanged;
                    // NaN means no custom deduction has been recorded yet, so the value now in the
                    // edit is adopted; otherwise the recorded value is restored into the edit.
                    if (double.IsNaN(sMatlSettings.CustomDeduct))
                    {
                        sMatlSettings.CustomDeduct = mDeduction.Value;
                    }
                    else //have recorded deduction
                    {
                        mDeduction.Value = sMatlSettings.CustomDeduct;
                    }
                    // This also runs from the deferred constructor call, after the read-only loop,
                    // so it must apply mReadOnly itself.
                    mDeduction.IsEnabled = !mReadOnly;
                    if(focusDeduction)
                    {
                        UILib.DoAfter(0, () => mDeduction.Focus());
                    }
                    break;
            }

            UpdateDetails();
        }
        /// <summary>
        /// Attached only in Custom mode; stores the edit's Value into CustomDeduct.
        /// </summary>
        void OnDeductionChanged(RNumericEdit edit, double oldVal, double newVal)
        {
            sMatlSettings.CustomDeduct = mDeduction.Value;
        }

        /// <summary>
        /// Mirrors the checkbox into the settings and into the static default for later dialogs.
        /// Checked disables the deduction method choice with a prompt text, the deduction labels
        /// and the BD table button. Unchecked re-enables them unless the dialog is read-only. The
        /// deduction edit itself is not changed here.
        /// </summary>
        void OnRetainChecked(object o, ERAProp prop)
        {
            sMatlSettings.RetainBendRadiusAndDeduct = mRetain.Checked;
            sRetainGeoBendProp = mRetain.Checked;
            if (mRetain.Checked)
            {
                mKFactor.DisableAll("Custom Bend Deduction?");
                mDeductionLabel.IsEnabled = mDeductionAngleLabel.IsEnabled = false;
                mEditBDTable.IsEnabled = false; //no need to enter BDTable
            }
            else
            {
                mKFactor.EnableAll();
                mDeductionLabel.IsEnabled = mDeductionAngleLabel.IsEnabled = !mReadOnly;
                mEditBDTable.IsEnabled = !mReadOnly;
            }
           

        }

        /// <summary>
        /// The refresh also replaces the typed text with the formatted deduction from the settings.
        /// </summary>
        private void OnDeductionLostFocus(object a, RoutedEventArgs _1)
        {
            UpdateDetails();
        }

        /// <summary>
        /// Any manual punch change turns off use-setup. Outside DirectPgm, a click while the hint
        /// is Use switches back to Auto without opening the picker. Otherwise, for Auto, ForceUse
        /// or any hint in DirectPgm, the inventory picker opens on the current punch and a
        /// confirmed choice is applied. Example: Auto, pick, then Use; a further click gives Auto.
        /// </summary>
        void OnPunchChanged(object o, ERAProp prop)
        {
            if(mUseSetup != null && mUseSetup.Checked)
            {
                mUseSetup.Checked = false;
            }

            if (MatlSettings.PunchHint == EToolHint.Use && mMode != EMode.DirectPgm)
            {
                mPunch.Text = StringExtensions.X(ERTag.Auto);
                MatlSettings.PunchHint = EToolHint.Auto;
            }
            else if(ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickPunch, MatlSettings.Punch, null))
            {
                PickPunch(ToolInventoryPanel.Tool as BPunch);
            }
            UpdateDetails();
        }

        /// <summary>
        /// A null punch is stored but leaves the button text and hint as they were. A non-null
        /// punch gets hint ForceUse when the lock is checked, otherwise Use. In DirectPgm the lock
        /// is null, so the hint is Use.
        /// </summary>
        void PickPunch(BPunch punch)
        {
            MatlSettings.Punch = punch;
            if (MatlSettings.Punch != null)
            {
                mPunch.Text = MatlSettings.Punch.Name;
                MatlSettings.PunchHint = mPunchLock?.Checked == true ? EToolHint.ForceUse : EToolHint.Use;
            }
        }

        /// <summary>
        /// Toggles only between Use and ForceUse; while the hint is Auto, the lock does not change
        /// the settings.
        /// </summary>
        void OnPunchLocked(object o, ERAProp prop)
        {
            EToolHint lastHint = MatlSettings.PunchHint;
            bool isChecked = mPunchLock.Checked;
            if (lastHint == EToolHint.Use && isChecked)
            {
                MatlSettings.PunchHint = EToolHint.ForceUse;
            }

            if (lastHint == EToolHint.ForceUse && !isChecked)
            {
                MatlSettings.PunchHint = EToolHint.Use;
            }
        }

        /// <summary>
        /// Unlike the punch, the die has no Auto toggle: every click opens the picker, and the
        /// details refresh only when a die is chosen.
        /// </summary>
        void OnDieChanged(object o, ERAProp prop)
        {
            if(mUseSetup != null && mUseSetup.Checked)
            {
                mUseSetup.Checked = false;
            }

            if(ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickDie, MatlSettings.Die, null))
            {
                SetDie(ToolInventoryPanel.Tool as BDie);
                UpdateDetails();
            }
        }

        /// <summary>
        /// Also called from the thickness handler and from use-setup; it follows the same null and
        /// lock rules as PickPunch.
        /// </summary>
        void SetDie(BDie die)
        {
            MatlSettings.Die = die;

            if(MatlSettings.Die != null)
            {
                mDie.Text = MatlSettings.Die.Name;
                MatlSettings.DieHint = mDieLock?.Checked == true ? EToolHint.ForceUse : EToolHint.Use;
            }
        }

        void OnDieLocked(object o, ERAProp prop)
        {
            EToolHint lastHint = MatlSettings.DieHint;
            bool isChecked = mDieLock.Checked;
            if (lastHint == EToolHint.Use && isChecked)
            {
                MatlSettings.DieHint = EToolHint.ForceUse;
            }

            if (lastHint == EToolHint.ForceUse && !isChecked)
            {
                MatlSettings.DieHint = EToolHint.Use;
            }
        }

        /// <summary>
        /// Cycles the punch holder choice. Use goes to None, or ForceNone when locked, with the
        /// no-tool label. With no punch holders in inventory, the hint becomes None and nothing
        /// opens. Outside DirectPgm, None goes to Auto. Any other case opens the picker, limited to
        /// inventory punch holders. Example outside DirectPgm: Use, then None, then Auto, then
        /// pick, then Use.
        /// </summary>
        void OnPunchHolderChanged(object o, ERAProp prop)
        {
            if(mUseSetup != null && mUseSetup.Checked)
            {
                mUseSetup.Checked = false;
            }

            if(MatlSettings.PunchHolderHint == EToolHint.Use)
            {
                mPunchHolder.Text = StringExtensions.X(ERTag.NoTool);
                MatlSettings.PunchHolderHint = mPunchHolderLock?.Checked == true ? EToolHint.ForceNone : EToolHint.None;
            }
            else
            {
                // Deferred query; Count() and ToList() each enumerate the inventory again.
                var adaptors = TLibrary.It.InventoryTools.Where((a) => { return a.Kind == BTool.EKind.PunchHolder; });
                if(adaptors.Count() == 0)
                {
                    MatlSettings.PunchHolderHint = EToolHint.None;
                    return;
                }

                if (MatlSettings.PunchHolderHint == EToolHint.None && mMode != EMode.DirectPgm)
                {
                    if(adaptors.Count() > 0)
                    {
                        mPunchHolder.Text = StringExtensions.X(ERTag.Auto);
                        MatlSettings.PunchHolderHint = EToolHint.Auto;
                    }
                    return;
                }

                if(ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickGivenTools, MatlSettings.PunchHolder, adaptors.ToList()))
                {
                    PickPunchHolder(ToolInventoryPanel.Tool as BAdapter);
                }
            }
        }

        /// <summary>
        /// SetPunchHolderWithHint runs first. When a holder results, its hint is then overwritten
        /// from the lock state.
        /// </summary>
        void PickPunchHolder(BAdapter punchHolder)
        {
            MatlSettings.SetPunchHolderWithHint(punchHolder);
            if (MatlSettings.PunchHolder != null)
            {
                mPunchHolder.Text = MatlSettings.PunchHolder.Name;
                MatlSettings.PunchHolderHint = mPunchHolderLock?.Checked == true ? EToolHint.ForceUse : EToolHint.Use;
            }
        }



        /// <summary>
        /// Unlike the punch lock, holder locks also map None to ForceNone and back, so having no
        /// holder can be locked. Auto is left unchanged.
        /// </summary>
        void OnPunchHolderLocked(object o, ERAProp prop)
        {
            EToolHint lastHint = MatlSettings.PunchHolderHint;
            bool isChecked = mPunchHolderLock.Checked;
            if(isChecked)
            {
                if (lastHint == EToolHint.Use)
                {
                    MatlSettings.PunchHolderHint = EToolHint.ForceUse;
                }
                if (lastHint == EToolHint.None)
                {
                    MatlSettings.PunchHolderHint = EToolHint.ForceNone;
                }
            }
            else
            {
                if (lastHint == EToolHint.ForceUse)
                {
                    MatlSettings.PunchHolderHint = EToolHint.Use;
                }
                if (lastHint == EToolHint.ForceNone)
                {
                    MatlSettings.PunchHolderHint = EToolHint.None;
                }
            }
        }

        /// <summary>
        /// Mirrors OnPunchHolderChanged for die holders, with the same cycle and the inventory
        /// filtered to DieHolder.
        /// </summary>
        void OnDieHolderChanged(object o, ERAProp prop)
        {
            if(mUseSetup != null && mUseSetup.Checked)
            {
                mUseSetup.Checked = false;
            }

            if (MatlSettings.DieHolderHint == EToolHint.Use)
            {
                mDieHolder.Text = StringExtensions.X(ERTag.NoTool);
                MatlSettings.DieHolderHint = mDieHolderLock?.Checked == true ? EToolHint.ForceNone : EToolHint.None;
            }
            else
            {
                var adaptors = TLibrary.It.InventoryTools.Where((a) => { return a.Kind == BTool.EKind.DieHolder; });
                if(adaptors.Count() == 0)
                {
                    MatlSettings.DieHolderHint = EToolHint.None;
                    return;
                }

                if (MatlSettings.DieHolderHint == EToolHint.None && mMode != EMode.DirectPgm)
                {
                    if (adaptors.Count() > 0)
                    {
                        mDieHolder.Text = StringExtensions.X(ERTag.Auto);
                        MatlSettings.DieHolderHint = EToolHint.Auto;
                    }
                    return;
                }

                if(ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickGivenTools, MatlSettings.DieHolder, adaptors.ToList()))
                {
                    PickDieHolder(ToolInventoryPanel.Tool as BAdapter);
                }
            }

        }

        /// <summary>
        /// Same as PickPunchHolder, for die holders.
        /// </summary>
        void PickDieHolder(BAdapter dieHolder)
        {
            MatlSettings.SetDieHolderWithHint(dieHolder);

            if (MatlSettings.DieHolder != null)
            {
                mDieHolder.Text = MatlSettings.DieHolder.Name;
                MatlSettings.DieHolderHint = mDieHolderLock?.Checked == true ? EToolHint.ForceUse : EToolHint.Use;
            }
        }

        /// <summary>
        /// Same four transitions as OnPunchHolderLocked.
        /// </summary>
        void OnDieHolderLocked(object o, ERAProp prop)
        {
            EToolHint lastHint = MatlSettings.DieHolderHint;
            bool isChecked = mDieHolderLock.Checked;
            if (isChecked)
            {
                if (lastHint == EToolHint.Use)
                {
                    MatlSettings.DieHolderHint = EToolHint.ForceUse;
                }
                if (lastHint == EToolHint.None)
                {
                    MatlSettings.DieHolderHint = EToolHint.ForceNone;
                }
            }
            else
            {
                if (lastHint == EToolHint.ForceUse)
                {
                    MatlSettings.DieHolderHint = EToolHint.Use;
                }
                if (lastHint == EToolHint.ForceNone)
                {
                    MatlSettings.DieHolderHint = EToolHint.None;
                }
            }

        }

        /// <summary>
        /// Flip checkboxes exist only in DirectPgm, so these handlers run only there; each copies
        /// its checkbox state into the settings.
        /// </summary>
        void OnDieFlipChanged(object o, ERAProp prop)
        {
            MatlSettings.FlipDie = mDieFlip.Checked;
        }

        void OnPunchFlipChanged(object o, ERAProp prop)
        {
            MatlSettings.FlipPunch = mPunchFlip.Checked;
        }

        void OnDieHolderFlipChanged(object o, ERAProp prop)
        {
            MatlSettings.FlipDieHolder = mDieHolderFlip.Checked;
        }

        void OnPunchHolderFlipChanged(object o, ERAProp prop)
        {
            MatlSettings.FlipPunchHolder = mPunchHolderFlip.Checked;
        }
    }
}
