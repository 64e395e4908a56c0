/*
 * Locks the UI behind a mask until Ctrl+W is pressed on the mask or the machine reports stop
 * pressed. Lock shows the mask, locks the machine, pauses messages and starts a 100 ms poll, and
 * Close undoes each of these.
 */
using Flux.API;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RightAngle
{
    internal class LockScreen
    {
        public void Lock()
        {
            Mask.Display(true);
            mTimer.Enabled = true;
            mTimer.Elapsed += OnTimerElapsed;
            mMachine = PressBrake.RTMachine;
            mMachine.LockScreen();
            MessageDisplay.It.Pause();
            Keyboard.AddKeyDownHandler(Mask.Peek(), OnKeyDownPressed);
        }

        private void OnKeyDownPressed(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.W)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    Close();
                }
            }
        }

        private readonly System.Timers.Timer mTimer = new System.Timers.Timer() { Interval = 100 };
        private IRTMachine mMachine;
        /// <summary>
        /// The timer is disabled while checking and restarted only while still locked, so ticks
        /// cannot overlap.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            mTimer.Enabled = false;

            if (mMachine.IsStopPressed)
            {
                Close();
                return;
            }

            mTimer.Enabled = true;
        }

        private void Close()
        {
            Keyboard.RemoveKeyDownHandler(Mask.Peek(), OnKeyDownPressed);
            // Close can run on a timer thread, so EditSettings.It must be set for its dispatcher
            // to hide the mask.
            EditSettings.It.Dispatcher.Invoke(new Action(() =>
            {
                Mask.Display(false);
            }));

            mTimer.Elapsed -= OnTimerElapsed;
            mTimer.Enabled = false;
            mMachine.Resume();
            MessageDisplay.It.Resume();
        }
    }
}
