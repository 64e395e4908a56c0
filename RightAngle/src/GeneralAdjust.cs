/*
 * Provides the correction dialog for one bend step of a program, with a tab strip along the bottom
 * and a vertical button bar. Each tab is an RTabContent subclass built by RTabContent.MakeContent.
 * The tabs are angle and gauge correction, plus safety, sheet support and other-axis tabs when the
 * configuration allows them. Button-bar commands are turned into Apply, Copy, Reset and navigation
 * calls on the current content. Each content binds its edits to properties of the BendStep through
 * reflection, keyed by the control's Tag, or to the BendProgram when general-correction mode is
 * on. Angle readings that arrive through KeyboardManager while a program runs are sent to the
 * angle tab.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Petrel;

namespace RightAngle
{
    class GeneralAdjust : RDialog
    {
        /// <summary>
        /// The static It is set here and cleared in OnClosed, so other code can reach the open
        /// dialog.
        /// </summary>
        public GeneralAdjust(RDialog parent, BendStep step, IBendNavigator nav, bool runningPgm = false, double angle = double.NaN) : base(parent, false, false, true, state:EAppState.Correction)
        {
            It = this;
            mStep = step;
            mNavigator = nav;
            Background = RBrushes.DlgBgrd;
            BorderThickness = RBorderThickness;
            mRunningPgm = runningPgm;
            Height = 530;
            Width = 640;
            List<ECmd> tabCmds = [ECmd.AngleCorrection, ECmd.GaugeCorrection];
            // The order in which tabs are added fixes the tab index used by mTab.Selection, so
            // angle correction is always index 0 and gauge correction index 1.
            if (Parameters.IsSafetyAvailable)
                tabCmds.Add(ECmd.Safety);
            if (Parameters.SheetSupport)
                tabCmds.Add(ECmd.SheetSupport);
            if (Parameters.DOConfigured || RUtils.Brake.ExtraAxes.Any(a => a.Type == Axis.EType.Other))
                tabCmds.Add(ECmd.OtherAxis);
            Children.Add(mTab = new(mTabCmds = [..tabCmds]) { Left = 8, Top = 480 });
            ButtonBar = true;
            BtnBarRightGap = RMisc.RightGap;
            mButtonBar.PWatch(Action);
            foreach (var tab in tabCmds)
            {
                var rtc = RTabContent.MakeContent(this, step, tab, runningPgm);
                // These contents are built only to measure each tab's width and are then
                // discarded; the one shown is built in OnTabChanged.
                var extra = VerticalToolbar.GetPossibleWidth(rtc.Cmds).Item1;
                Width = Math.Max(Width, rtc.Width + extra + BtnBarRightGap);
            }
            // The result is capped at the screen width.
            Width = Math.Min(Width, UILib.ScreenSize.Item1);

            mTab.PWatch(OnTabChanged);
            mTab.Selection = 0;
            // Selection already holds 0, so setting it again fires nothing, and the first content
            // has to be built by this explicit call.
            OnTabChanged(null, ERAProp.Selection);
            // Must follow OnTabChanged because SetBend assigns Step on mContent.
            SetBend(step);
            KeyboardManager.OnDataReceived += OnDataReceived;
            Canvas.SetZIndex(mButtonBar, 1);
            // When an angle is passed in, it is fed in after the constructor through DoAfter as if
            // the device had sent it, so it only takes effect when runningPgm is true; the cast is
            // valid because tab 0 is always the angle tab.
            if (!angle.IsNaN())
                UILib.DoAfter(0, () =>
                    {
                        // For a bend longer than ThreeAngleCorrectLimit, the angle tab is first
                        // moved to its correction position 2.
                        if (mStep.BendLength > Parameters.ThreeAngleCorrectLimit)
                            (mContent as RAngleCorrect).GoToAngleCorrection(2);
                        OnDataReceived(Parameters.OCBDeviceName, angle.ToS());
                    }
                );
        }

        /// <summary>
        /// Leaves 5 pixels between the content area and the tab strip placed at Top 480.
        /// </summary>
        internal double AvailableTabHeight => mTab.Top - 5;
        ECmd SelectedTab
        {
            // Clamping keeps an out-of-range selection on the first or last tab.
            get => mTabCmds[mTab.Selection.Clamp(0, mTabCmds.Length - 1)];
            set
            {
                var i = mTabCmds.IndexOf(value);
                // A command that is not among the tabs gives -1 and is ignored; a real change
                // fires OnTabChanged through the Selection setter.
                if (mTab.Selection != i && i.Between(0, mTabCmds.Length - 1))
                    mTab.Selection = i;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            mButtonBar.PUnwatch(Action);
            mTab.PUnwatch(OnTabChanged);
            mContent?.PUnwatch(Action);
            KeyboardManager.OnDataReceived -= OnDataReceived;
            It = null;
        }

        /// <summary>
        /// Two sources arrive here: the button bar, which is dispatched on its clicked command, and
        /// any notification from the current content, which is treated as Done.
        /// </summary>
        void Action(object o, ERAProp prop)
        {
            if (o == mButtonBar)
                Action(mButtonBar.ClickedCmd);
            if (o == mContent)
                Action(ECmd.Done);
        }

        void Action(ECmd cmd)
        {
            switch (cmd)
            {
                case ECmd.Running: case ECmd.Update: case ECmd.SMD:  // the tabs' apply button while running
                case ECmd.Apply:
                    mContent.Apply();
                    PgmRunner.It.LoadCurrentBend(true);
                    mContent.Update();
                    break;

                case ECmd.CrownAdjustInfo: case ECmd.SetGeneral:  // the angle and gauge tabs' copy button
                case ECmd.Copy:
                    mContent.Apply();
                    mContent.CopyCorrections();
                    break;

                case ECmd.TwoAngles:  // the angle tab's reset button
                case ECmd.Reset:
                    mContent.Action(ECmd.Reset);
                    break;

                case ECmd.Done:
                    // While a program runs, Done applies first so that the running bend picks up
                    // the edits before the dialog closes.
                    if (mRunningPgm) Action(ECmd.Apply);
                    Close();
                    break;

                case ECmd.NextBend:
                case ECmd.PrevBend:
                    var current = mStep.StepNo;
                    // The step number wraps in both directions: with 5 steps, PrevBend from 0
                    // gives (0 - 1 + 5) % 5 = 4 and NextBend from 4 gives 0. The direction comes
                    // from ClickedCmd, not from cmd.
                    var nextBend = (current + (mButtonBar.ClickedCmd == ECmd.PrevBend ? -1 : 1) + mStep.Pgm.Count) % mStep.Pgm.Count;
                    if (mRunningPgm)
                    {
                        PgmRunner.It.CurrentBend = nextBend;
                        PgmRunner.It.LoadCurrentBend(true);
                    }
                    SetBend(mStep.Pgm[nextBend]);
                    break;

                case ECmd.General:
                    // Toggling goes through the property setter, which also updates the content,
                    // the commands and the caption.
                    GeneralCorrection = !GeneralCorrection;
                    if (GeneralCorrection)
                        mButtonBar.SetModal(ECmd.General);
                    else mButtonBar.ClearModal(ECmd.General);
                    HighlightGeneralCorrections();
                    break;
            }
        }

        void OnTabChanged(object o, ERAProp prop)
        {
            // The old content is removed and unhooked before the new one is built, so its
            // notifications and command refreshes stop reaching this dialog.
            Children.Remove(mContent);
            if (mContent != null)
            {
                mContent.PUnwatch(Action);
                mContent.RefreshCmds -= SetCmds;
            }
            Children.Add(mContent = RTabContent.MakeContent(this, mStep, SelectedTab, mRunningPgm));
            mContent.PWatch(Action);
            mContent.RefreshCmds += SetCmds;
            var anyTab = SelectedTab == ECmd.AngleCorrection || SelectedTab == ECmd.GaugeCorrection;
            // Every tab switch turns general-correction mode off; the General highlight is
            // refreshed only on the angle and gauge tabs.
            GeneralCorrection = false;
            if (anyTab)
                HighlightGeneralCorrections();
        }

        /// <summary>
        /// Notify the UI about a change to the currently edited step|pgm.
        /// </summary>
        void SetBend(BendStep step)
        {
            // Order matters: the caption reads mStep, the content's Step setter rebuilds its UI,
            // and the navigator is then told the new step number.
            mStep = step;
            SetCaption();
            mContent.Step = mStep;
            mNavigator.CurrentBend = mStep.StepNo;
        }

        /// <summary>
        /// Called whenever the content raises RefreshCmds, and after a general-mode change, so the
        /// button bar shows the content's current command set.
        /// </summary>
        void SetCmds() { mButtonBar.Cmds = mContent.Cmds; }

        internal void HighlightGeneralCorrections()
        {
            // Any tab other than the angle tab is tested against the program's gauge corrections.
            mButtonBar.Highlight(ECmd.General, SelectedTab == ECmd.AngleCorrection ? mStep.Pgm.HasAngleCorrections : mStep.Pgm.HasGaugeCorrections);
        }

        void SetCaption()
        {
            if (GeneralCorrection)
                Caption = StringExtensions.X(120);  //General correction
            else
                Caption = string.Format(StringExtensions.X(121), mStep.GetDisplayString(), mStep.Pgm.TotalBendCount);   // Step & total steps
        }

        void OnDataReceived(string deviceName, string value)
        {
            // Input from other devices, and any input while no program is running, is dropped.
            // Selecting the angle tab may rebuild mContent before the parsed value is passed on.
            if (deviceName != Parameters.OCBDeviceName || !mRunningPgm)
                return;
            SelectedTab = ECmd.AngleCorrection;
            mContent.OnDataReceived(value.ToDouble());
        }

        bool GeneralCorrection
        {
            get => mGeneralCorrection;
            // The content is told first because its setter repopulates the UI against
            // program-level values; then the commands and the caption follow the mode.
            set
            {
                mGeneralCorrection = value;
                mContent.GeneralCorrection = value;
                SetCmds();
                SetCaption();
            }
        }

        bool mGeneralCorrection;
        BendStep mStep;
        readonly RGATab mTab;
        readonly ECmd[] mTabCmds;
        RTabContent mContent;
        readonly bool mRunningPgm;
        readonly IBendNavigator mNavigator;
        internal static GeneralAdjust It;
    }

    /// <summary>
    /// Base for the tab pages. Edits and check boxes created through MakeEdit and MakeCheckBox
    /// write straight into mStep, or into mStep.Pgm in general mode, via reflection on the property
    /// name stored in each control's Tag.
    /// </summary>
    abstract class RTabContent : RControl, INotifyRAPropChanged
    {
        public abstract ECmd[] Cmds { get; }
        public abstract void Apply();
        public abstract void Update();
        public abstract void CopyCorrections();
        protected abstract void PopulateUI();
        protected abstract void OnLoaded();
        protected abstract void OnUnloaded();

        /// <summary>
        /// Assigning Step runs PopulateUI once before the size is set; a second PopulateUI runs
        /// after sizing, so the layout can rely on Height and Width.
        /// </summary>
        public static RTabContent MakeContent(GeneralAdjust ga, BendStep step, ECmd tab, bool running)
        {
            RTabContent rtc = tab switch
            {
                ECmd.AngleCorrection => new RAngleCorrect(ga, running),
                ECmd.GaugeCorrection => new RBGCorrect(ga, running),
                ECmd.Safety => new RLSCorrect(ga, running),
                ECmd.ParkBG => new RBGPark(ga, running),
                ECmd.SheetSupport => new RSheetSupportCorrect(ga, running),
                ECmd.OtherAxis => new ROtherAxisCorrect(ga, running),
                _ => null
            };
            rtc.Step = step;
            rtc.Height = ga.AvailableTabHeight;
            // The width leaves room for the vertical toolbar that this content's Cmds need and for
            // the right gap of the owner's button bar.
            rtc.Width = ga.Width - ga.BtnBarRightGap - VerticalToolbar.GetPossibleWidth(rtc.Cmds).Item1;
            rtc.PopulateUI();
            return rtc;
        }

        /// <summary>
        /// Replacing the step rebuilds the whole page through PopulateUI, and so does toggling
        /// GeneralCorrection below.
        /// </summary>
        public BendStep Step
        {
            get => mStep;
            set
            {
                mStep = value;
                PopulateUI();
            }
        }

        public bool GeneralCorrection
        {
            get => mGeneralCorrection;
            set
            {
                mGeneralCorrection = value;
                PopulateUI();
            }
        }

        /// <summary>
        /// Backed by the protected mRefreshCmds field so that subclasses can raise it.
        /// </summary>
        public event Action RefreshCmds
        {
            add => mRefreshCmds += value;
            remove => mRefreshCmds -= value;
        }
        public virtual void OnDataReceived(double value) { }
        public virtual void Action(ECmd cmd) { }

        public void PWatch(RAPropChangedHandler handler, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);
        public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);
        public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);

        protected RTabContent(GeneralAdjust ga, bool iRunning = false)
        {
            mOwner = ga;
            mRunning = iRunning;
            Content = mCanvas;
            // Both handlers detach themselves after their first call, so the OnLoaded and
            // OnUnloaded overrides run at most once per instance.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            mCanvas.Children.Add(mUnitCanvas);
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            OnLoaded();
            Loaded -= OnLoaded;
        }

        /// <summary>
        /// With onlyUnit false, the page is emptied and mUnitCanvas is put back, since it is itself
        /// a child of mCanvas.
        /// </summary>
        protected void ClearUI(bool onlyUnit = false)
        {
            if (!onlyUnit)
            {
                mCanvas.Children.Clear();
                mCanvas.Add(mUnitCanvas);
            }
            mUnitCanvas.Children.Clear();
        }

        protected virtual void OnPropChanged(string propName) { }
        protected static string ToDisplay(double d, EMeasure measure) => d.ToDisplay(measure: measure);

        /// <summary>
        /// Make an edit on the left side.
        /// </summary>
        protected RNumericEdit MakeLEdit(int x, int y, int dx, string legend, string tag, EMeasure measure, string masterCaption = "", BendSheet.E sheet = BendSheet.E.None, bool addUnitLabel = true)
        {
            var rne = MakeEdit(x, y, dx, measure, tag, true, masterCaption, sheet, addUnitLabel);
            rne.Width = dx;
            if (legend != null)
                mCanvas.Children.Add(new RLabel(legend, 46, double.NaN, null, double.NaN, TextAlignment.Right) { Left = x - 55, Top = y });
            return rne;
        }

        /// <summary>
        /// Make an edit for a numeric value, hooking events so we can edit mStep.
        /// </summary>
        /// <param name="caption">The name of the BendStep/BendProgram property this value represents</param>
        /// <param name="sheet">if not BendSheet.E.None, bounds are set depending on sheet thickness and delta stages</param>
        /// <param name="masterCaption">If not blank, this control is mastered by the control whose .Tag is masterCaption</param>
        protected RNumericEdit MakeEdit(int x, int y, int dx, EMeasure measure, string caption, bool nanok = true, string masterCaption = "", BendSheet.E sheet = BendSheet.E.None, bool addUnitLabel = true)
        {
            // The Tag holds the property name and serves as the key for reflection in
            // OnValueChanged, for OnGotFocus limits and for master lookup.
            var edit = new RNumericEdit(0, dx, measure)
            {
                Height = 29,
                Left = x,
                Top = y,
                NanOK = nanok,
                Tag = caption
            };
            object holder = mStep;
            PropertyInfo pi;
            if (sheet != BendSheet.E.None)
            {
                // The limits are computed once here; Z1Adjust and Z2Adjust limits are computed
                // again on each focus.
                var (min, max) = BendSheet.GetLimits(sheet, mStep);
                edit.Min = min;
                edit.Max = max;
            }
            // The property is looked up on the step, or on BendProgram in general mode, with
            // holder switching to the program; a name such as "Z1Adjust" is resolved on whichever
            // object is active.
            pi = mStep.GetType().GetProperty(caption);
            if (mGeneralCorrection)
            {
                pi = typeof(BendProgram).GetProperty(caption);
                holder = mStep.Pgm;
            }
            // When no such property exists, the edit is still returned but holds no value and has
            // no change or focus handlers.
            if (pi != null)
            {
                // Retraction1 is a vector, so only its Y component is edited; any other bound
                // property must be a double for this cast.
                if (caption == nameof(mStep.Retraction1))
                    edit.Value = mStep.Retraction1.Y;
                else edit.Value = (double)pi.GetValue(holder);
                edit.ValChanged += OnValueChanged;
                edit.GotFocus += OnGotFocus;
            }
            edit.Owner = mOwner;
            if (!string.IsNullOrWhiteSpace(masterCaption))
            {
                // The master must already be on mCanvas when this runs, and each master keeps one
                // slave, so a later slave replaces an earlier one.
                var master = mCanvas.Children.OfType<RNumericEdit>().
                    FirstOrDefault(a => a.Tag is string s && s.Equals(masterCaption));
                if (master != null)
                    mSlaves[master] = edit;
            }
            // Unit labels go to mUnitCanvas, so ClearUI(true) can drop them on their own.
            if (addUnitLabel && UILib.DisplayAllUnits)
                mUnitCanvas.Add(UI.MakeUnitLabel(measure, edit, caption));
            return edit;
        }

        protected RCheckbox MakeCheckBox(int x, int y, string legend, string propName, string masterPropName = "")
        {
            var cb = new RCheckbox(legend, height:25) { Left = x, Top = y, Tag = propName, WhiteTick = true };
            cb.PWatch(OnCheckBoxClicked);
            // The initial state is always read from the step, even in general mode.
            cb.Checked = (bool)mStep.GetType().GetProperty(propName).GetValue(mStep);
            if (!string.IsNullOrWhiteSpace(masterPropName))
            {
                var master = mCanvas.Children.OfType<RCheckbox>().
                    FirstOrDefault(a => a.Tag is string s && s.Equals(masterPropName));
                if (master != null)
                    mCheckBoxSlaves[master] = cb;
            }
            return cb;
        }

        protected static RKVPair MakeKVPair(int x, int y, KeyValuePair<string, string>[] pairs) =>
            new(kvpairs: pairs, keyFontSize: 13, valFontSize: 15, keyBrush: RBrushes.ToolbarText, valBrush: RBrushes.HighlightValueText, verticalGap: 2)
            {
                Left = x,
                Top = y
            };

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            OnUnloaded();
            Unloaded -= OnUnloaded;
        }

        void OnGotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not RNumericEdit ne) return;
            // Z1Adjust and Z2Adjust bounds are refreshed on every focus because they are derived
            // from the current step.
            var sheet = ne.Tag switch
            {
                "Z1Adjust" => BendSheet.E.X1Corr,
                "Z2Adjust" => BendSheet.E.X2Corr,
                _ => BendSheet.E.None
            };
            if (sheet != BendSheet.E.None)
            {
                var (min, max) = BendSheet.GetLimits(sheet, mStep);
                ne.Min = min;
                ne.Max = max;
            }
        }

        void OnValueChanged(RNumericEdit edit, double oldVal, double newVal)
        {
            if (edit.Tag as string == nameof(mStep.Retraction1))
                mStep.Retraction2 = mStep.Retraction1 = new Flux.API.Vector3(0, edit.Value, 0);
            else
            {
                object holder = mStep;
                var propertyName = edit.Tag as string;
                var pi = mStep.GetType().GetProperty(propertyName);
                if (mGeneralCorrection)
                {
                    pi = typeof(BendProgram).GetProperty(propertyName);
                    holder = mStep.Pgm;
                }
                pi.SetValue(holder, edit.Value);
                // A slave follows its master only while the master's value is within range.
                if (mSlaves.TryGetValue(edit, out var slave) && edit.IsWithinRange)
                    slave.Value = edit.Value;
                OnPropChanged(edit.Tag as string);
            }
        }

        void OnCheckBoxClicked(object o, ERAProp prop)
        {
            if (o is not RCheckbox cb) return;
            if (cb.Tag is string propertyName)
            {
                // Check boxes always write to the BendStep, whatever the general-correction mode.
                typeof(BendStep).GetProperty(propertyName).SetValue(mStep, cb.Checked);
                if (mCheckBoxSlaves.TryGetValue(cb, out var slave))
                    slave.Checked = cb.Checked;
            }
        }

        /// <summary>
        /// Maps each master control to the one control that mirrors its value.
        /// </summary>
        readonly Dictionary<RNumericEdit, RNumericEdit> mSlaves = [];
        readonly Dictionary<RCheckbox, RCheckbox> mCheckBoxSlaves = [];
        protected RCanvas mCanvas = new();
        protected RCanvas mUnitCanvas = new();
        protected BendStep mStep;
        protected bool mGeneralCorrection;
        protected Action mRefreshCmds;
        RAPropChangedHandler mPropChangedHandler;
        protected bool mRunning;
        protected GeneralAdjust mOwner;
    }

    /// <summary>
    /// Draws the tab strip: unselected tabs are square icons Height wide, and the selected tab is
    /// widened to fit its caption. The drawn tab boundaries are kept in mXLimit for mouse hit
    /// testing.
    /// </summary>
    class RGATab : RControl
    {
        public RGATab(ECmd[] tabNames) 
        { 
            mTabNames = tabNames;
            Height = 42;
        }

        public int Selection
        {
            get => mSelection;
            set
            {
                // Fires only on a real change, which is why GeneralAdjust calls OnTabChanged
                // itself for the first tab.
                if (mSelection != value)
                {
                    mSelection = value;
                    PFire(ERAProp.Selection);
                    InvalidateVisual();
                }
            }
        }
        int mSelection;

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            var pt = e.GetPosition(this);
            // Hit testing uses the boundaries from the last render, and before the first render
            // the list is empty, so clicks do nothing. With Height 42 and the first two tabs
            // unselected, the limits are 0, 44 and 94, so a click at x = 46, inside the gap,
            // selects tab 1.
            for (int i = 0; i < mXLimit.Count - 1; ++i)
                if (pt.X >= mXLimit[i] && pt.X < mXLimit[i + 1])
                {
                    Selection = i;
                    InvalidateVisual();
                }

        }

        protected override void OnRender(DrawingContext dc)
        {
            mXLimit.Clear();
            var x = 0;
            mXLimit.Add(x);
            var backgr = RBrushes.CtrlBgrd;
            for (var i = 0; i < mTabNames.Length; ++i)
            {
                if (i != mSelection)
                {
                    // Corners are rounded by Height / 16.
                    dc.DrawRoundedRectangle(backgr, null, new Rect(x, 0, Height, Height), Height / 16, Height / 16);
                    var img = ResUtils.GetImage(VerticalToolbar.GetImageName(mTabNames[i]));
                    // The 16-pixel offsets centre an image 32 pixels square in the Height-sized
                    // square.
                    dc.DrawImage(img, new(x + Height / 2 - 16, Height / 2 - 16, img.Width, img.Height));
                    x += (int)Height;
                }
                else
                {
                    var label = mTabNames[i].X();
                    var t = UI.MakeText(label, 24, mTypeFace);
                    t.TextAlignment = TextAlignment.Center;
                    // The selected tab spans its text width plus Height for the icon plus 32; text
                    // 100 wide gives 100 + 42 + 32 = 174.
                    var wd = (int)(t.Width + Height) + 32;
                    dc.DrawRoundedRectangle(backgr, null, new Rect(x, 0, wd, Height), Height / 16, Height / 16);
                    // With centred alignment, the x given is the text's centre, 16 pixels right of
                    // the tab's middle, which moves it away from the icon.
                    dc.DrawText(t, new Point(x + wd / 2 + 16, 6));
                    var img = ResUtils.GetImage(VerticalToolbar.GetImageName(mTabNames[i]));
                    dc.DrawImage(img, new(x + Height / 2 - 16, Height / 2 - 16, img.Width, img.Height));
                    x += wd;
                }
                // Each boundary lies 2 pixels past the drawn tab, and the next tab starts 8 pixels
                // past it.
                mXLimit.Add(x + 2);
                x += 8;
            }
        }

        public void PWatch(RAPropChangedHandler handler, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);
        public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);
        void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);

        RAPropChangedHandler mPropChangedHandler;
        readonly ECmd[] mTabNames;
        readonly List<int> mXLimit = [];
        readonly Typeface mTypeFace = UILib.BigFont.GetNormalTypeface();
    }

}
