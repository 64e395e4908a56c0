/*
 * Edits a two-column calibration table, either pressure or crown depending on the constructor
 * flag, and saves it to PresCalib.txt or CrownCalib.txt. The file holds an ini "Header" count and
 * a "Data" section of key=value lines, ended by an EOF line. Changing the key edit writes it live
 * to the controller, and rows are matched by key, so Add/Update/Delete all act on the row whose
 * key equals the edit. For pressure calibration, or when crowning is motorized, a timer polls the
 * live feedback value, and in pressure calibration Teach can copy it into the value edit. The
 * class also serves as the ITableInfo source for its RTable.
 */
using Petrel;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace RightAngle;

class Calibration : RDialog, ITableInfo
{
	/// <summary>
	/// One table row; CompareTo orders by Key, then by Value, using the tolerant EQ comparison, and
	/// mValues.Sort relies on it.
	/// </summary>
	private class CalibTable : IComparable<CalibTable>
	{
		public double Key {get; set;}
		public double Value {get; set;}
		public int CompareTo(CalibTable? other)
		{
			if (!Key.EQ(other!.Key))
				return Key.CompareTo(other.Key);
			else if (!Value.EQ(other.Value))
				return Value.CompareTo(other.Value);
			else
				return 0;
		}
	}

	/// <summary>
	/// Set by AddOrUpdate and Delete; Done asks about saving only when it is set.
	/// </summary>
	private bool mDirty;
	/// <summary>
	/// Bound to SetIndex and exposed as OnSelected, so choosing a table row loads that row into the
	/// edits.
	/// </summary>
	private readonly Action<int> OnChanged;
	private readonly List<CalibTable> mValues = [];
	private UIElement? mFocus;
	/// <summary>
	/// Created only when ShowFeedback is true, which is also the only case in which the timer is
	/// enabled.
	/// </summary>
	private RNumericEdit mFeedback = null!;
	private RNumericEdit mPressure = null!;
	private RNumericEdit mVoltage = null!;
	private RNumericEdit? mServoSpeed;
	private readonly System.Timers.Timer mTimer = new();
	private RButton? mTeach;
	private RButton mAdd = null!;
	private RButton mDelete = null!;
	private const int BSize2 = 20;
	private const int PressureFeedback = 3512;
	private const int PressureWrite = 3792;
	private const int CrownWrite = 3796;
	private const int ServoSpeedWrite = 3804;

	private readonly bool mIsPressureCalib;
	private readonly RTable mTable;
	private readonly EMeasure mKeyUnit;
	private readonly EMeasure mValUnit;
	private readonly int mKeyDescId;
	private readonly int mValDescId;

	/// <summary>
	/// pressureCalib selects file, caption, feedback and write addresses; keyUnit and valUnit set
	/// the edits' units and the column titles.
	/// </summary>
	public Calibration(bool pressureCalib, EMeasure keyUnit, EMeasure valUnit) : base(EditSettings.It, true, false, true, false, true, double.NaN)
	{
		// Maps a unit to the text id used for the row label and column title; any other unit gets
		// the default id.
		static int GetString(EMeasure measure) => measure switch
		{
			EMeasure.LengthMicron => 2029,
			EMeasure.RotationInCnt => 643,
			EMeasure.Voltage => 518,
			_ => 1047,
		};

		mIsPressureCalib = pressureCalib;
		(mKeyUnit, mValUnit) = (keyUnit, valUnit);
		(mKeyDescId, mValDescId) = (GetString(keyUnit), GetString(valUnit));

		this.Background = RBrushes.DlgBgrd;
		this.Height = 450 + (ShowServoSpeed ? 40 : 0);
		this.Width  = 700;

		mTable = new(this) { Width = 250, Height = this.Height, Top = 45, ColumnWidth = 90, };
		this.Caption = mIsPressureCalib ? 516.X() : 517.X();

		// Must run before the file is loaded, because SetIndex and the defaults below write into
		// edits that PopulateUI creates.
		PopulateUI();

		// Start timer for reading pressure
		mTimer.Elapsed += OnElapsed;
		// The timer runs only when a feedback edit exists, since OnElapsed writes to mFeedback.
		mTimer.Enabled = ShowFeedback;
		OnChanged = SetIndex;

		var Path = RA.DataFile(this.Path);
		if (File.Exists(Path))
		{
			// Reading stops at the EOF line that Save appends.
			var linesInFile = File.ReadAllLines(Path).TakeWhile(a => a.TrimStart() != "EOF");
			var iniFile = new IniFile(linesInFile, "");
			var dic = iniFile.GetSection("Data");
			// Each Data entry becomes one row, in file order.
			foreach (var item in dic)
				mValues.Add(new CalibTable { Key = item.Key.ToDouble(), Value = item.Value.ToDouble() });
		}

		// With no rows, both edits default to 1.
		if(mValues.Count > 0)
			SetIndex(0);
		else
		{
			mVoltage.Value = 1;
			mPressure.Value = 1;
		}
		RUtils.Brake.RTBrake.Mode = EOpMode.Calibration;
	}

