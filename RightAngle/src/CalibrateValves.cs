/*
 * Runs a dialog that starts Y1 or Y2 valve calibration on the controller and shows the four LVDT
 * min/max voltages it reports. A button click writes 1 (Y1) or 2 (Y2) to the calibration-mode
 * byte. A 100 ms timer then polls the "calibrating" status bit and disables both buttons while it
 * is set. When the bit rises, the timer clears the mode byte and shows a toast, and it removes the
 * toast when the bit falls. The brake is put in Calibration mode on construction. Closing restores
 * Program mode and clears the mode byte.
 */
using Petrel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;

namespace RightAngle;

class CalibrateValves : RDialog
{
	private static bool IsCalibrating => DataComm.It.ReadStatus(CalibratingFeedback, CalibratingFeedbackPos);

	/// <summary>
	/// Row labels for mInfo; their order must match the addrs array in OnTimerElapsed, which fills
	/// the values in the same order.
	/// </summary>
	private readonly string[] mKeys = ["Y1 LVDT Min", "Y1 LVDT Max", "Y2 LVDT Min", "Y2 LVDT Max"];
	private const int CalibModeAddr = 3716, CalibratingFeedback = 3319, CalibratingFeedbackPos = 6;
	private readonly RButton mCalibrateY1, mCalibrateY2;
	private readonly RKVPair mInfo;
	/// <summary>
	/// mLastCalibrating keeps the previous tick's status so rising and falling edges can be
	/// detected; mInTimer drops a tick if the previous one is still running on another pool thread.
	/// </summary>
	private bool mLastCalibrating, mInTimer;
	private readonly System.Timers.Timer mTimer = new() { Interval = 100 };
	private readonly IRTBrake mBrake;

	public CalibrateValves():base(EditSettings.It, false, false, true, false, true, double.NaN)
	{
		Width = 480;
		this.Caption = 537.X();
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Background = RBrushes.DlgBgrd;
		BorderThickness = RBorderThickness;

		mBrake = RUtils.Brake.RTBrake;
		mBrake.Mode = EOpMode.Calibration;

		var y = 60;
		var x = 30;
		var width = 250;
		mCalibrateY1 = MakeButton(ERTag.CalibrateY1Valve, x, y, width);
		mCalibrateY1.PWatch(OnButtonClicked);
		y += 50;
		mCalibrateY2 = MakeButton(ERTag.CalibrateY2Valve, x, y, width);
		mCalibrateY2.PWatch(OnButtonClicked);
		Height = y + 130;

		OK = true;
		mToolBar.PWatch(Action);
		mInfo = new RKVPair(mKeys.Select(a => new KeyValuePair<string, string>(a, "")).ToArray(),
			140, double.NaN, null, null, 13, 15, RBrushes.ToolbarText, RBrushes.HighlightValueText, 2)
		{
			Left = 310,
			Top = 60,
		};
		Children.Add(mInfo);
		mTimer.Elapsed += OnTimerElapsed;
		mTimer.Enabled = true;
	}

	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);
		mTimer.Elapsed -= OnTimerElapsed;
		mTimer.Enabled = false;

		mBrake.Mode = EOpMode.Program;
		ResetCalibMode();

		mToolBar.PUnwatch(Action);
		mCalibrateY1.PUnwatch(OnButtonClicked);
		mCalibrateY2.PUnwatch(OnButtonClicked);
		Toast.Kill();
	}

	// Methods
	private void Action(object o, ERAProp prop)
	{
		// Ignores anything but clicks, and refuses to close while the controller still reports
		// calibration in progress.
		if (prop != ERAProp.Click || IsCalibrating)
			return;

		// The timer is stopped before DialogResult closes the window; only Done gives a true
		// result.
		mTimer.Enabled = false;
		DialogResult = mToolBar.ClickedCmd == ECmd.Done;
	}
	private RButton MakeButton(ERTag tag, int x, int y, int width)
	{
		RButton button = new(tag, width) { Left = x, Top = y };
		this.Children.Add(button);
		return button;
	}

	private void OnButtonClicked(object sender, ERAProp prop)
	{
		DataComm.It.WriteByte(CalibModeAddr, (byte)(sender == mCalibrateY1 ? 1 : 2));
	}
	private void OnTimerElapsed(object? sender, ElapsedEventArgs e)
	{
		if (mInTimer)
			return;
		mInTimer = true;
		// The status bit is read on the timer thread; Dispatcher.Invoke runs the UI part
		// synchronously, so mLastCalibrating is updated only after the edge checks have used the
		// old value.
		var calibrating = IsCalibrating;
		int[] addrs = [Diagnostic.Y1MinLVDTVoltageFeedback, Diagnostic.Y1MaxLVDTVoltageFeedback, Diagnostic.Y2MinLVDTVoltageFeedback, Diagnostic.Y2MaxLVDTVoltageFeedback];
		Dispatcher.Invoke(() =>
		{
			mCalibrateY1.IsDisabled = mCalibrateY2.IsDisabled = calibrating;
			// Rising edge: the controller has taken the request, so the mode byte goes back to 0.
			if (calibrating && !mLastCalibrating)
			{
				ResetCalibMode();
				Toast.Show(705.X());
			}
			if (mLastCalibrating && !calibrating)
				Toast.Kill();

			// Raw readings are divided by 1000 to give volts, e.g. 4250 becomes 4.25 V.
			mInfo.Values = addrs.Select(addr => (DataComm.It.ReadShort(addr) / 1000.0)
				.ToSWithUnit(decimals: -1, measure: EMeasure.Voltage)).ToArray();

		});
		mLastCalibrating = calibrating;
		mInTimer = false;
	}

	private static void ResetCalibMode() => DataComm.It.WriteByte(CalibModeAddr, 0);
}
