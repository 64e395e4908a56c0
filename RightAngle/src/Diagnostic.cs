/*
 * Lets an operator drive four valve outputs by hand and watch live feedback while the brake is in
 * diagnostic mode. Each percent edit writes a scaled short to a fixed DataComm address whenever
 * its value changes, and the fast-down checkbox writes a bool the same way. A +/- toolbar steps
 * whichever edit has focus, and repeats from a 100 ms timer with growing steps while a button is
 * held. A second 100 ms timer polls positions and pressures into the key/value panel on the UI
 * thread. Closing restores program mode, clears the fast-down valve and writes zero to the four
 * pressure outputs.
 */
using System.Timers;
using System.Windows;

namespace RightAngle;

internal class Diagnostic : RDialog
{
    #region Constructors

    public Diagnostic(RDialog parent)
        : base(parent, true, false, true, false, true)
    {
        Width = 490;
        Caption = S._("DIAGNOSTIC");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = RBrushes.DlgBgrd;

        var top = 60;
        var top1 = 120;
        var labelRight = 380;
        var editWidth = 250;
        var tabIndex = 0;

        // Y1 and Y2 accept -100..100 percent, while system and crowning accept only 0..100.
        mY1Pressure = MakeEdit(S._("Y1 Valve"), labelRight, top1, top, editWidth, -100, 100, tabIndex++);
        mY1Pressure.ValChanged += OnY1PressureChanged;
        top += 40;

        mY2Pressure = MakeEdit(S._("Y2 Valve"), labelRight, top1, top, editWidth, -100, 100, tabIndex++);
        mY2Pressure.ValChanged += OnY2PressureChanged;
        top += 40;

        mSysPressure = MakeEdit(S._("System"), labelRight, top1, top, editWidth, 0, 100, tabIndex++);
        mSysPressure.ValChanged += OnSysPressureChanged;
        top += 40;

        mCrownPressure = MakeEdit(S._("Crowning"), labelRight, top1, top, editWidth, 0, 100, tabIndex++);
        mCrownPressure.ValChanged += OnCrownPressureChanged;
        top += 40;

        mActivateFDValve = new RCheckbox(S._("Json(Activate Fast Down Valve)"))
        {
            Left = top1,
            Top = top,
            WhiteTick = true
        };
        Children.Add(mActivateFDValve);
        mActivateFDValve.PWatch(OnActivateFDValveClicked);
        top += 28;

        mIncBar = new RToolbar(300, 40) { Left = top1 - 14, Top = top, HightlightSelected = true };
        mIncBar.SetButtons(ECmd.KMinus, ECmd.KPlus);
        mIncBar.PWatch(Action);
        Children.Add(mIncBar);
        top += 50;

        // Starting from 60, four edits add 160, the checkbox 28 and the toolbar 50, so top is 298
        // here and the height is 388.
        Height = top + 90;

        OK = true;

        mToolBar.PWatch(Action);

        // IncrementValue only acts on a focused edit, so the first edit starts with focus.
        UILib.DoAfter(0, () =>
        {
            mY1Pressure.Focus();
        });

        // OnClosed sets this back to Program.
        RUtils.Brake.RTBrake.Mode = EOpMode.Diagnostic;

        mTimer.Elapsed += OnTimerElapsed;

        // The LVDT keys must be added before mInfo is built, because mInfo gets its key list only
        // here; OnUpdateTimerElapsed appends the two matching values under the same condition.
        if (EditSettings.YAxisSettings.IsFeedbackValveConfigured)
        {
            mKeys.AddM("Y1 LVDT Command", "Y1 LVDT Feedback");
        }
        mInfo = new RKVPair(mKeys.Select(a => new KeyValuePair<string, string>(a, "")).ToArray(),
                            200, double.NaN, null, null, 13, 15, RBrushes.ToolbarText, RBrushes.HighlightValueText, 2)
        {
            Left = 260,
            Top = 54
        };

        Children.Add(mInfo);

        mUpdateTimer.Elapsed += OnUpdateTimerElapsed;
        mUpdateTimer.Enabled = true;

        mIncrementEdits.AddM(mY1Pressure, mY2Pressure, mSysPressure, mCrownPressure);
    }

    #endregion Constructors

    #region Methods
    /// <summary>
    /// Leaves the outputs neutral after the dialog closes and unhooks the handlers added in the
    /// constructor.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        RUtils.Brake.RTBrake.Mode = EOpMode.Program;
        ActivateFastDownValve = false;

        mToolBar.PUnwatch(Action);
        mIncBar.PUnwatch(Action);
        mActivateFDValve.PUnwatch(OnActivateFDValveClicked);

