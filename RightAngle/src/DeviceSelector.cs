using Petrel;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RightAngle;

class DeviceSelector : RDialog
{
	private static string sSelectedDevice = "";
	private readonly RTextBox mFeedback = null!;
	private readonly List<string> mDevices;
	private readonly RTextChoice mTextChoice;

	/// <summary>
	/// A nonzero timeOut sets the reader timeout and turns feedback off; 0 leaves the previous
	/// timeout and keeps feedback on.
	/// </summary>
	public DeviceSelector(string deviceName, char endChar, int timeOut = 0) : base(EditSettings.It, true, false, true, false, true, double.NaN)
	{
		// --- Caption ---
		Caption = 194.X();

		// --- Devices ---
		mDevices = KeyboardManager.EnumerateAllDevices();
		// Raw input is routed through the main window so that input from every keyboard device
		// reaches this dialog.
		KeyboardManager.HookRawHandle(RA.MainWin);
		KeyboardManager.ReceiveAll = true;
		KeyboardManager.EndChar	   = endChar;
		if (timeOut != 0)
		{
			KeyboardManager.TimeOut = timeOut;
			KeyboardManager.IsNoFeedback = true; 
		}
		else
		{
			KeyboardManager.IsNoFeedback = false;
		}
		KeyboardManager.OnDataReceived += OnDataReceived;

		// --- Dialog Properties ---
		Width = 400;
		Height = 210;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Background = RBrushes.DlgBgrd;
		double y = 50;  
		
		// --- Label and Combobox to select device ---
		Children.Add(new RLabel(306.X(), 180, double.NaN, null, double.NaN, TextAlignment.Right, null) { Left = 50, Top = y + 5});
		Children.Add(mTextChoice = new(140, 40, RBrushes.CtrlBgrd, 21, null) { Left = 240, Top = y });
		mTextChoice.DontChangeWidth = true;
		var devices = new List<string> { 428.X() } ;
		devices.AddRange(LinqExtensions.Generate(mDevices.Count)
			.Select(a => string.Format(429.X(), a + 1)));
		// Choice 0 is the "Select Device" entry, so device index i shows as choice i + 1.
		var index = mDevices.IndexOf(deviceName);
		if (index == -1)
		{
			// When deviceName is not in the list, default to "Select Device".
			mTextChoice.Selection = 0;
		}
		else
		{
			// Add 1 to index to offset the "Select Device" item.
			mTextChoice.Selection = index + 1;
		}
		// "Select Device" is the first choice
		mTextChoice.Choices = devices;
		y += 50;

		// --- Read From Feedback ---
		Children.Add(new RLabel(426.X(), 180, double.NaN, null, double.NaN, TextAlignment.Right, null) { Left = 50, Top = y });
		Children.Add(mFeedback = new(140, null, double.NaN) { Left = 240, Top = y, Height = 30, Owner = this, IsEnabled = false });
		
		// --- Done and Cancel buttons ---
		OKCancel = true;
		mToolBar.PWatch(Action);
	}

	// --- Properties ---
	public static string SelectedDevice => sSelectedDevice;

	// --- Methods ---
	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);
		KeyboardManager.OnDataReceived -= OnDataReceived;
		mToolBar.PUnwatch(Action);
		// Restores normal input routing once the dialog closes.
		KeyboardManager.ReceiveAll = false;
	}
	private void Action(object o, ERAProp prop)
	{
		if (mToolBar.ClickedCmd == ECmd.None)
			return;
		if (prop == ERAProp.MouseDown)
		{
			// The choice is stored on mouse down before the dialog result is set, so Cancel also
			// stores it.
			sSelectedDevice = mTextChoice.Selection == 0 ? "" : mDevices[mTextChoice.Selection - 1];
			DialogResult = mToolBar.ClickedCmd == ECmd.Done;
		}
	}

	private void OnDataReceived(string deviceName, string value)
	{
		// Find the device in the list and update the textchoice
		var idx = mDevices.IndexOf(deviceName);
		// Offset by 1 because the first item is "Select Device"
		if (idx != -1)
			mTextChoice.Selection = idx + 1;

		// Input from any known device selects that device; the text is shown only when it came
		// from the selected device.
		if (mTextChoice.Selection > 0 && deviceName == mDevices[mTextChoice.Selection - 1])
			mFeedback.Text = value;
		else
			mFeedback.Text = "";
	}
}
