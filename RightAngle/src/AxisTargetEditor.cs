/*
 * Shows a dialog that edits one bend step at a time through an embedded BendStepEditor, with a
 * button bar to move to the next or previous bend or to finish. The current position is an index
 * into the step's program, and it wraps at both ends. Each move loads that program entry into the
 * editor, updates the caption and reports the step number to the navigator. The constructor must
 * set the count and index before its first UpdateBend call, and closing unhooks the button and
 * editor handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Petrel;

namespace RightAngle
{
    /// <summary>
    /// Edits the axis targets of a bend step; NextBend and PrevBend cycle through the bends of the program
    /// </summary>
    class AxisTargetEditor : RDialog
    {
        public AxisTargetEditor(RDialog parent, BendStep step, IBendNavigator nav, int left = 350, int top = 54)
            : base(parent, false, false, true, false, false, double.NaN, EAppState.None)
        {
            Background = RBrushes.DlgBgrd;
            BorderThickness = RBorderThickness;
            mNavigator = nav;
            Width = 600;
            Height = 654;
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            base.Left = left;
            base.Top = top;

            ButtonBar = true;
            mButtonBar.Cmds = new ECmd[] { ECmd.NextBend, ECmd.PrevBend, ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.Done };
            mButtonBar.PWatch(Action);

            // Fills the space left of the button bar, below the 80-pixel caption area.
            mEditor = new BendStepEditor(Width - 10 - mButtonBar.Width, Height - 80 - 20, this, true);
            Children.Add(mEditor);
            mEditor.Left = 10;
            mEditor.Top = 80;
            mEditor.Owner = this;

            mBendCnt = step.Pgm.Count;
            // StepNo is used directly as an index into Pgm, so it must be that step's position in
            // the program.
            mCurrentBend = step.StepNo;
            mStep = step;
            UpdateBend();
        }

        private readonly BendStepEditor mEditor;
        private BendStep mStep;
        private readonly int mBendCnt;
        private int mCurrentBend;
        private readonly IBendNavigator mNavigator;


        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Detaching here stops Action from running on button clicks after the dialog has
            // closed.
            mButtonBar.PUnwatch(Action);
            mEditor.RemoveEventHandlers();
        }

        private void Action(object o, ERAProp prop)
        {
            switch (mButtonBar.ClickedCmd)
            {
                case ECmd.Done:
                    // A true result keeps the dialog open and puts focus on the reported error.
                    if (BendStepEditor.Validate(mStep))
                    {
                        mEditor.FocusError();
                        break;
                    }
                    Close();
                    break;
                case ECmd.NextBend:
                    // Wraps forward: with 5 bends, index 4 goes to (4+1)%5 = 0.
                    mCurrentBend = (mCurrentBend + 1) % mBendCnt;
                    UpdateBend();
                    break;
                case ECmd.PrevBend:
                    // Adding mBendCnt keeps the operand non-negative: index 0 goes to (0-1+5)%5 =
                    // 4.
                    mCurrentBend = (mCurrentBend - 1 + mBendCnt) % mBendCnt;
                    UpdateBend();
                    break;
                default:
                    break;
            }
        }

        private void UpdateBend()
        {
            mEditor.Step = mStep.Pgm[mCurrentBend];
            // Reads the step back from the editor so that Validate checks the step the editor
            // holds.
            mStep = mEditor.Step;
            Caption = string.Format(MTxt.BendXofY.X(), mCurrentBend + 1, mBendCnt);
            mNavigator.CurrentBend = mStep.StepNo;
        }
    }
}
