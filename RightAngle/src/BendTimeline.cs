/*
 * Shows one step of a bend program as a fixed cycle diagram, with numeric edits placed beside the
 * diagram's points. Each edit's Tag names a double property of the step, which is read and written
 * through reflection. SetBend rebuilds every canvas control for the current step. StepChanged
 * records which edit had focus, reloads the bend in the runner when a program is running, then
 * calls SetBend and redraws the graph. MakeEdit fills the dot-line and legend position lists that
 * the nested graph control reads when it renders. Copy pushes the focused value to every other
 * step after a yes/no prompt.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RightAngle;

using static RightAngle.UILib;

internal class BendTimeline : RDialog {
    /// <summary>
    /// Coordinates of the diagram points. The graph adds LeftOffset to each X, and MakeEdit adds 40
    /// + LeftOffset.
    /// </summary>
    private const int XINSERT = 100;
    private const int YINSERT = 100;
    private const int XMUTE = 150;
    private const int YMUTE = 215;
    private const int XPINCH = 200;
    private const int YPINCH = 295;
    private const int XPINCH2 = 305;
    private const int XMUTE2 = 330;
    private const int YMUTE2 = 310;
    private const int XBEND = 400;
    private const int YBEND = 365;
    private const int XBEND2 = 530;
    private const int XRELEASE = 595;
    private const int YRELEASE = 295;
    private const int XEXTRACT = 640;
    private const int YEXTRACT = 100;
    private const int CXEDIT = 80;
    private const int CYEDIT = 26;
    /// <summary>
    /// Points used only by the fast-hem path, offset from the insert point; for example FXMUTE =
    /// 135 and FYMUTE = 180.
    /// </summary>
    private const int FXMUTE = XINSERT + 35;
    private const int FYMUTE = YINSERT + 80;
    private const int FXPINCH = XINSERT + 75;
    private const int FYPINCH = YINSERT + 150;
    private const int FXPINCH2 = XINSERT + 195;
    /// <summary>
    /// Tag of the edit to refocus after a rebuild. It is static, so the value is shared by every
    /// instance. Null means use the first edit.
    /// </summary>
    private static string sFocusedCaption;

    private BendStep mStep;
    private RLabel mBGLabel;
    private RNumericEdit mBGDelay;
    private RDropDownList mDropList;
    private RDropDownList mFastHem;

    private readonly BendCycleGraph mBCGraph;
    private readonly bool mRunning;
    private readonly bool mReadonly;
    private readonly IBendNavigator mNavigator;
    /// <summary>
    /// Maps property names to prompt captions. A focused edit whose tag is missing here (such as
    /// FastHemDist or BGStartDelay) makes CopyAdjustment return without prompting.
    /// </summary>
    private readonly Dictionary<string, string> mCopyNames = new() {
        { nameof(BendStep.ZCommutation), S.X[184] },
        { nameof(BendStep.PinchAdjust), S.X[185] },
        { nameof(BendStep.VBendPercent), S.X[186] },
        { nameof(BendStep.DwellTime), S.X[187] },
        { nameof(BendStep.VReleasePercent), S.X[188] },
        { nameof(BendStep.ZRelease), S.X[189] },
        { nameof(BendStep.ZTDC), S.X[190] },
        { nameof(BendStep.ZInterTDC), S.X[191] },
        { nameof(BendStep.PinchDelay), S.X[192] },
        { nameof(BendStep.ClosingSpeedPercent), S.X[197] },
    };

    /// <summary>
    /// The drop list's item indexes follow this order, and a Selection index is mapped back through
    /// this array.
    /// </summary>
    private readonly Flux.API.EBGTransition[] mStepChangeChoices = [Flux.API.EBGTransition.StepSynchro, Flux.API.EBGTransition.Prompt, Flux.API.EBGTransition.StepAutoCycle, Flux.API.EBGTransition.Immediate];
    private readonly List<string> mLegendText = [];
    private readonly List<Point> mLegends = [];
    private readonly List<Point> mDotLines = [];
    private readonly RCanvas mCanvas = new RCanvas();

    /// <summary>
    /// mBCGraph must exist before SetBend, because MakeEdit reads LeftOffset. LeftOffset in turn
    /// reads mStep, which SetBend assigns first.
    /// </summary>
    public BendTimeline(BendStep step, IBendNavigator nav, bool runningPgm, bool allowEditing = true) : base(null, false, false, true, false, false) {
        mRunning = runningPgm;
        mReadonly = !allowEditing;
        mNavigator = nav;
        Background = RBrushes.DlgBgrd;
        BorderThickness = RBorderThickness;
        Height = 480;
        Children.Add(mBCGraph = new BendCycleGraph(this));

        SetBend(step);

        ButtonBar = true;
        mButtonBar.Splits = [2, 4];
        mButtonBar.AvailableHeight = Height;
        mButtonBar.Cmds = [ECmd.NextBend, ECmd.PrevBend, ECmd.None,
           mRunning ? ECmd.Apply : ECmd.None, ECmd.Copy, ECmd.Done];
        // The width is 840 plus the button bar width plus LeftOffset, capped at the screen width
        // in ScreenSize.Item1.
        Width = Math.Min(840 + mButtonBar.Width + mBCGraph.LeftOffset, ScreenSize.Item1);
        mButtonBar.PWatch(Action);
        Children.Add(mCanvas);
        DoAfter(0, FocusEdit);
    }

    public bool IsFastHemCycle => mStep.IsFastHem;

    protected override void OnClosed(EventArgs e) {
        base.OnClosed(e);
        mButtonBar.PUnwatch(Action);
        mDropList.PUnwatch(Action);
    }

    private void Action(object s, ERAProp prop) {
        if(prop == ERAProp.Click) {
            switch(mButtonBar.ClickedCmd) {
            case ECmd.Apply:
                PgmRunner.It.LoadCurrentBend();
                break;
            case ECmd.Copy:
                CopyAdjustment();
                break;
            case ECmd.Done:
                Close();
                break;
            case ECmd.NextBend:
            case ECmd.PrevBend: {
                int currentStepNo = mStep.StepNo;
                // StepNo is used as the index into Pgm and wraps around. With 5 steps, PrevBend
                // from 0 gives (0 - 1 + 5) % 5 = 4, and NextBend from 4 gives (4 + 1 + 5) % 5 = 0.
                int newStepNo = (currentStepNo + (mButtonBar.ClickedCmd == ECmd.PrevBend ? -1 : 1) + mStep.Pgm.Count) % mStep.Pgm.Count;
                StepChanged(mStep.Pgm[newStepNo]);
            }
            break;
            }
        }

        // A selection of -1 is ignored. SetBend also calls this directly, to sync the step and the
        // delay visibility once the list is built.
        if(prop == ERAProp.Selection && s == mDropList && mDropList.Selection != -1) {
            mStep.StepChange2 = mStepChangeChoices[mDropList.Selection];
            ShowBGDelay(mStep.StepChange2 == Flux.API.EBGTransition.StepSynchro);
        }
    }

    /// <summary>
    /// Which value is copied depends on keyboard focus. With the transition drop list focused,
    /// StepChange2 is copied. With a tagged numeric edit focused, that property is copied. Any
    /// other focus does nothing.
    /// </summary>
    private void CopyAdjustment() {
        BendProgram program = mStep.Pgm;
        if(Keyboard.FocusedElement is RDropDownList dd && dd == mDropList) {
            Flux.API.EBGTransition newVal = mStep.StepChange2;
            if(PromptBox.AskYesNo(this, S.X[147].Format(S.X[528], S.X[newVal]))) {
                for(int i = 0; i < program.Count; ++i) {
                    BendStep step = program[i];
                    // The comparison is by reference, so only the current step object is skipped.
                    if(step != mStep) {
                        step.StepChange2 = newVal;
                    }
                }
            }

            return;
        }

        if(Keyboard.FocusedElement is not RNumericEdit edit) {
            return;
        }

        string tag = edit.Tag as string;
        if(tag.IsBlank()) {
            return;
        }

        // The tag is looked up as a BendStep property, and only a double-valued property goes on.
        var pinfo = typeof(BendStep).GetProperty(tag);
        if(pinfo != null && pinfo.GetValue(mStep) is double valD) {
            // The value is read from the step, not from the edit. OnValueChanged writes each
            // edit's value into the step, so the two normally agree.
            double val = valD;

            if(!mCopyNames.TryGetValue(tag, out string val2)) {
                return;
            }

            string msg = S.X[146].Format(S.X[val2]);
            // A NaN value, which only the ZRelease edit accepts, gets the prompt without a number,
            // and it is still copied to the other steps.
            if(!val.IsNaN()) {
                msg = S.X[147].Format(S.X[val2], edit.Value.ToSWithoutUnit());
            }

            if(!PromptBox.AskYesNo(this, msg)) {
                return;
            }

            for(int i = 0; i < program.Count; ++i) {
                BendStep step = program[i];
                if(step != mStep) {
                    pinfo.SetValue(step, val);
                }
            }
        }
    }

    /// <summary>
    /// The given point is shifted right by 40 + LeftOffset, and the edit's top lands 12 above y.
    /// For ZRelease at (595, 295) with offset 0, the edit sits at left 635, top 283. Its dot line
    /// starts at (595, 295) and is drawn from 605 to 635, linking the diagram point to the edit.
    /// </summary>
    private RNumericEdit MakeEdit(double x, double y, string tag, EMeasure measure, double min, double max, bool dontAddLine = false) {
        x += 40 + mBCGraph.LeftOffset;
        y -= 25;
        // The edit starts as NaN and keeps that value if SetVal finds no double property with this
        // tag.
        var ret = new RNumericEdit(double.NaN, CXEDIT, measure) { Left = x, Top = y + 13, Height = CYEDIT, Padding = Geo.Thk(2), Owner = this, Min = min, Max = max, Tag = tag, NanOK = tag == nameof(BendStep.ZRelease) };
        mCanvas.Children.Add(ret);
        // Time edits, the ZInterTDC edit and callers that pass dontAddLine get no dot line.
        if(measure != EMeasure.TimeInS && tag != nameof(BendStep.ZInterTDC) && !dontAddLine) {
            mDotLines.Add(new Point(x - 40, y + CYEDIT - 1));
        }

        // The legend position and the legend text are added together, so the two lists stay
        // index-aligned for OnRender.
        mLegends.Add(new Point(x + CXEDIT + 5, y + 13 + 5));
        mLegendText.Add(UI.GetUnitLegend(measure));
        SetVal(ret, tag);
        ret.ValChanged += OnValueChanged;
        ret.IsEnabled = !mReadonly;
        return ret;
    }

    /// <summary>
    /// Sets both Value and Default from the step's property when it is a double. Otherwise it
    /// leaves the edit untouched.
    /// </summary>
    private void SetVal(RNumericEdit edit, string tag) {
        var pinfo = mStep.GetType().GetProperty(tag);
        if(pinfo != null && pinfo.GetValue(mStep) is double val) {
            edit.Value = edit.Default = val;
        }
    }

    /// <summary>
    /// Writes edit.Value back to the property named by the tag. An unknown tag is ignored.
    /// </summary>
    private void OnValueChanged(RNumericEdit edit, double oldVal, double newVal) {
        string tag = (string)edit.Tag;
        var pinfo = mStep.GetType().GetProperty(tag);
        pinfo?.SetValue(mStep, edit.Value);
    }

    /// <summary>
    /// Tells the compiler these fields are assigned here, which lets the constructor's call count
    /// as initialising them.
    /// </summary>
    [MemberNotNull(nameof(mStep), nameof(mBGDelay), nameof(mDropList), nameof(mBGLabel))]
    private void SetBend(BendStep step) {
        // Every control and position from the previous step is discarded before the new layout is
        // built.
        mCanvas.Children.Clear();
        mLegendText.Clear();
        mLegends.Clear();
        mDotLines.Clear();
        mStep = step;
        int stepNo = mStep.StepNo;
        Caption = S.X[MTxt.BendXofY].Format(mStep.GetDisplayString(), mStep.Pgm.TotalBendCount);

        // The fast-hem and regular layouts expose different edits. Only the regular one has the
        // pinch adjust and pinch delay edits.
        if(IsFastHemCycle) {
            MakeEdit(XINSERT + 12, XINSERT + 36, nameof(BendStep.ClosingSpeedPercent), EMeasure.Percent, 1, 100);
            MakeEdit(135, XINSERT + 80, nameof(BendStep.ZCommutation), EMeasure.Length, Parameters.MinimumMute, 1000);
            MakeEdit(355, XINSERT + 230, nameof(BendStep.VBendPercent), EMeasure.Percent, 1, 100);
            MakeEdit(XINSERT + 70, YINSERT + 210, nameof(BendStep.FastHemDist), EMeasure.Length, Parameters.FastHemMinDist, 100, true);
            MakeEdit(XINSERT + 210, YINSERT + 180, nameof(BendStep.FastHemSpeedPercent), EMeasure.Percent, 1, 100);
        }
        else {
            MakeEdit(XINSERT + 22, XINSERT + 55, nameof(BendStep.ClosingSpeedPercent), EMeasure.Percent, 1, 100);
            MakeEdit(XINSERT + 50, XINSERT + 115, nameof(BendStep.ZCommutation), EMeasure.Length, Parameters.MinimumMute, 1000);
            // The pinch adjust range is ±10 with the robot interface and ±5 otherwise.
            double b = Parameters.RobotInterface ? 10 : 5;
            MakeEdit(XPINCH2, 295, nameof(BendStep.PinchAdjust), EMeasure.Length, -b, b);
            MakeEdit(XINSERT + 72, 330, nameof(BendStep.PinchDelay), EMeasure.TimeInS, 0, 30);
            MakeEdit(352, 330, nameof(BendStep.VBendPercent), EMeasure.Percent, 1, 100);
        }

        MakeEdit(390, XINSERT + 283, nameof(BendStep.DwellTime), EMeasure.TimeInS, 0, 30);
        MakeEdit(XEXTRACT - 78, 330, nameof(BendStep.VReleasePercent), EMeasure.Percent, 1, 100);
        MakeEdit(XRELEASE, YRELEASE, nameof(BendStep.ZRelease), EMeasure.Length, Parameters.MinDecompression, 300);
        // The TDC edit binds to either TDCFromMute or ZTDC, depending on the reference parameter.
        string s = Parameters.TDCReferenceFromMute ? nameof(BendStep.TDCFromMute) : nameof(BendStep.ZTDC);
        MakeEdit(XEXTRACT, YINSERT, s, EMeasure.Length, 0, 1000);
        // The inter-TDC edit appears only for more than one bump step. When measured from the
        // mute, its minimum is -ZCommutation read at build time, so a ZCommutation of 20 gives
        // -20.
        if(mStep.BumpSteps > 1) {
            double min = 0;
            if(!Parameters.TDCReferenceFromMute) {
                s = nameof(BendStep.ZInterTDC);
            }
            else {
                min = -mStep.ZCommutation;
                s = nameof(BendStep.InterTDCFromMute);
            }

            MakeEdit(XEXTRACT, XINSERT + 35, s, EMeasure.Length, min, 1000);
        }

        // The transition row sits 50 above the bottom, at 430 for the 480 height.
        double y = Height - 50;
        mDropList = new RTextChoice(150, 30, RBrushes.CtrlBgrd, 21) { Left = 175, Top = y, LMargin = 2, TMargin = 2, Focusable = true, IsEnabled = !mReadonly };
        mDropList.Choices = [.. mStepChangeChoices.Select(a => S.X[a])];
        // An unknown StepChange2 gives IndexOf -1, which is clamped to 0. The call at 261 then
        // writes StepSynchro back to the step.
        mDropList.Selection = mStepChangeChoices.IndexOf(mStep.StepChange2).Clamp(0, mStepChangeChoices.Length - 1);
        mDropList.PWatch(Action);
        mCanvas.Children.Add(new RLabel(S.X[528], 170, double.NaN, null, double.NaN, TextAlignment.Right, null) { Top = y });
        mCanvas.Children.Add(mDropList);
        // Built directly rather than through MakeEdit, so it adds no legend or dot line. mBGLabel
        // supplies its unit text, and ShowBGDelay hides both.
        mBGDelay = new RNumericEdit(0, 100, EMeasure.TimeInS) { Height = 30, Left = 200 + mDropList.Width, Top = y, Padding = Geo.Thk(2), Tag = nameof(BendStep.BGStartDelay), Owner = this, Min = 0, Max = 30, IsEnabled = !mReadonly };
        SetVal(mBGDelay, nameof(BendStep.BGStartDelay));
        mBGDelay.ValChanged += OnValueChanged;
        mCanvas.Children.Add(mBGDelay);
        mCanvas.Children.Add(mBGLabel = new RLabel(UI.GetUnitLegend(EMeasure.TimeInS), 50, double.NaN, null, double.NaN, TextAlignment.Left, null) { Left = mBGDelay.Left + 110, Top = y });
        Action(mDropList, ERAProp.Selection);

        FocusEdit();
        // The navigator is told the step number after the controls are rebuilt.
        mNavigator.CurrentBend = stepNo;

        // The fast-hem chooser appears only for hem steps when the feature is available, placed 40
        // above the transition row. Item 0 means active.
        if(Parameters.IsFastHemAvailable && mStep.IsHem) {
            y -= 40;
            mFastHem = new RTextChoice(100, 30, RBrushes.CtrlBgrd, 21) { Left = 175, Top = y, LMargin = 2, TMargin = 2, Focusable = true, IsEnabled = !mReadonly };
            mFastHem.Choices = [S.X[612], S.X[613]];
            mFastHem.Selection = mStep.IsFastHemActive ? 0 : 1;
            mFastHem.PWatch(OnFastHemChanged);
            mCanvas.Children.Add(new RLabel(S.X[611], 140, double.NaN, null, double.NaN, TextAlignment.Right, null) { Left = 20, Top = y });
            mCanvas.Children.Add(mFastHem);

        }
    }

    private void OnFastHemChanged(object o, ERAProp prop) {
        if(mFastHem == null) {
            return;
        }

        mStep.IsFastHemActive = mFastHem.Selection == 0;
        // Turning fast hem on zeroes the pinch adjust and pinch delay. StepChanged then rebuilds
        // the dialog for the same step.
        if(mStep.IsFastHemActive) { // Set values to default
            mStep.PinchAdjust = 0;
            mStep.PinchDelay = 0;
        }

        StepChanged(mStep);
    }

    /// <summary>
    /// KillEdits must run before SetBend clears the canvas, so that the focused edit's tag is still
    /// readable.
    /// </summary>
    private void StepChanged(BendStep step) {
        KillEdits();
        if(mRunning) {
            PgmRunner.It.CurrentBend = step.StepNo;
            PgmRunner.It.LoadCurrentBend();
        }

        SetBend(step);
        mBCGraph.InvalidateVisual();
    }

    private void ShowBGDelay(bool iShow) {
        mBGDelay.Visibility = mBGLabel.Visibility = iShow ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Records the tag of the focused numeric edit, or an empty string when none is focused. An
    /// empty string matches no edit in FocusEdit.
    /// </summary>
    private static void KillEdits() {
        sFocusedCaption = (Keyboard.FocusedElement as RNumericEdit)?.Tag?.ToString() ?? "";
    }

    private void FocusEdit() {
        // SetBend adds edits before every call here, so First has elements. The ??= replaces only
        // null, so a stored empty string is kept.
        var first = mCanvas.Children.OfType<RNumericEdit>().First();
        sFocusedCaption ??= (first).Tag as string;
        Keyboard.Focus(mCanvas.Children.OfType<RNumericEdit>().
            FirstOrDefault(a => sFocusedCaption == a.Tag as string));
    }

    /// <summary>
    /// Draws the cycle diagram's points and connecting lines, then the dot lines, legends and
    /// captions from the owner's lists.
    /// </summary>
    private class BendCycleGraph(BendTimeline owner) : RControl() {
        private const int FntSize = 18;
        private const int XSlowDown = XINSERT + 38;
        private const int XPinchAdj = 185;
        private const int XFSlowDown = XINSERT + 23;
        private readonly BendTimeline mOwner = owner;
        private double mLeftOffset = double.NaN;
        private readonly Typeface mNumberTF = UIExtensions.GetNormalTypeface(MonospacedFont);
        private readonly Typeface mBigTF = UIExtensions.GetNormalTypeface(BigFont);

        /// <summary>
        /// The shift that keeps the right-aligned captions from running past the left edge. If the
        /// caption at XPINCH = 200 is 230 wide, then 200 - 230 - 10 = -40, giving an offset of 40.
        /// </summary>
        internal int LeftOffset {
            get {
                // The offset is computed once and cached, using the fast-hem mode of the step
                // current at the first read.
                if(mLeftOffset.IsNaN()) {
                    int xslowdown = mOwner.IsFastHemCycle ? XFSlowDown : XSlowDown;
                    var xs = new List<double> {
                        xslowdown - UI.MakeText(S.X[198], FntSize, mBigTF).Width,
                        XPinchAdj - UI.MakeText(S.X[199], FntSize, mBigTF).Width,
                        XPINCH - UI.MakeText(S.X[200], FntSize, mBigTF).Width,
                    };
                    mLeftOffset = -Math.Min(0, xs.Min() - 10);
                }

                return (int)mLeftOffset;
            }
        }

        protected override void OnRender(DrawingContext dc) {
            DrawGraph(dc);
            var pen = RPens.BendCycleThickLine;
            foreach(var dpt in mOwner.mDotLines) {
                // A horizontal segment from X + 10 to X + 40. The positions already include
                // LeftOffset from MakeEdit.
                dc.DrawLine(pen, dpt with { X = dpt.X + 10 }, dpt with { X = dpt.X + 40 });
            }

            for(int i = 0; i < mOwner.mLegends.Count; ++i) {
                dc.DrawText(mOwner.mLegendText[i], mNumberTF, FntSize + 1, RBrushes.Text, mOwner.mLegends[i]);
            }

            var align = TextAlignment.Right;

            // Right-aligns a caption so it ends at x + LeftOffset.
            void DrawSmallText(string text, double x, double y) {
                dc.DrawText(text, mBigTF, FntSize, RBrushes.Text, x + LeftOffset, y, align);
            }

            dc.DrawText(S.X[197], mBigTF, FntSize, RBrushes.Text, XINSERT + 12 + LeftOffset, YINSERT - 12);
            if(mOwner.IsFastHemCycle) {
                DrawSmallText(S.X[198], XFSlowDown, YINSERT + 68);
                DrawSmallText(S.X[610], XPINCH, YMUTE + 83);
            }
            else {
                DrawSmallText(S.X[198], XSlowDown, YINSERT + 103);
                DrawSmallText(S.X[199], XPinchAdj, YMUTE + 70);
                DrawSmallText(S.X[200], XPINCH, YPINCH + 25);
            }

            DrawSmallText(S.X[201], XBEND + 20, YBEND + 8);
            DrawSmallText(S.X[202], XRELEASE - 12, YRELEASE - 12);
            DrawSmallText(S.X[203], XEXTRACT - 12, YEXTRACT - 12);
            // Matches the inter-TDC edit, which is also added only for more than one bump step.
            if(mOwner.mStep.BumpSteps > 1) {
                DrawSmallText(S.X[204], XEXTRACT + 154, YINSERT + 50);
            }
        }

        private void DrawGraph(DrawingContext dc) {
            if(dc == null) {
                return;
            }

            // A flattened list of x,y pairs, read two entries at a time. The regular path runs
            // (100,100), (150,215), (200,295), (305,295), (400,365), (530,365), (595,295),
            // (640,100).
            List<int> ptsX = [XINSERT, YINSERT];
            if(mOwner.IsFastHemCycle) {
                ptsX.AddM(FXMUTE, FYMUTE, FXPINCH, FYPINCH, YPINCH, FYPINCH, XMUTE2, YMUTE2);
            }
            else {
                ptsX.AddM(XMUTE, YMUTE, XPINCH, YPINCH, XPINCH2, YPINCH);
            }

            ptsX.AddM(XBEND, YBEND, XBEND2, YBEND, XRELEASE, YRELEASE, XEXTRACT, YEXTRACT);

            var brush = RBrushes.BendCycleDot;
            var pen = RPens.BendCycleLine;

            for(int i = 0; i < ptsX.Count; i += 2) {
                // Each point is drawn as a dot of radius 5.
                dc.DrawEllipse(brush, null, new Point(ptsX[i] + LeftOffset, ptsX[i + 1]), 5, 5);
            }

            // Each pair after the first gets a line from the previous point. The first pair only
            // sets the starting point.
            int x0 = 0;
            int y0 = 0;
            for(int i = 0; i < ptsX.Count; i += 2) {
                if(i > 0) {
                    dc.DrawLine(pen, new Point(x0, y0), new Point(ptsX[i] + LeftOffset, ptsX[i + 1]));
                }

                x0 = ptsX[i] + LeftOffset;
                y0 = ptsX[i + 1];
            }
        }
    }
}
