/*
 * A modal dialog for moving press brake axes. The operator picks axes in an AxisSelector and moves
 * them in one of four ways: holding a jog button, stepping by fixed increments, using the
 * handwheel, or clicking an axis readout and typing a target into a small numeric edit box. Teach
 * mode writes the current positions of the selected axes into the BendStep when Done is pressed. A
 * 100 ms timer repaints the selector. On every sixth tick it also checks whether the machine is
 * unreferenced or the ram is tilted, and if so swaps to a reduced command set offering velocity
 * jogging. The constructor puts the brake in Manual mode, and OnClosed restores Program mode and
 * removes every handler the dialog attached.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static RightAngle.Axis;

namespace RightAngle
{
	/// <summary>
	/// Show possible axes for jogging, let the operator choose them
	/// and jog them.  Or show non-jog axes and let the operator enter
	/// positions by hand as in teaching from the control.
	/// </summary>
	[PStatic]
	class AxisJogPanel : RDialog
	{
		/// <summary>
		/// ShowDialog blocks, so this returns only after the operator closes the panel.
		/// </summary>
		public static void Run(RDialog parent, BendStep bs)
		{
			new AxisJogPanel(parent, bs).ShowDialog();
		}

		private AxisJogPanel(RDialog parent, BendStep bs) : base(parent)
		{
			// This dialog is shown full size
			Width = Math.Min(900, UILib.ScreenSize.Item1);
			Height = Math.Min(700, UILib.ScreenSize.Item2);

			Background = RBrushes.DlgBgrd;
			Caption = "Axis Adjust";

			mBrake = RUtils.Brake;
			mRTBrake = mBrake.RTBrake;
			mStep = bs;

			// Set up command buttons on the right side
			ButtonBar = true;
			// The bar is first filled with every possible command so MinWidth fits the widest set,
			// then given the set currently allowed; its width therefore stays fixed when
			// MachineRefercenceChanged swaps commands.
			mButtonBar.AvailableHeight = Height - 60;
			mButtonBar.Splits = new [] { 2 };
			mShowJogVelocity = false;
			mButtonBar.Cmds = mPossibleCmds;
			mButtonBar.MinWidth = mButtonBar.Width;
			mButtonBar.Cmds = Cmds;
			BtnBarRightGap = RMisc.RightGap;
			mButtonBar.Top = 60;

			AddUI();

			// Set up the minute timer
			mTimer = new System.Timers.Timer() { Interval = 100f	};	// Interval in milliseconds
			mTimer.Start();
			mTimer.Elapsed += OnElapsed;
			mButtonBar.PWatch(Action);
			SetMode(EOpMode.Manual);

			DataComm.It.LoadProgram += OnLoadProgram;

			// Start with a pretty low tonnage so collision will stop the brake.
			RUtils.Brake.RTBrake.Tonnage = Parameters.DefaultTonnageInJog;
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);

			SetMode(EOpMode.Program);
			DataComm.It.LoadProgram -= OnLoadProgram;
			mButtonBar.PUnwatch(Action);
			mJogCmdBar.PUnwatch(JogAction);

			mHandWheelRes.PUnwatch(OnHandWheelResChanged);
			mIncrementRes.PUnwatch(OnIncrementResChanged);
			mTinyEdit.PreviewKeyDown -= OnPreviewKeyDown;
			mAxisSelector.OnPosClick -= OnPosClick;
			mTimer.Stop();
			mTimer.Elapsed -= OnElapsed;
		}

		/// <summary>
		/// If the user clicks elswhere than the edit box, sit up and pay attention.
		/// </summary>
		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseDown(e);
			// A click anywhere else hides the edit box without moving anything.
			if (e.Source != mTinyEdit)
				CommitAndKillTinyEdit(false);
		}

		/// <summary>
		/// Does nothing if the box is hidden. Otherwise it hides the box, and only when commit is
		/// requested and the value passes OKToDefocus does it stop any running cycle and jog the
		/// axes tied to the last clicked axis to the typed value.
		/// </summary>
		private void CommitAndKillTinyEdit(bool commit = true)
		{
			if (mTinyEdit.Visibility == Visibility.Collapsed)
				return;

			Keyboard.ClearFocus();
			mTinyEdit.Visibility = Visibility.Collapsed;
			if (commit && mTinyEdit.OKToDefocus())
			{
				// Kill any points
				PressBrake.RTMachine.CycleStop();
				mRTBrake.Jog(AxisSelector.GetJogAxes(mLastClickInfo.Axis, false), mTinyEdit.Value);
				mAxisSelector.TargetDisplay = true;
			}
		}

		private void OnPreviewKeyDown(object o, KeyEventArgs e)
		{
			// Enter commits; clicking away discards.
			if (e.Key == Key.Enter)
				CommitAndKillTinyEdit();
		}

		/// <summary>
		/// When the user clicks on an axis, provide a teach edit UI to move it
		/// </summary>
		private void OnPosClick(AxisSelector.ClickInfo info)
		{
			// If the RTube can't honor the change at this time, don't show
			// the UI!
			if (!mBrake.RTBrake.CanOpModeChange || mAxisSelector.TeachMode || mJogVelocityMode)
				return;

			// Typed targets are refused while incremental or handwheel jogging is active.
			if (mIncrementMode || mAxisSelector.HandWheel)
				return;

			mLastClickInfo = info;
			mTinyEdit.Visibility = Visibility.Visible;

			// Z1 and Z2 limits are tightened so the two stay at least MinZSpacing apart; for
			// example, with Z2 at 500 and spacing 100, Z1 may be set no higher than 400.
			mTinyEdit.Min = info.Axis.HardMinPos;
			mTinyEdit.Max = info.Axis.MaxPos;
			if (info.Axis.Name == "Z1")
				mTinyEdit.Max = mBrake["Z2"].RTAxis.Position - mBrake.MinZSpacing;
			if (info.Axis.Name == "Z2")
				mTinyEdit.Min = mBrake["Z1"].RTAxis.Position + mBrake.MinZSpacing;

			mTinyEdit.Value = info.Axis.RTAxis.Position;
			mTinyEdit.Width = info.Bnd.Width;

			// The Z2 box is shifted 25 units left. The render transform applies info.Xfm and then
			// shifts by minus Left and Top, so the box lines up with the clicked readout.
			var xa = (info.Axis.Name == "Z2") ? 25 : 0;
			mTinyEdit.Left = info.Bnd.XMin - xa;
			mTinyEdit.Top = info.Bnd.YMax;

			// Round off transform to integer so display doesn't blur
			var xfm = new System.Windows.Media.Matrix();
			xfm.Translate(-info.Bnd.XMin + xa, -info.Bnd.YMax);
			mTinyEdit.RenderTransform = new System.Windows.Media.MatrixTransform(info.Xfm * xfm);
			mTinyEdit.Focus();
		}

		private void SetMode(EOpMode mode)
		{
			// The toast is visible only while the mode assignment runs.
			Toast.Show("Waiting for machine to stop...");
			mRTBrake.Mode = mode;
			Toast.Kill();
		}

		private void OnLoadProgram()
		{
			// Loading a program while this panel is open abandons the bend step being run.
			mRTBrake.AbortCurrentBendStep();
		}

		private void AddUI()
		{
			// First get the RNumericEdit for tinyedit mode
			Children.Add(mTinyEdit);
			mTinyEdit.PreviewKeyDown += OnPreviewKeyDown;
			mTinyEdit.Owner = this;
			// Both rotary switches share one location, so only one is ever made visible.
			mTinyEdit.SetValue(Panel.ZIndexProperty, 2);	// Make it sit on top of displays

			mAxisSelector = new AxisSelector();
			mAxisSelector.OnPosClick += OnPosClick;
			Children.Add(mAxisSelector);
			mAxisSelector.Width = Width - mButtonBar.Width - BtnBarRightGap;
			mAxisSelector.Height = Height;

			if (mBrake.ExtraAxes.Any())
				mAxisSelector.Extra.AddRange(mBrake.ExtraAxes);

			// Add cmd bar for jogging
			mJogCmdBar = new RToolbar(230, 60, 55, false)
			{
				Left = 115,
				HightlightSelected = true,
			};
			Children.Add(mJogCmdBar);
			mJogCmdBar.SetButtons(ECmd.KBigMinus, ECmd.KMinus, ECmd.KPlus, ECmd.KBigPlus);
			mJogCmdBar.Top = Height - 65;
			mJogCmdBar.PWatch(JogAction);

			mHandWheelRes = new RotarySwitch(-1, new string[] { "1x", "10x", "100x" })
			{
				Top = 450,
				Left = 18,
			};
			Children.Add(mHandWheelRes);

			mIncrementRes = new RotarySwitch(-1, new string[] { "50 μm", "100 μm", "1000 μm" })
			{
				Top = 450,
				Left = 18,
			};
			Children.Add(mIncrementRes);

			// The switches start at the resolutions left in the static fields. Increment delta
			// Fifty, or any value other than Hundered or Thousand, maps to position 0.
			switch (sHWDelta)
			{
				case EHWDelta.One:
					mHandWheelRes.Selection = 0;
					break;
				case EHWDelta.Ten:
					mHandWheelRes.Selection = 1;
					break;
				case EHWDelta.Hundered:
					mHandWheelRes.Selection = 2;
					break;
			}
			var index = 0;
			if (sIncrementDelta == EHWDelta.Hundered)
				index = 1;
			else if (sIncrementDelta == EHWDelta.Thousand)
				index = 2;
			mIncrementRes.Selection = index;

			// The handlers run once before being watched so the brake's handwheel resolution
			// matches the restored selection.
			OnHandWheelResChanged(mHandWheelRes, ERAProp.Selection);
			OnIncrementResChanged(mIncrementRes, ERAProp.Selection);

			mHandWheelRes.PWatch(OnHandWheelResChanged);
			mIncrementRes.PWatch(OnIncrementResChanged);

			mHandWheelRes.Visibility = Visibility.Hidden;
			mIncrementRes.Visibility = Visibility.Hidden;
		}

		private void Action(object o, ERAProp p)
		{
			Action(mButtonBar.ClickedCmd);
		}

		private readonly ECmd[] mPossibleCmds = new ECmd[] 
		{
			ECmd.Teach,
			ECmd.JogVelocity,
			ECmd.Increment,
			ECmd.HandWheel, 
			ECmd.Tonnage, 
			ECmd.Done
		};

		private readonly RNumericEdit mTinyEdit = new RNumericEdit(double.NaN, 80, EMeasure.Length)
		{
			Visibility = Visibility.Collapsed,
		};

		/// <summary>
		/// Handwheel, Increment and Teach are mutually exclusive: each first calls Action for any
		/// other active mode, which toggles that mode off, before toggling itself.
		/// </summary>
		private void Action(ECmd cmd)
		{
			switch (cmd)
			{
      			case ECmd.Done:
					// Teach positions are stored only when the operator leaves with Done.
					if (mAxisSelector.TeachMode)
					{
						RecordStep();
						mAxisSelector.TeachMode = false;
					}

					if (mAxisSelector.HandWheel)
						mAxisSelector.ClearAxis();

					Close();
					break;

				case ECmd.HandWheel:
					if (mIncrementMode)
						Action(ECmd.Increment);

					if (mAxisSelector.TeachMode)
						Action(ECmd.Teach);

					if (!mAxisSelector.HandWheel)
					{
						mButtonBar.SetModal(ECmd.HandWheel);
						mJogCmdBar.Visibility = Visibility.Collapsed;
						mHandWheelRes.Visibility = Visibility.Visible;
						mIncrementRes.Visibility = Visibility.Hidden;
					}
					else
					{
						mJogCmdBar.Visibility = Visibility.Visible;
						mHandWheelRes.Visibility = Visibility.Collapsed;
						mIncrementRes.Visibility = Visibility.Hidden;
						mButtonBar.ClearModal(ECmd.HandWheel);
					}
					mAxisSelector.ClearAxis();
					mAxisSelector.HandWheel = !mAxisSelector.HandWheel;
					break;

				case ECmd.Increment:
					if (mAxisSelector.HandWheel)
						Action(ECmd.HandWheel);

					if (mAxisSelector.TeachMode)
						Action(ECmd.Teach);

					if (mIncrementMode)
					{
						mButtonBar.ClearModal(ECmd.Increment);
						mIncrementRes.Visibility = Visibility.Hidden;
						mJogCmdBar.Visibility = Visibility.Visible;
						mHandWheelRes.Visibility = Visibility.Hidden;
					}
					else
					{
						mButtonBar.SetModal(ECmd.Increment);
						mIncrementRes.Visibility = Visibility.Visible;
						mJogCmdBar.Visibility = Visibility.Visible;
						mHandWheelRes.Visibility = Visibility.Hidden;
					}
					mIncrementMode = !mIncrementMode;
					break;

				case ECmd.JogVelocity:
					// Entering velocity jogging sets JogVelocity and then JogBeforeHome; leaving
					// sets Manual twice.
					mJogVelocityMode = !mJogVelocityMode;
					SetMode(mJogVelocityMode ? EOpMode.JogVelocity : EOpMode.Manual);
					EOpMode mode = EOpMode.Manual;
					if (mJogVelocityMode)
					{
						mode = EOpMode.JogBeforeHome;
						mButtonBar.SetModal(ECmd.JogVelocity);
					}
					else
					{
						mButtonBar.ClearModal(ECmd.JogVelocity);
					}
					mAxisSelector.JogVelocityMode = mJogVelocityMode;
					SetMode(mode);
					mAxisSelector.ClearAxis();
					break;

				case ECmd.Tonnage:
					mAxisSelector.ClearAxis();
					// The tonnage dialog opens at the Tonnage button's location.
					var pt = mButtonBar.GetDlgLoc(ECmd.Tonnage);
					new TonnageDlg(this).ShowDialog2(pt, true);
					break;

				case ECmd.Teach:
					if (mAxisSelector.HandWheel)
						Action(ECmd.HandWheel);

					if (mIncrementMode)
						Action(ECmd.Increment);

					mAxisSelector.TeachMode = !mAxisSelector.TeachMode;
					if (mAxisSelector.TeachMode)
						mButtonBar.SetModal(ECmd.Teach);
					else
						mButtonBar.ClearModal(ECmd.Teach);
					break;
			}
		}

		/// <summary>
		/// Only axes currently selected in JogMain are written; other step values are left as they
		/// were.
		/// </summary>
		private void RecordStep()
		{
			if (mAxisSelector.JogMain.Contains(mBrake.Z1))
				mStep.Z1 = mBrake.Z1.RTAxis.Position - mBrake.NCXCenter;

			if (mAxisSelector.JogMain.Contains(mBrake.Z2))
				mStep.Z2 = mBrake.Z2.RTAxis.Position - mBrake.NCXCenter;

			if (mAxisSelector.JogMain.Contains(mBrake.X1))
			{
				mStep.X1 = mBrake.X1.RTAxis.Position;
				// With XTogether, X2 copies X1, but if X2 is also selected the next block
				// overwrites it with its own position. R1 and R2 follow the same order.
				if (mBrake.XTogether)
					mStep.X2 = mStep.X1;
			}

			if (mAxisSelector.JogMain.Contains(mBrake.X2))
				mStep.X2 = mBrake.X2.RTAxis.Position;

			if (mAxisSelector.JogMain.Contains(mBrake.R1))
			{
				mStep.R1 = mBrake.R1.RTAxis.Position;
				if (mBrake.RTogether)
					mStep.R2 = mStep.R1;
			}

			if (mAxisSelector.JogMain.Contains(mBrake.R2))
				mStep.R2 = mBrake.R2.RTAxis.Position;

			if (mAxisSelector.JogMain.Contains(mBrake.Y1))
			{
				var pos = mBrake.Y1.RTAxis.Position;
				// If only one Y axis is selected, both targets take its position; if both are
				// selected, each keeps its own. Any Y selection sets DirectY.
				if (!mAxisSelector.JogMain.Contains(mBrake.Y2))
					mStep.Y2Target = pos;
				mStep.Y1Target = pos;
				mStep.DirectY = true;
			}

			if (mAxisSelector.JogMain.Contains(mBrake.Y2))
			{
				var pos = mBrake.Y2.RTAxis.Position;
				if (!mAxisSelector.JogMain.Contains(mBrake.Y1))
					mStep.Y1Target = pos;
				mStep.Y2Target = pos;
				mStep.DirectY = true;
			}
		}

      		private void OnHandWheelResChanged(object o, ERAProp p)
		{
			// Selections outside 0 to 2 leave the previous delta in place, and that delta is still
			// sent to the brake.
			switch (mHandWheelRes.Selection)
			{
				case 0:
					sHWDelta = EHWDelta.One;
					break;
				case 1:
					sHWDelta = EHWDelta.Ten;
					break;
				case 2:
					sHWDelta = EHWDelta.Hundered;
					break;
			}
			mRTBrake.HWResolution = sHWDelta;
		}

		private void OnIncrementResChanged(object o, ERAProp p)
		{
			// Fifty is the default, so selection 0 or any unlisted value gives 50 μm.
			sIncrementDelta = EHWDelta.Fifty;
			switch (mIncrementRes.Selection)
			{
				case 1:
					sIncrementDelta = EHWDelta.Hundered;
					break;
				case 2:
					sIncrementDelta = EHWDelta.Thousand;
					break;
			}
		}

		private void JogAction(object o, ERAProp p)
		{
			// Jog buttons are ignored in teach mode.
			if (mAxisSelector.TeachMode)
				return;
			var axes = mAxisSelector.GetSelectedJogAxes();
			if (p == ERAProp.MouseDown)
			{
				mAxisSelector.TargetDisplay = false;
				// An unrecognised button falls back to BigMinus.
				var jogFunc = EJogFunc.BigMinus;
				switch (mJogCmdBar.ClickedCmd)
				{
					case ECmd.KBigMinus:
						jogFunc = EJogFunc.BigMinus;
						break;
					case ECmd.KMinus:
						jogFunc = EJogFunc.Minus;
						break;
					case ECmd.KPlus:
						jogFunc = EJogFunc.Plus;
						break;
					case ECmd.KBigPlus:
						jogFunc = EJogFunc.BigPlus;
						break;
				}
				// Increment mode makes one fixed step per press. Otherwise the jog runs from
				// MouseDown until MouseUp sends Stop.
				if (mIncrementMode)
				{
					mRTBrake.IncrementalJog(axes, jogFunc, sIncrementDelta);
					mAxisSelector.TargetDisplay = true;
				} else
					mRTBrake.Jog(axes, jogFunc);
			}
			if (p == ERAProp.MouseUp)
			{
				if (!mIncrementMode)
					mRTBrake.Jog(axes, EJogFunc.Stop);
			}
		}

		/// <summary>
		/// Turns off each active mode through its own toggle, so button highlights and switch
		/// visibility are reset, then rebuilds the command list for the new reference state.
		/// </summary>
		private void MachineRefercenceChanged()
		{
			if (mIncrementMode)
				Action(ECmd.Increment);

			if (mAxisSelector.HandWheel)
				Action(ECmd.HandWheel);

			if (mAxisSelector.TeachMode)
				Action(ECmd.Teach);

			if (mJogVelocityMode)
				Action(ECmd.JogVelocity);

			mAxisSelector.ClearAxis();
			mButtonBar.Cmds = Cmds;
		}

			/// <summary>
			/// Static, so the chosen resolutions carry over to the next time the panel is opened.
			/// </summary>
			[PStatic]
			static EHWDelta sHWDelta = EHWDelta.Ten;

			[PStatic]
			static EHWDelta sIncrementDelta = EHWDelta.Fifty;

		private void OnElapsed(Object o, System.Timers.ElapsedEventArgs e)
		{
			// Dispatcher.Invoke blocks, so a tick arriving before the previous one finishes would
			// overlap; this flag makes it return at once.
			if (mInTimer)
				return;
			mInTimer = true;
			try
			{
				var prevJogVel = mShowJogVelocity;
				// The count runs from 0 to 5, so the reference check happens on every sixth tick,
				// about every 600 ms; between checks prevJogVel equals the current value and
				// nothing changes.
				if (mTimerCount >= 5)
				{
					prevJogVel = !mRTBrake.IsMachineReferenced || mRTBrake.IsRamTilted;
					mTimerCount = 0;
				}
				else
					mTimerCount++;
				Dispatcher.Invoke(() =>
				{
					mAxisSelector.InvalidateVisual();
					if (mShowJogVelocity != prevJogVel)
					{
						mShowJogVelocity = prevJogVel;
						MachineRefercenceChanged();
					}
				});
			}
			finally
			{
				mInTimer = false;
			}
		}

		/// <summary>
		/// The slots stay fixed so each command keeps its place on the bar. Teach appears only when
		/// a step exists and its program is unlocked, and HandWheel only when the parameter enables
		/// it.
		/// </summary>
		private ECmd[] Cmds
		{
			get
			{
				if (mShowJogVelocity)
					return new ECmd[] { ECmd.None, ECmd.JogVelocity, ECmd.None, ECmd.None, ECmd.None, ECmd.Tonnage, ECmd.Done };
				var res = new ECmd[] {
					ECmd.None,
					ECmd.None,
					ECmd.Increment,
					ECmd.None,
					ECmd.None,
					ECmd.Tonnage,
					ECmd.Done
				};
				res[0] = (mStep != null && !mStep.Pgm.IsLocked) ? ECmd.Teach : ECmd.None;
				res[3] = Parameters.IsHandwheelEnabled ? ECmd.HandWheel : ECmd.None;
				return res;
			}
		}

		readonly System.Timers.Timer mTimer;
		int mTimerCount;
		bool mInTimer;

		readonly BendStep mStep;
		AxisSelector mAxisSelector;
		readonly PressBrake mBrake;
		readonly IRTBrake mRTBrake;
		RToolbar mJogCmdBar;
		RotarySwitch? mHandWheelRes;
		RotarySwitch? mIncrementRes;
		bool mIncrementMode;
		/// <summary>
		/// True while the machine is unreferenced or the ram is tilted; it selects the reduced
		/// command set.
		/// </summary>
		bool mShowJogVelocity;
		bool mJogVelocityMode;
		/// <summary>
		/// Set by OnPosClick and read when the typed value is committed.
		/// </summary>
		AxisSelector.ClickInfo mLastClickInfo;
	}
}
