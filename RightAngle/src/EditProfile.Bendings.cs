/*
 * Edits a bump bend, which is a bend made of several steps, on one profile segment, and applies
 * every change to that segment at once. A clone taken at start lets Cancel put the angle, radius
 * and step count back. Radius, angle, step count and chordal deviation edits all report to one
 * handler, which picks the case from the caption stored in each edit's Tag. That handler writes
 * the segment and then reads the dependent values back into the other edits. A flag stops the
 * writes back into the edits from being handled again. The die-V field only shows a value and
 * cannot be edited.
 */
using Flux.API;
using static Flux.API.PrSeg;

namespace RightAngle;

internal class BumpBendEditor : RDialog
{
    /// <summary>
    /// Set while OnValChanged writes values back into other edits, so the ValChanged events those
    /// writes raise are ignored.
    /// </summary>
    private bool mChanging;
    private const string SRadius = "Inner Radius";
    private const string SAngle = "Angle";
    private const string StepCount = "Step Count";
    private const string SDeviation = "Chordal Deviation (D)";
    private const string SMaximumDWidth = "Maximum Die-V";
    /// <summary>
    /// Sign of the segment's original angle, reapplied whenever the user edits the unsigned
    /// interior angle.
    /// </summary>
    private readonly int mAngSign;

    private readonly ProfileEditor mEditor;
    private readonly PrSeg mSeg;
    /// <summary>
    /// Snapshot of the segment at open, used only to restore the segment on Cancel.
    /// </summary>
    private readonly PrSeg mClone;

    private RNumericEdit mRadius, mAngle, mBumpCount, mDeviation, mDieV;

    public BumpBendEditor(ProfileEditor editor, int segNo) : base(null, false, false, true)
    {
        Background = RBrushes.DlgBgrd;
        BorderThickness = RBorderThickness;
        Width = 600;
        Height = 345;
        Caption = 41.X();
        OKCancel = true;

        mToolBar.PWatch(Action);
        mEditor = editor;
        mSeg = mEditor.Prof[segNo];
        mClone = mSeg.Clone();
        mAngSign = mSeg.Angle < 0 ? -1 : 1;

        MakeEdits();
        AddImage();
        // Focus is deferred to a later UI pass instead of being set during construction.
        UILib.DoAfter(0, () => mRadius.Focus()); // In onSourceinitialized it does not focus without screen touch!?
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        mToolBar.PUnwatch(Action);
        // Detaches the shared handler from every numeric edit, including the die-V edit that never
        // subscribed; removing a handler that was never added is a no-op.
        Children.OfType<RNumericEdit>().ForEach(a => a.ValChanged -= OnValChanged);
    }

    private int MaxBumpStep
    {
        get
        {
            // The step count comes from PrSeg.GetBumpStep for the current angle and radius and is
            // then held between 4 and 100; a result of 2 gives 4, and 250 gives 100.
            int cnt = Math.Max(GetBumpStep(mSeg.Angle, mSeg.Radius), 4); // By definition 5 degree is the smallest.
            return Math.Min(100, cnt);
        }
    }

    private void Action(object o, ERAProp prop)
    {

        // Only clicks matter; any other toolbar property change is ignored.
        if (prop != ERAProp.Click) return;
        if (mToolBar.ClickedCmd == ECmd.Cancel)
        {
            // Restores the fields this dialog can change, then redraws the editor so the preview
            // drops the discarded edits.
            mSeg.Angle = mClone.Angle;
            mSeg.Radius = mClone.Radius;
            mSeg.BumpSteps = mClone.BumpSteps;
            mEditor.InvalidateVisual();
            DialogResult = false;

        }
        else
            DialogResult = true;
    }

    private void MakeEdits()
    {
        int row = 0;
        mRadius = MakeNumeric(SRadius, mSeg.Radius, row, EMeasure.Length, .1, mSeg.MaxRadius, 43, true);
        row++;
        // The edit shows the unsigned interior angle, limited to 5..178.
        mAngle = MakeNumeric(SAngle, Math.Abs(mSeg.IntAngle), row, EMeasure.Angle, 5, 178, 44, true);
        row++;
        mBumpCount = MakeNumeric(StepCount, mSeg.BumpSteps, row, EMeasure.None, 3, MaxBumpStep, 45, true);
        row++;
        mDeviation = MakeNumeric(SDeviation, mSeg.ChordalDeviation, row, EMeasure.Length, .01, 1000, 46, true);
        row++;
        // Registered without a change handler and disabled, so it only displays the value Updated
        // writes.
        mDieV = MakeNumeric(SMaximumDWidth, mSeg.MaxDieVWidth, row, EMeasure.Length, 4, 200, 47, false);
        mDieV.IsEnabled = false;
    }

    private void AddImage()
    {
        Children.Add(new RImage
        {
            Left = 430,
            Top = 50,
            Source = ResUtils.GetImage("ChordDeviation.png")
        });
    }

    private RNumericEdit MakeNumeric(string caption, double val, int row, EMeasure measure, double min, double max, int stringId, bool valueChangedEvent = true)
    {
        // Rows are 45 apart from a top of 50, so row 2 sits at 140; the label is shifted 2 down to
        // line up with the edit's text.
        int y = 50 + row * 45;
        Children.Add(new RLabel(stringId.X(), 245) { Left = 20, Top = y + 2 });

        RNumericEdit mEdit = new(val, 120, measure) { Left = 275, Top = y, Height = 32, Margin = Geo.Thk(2), Padding = Geo.Thk(2), Owner = this };
        mEdit.Min = min;
        mEdit.Max = max;
        // The caption is the key that OnValChanged switches on.
        mEdit.Tag = caption;

        if (valueChangedEvent)
            mEdit.ValChanged += OnValChanged;
        Children.Add(mEdit);

        Children.Add(UI.MakeUnitLabel(measure, mEdit));

        return mEdit;
    }

    private void OnValChanged(RNumericEdit edit, double oldVal, double newVal)
    {
        // Values that fail the edit's own check are not written to the segment.
        if (mChanging || !edit.IsValueOK) return;
        mChanging = true;

        switch (edit.Tag.ToString())
        {
            case SAngle:
                // Turns the interior angle into a bend angle with the original sign, for example
                // 120 shown on a negative bend gives -60.
                mSeg.Angle = (180 - mAngle.Value) * mAngSign;
                // The allowed radius depends on the angle, so its limit is refreshed before the
                // radius is reapplied.
                mRadius.Max = mSeg.MaxRadius;
                mSeg.Radius = mRadius.Value;
                // The segment works out the step count from the new geometry; the edit is
                // refreshed from it and its upper limit is recomputed.
                mBumpCount.Value = mSeg.BumpSteps;
                mBumpCount.Max = MaxBumpStep;
                break;
            case SRadius:
                mSeg.Radius = mRadius.Value;
                mBumpCount.Value = mSeg.BumpSteps;
                mBumpCount.Max = MaxBumpStep;
                break;
            case StepCount:
                mSeg.BumpSteps = (int)mBumpCount.Value;
                // Step count and chordal deviation depend on each other, so setting one reads the
                // other back from the segment.
                mDeviation.Value = mSeg.ChordalDeviation;
                break;
            case SDeviation:
                mSeg.ChordalDeviation = mDeviation.Value;
                mBumpCount.Value = mSeg.BumpSteps;
                break;
        }
        Updated();
        mChanging = false;
    }


    private void Updated()
    {
        // Refreshes the read-only die-V display and redraws, once after every handled change.
        mDieV.Value = mSeg.MaxDieVWidth;
        mEditor.InvalidateVisual();
    }
}
