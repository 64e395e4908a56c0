/*
 * Asks for a tonnage between 0.1 and the lower of the brake and jog limits, and on Done writes it
 * to the real-time brake.
 */
using System;
using System.Windows;

namespace RightAngle
{
	class TonnageDlg : RDialog
	{
		readonly RNumericEdit mEdit;

		public TonnageDlg(RDialog parent, double tonnage = double.NaN) : base(parent, false, true, true, false, true, 280, Petrel.EAppState.None)
		{
			Height                = 180;
			WindowStartupLocation = WindowStartupLocation.Manual;
			Caption               = 410.X();
			Background            = RBrushes.TextBoxBgrd;
			BorderThickness       = RBorderThickness;
			OKCancel              = true;
			// Toolbar clicks reach Action; OnClosed removes the watch.
			mToolBar.PWatch(Action);

			Children.Add(new RLabel(411.X(), 120) { Left = 10, Top = 50 });
			// NaN means start from the brake's current tonnage.
			mEdit = new RNumericEdit(tonnage.IsNaN() ? RUtils.Brake.RTBrake.Tonnage : tonnage, 120, EMeasure.Tonnage) { Height = 30, Left = 140, Top = 50, Owner = this };
			// The limit is cut to a whole number and also shown in the hint label.
			var max = (int)Math.Min(PressBrake.MaxTonnage, Parameters.MaxTonnageInJog);
			mEdit.Min = 0.1; mEdit.Max = max;
			// Focus is set in a deferred call rather than inside the constructor.
			UILib.DoAfter(0, () => mEdit.Focus());
			Children.Add(mEdit);
			var rl = new RLabel(string.Format(412.X(), max), 200, double.NaN, null, 16, TextAlignment.Left) { Left = 140, Top = 85 };
			Children.Add(rl);
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			mToolBar.PUnwatch(Action);
		}

		/// <summary>
		/// Any toolbar click closes the dialog; only Done keeps the value.
		/// </summary>
		void Action(object o, ERAProp prop)
		{
			if (prop == ERAProp.Click)
			{
				if (mToolBar.ClickedCmd == ECmd.Done)
					RUtils.Brake.RTBrake.Tonnage = mEdit.Value;
				Close();
			}
		}
	}
}
