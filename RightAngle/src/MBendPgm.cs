/*
 * Wraps a BendProgram in a list of MBendStep objects, one per program step, and moves a caller
 * forward or backward through bends, bumps and repeat cycles. GetBendStep turns a position into a
 * step. GetNextStep and GetPrevStep choose the neighbouring position and call GetBendStep with
 * createNew true, so they return fresh objects and leave the stored list alone. Stepping wraps
 * around the program and passes over steps marked skipped in auto.
 */
using static System.Net.Mime.MediaTypeNames;
using System.Windows;

namespace RightAngle
{
    public sealed class MBendPgm // creates oob list of steps based on actual bend program
    {
        readonly BendProgram mPgm;
        readonly List<MBendStep> mSteps;

        public BendProgram BendPgm => mPgm;
        public int Count => mSteps.Count;
        public double Thickness => mPgm.Thickness;

        public MBendPgm(BendProgram pgm)
        {
            mSteps = pgm.Steps.Select(a => new MBendStep(this, a)).ToList();
            mPgm = pgm;
        }

        public MBendStep GetBendStep(int bendNo, int bumpNo, int repeatNo, bool createNew = false)
        {
            var step = mPgm[bendNo];
            var at = mSteps[bendNo];
            // Keeps the bump index in range: with BumpSteps 3, a bumpNo of 5 becomes 2.
            bumpNo = bumpNo.Clamp(0, (step.BumpSteps - 1));

            if (createNew == true)
            {
                at = new MBendStep(this, step) { BumpNo = bumpNo, RepeatNo = repeatNo };
            }
            else
            {
                // A different bump replaces the stored entry with a new object, while the same
                // bump keeps the existing one and only updates RepeatNo.
                if (at.BumpNo != bumpNo)
                {
                    mSteps[bendNo] = new MBendStep(this, step) { BumpNo = bumpNo };
                }

                at = mSteps[bendNo];
                at.RepeatNo = repeatNo;
            }
            return at;
        }

        public MBendStep GetNextStep(int bendNo, int bumpNo, int repeatNo)
        {
            var at = mSteps[bendNo];

            // Repeat numbers start at 1: with Repeat 3 and repeatNo 2, this returns repeat 3 of
            // the same bump.
            if (repeatNo < at.Repeat) // if there are remaining cycles
            {
                return GetBendStep(bendNo, bumpNo, repeatNo + 1, true);
            }
            else if (at.IsBump && bumpNo < at.BumpCnt - 1) // if there are remaining bumps
            {
                return GetBendStep(bendNo, bumpNo + 1, 1, true); // next bump
            }
            else // next step or loop to the first step
            {
                int start = bendNo + 1;

                for (/* i = from. initialized outside for loop*/;;start++)
                {
                    var step = GetBendStep(start % Count, 0, 1, true);
                    
                    // After a full lap the step is returned even if skipped: with Count 4 and
                    // bendNo 2, steps 3, 0 and 1 are tried, then 2.
                    if (step.IsSkippedInAuto == false || Count == 1 || start >= bendNo + Count)
                    {
                        return step; 
                    }
                }
            }
        }
        public MBendStep GetPrevStep(int bendNo, int bumpNo, int repeatNo)
        {
            var at = mSteps[bendNo];

            if (repeatNo > 1) // if there are previous cycles
            {
                return GetBendStep(bendNo, bumpNo, repeatNo - 1, true);
            }
            else if (at.IsBump && bumpNo > 0) // if there are previous bumps
            {
                return GetBendStep(bendNo, bumpNo - 1, repeatNo, true); // previous bump
            }
            else // previous step or loop to the last step
            {
                for (int i = bendNo - 1; ;i--)
                {
                    // Adding Count keeps the index non-negative when i drops below 0, such as i =
                    // -1 giving Count - 1.
                    var idx = ((i + Count) % Count);

                    var cc = mSteps[idx];
                    // Entering a step backwards lands on its last bump and last repeat, mirroring
                    // forward stepping.
                    var step = (cc.IsBump) ? GetBendStep(idx, cc.BumpCnt - 1, cc.Repeat, true) : GetBendStep(idx, 0, cc.Repeat, true);

                    if (step.IsSkippedInAuto == false || Count == 1 || i <= bendNo - Count)
                    {
                        return step;
                    }
                }
            }
        }
    }
}