        mY1Pressure.ValChanged -= OnY1PressureChanged;
        mY2Pressure.ValChanged -= OnY2PressureChanged;
        mSysPressure.ValChanged -= OnSysPressureChanged;
        mCrownPressure.ValChanged -= OnCrownPressureChanged;

        Y1Pressure = 0;
        Y2Pressure = 0;
        SysPressure = 0;
        CrownPressure = 0;
    }

    /// <summary>
    /// Places a label with its right edge at labelright and a decorated percent edit at left, both
    /// at the same top. It returns the edit so the caller can hook ValChanged. The 0..100 range
    /// passed to the constructor is replaced by min and max.
    /// </summary>
    private RNumericEdit MakeEdit(string label, int labelright, int left, int top, int width, int min, int max, int tabIndex)
    {
        var ctrl = new RLabel(label, width)
        {
            Right = labelright,
            Top = top
        };
        Children.Add(ctrl);

        var measure = EMeasure.Percent;

        var edit = new RNumericEdit(0, 100, measure)
        {
            Height = 30,
            Owner = this,
            Default = 0,
            TabIndex = tabIndex,
            Min = min,
            Max = max
        };
        var pan = edit.Decorate(measure)
                      .SetLeft(left)
                      .SetTop(top);

        Children.Add(pan);
        return edit;
    }

    /// <summary>
    /// The value is percent times MaxVoltage / 100, so 50 % writes 5000 and -100 % writes -10000.
    /// The cast truncates, so 12.345 % gives 1234.
    /// </summary>
    private void OnY1PressureChanged(RNumericEdit edit, double oldVal, double newVal)
    {
        Y1Pressure = (short)(edit.Value * MaxVoltage / 100);
    }

    private void OnY2PressureChanged(RNumericEdit edit, double oldVal, double newVal)
    {
        Y2Pressure = (short)(edit.Value * MaxVoltage / 100);
    }

    private void OnSysPressureChanged(RNumericEdit edit, double oldVal, double newVal)
    {
        SysPressure = (short)(edit.Value * MaxVoltage / 100);
    }

    private void OnCrownPressureChanged(RNumericEdit edit, double oldVal, double newVal)
    {
        CrownPressure = (short)(edit.Value * MaxVoltage / 100);
    }

    /// <summary>
    /// The timer fires on a thread-pool thread, so the step is marshalled to the UI thread, where
    /// focus and edit values are read and set.
    /// </summary>
    private void OnTimerElapsed(object sender, ElapsedEventArgs e)
    {
        Dispatcher.Invoke(new Action(() =>
        {
            IncrementValue(true);
        }));
    }

    /// <summary>
    /// Steps the focused edit by mIncrements in the direction chosen on MouseDown, and does nothing
    /// if no edit has focus. Timer ticks in the first 200 ms are skipped, so a short click moves
    /// only the single step from the direct call. On a long hold the step grows to 2 after 5 s and
    /// to 5 after 10 s. A tick at 10100 ms still adds 2 and then switches to 5 for the next tick.
    /// </summary>
    private void IncrementValue(bool throughTimer)
    {
        var inc = mIncrementEdits.FirstOrDefault(a => a.IsFocused);
        if (inc != null)
        {
            var ms = (DateTime.Now - mStartTime).TotalMilliseconds;
            if (ms > 200 || !throughTimer)
            {
                if (mIncrease)
                    inc.Value += mIncrements;
                else
                    inc.Value -= mIncrements;
            }

            if (ms > 5000) mIncrements = 2;
            if (ms > 10000) mIncrements = 5;
        }
    }

    /// <summary>
    /// The timer is stopped while reading so that ticks cannot overlap. The finally block restarts
    /// it whether or not a read throws.
    /// </summary>
    private void OnUpdateTimerElapsed(object sender, ElapsedEventArgs e)
    {
        mUpdateTimer.Enabled = false;

        try
        {
            var b = RUtils.Brake;
            var comm = DataComm.It;

            // The values are positional and must match mKeys: two raw Y positions, the Y control
            // mode from two status flags, system pressure and crowning pressure.
            var values = new List<string>()
            {
                b.Y1.RTAxis.GetRawPosition(false).ToDisplay("", -1, EMeasure.Length),
                b.Y2.RTAxis.GetRawPosition(false).ToDisplay("", -1, EMeasure.Length),
                S._(comm.ReadStatus(3315, 3) ? comm.ReadStatus(3315, 4) ? "YCTRL is Right" : "YCTRL is Left" : "No YCTRL"),
                comm.ReadFloat(SysPressureFeedback).ToSWithUnit(-1, EMeasure.Pressure),
                comm.ReadFloat(InfoAdr.Crown).ToSWithUnit(-1, EMeasure.Pressure)
            };

            if (EditSettings.YAxisSettings.IsFeedbackValveConfigured)
            {
                // The raw shorts are divided by 1000 before being formatted as volts, so 2500
                // shows as 2.5.
                values.AddM((comm.ReadShort(Y1MinLVDTVoltageFeedback) / 1000.0).ToSWithUnit(-1, EMeasure.Voltage));
                values.AddM((comm.ReadShort(Y1MaxLVDTVoltageFeedback) / 1000.0).ToSWithUnit(-1, EMeasure.Voltage));
            }

            // mInfo is a UI element, so the array is assigned on the dispatcher thread.
            Dispatcher.Invoke(() =>
            {
                mInfo.Values = [.. values];
            });
        }
        finally
        {
            mUpdateTimer.Enabled = true;
        }
    }

    private void OnActivateFDValveClicked(object o, ERAProp prop)
    {
        ActivateFastDownValve = mActivateFDValve.Checked;
    }

    /// <summary>
    /// For the +/- bar, MouseDown resets the hold clock and the step size, picks the direction,
    /// starts repeating and takes one immediate step; MouseUp stops repeating. Other toolbars only
    /// react to Click. Both timers are detached and stopped before DialogResult is set, and the
    /// result is true only for Done.
    /// </summary>
    private void Action(object o, ERAProp prop)
    {
        if (o == mIncBar)
        {
            if (prop == ERAProp.MouseDown)
            {
                mStartTime = DateTime.Now;
                mIncrements = 1;
                mTimer.Enabled = true;
                mIncrease = mIncBar.ClickedCmd == ECmd.KPlus;
                IncrementValue(false);
            }

            if (prop == ERAProp.MouseUp)
            {
                this.mTimer.Enabled = false;
            }

            return;
        }

        if (prop != ERAProp.Click) return;

        mTimer.Elapsed -= OnTimerElapsed;
        mUpdateTimer.Elapsed -= OnUpdateTimerElapsed;
        mTimer.Enabled = mUpdateTimer.Enabled = false;

        DialogResult = mToolBar.ClickedCmd == ECmd.Done;
    }

    /// <summary>
    /// These are write-only wrappers: each setter sends its value to one fixed DataComm address and
    /// caches nothing.
    /// </summary>
    private static bool ActivateFastDownValve
    {
        set
        {
            DataComm.It.WriteBool(ActivateFDValveAddr, value);
        }
    }

    private static short Y1Pressure
    {
        set
        {
            DataComm.It.WriteShort(Y1PressureWrite, value);
        }
    }

    private static short Y2Pressure
    {
        set
        {
            DataComm.It.WriteShort(Y2PressureWrite, value);
        }
    }

    private static short SysPressure
    {
        set
        {
            DataComm.It.WriteShort(SysPressureWrite, value);
        }
    }

    private static short CrownPressure
    {
        set
        {
            DataComm.It.WriteShort(CrownPressureWrite, value);
        }
    }

    #endregion Methods

    #region Fields

    private const int MaxVoltage = 10000;
    private const int ActivateFDValveAddr = 3753;
    private const int Y1PressureWrite = 3784;
    private const int Y2PressureWrite = 3786;
    private const int SysPressureWrite = 3788;
    private const int CrownPressureWrite = 3790;
    internal const int Y1MinLVDTVoltageFeedback = 3536;
    internal const int Y1MaxLVDTVoltageFeedback = 3538;
    internal const int Y2MinLVDTVoltageFeedback = 3540;
    internal const int Y2MaxLVDTVoltageFeedback = 3542;
    private const int SysPressureFeedback = 3512;

    /// <summary>
    /// Hold-repeat state that Action sets on MouseDown and IncrementValue reads: the step size, the
    /// direction and the press time.
    /// </summary>
    private int mIncrements = 1;
    private bool mIncrease = true;
    private DateTime mStartTime;

    private readonly RNumericEdit mY1Pressure;
    private readonly RNumericEdit mY2Pressure;
    private readonly RNumericEdit mSysPressure;
    private readonly RNumericEdit mCrownPressure;

    private readonly List<string> mKeys = [S._("CTRL-1"), S._("CTRL-2"), S._("MODE"), S._("SYS PS"), S._("CROWN")];

    private readonly RToolbar mIncBar;
    private readonly RCheckbox mActivateFDValve;

    /// <summary>
    /// mTimer repeats +/- steps while a button is held, and mUpdateTimer polls feedback.
    /// </summary>
    private readonly System.Timers.Timer mTimer = new() { Interval = 100 };
    private readonly System.Timers.Timer mUpdateTimer = new() { Interval = 100 };

    private readonly RKVPair mInfo;

    private readonly List<RNumericEdit> mIncrementEdits = [];
    #endregion Fields
}
