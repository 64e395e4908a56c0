/*
 * Edits a hem bend on one profile segment through two fields, the hem gap and the interior angle.
 * Each valid change is written to the segment at once and the profile editor is redrawn. The gap
 * is stored as the segment radius at half its value. Cancel restores the angle and radius from a
 * clone taken at open, and OK keeps the live edits.
 */
using Flux.API;

namespace RightAngle;

internal class HemBendEditor : RDialog
{
    private readonly PrSeg mSeg;
    private readonly PrSeg mClone;
    private readonly ProfileEditor mEditor;
    /// <summary>
    /// Reassigned in the constructor from the segment's angle sign; the edited interior angle is
    /// unsigned.
    /// </summary>
    private readonly int mAngSign = 1;

    private RNumericEdit mAngle;
    private RNumericEdit mHemGap;

    public HemBendEditor(ProfileEditor editor, int segNo) : base(null, false, false, true)
    {
        Background = RBrushes.DlgBgrd;
        BorderThickness = RBorderThickness;
        Width = 360;
        Height = 205;
        Caption = 42.X();
        OKCancel = true;
        mToolBar.PWatch(Action);
        mEditor = editor;
        mSeg = mEditor.Prof[segNo];
        mClone = mSeg.Clone();
        mAngSign = mSeg.Angle < 0 ? -1 : 1;
        AddUI();
        UILib.DoAfter(0, () => mHemGap.Focus()); // In onSourceinitialized it does not focus!?
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        mToolBar.PUnwatch(Action);
        mAngle.ValChanged -= OnAngleChanged;
        mHemGap.ValChanged -= OnHemGapChanged;
    }


    private void Action(object o, ERAProp p)
    {
        if (p != ERAProp.Click) return;
        if (mToolBar.ClickedCmd == ECmd.Cancel)
        {
            mSeg.Angle = mClone.Angle;
            // Radius is rebuilt from the saved hem gap halved, the same relation OnHemGapChanged
            // uses.
            mSeg.Radius = mClone.HemGap / 2;
            mEditor.InvalidateVisual();
            DialogResult = false;
        }
        else
            DialogResult = true;
    }

    private void AddUI()
    {
        int top = 50;
        Children.Add(mHemGap = new RNumericEdit(mSeg.HemGap, 120, EMeasure.Length) { Left = 175, Top = top, Min = .1, Max = 50 });
        mHemGap.Owner = this;
        Children.Add(UI.MakeUnitLabel(EMeasure.Length, mHemGap));
        Children.Add(new RLabel(48.X(), 145) { Left = 20, Top = top });
        mHemGap.ValChanged += OnHemGapChanged;
        // ---------------------------------------------
        top += 45;
        // The interior angle is allowed from 0 to 179.
        Children.Add(mAngle = new RNumericEdit(Math.Abs(mSeg.IntAngle), 120, EMeasure.Angle) { Left = 175, Top = top, Min = 0, Max = 179 });
        mAngle.Owner = this;
        Children.Add(UI.MakeUnitLabel(EMeasure.Angle, mAngle));
        Children.Add(new RLabel(44.X(), 145) { Left = 20, Top = top });
        mAngle.ValChanged += OnAngleChanged;
    }

    private void OnAngleChanged(RNumericEdit edit, double oldVal, double newVal)
    {
        // Each handler writes only the segment and never another edit, so no guard against
        // re-entry is needed here.
        if (!mAngle.IsValueOK) return;
        // The interior angle becomes a signed bend angle, for example 30 on a positive bend gives
        // 150.
        mSeg.Angle = (180 - mAngle.Value) * mAngSign;
        mEditor.InvalidateVisual();
    }

    private void OnHemGapChanged(RNumericEdit edit, double oldVal, double newVal)
    {
        if (!mHemGap.IsValueOK) return;
        // The gap is twice the radius, so a gap of 4 sets a radius of 2.
        mSeg.Radius = mHemGap.Value / 2;
        mEditor.InvalidateVisual();
    }
}
