/*
 * Draws a live grid of light indicators read from DataComm.It.SafetyComm. With addBeamStatus it
 * first draws three headers and two rows of beam states (rows 0 and 1); it always draws a second
 * header row and one row of gate states. A 300 ms timer only requests repaints, so each OnRender
 * pass queries every state again and sets Height from the rows it drew.
 */
using System;
using System.Windows.Media;
using Timer = System.Timers.Timer;
using TextAlignment = System.Windows.TextAlignment;
using static RightAngle.StringResources;

namespace RightAngle
{
    class LSLivePanel : RControl
    {
        /// <summary>
        /// Column spacing: column i is centred at 185 + i * 64, giving 185, 249 and 313.
        /// </summary>
        private const int CX = 64;

        private const int TextFont = 13;

        private readonly bool mAddBeamStatus;
        /// <summary>
        /// Row pitch: y starts at 17 and grows by 17 for each text or light row.
        /// </summary>
        private const int DY = 17;

        private readonly Timer mTimer = new Timer { Interval = 300 };
        private readonly Typeface mMainTF = UIExtensions.GetNormalTypeface(UILib.BigFont);
        /// <summary>
        /// Header texts are built on the first render and reused on later repaints.
        /// </summary>
        private string[] mFMR, mLRR;

        readonly ISafetyComm mLSComm = DataComm.It.SafetyComm;

        public LSLivePanel(bool addBeamStatus)
        {
            mAddBeamStatus = addBeamStatus;
            Unloaded += OnUnloaded;

            mTimer.Enabled = true;
            mTimer.Elapsed += OnTimerElapsed;

            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);

            Width = 200;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var y = DY;
            const int lineX = 140;

            if (mAddBeamStatus)
            {
                if (mFMR == null)
                {
                    mFMR = new[] { X(178), X(179), X(180) };
                }
                for (int i = 0; i < mFMR.Length; i++)
                {
                    dc.DrawText(mFMR[i], mMainTF, TextFont, RBrushes.Text, 185 + i * CX, y, TextAlignment.Center);
                }
                y += DY;

                dc.DrawText(X(181), mMainTF, TextFont, RBrushes.Text, lineX, y, TextAlignment.Right);
                for (var i = 0; i < 3; i++)
                {
                    // (EBeam)(1 << i) gives the three columns the flag values 1, 2 and 4; each
                    // light is 40 wide and starts 20 left of its column centre.
                    dc.DrawLSLight(185 + i * CX - 20, y + 3, 40, 11, mLSComm.LaserBeamState(0, (EBeam)(1 << i)));
                }
                y += DY;

                dc.DrawText(X(182), mMainTF, TextFont, RBrushes.Text, lineX, y, TextAlignment.Right);
                for (var i = 0; i < 3; i++)
                {
                    dc.DrawLSLight(185 + i * CX - 20, y + 3, 40, 11, mLSComm.LaserBeamState(1, (EBeam)(1 << i)));
                }
                y += DY;
                y += 7;
                dc.DrawLine(RPens.GrayDot, Geo.Pt(50, y - 3), Geo.Pt(350, y - 3));
            }

            if (mLRR == null)
            {
                mLRR = new[] { X(137), X(180), X(139) };
            }
            for (int i = 0; i < mLRR.Length; i++)
            {
                dc.DrawText(mLRR[i], mMainTF, TextFont, RBrushes.Text, 185 + i * CX, y, TextAlignment.Center);
            }
            y += DY;


            dc.DrawText(X(183), mMainTF, TextFont, RBrushes.Text, lineX, y, TextAlignment.Right);
            for (var i = 0; i < 3; i++)
            {
                dc.DrawLSLight(185 + i * CX - 20, y + 3, 40, 11, mLSComm.LaserGatesState((EGate)(1 << i)));
            }

            // Vertical dotted dividers at x 153, 217 and 281 sit half a column left of each centre
            // and run from y 17 down past the gate row.
            y += 22;
            for (var i = 0; i < 3; i++)
            {
                dc.DrawLine(RPens.GrayDot, Geo.Pt(153 + i * CX, DY), Geo.Pt(153 + i * CX, y - 3));
            }
            y += DY;
            // Height follows the rows drawn: y ends at 131 with beam status and at 73 without it.
            Height = y;
        }

        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so InvalidateVisual is queued on the
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            mTimer.Enabled = false;
            Unloaded -= OnUnloaded;
        }
    }
}
