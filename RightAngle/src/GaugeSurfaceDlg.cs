/*
 * Lets the user choose, for each of two backgauges, which surface a bend operation gauges against.
 * Each choice lists the surfaces the operation reports as possible for that gauge. A selection
 * writes the chosen surface index into the operation's backgauge data, and then both lists are
 * rebuilt from the operation.
 */
namespace RightAngle
{
    using Flux.API;
    using Petrel;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Controls;

    class GaugeSurfaceDlg : RDialog
    {
        private readonly BendOp mOp;
        private readonly List<int[]> mSurfaces = new List<int[]>();
        private readonly RTextChoice[] mChoices;

        public GaugeSurfaceDlg(RDialog parent, BendOp op, bool allowEdit)
            : base(parent, false, true, true, false, true, double.NaN, 0)
        {
            mOp = op; int bgCount = 2;
            // Height is 60 + 2*40 = 140, and the window is placed so its bottom-right corner sits
            // at 925, 705, giving left 605 and top 565.
            Width = 320; Height = 60 + bgCount * 40;
            Left = 925 - Width; Top = 705 - Height;
            Background = RBrushes.DlgBgrd;
            BorderThickness = RBorderThickness;
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;

            Caption = "Choose Gauge Reference".X(284);
            mChoices = new RTextChoice[bgCount];

            for (int i = 0; i < bgCount; i++)
            {
                int top = 50 + i * 40;
                Children.Add(new RLabel(string.Format("Backgauge {0}".X(285), i + 1), 100, double.NaN, null, double.NaN, System.Windows.TextAlignment.Right) { Left = 20, Top = top });
                // With allowEdit false, the choices only display the current surfaces.
                mChoices[i] = new RTextChoice(170, 32, null, 21, null) { Left = 130, Top = top, TMargin = 2, LMargin = 2, IsEnabled = allowEdit };
                Children.Add(mChoices[i]);
            }

            PopulateSurface(bgCount);
            // Watchers are attached only after the first fill.
            mChoices.ForEach(a => a.PWatch(OnSurfaceChanged));
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            mChoices.ForEach(a => a.PUnwatch(OnSurfaceChanged));
        }

        private string GetSurfName(int nbg, int surface)
        {
            // The label is the surface's own text plus its 1-based index.
            return mOp.Owner.GetBGSurfaces(nbg)[surface].ToString() + " " + (surface + 1);
        }

        private void OnSurfaceChanged(object o, ERAProp prop)
        {
            RTextChoice choice = o as RTextChoice;
            // Tag holds the backgauge number set in PopulateSurface, and mSurfaces maps the list
            // position back to a surface index.
            int nbg = (int)choice.Tag;

            mOp.BGData[nbg].Surface = mSurfaces[nbg][choice.Selection];
            PopulateSurface(2);
        }

        private void PopulateSurface(int bgCount)
        {
            mSurfaces.Clear();
            for (int i = 0; i < bgCount; i++)
            {
                mSurfaces.Add(mOp.GetPossibleBGSurfaces(i));
                RTextChoice choice = mChoices[i];
                choice.Choices = mSurfaces[i].Select(a => GetSurfName(i, a)); ;

                // The selection is left as it was when the operation's current surface is not
                // among the possible ones.
                int idx = mSurfaces[i].IndexOf(mOp.BGData[i].Surface);
                choice.Tag = i;
                if (idx != -1) { choice.Selection = idx; }
            }
        }
    }
}