	public bool Dirty => mDirty;

	public string Path
	{
		get
		{
			if (PressureCalib)
				return "PresCalib.txt";
			else
				return "CrownCalib.txt";
		}
	}

	/// <summary>
	/// Column 0 is the key and any other column the value, formatted with three decimals.
	/// </summary>
	public string this[int row, int column]
	{
		get
		{
			var item = mValues[row];
			return (column == 0
				? item.Key
				: item.Value).ToS(3);
		}
	}

	public int ColumnCount => 2;
	public int Count => mValues.Count;
	public Action<int> OnSelected => OnChanged; 
	/// <summary>
	/// Returns the row whose key equals the key edit, or -1. AddOrUpdate never adds a second row
	/// with an existing key.
	/// </summary>
	public int GetIndex()
	{
		return mValues.IndexOf(a => a.Key.EQ(mVoltage!.Value));
	}

	public string[] GetTitles()
	{
		return [mKeyDescId.X(), mValDescId.X()];
	}
	public bool IsSeperateRow(int rowNo) => false;

	/// <summary>
	/// Raised by OnTextChanged when the key matches a row.
	/// </summary>
	public event Action<int>? SelectionChanged;

	// Methods
	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);
		RUtils.Brake.RTBrake.Mode = EOpMode.Program;
		// Stop timer for reading pressure
		mTimer.Stop();
		mButtonBar!.PUnwatch(Action);

		mVoltage!.ValChanged -= OnVoltageChanged;
		mPressure!.ValChanged -= OnTextChanged;
		
		if (mServoSpeed is not null)
			mServoSpeed.ValChanged -= OnServoSpeedChanged;
		
		mAdd!.PUnwatch(Apply);
		mDelete!.PUnwatch(Delete);

		mTeach?.PUnwatch(Teach);
	}

	private bool IsValidData => mVoltage!.IsWithinRange && mPressure!.IsWithinRange;

	private void OnLoaded(object sender, RoutedEventArgs e) => mFocus!.Focus();
	private void Action(object o, ERAProp prop)
	{
		// On Done with unsaved changes, Yes saves and No discards the flag; the dialog closes
		// either way.
		if (mButtonBar!.ClickedCmd == ECmd.Done)
		{
			if (Dirty)
			{
				if (PromptBox.AskYesNo(this, 453.X(), true))
					Save();
				else
					mDirty = false;
			}
			this.DialogResult = true;
		}
	}

	/// <summary>
	/// Rewrites the whole file: the old file is deleted, and a failed delete is ignored. The EOF
	/// line is appended after the ini has been disposed.
	/// </summary>
	private void Save()
	{
		var Path = MLib.GetDataFile(this.Path);
		try
		{
			File.Delete(Path);
		}
		catch { }
		IniFile ini = new(Path, "")
		{
			Section = "Header",
		};
		ini.Set("Count", mValues.Count);
		ini.Section = "Data";
		foreach (var item in mValues)
			ini.Set(item.Key.ToS(), item.Value);
		ini.Dispose();
		File.AppendAllText(Path, "EOF");
	}

	private void SetIndex(int idx)
	{
		var item = mValues[idx];
		mVoltage!.Value = item.Key;
		mPressure!.Value = item.Value;
	}

	private void PopulateUI()
	{
		ButtonBar = true;
		mButtonBar!.Top = Height - 70;
		mButtonBar.Cmds = [ECmd.Done];
		mButtonBar.IsSeparatorReq = false;
		mButtonBar.PWatch(Action);
				
		int x = 270;
		int y = 60 - 1;
		int edit_hmargin = 190;
		int edit_vsep = 40;

		// The key edit allows 0–99, or −100–99999 when the key is in rotation counts.
		double min = 0, max = 99;
		if (mKeyUnit == EMeasure.RotationInCnt)
		{
			min = -100;
			max = 99999;
		}
		
		Children.Add(
			new RLabel(mKeyDescId.X(), 180, double.NaN, null, double.NaN, TextAlignment.Right, null) { Left = x, Top = y }
		);
		mVoltage = new RNumericEdit(0, 120, mKeyUnit) { Height = 30, Min = min, Max = max, Owner = this };
		mVoltage.ValChanged += OnVoltageChanged;
		var stack = mVoltage.Decorate(mKeyUnit);
		stack.SetLeft(x + edit_hmargin).SetTop(y + 1);
		Children.Add(
			stack
		);
		mFocus ??= mVoltage;

		y += edit_vsep;
		var voltUnit = mValUnit;

		Children.Add(
			new RLabel(mValDescId.X(), 180, double.NaN, null, double.NaN, TextAlignment.Right, null) { Left = x, Top = y }
		);
		// A minimum of 0.0001 makes a zero value out of range, so IsValidData rejects it.
		mPressure = new RNumericEdit(0, 120, voltUnit) { Height = 30, Min = 0.0001, Max = 999999, Owner = this };
		stack = mPressure.Decorate(voltUnit);
		stack.SetLeft(x + edit_hmargin).SetTop(y + 1);
		Children.Add(
			stack
		);
		mPressure.ValChanged += OnTextChanged;
		y += edit_vsep;


		// --- Servo Speed row ---
		if (ShowServoSpeed)
		{
			Children.Add(
				new RLabel(519.X(), 180, double.NaN, null, double.NaN, TextAlignment.Right, null) { Left = x, Top = y }
			);

			// The servo speed is capped at the rated motor speed.
			int maxRpm = EditSettings.YAxisSettings.PressureValve.RatedMotorSpeed;
			var servoUnit = EMeasure.RotationalSpeed;
			mServoSpeed = new RNumericEdit(0, 120, servoUnit) { Height = 30, Min = 1, Max = maxRpm, Owner = this };
			stack = mServoSpeed.Decorate(servoUnit);
			stack.SetLeft(x + edit_hmargin).SetTop(y + 1);
			Children.Add(stack);

			// Write whenever value changes
			mServoSpeed.ValChanged += OnServoSpeedChanged;

			// Default 400 RPM
			mServoSpeed.Value = 400;

			y += edit_vsep;
		}

		//Feedback
		if (ShowFeedback)
		{
			Children.Add(
				new RLabel(1019.X(), 180, double.NaN, null, double.NaN, TextAlignment.Right, null) { Left = x, Top = y }
			);		
			// Pressure calibration shows feedback in the value unit, and crown calibration in the
			// key unit.
			EMeasure feedbackUnit = PressureCalib ? mValUnit : mKeyUnit;

			mFeedback = new RNumericEdit(0, 120, feedbackUnit) { Height = 30, Min = -999999, Max = 999999, Owner = this, IsEnabled = false };
			stack = mFeedback.Decorate(feedbackUnit);
			stack.SetLeft(x + edit_hmargin).SetTop(y + 1);
			Children.Add(
				stack
			);
		}
		// y advances even without the feedback row, so the buttons keep the same position.
		y += edit_vsep;


		// --- Add / Update / Delete buttons ---
		y += edit_vsep + BSize2;
		Children.Add(mAdd = new RButton(ERTag.AddEntry, 380, 36, null, 20, true, TextAlignment.Center, 5) { Left = x + 30, Top = y });
		mAdd.PWatch(Apply);
		
		y += 46;
		// Delete stays disabled until the key matches an existing row.
		Children.Add(mDelete = new RButton(ERTag.DeleteEntry, 380, 36, null, 20, true, TextAlignment.Center, 5) { Left = x + 30, Top = y, IsDisabled = true });
		mDelete.PWatch(Delete);
		y += 46;

		// Add teach button
		if (PressureCalib)
		{
			Children.Add(mTeach = new RButton(ERTag.TeachEntry, 380, 36, null, 20, true, TextAlignment.Center, 5) { Left = x + 30, Top = y });
			mTeach.PWatch(Teach);
		}
		Children.Add(mTable);
	}

	private void OnElapsed(object? o, ElapsedEventArgs e)
	{
		// Runs on a timer thread; BeginInvoke posts the display update to the UI thread without
		// waiting.
		var value = DataComm.It.ReadFloat(FeedbackAddr);
		Dispatcher.BeginInvoke(() => mFeedback.Value = value);
	}
	/// <summary>
	/// A new key is appended and the list is re-sorted, e.g. keys 1,3 plus 2 gives 1,2,3. For an
	/// existing key, only that row's value is replaced.
	/// </summary>
	private void AddOrUpdate()
	{
		if (!IsValidData)
			return;
		var idx = GetIndex();
		if (idx == -1)
		{
			mValues.Add(new CalibTable { Key = mVoltage!.Value, Value = mPressure!.Value });
			mValues.Sort();
		}
		else
		{
			var item = mValues[idx];
			item.Value = mPressure!.Value;
			mValues[idx] = item;
		}
		mDirty = true;
		mTable.InvalidateVisual();
	}
	
	private void OnServoSpeedChanged(RNumericEdit edit, double oldVal, double newVal)
	{
		// Write whenever in range
		DataComm.It.WriteFloat(ServoSpeedAddr, (float)newVal);
	}

	/// <summary>
	/// The key is written as a float to PressureWrite or CrownWrite, and then the button states are
	/// refreshed.
	/// </summary>
	private void OnVoltageChanged(RNumericEdit edit, double oldVal, double newVal)
	{
		// Write whenever in range
		DataComm.It.WriteFloat(VoltageAddr, (float)newVal);
		OnTextChanged(edit, oldVal, newVal);
	}

	/// <summary>
	/// Invalid input shows NewEntry; a valid unmatched key shows AddEntry; a matched key selects
	/// the row, shows UpdateEntry and enables Delete.
	/// </summary>
	private void OnTextChanged(RNumericEdit edit, double oldVal, double newVal)
	{
		var idx = GetIndex();
		if (!IsValidData)
		{
			mAdd!.RTag = ERTag.NewEntry;
			mDelete!.IsDisabled = true;
		}
		else if (idx == -1)
		{
			mAdd!.RTag = ERTag.AddEntry;
			mDelete!.IsDisabled = true;
		}
		else
		{
			SelectionChanged?.Invoke(idx);
			mAdd!.RTag = ERTag.UpdateEntry;
			mDelete!.IsDisabled = false;
		}
	}
	private void Apply(object o, ERAProp prop)
	{
		AddOrUpdate();
		// After adding, the key now matches a row, so this switches the button to Update.
		OnTextChanged(mVoltage, mVoltage.Value, mVoltage.Value);
	}
	/// <summary>
	/// The edits keep their values, so after removal the button goes back to Add.
	/// </summary>
	private void Delete(object o, ERAProp prop)
	{
		var idx = GetIndex();
		if (idx != -1)
		{
			mValues.RemoveAt(idx);
			mDirty = true;
			OnTextChanged(mVoltage, mVoltage.Value, mVoltage.Value);
			mTable.InvalidateVisual();
		}
	}
	/// <summary>
	/// The Teach button exists only for pressure calibration, where mFeedback is always created.
	/// </summary>
	private void Teach(object o, ERAProp prop)
	{
		mPressure.Value = mFeedback.Value;
	}

	private bool ShowFeedback => PressureCalib || EditSettings.YAxisSettings.Crowning.CrowningMode == ECrowningMode.Motorized;
	/// <summary>
	/// The servo row is shown only with servo-motor pressure control, and only for pressure
	/// calibration or hydraulic crowning.
	/// </summary>
	private bool ShowServoSpeed => EditSettings.YAxisSettings.PressureValve.PressureCtrlType == EPressureControlType.ServoMotor && 
		(PressureCalib || EditSettings.YAxisSettings.Crowning.CrowningMode == ECrowningMode.Hydraulic);
	private int FeedbackAddr => PressureCalib ? PressureFeedback : InfoAdr.Crown;
	private int VoltageAddr => PressureCalib ? PressureWrite : CrownWrite;
	private static int ServoSpeedAddr => ServoSpeedWrite; 
	private bool PressureCalib => mIsPressureCalib;
}
