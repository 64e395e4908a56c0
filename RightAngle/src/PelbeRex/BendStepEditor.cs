/*
 * Builds an editing panel for one BendStep from numeric edits, checkboxes and choice lists laid
 * out in 35-pixel rows. Values are read through BendSheet.GetVal and written through
 * BendSheet.SetVal, and each write raises OnValChanged. Setting Step or calling RefreshUI rebuilds
 * every control in MakeEdits, which also unhooks the previous property watchers. A numeric edit is
 * committed when it loses focus, through CommitEdit, OnValueChanged and SetDoubleVal. Those steps
 * copy the value to a slave edit, recompute any partner's limits and may rebuild the panel again.
 * The static Validate overloads check steps against the same limits without any UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WPF = System.Windows.Controls;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using Flux.API;

namespace PelbeRex
{
	[PStatic]
	class BendStepEditor : RControl
	{
		public BendStepEditor(double width, double height, RDialog owner = null, bool edit3d = false)
		{
			Content = UI.MakeScrollViewer(mEditPanel, PanningMode.Both);
			mEdit3D = edit3d;
			Loaded += OnLoaded;
			mOwner = owner;
			Width = width;
			Height = height;
			mEditPanel.Width = width;
			mEditPanel.Height = height;
			mEditPanel.HorizontalAlignment = HorizontalAlignment.Center;
			mEditPanel.VerticalAlignment = VerticalAlignment.Top;
			Name = ERNames.BendStepEditor.ToString();
		}

		/// <summary>
		/// Assigning a step rebuilds the whole panel and resets the part position to 1.
		/// </summary>
		public BendStep Step { get { return mStep; } set { mStep = value; RefreshUI(); } }
		/// <summary>
		/// The properties that the static Validate checks, in this order, for every step.
		/// </summary>
		public static readonly BendSheet.E[] Captions = { BendSheet.E.Angle, BendSheet.E.Length, BendSheet.E.Radius, BendSheet.E.StepCount, 
			BendSheet.E.X1, BendSheet.E.X2, BendSheet.E.Y1, BendSheet.E.Y2, BendSheet.E.Z1, BendSheet.E.Z2, BendSheet.E.Retract, BendSheet.E.Y, BendSheet.E.Z,
			BendSheet.E.Ram1, BendSheet.E.Ram2, BendSheet.E.Ram, BendSheet.E.Position, BendSheet.E.Repeat };

		private BendStep mStep;
		/// <summary>
		/// Static, so the last focused caption is shared across editors, and FocusEdit reopens on
		/// that field in the next editor built.
		/// </summary>
		static BendSheet.E sCaption = BendSheet.E.Angle;
		[PStatic]
		internal static bool sDirectX = false, sDirectXShiftedToSettings = false;

		/// <summary>
		/// Deferred with a zero delay, so focus is set after the current UI work has run.
		/// </summary>
		public void BringToFocus() => UILib.DoAfter(0, FocusEdit);
		public void Commit() => CommitEdit(FocusedEdit);
		/// <summary>
		/// Maps a master edit to the edit that receives a copy of its value. An entry exists only
		/// when the master was already on the panel when the slave was made.
		/// </summary>
		private readonly Dictionary<RNumericEdit, RNumericEdit> mSlaves = new Dictionary<RNumericEdit, RNumericEdit>();
		/// <summary>
		/// Maps an edited caption to the caption whose Min and Max are recomputed after each
		/// change, for example Ram1 to Ram2.
		/// </summary>
		private readonly Dictionary<BendSheet.E, BendSheet.E> mDynamicLimits = new Dictionary<BendSheet.E, BendSheet.E>();
		private readonly Dictionary<RCheckbox, RCheckbox> mCheckBoxSlaves = new Dictionary<RCheckbox, RCheckbox>();
		/// <summary>
		/// Keeps every watched control with its handler so RemoveEventHandlers can unwatch them all
		/// before a rebuild.
		/// </summary>
		private readonly List<KeyValuePair<INotifyRAPropChanged, RAPropChangedHandler>> mHandlers = new List<KeyValuePair<INotifyRAPropChanged, RAPropChangedHandler>>();
		private readonly RDialog mOwner;
		private readonly RCanvas mEditPanel = new RCanvas();
		private readonly bool mEdit3D;
		private readonly PressBrake mBrake = RUtils.Brake;
		private RBGSurfView mBGSurfView;
		/// <summary>
		/// Part position: 0 and 2 shift the displayed Position by half the Length, and 1 shows the
		/// stored value unchanged.
		/// </summary>
		private int mPartPos = 1;

		private void FocusEdit()
		{
			// Prefers the enabled text box for the remembered caption, and otherwise takes the
			// first text box on the panel.
			Keyboard.Focus(mEditPanel.Children.OfType<RTextBox>().FirstOrDefault(a => sCaption == (BendSheet.E)a.Tag && a.IsEnabled) ?? mEditPanel.Children.OfType<RTextBox>().FirstOrDefault());
		}

		private (double, double) GetLimits(BendSheet.E caption)
		{
			// Hacky - look for limits which exist in BendSheet.
			var limits = BendSheet.GetLimits(caption, mStep);
			// For part position 0 the range widens by the full Length on both sides; for 2 it
			// narrows by the Length. With limits 0..1000 and Length 100, position 0 gives
			// -100..1100.
			if (caption == BendSheet.E.Position)
			{
				var length = GetDoubleVal(BendSheet.E.Length);
				limits             = mPartPos == 0 ? (limits.min - length, limits.max + length) :
									 mPartPos == 2 ? (limits.min + length, limits.max - length) : limits;
			}
			return limits;
		}

		internal double GetDoubleVal(BendSheet.E caption)
		{
			double val = (double)BendSheet.GetVal(caption, mStep);
			// Converts the stored Position to the displayed one. With stored 500 and Length 100,
			// part position 0 shows 450 and part position 2 shows 550.
			if (caption == BendSheet.E.Position)
				val = mPartPos == 0 ? val - GetDoubleVal(BendSheet.E.Length) / 2 :
					  mPartPos == 2 ? val + GetDoubleVal(BendSheet.E.Length) / 2 : val;
			return val;
		}

		private void SetDoubleVal(BendSheet.E caption, double val)
		{
			var tempVal = val;
			// Reverses the shift applied in GetDoubleVal, so a displayed 450 at part position 0
			// with Length 100 is stored as 500.
			if (caption == BendSheet.E.Position)
				tempVal = mPartPos == 0 ? val + GetDoubleVal(BendSheet.E.Length) / 2 :
						  mPartPos == 2 ? val - GetDoubleVal(BendSheet.E.Length) / 2 : val;
			Graph();
			SetValue(caption, mStep, tempVal);

			// When exactly one of the old Ram1 value and the new Ram2 value is NaN, Ram1 takes the
			// new value and the panel is rebuilt. For example, Ram1 = 10 with Ram2 set to NaN
			// makes Ram1 NaN. The recursive call does not come back here because its caption is
			// Ram1.
			if (caption == BendSheet.E.Ram2)	// keep both rams off/on
			{
				if (BendSheet.GetVal(BendSheet.E.Ram1, mStep) is double oldVal && (oldVal.IsNaN() ^ val.IsNaN()))
				{
					SetDoubleVal(BendSheet.E.Ram1, val);
					RefreshUI();
				}
			}

			void Graph()
			{
				// Only properties that the bend-surface view draws cause it to repaint.
				if (mBGSurfView != null && caption is BendSheet.E.NBGSurface1 or BendSheet.E.NBGSurface2 or BendSheet.E.Angle
					or BendSheet.E.Length or BendSheet.E.StepCount or BendSheet.E.Radius or BendSheet.E.DirectY
					or BendSheet.E.FlangeHeight)
					mBGSurfView.InvalidateVisual();
			}
		}

		private void SetValue(BendSheet.E caption, BendStep step, object value)
		{
			BendSheet.SetVal(caption, step, value);
			OnValChanged?.Invoke(caption, value);
		}

		public event Action<BendSheet.E, object> OnValChanged;

		private void OnGotFocus(object sender, RoutedEventArgs e)
		{
			// Remembers the caption so FocusEdit can restore it later.
			if ((sender as RNumericEdit) is { Tag: not null } a)    // store for next time
				sCaption = (BendSheet.E)a.Tag;
		}

		private void OnLostFocus(object sender, RoutedEventArgs e)
		{
			// Edits that a rebuild has already removed from the panel are ignored.
			if (sender is RNumericEdit a && mEditPanel.Children.Contains(a))
			{
				// An edit that may not lose focus keeps its value. Only Length and FlangeHeight
				// are pulled back into range, by clamping to Min and Max.
				if (a.OKToDefocus())
					CommitEdit(a);
				else if (!a.IsWithinRange && a.Tag is BendSheet.E.Length or BendSheet.E.FlangeHeight)	// Correct for the good
					a.Value = a.Value.Clamp(a.Min, a.Max);
			}
		}

		private void CommitEdit(RNumericEdit edit)
		{
			// These captions change other displayed values or limits, so a real change to one of
			// them triggers a rebuild.
			bool ShouldRefreshUI(BendSheet.E tag) => tag switch
			{
				BendSheet.E.Length or BendSheet.E.Position or BendSheet.E.Angle or BendSheet.E.FlangeHeight => true,
				_																						   => false,
			};

			if (edit?.Tag == null) return;
			BendSheet.E tag = (BendSheet.E)edit.Tag;
			// The old value is read before OnValueChanged writes the new one, so the comparison
			// below sees the real change. MakeEdits is used rather than RefreshUI, so the part
			// position is kept.
			double oldValue = GetDoubleVal(tag), newValue = edit.Value;
			OnValueChanged(edit, oldValue, newValue);

			if (!oldValue.EQ(newValue) && ShouldRefreshUI(tag))
				MakeEdits();	// just refresh values
		}

		void OnLoaded(object _, RoutedEventArgs __)
		{
			FocusEdit();
			Loaded -= OnLoaded;		// only once - if we install a bend the tool gets displaced (sending onLoaded) for reasons unknown
		}

		static bool IsYesNo(BendSheet.E prop) => prop is BendSheet.E.ParallelRetract;

		/// <summary>
		/// Rebuilds every control from the current step. x counts rows, each 35 pixels high;
		/// xspaced is the column index for the second edit of a pair.
		/// </summary>
		private void MakeEdits()
		{
			mEditPanel.Children.Clear();
			mSlaves.Clear();
			RemoveEventHandlers();
			var x = 0.0;
			var xspaced = 1.0;
			// With unit labels shown, paired edits stack in column 0 on separate rows instead of
			// sitting side by side in column 1, 130 pixels to the right.
			if (UILib.DisplayAllUnits)
				xspaced = 0;
			// Angle mode shows one angle edit. DirectY mode shows Ram1 and Ram2 instead, each
			// limiting the other.
			if (!mStep.DirectY)
				MakeNumeric(BendSheet.E.Angle, row: x, enable: !mEdit3D, altStringId: 44);
			else
			{
				MakeNumeric(BendSheet.E.Ram1, dynamicLimit: BendSheet.E.Ram2);
				if (UILib.DisplayAllUnits)
					x++;
				MakeNumeric(BendSheet.E.Ram2, x, xspaced, master: BendSheet.E.Ram1, dynamicLimit: BendSheet.E.Ram1);
			}
			if (!mEdit3D)
			{
				// The DirectY checkbox sits on the row below the angle or ram edits and uses 1.85
				// rows of height.
				var cb = new RCheckbox(111.X(), height: 25) { Left = 10, Top = 34 * (x + 1) };
				mEditPanel.Children.Add(cb);
				cb.Checked = mStep.DirectY;
				AddRAEventHandler(cb, OnDirectYChanged);
				cb.WhiteTick = true;
				cb.IsEnabled = !mStep.Pgm.IsLocked;
				x += 1.85;		// have to make space for checkbox
			}
			else
				x ++;
			MakeNumeric(BendSheet.E.Length, x, enable: !mEdit3D, altStringId: 112);
			++x;
			if (!mEdit3D)
				MakeNumeric(BendSheet.E.Position, x++, altStringId: 113);
			// Step count is fixed when DirectY is on, because OnDirectYChanged forces BumpSteps to
			// 1.
			MakeNumeric(BendSheet.E.StepCount, x, enable: !mEdit3D && !mStep.DirectY, altStringId: 45);
			if (UILib.DisplayAllUnits)
				x++;
			// Radius is editable only for a multi-step bump bend outside 3D mode.
			var demoteRadius = !mStep.DirectY && mStep.BumpSteps > 1 && !mEdit3D;
			MakeNumeric(BendSheet.E.Radius, x, xspaced, enable:demoteRadius, altStringId: 87);
			x ++;
			if (!mEdit3D)
			{
				MakeNumeric(BendSheet.E.Repeat, x, altStringId: 114);
				x ++;
			}
			x += 0.5;
			if (!mEdit3D)
			{
				MakeNumeric(BendSheet.E.FlangeHeight, x, altStringId: 115);
				++x;
				// The X-together brake setting chooses between one backgauge surface choice and a
				// pair of choices.
				if (mBrake.XTogether)
					MakeChoicebox(BendSheet.E.NBGSurface1, x, stringID: 674);
				else
				{
					MakeChoicebox(BendSheet.E.NBGSurface1, x);
					if (UILib.DisplayAllUnits)
						x += 1.3;
					MakeChoicebox(BendSheet.E.NBGSurface2, x, xspaced);
				}
				x += 1.3;
			}

			if (mBrake.XTogether)
				MakeNumeric(BendSheet.E.Y, x);
			else
			{
				MakeNumeric(BendSheet.E.Y1, x);
				if (UILib.DisplayAllUnits)
					x++;
				MakeNumeric(BendSheet.E.Y2, x, xspaced);
			}
			x ++;
			// X1 is created before X2 exists, so only X2 registers as a slave: edits to X1 are
			// copied to X2, but not the other way round.
			MakeNumeric(BendSheet.E.X1, x, master: BendSheet.E.X2);
			if (UILib.DisplayAllUnits)
				x ++;
			MakeNumeric(BendSheet.E.X2, x, xspaced, master: BendSheet.E.X1);
			x ++;
			if (mBrake.RTogether)
				MakeNumeric(BendSheet.E.Z, x);
			else
			{
				MakeNumeric(BendSheet.E.Z1, x);
				if (UILib.DisplayAllUnits)
					x++;
				MakeNumeric(BendSheet.E.Z2, x, xspaced);
			}
			x++;
			MakeNumeric(BendSheet.E.Retract, x++, altStringId: 117);
			MakeCheckBox(BendSheet.E.ParallelRetract, BendSheet.E.ParallelRetract.X(), x++);

			if (!mEdit3D)
			{
				// The surface view takes four rows, and SetDoubleVal uses it to repaint.
				mEditPanel.Children.Add(mBGSurfView = new RBGSurfView(mStep, 450, 100) { Top = x * 35 });
				x += 4;
			}
			if (Parameters.SheetSupport)
			{
				MakeCheckboxAndNumeric(BendSheet.E.LeftSwing, BendSheet.E.LeftBAEnabled, 530.X(), x++);
				// Ticking the left support checkbox also sets the right one, through
				// mCheckBoxSlaves.
				MakeCheckboxAndNumeric(BendSheet.E.RightSwing, BendSheet.E.RightBAEnabled, 530.X(), x, 0, true, BendSheet.E.LeftSwing, mastercb: BendSheet.E.LeftBAEnabled);
				x += 1.6;
			}
			if (Parameters.DOConfigured)
			{
				MakeLabel(573.X(), x);
				MakeCheckBox(BendSheet.E.DO1, 530.X(), x++);
			}
			if (Parameters.RGStations)
			{
				MakeNumeric(BendSheet.E.LeftRG, x++);
				MakeNumeric(BendSheet.E.RightRG, x++);
			}
			if (Parameters.HemSupportTable)
			{
				MakeNumeric(BendSheet.E.LeftHemTable, x++);
				MakeNumeric(BendSheet.E.RightHemTable, x++);
			}
			ReArrangeUI();
			BringToFocus();
			// The panel height follows the final row count, so the scroll viewer can scroll to the
			// last control.
			mEditPanel.Height = x * 35;
		}

		private void ReArrangeUI()
		{
			// cap captions and edits
			var numerics = mEditPanel.Children.OfType<RLabel>().Where(a => a.Tag is double && ((double)a.Tag).IsZero());    // Numeric captions are all at zero
			var maxWidth = numerics.Max(a => a.Width);
			var max = mEditPanel.Children.OfType<RControl>().Max(a => a.Left + a.Width);
			// The panel widens by the widest caption. Every other control then shifts right by
			// that width, except the surface view, which is pinned at 10.
			mEditPanel.Width = max + maxWidth;
			numerics.ForEach(a => a.Right = mEditPanel.Width - maxWidth);
			foreach (var a in mEditPanel.Children.OfType<RControl>())
			{
				if (a is RLabel && a.Tag is double d && d.IsZero()) continue;
				if (a is RBGSurfView)
					a.Left = 10;
				else
					a.Left += maxWidth;
			}
			mEditPanel.Children.OfType<RNumericEdit>().ForEach(a => a.Left += maxWidth);
		}

		private RTextBox MakeNumeric(BendSheet.E caption, double row = 0, double column = 0, bool enable = true, BendSheet.E master = BendSheet.E.None, int altStringId = 0, BendSheet.E dynamicLimit = BendSheet.E.None)
		{
			// The value is set in the initializer and the limits are applied afterwards. Position
			// is shown shifted by the part position through GetDoubleVal.
			var edit = new RNumericEdit(double.NaN, 120, BendSheet.GetMeasure(caption))
			{ 
				Height = 30, Padding = Geo.Thk(2, 2, 0, 0),
				Owner = mOwner, Tag = caption, NanOK = BendSheet.IsNanOK(caption),
				Name = caption.ToString(), Value = GetDoubleVal(caption)
			};
			(edit.Min, edit.Max) = GetLimits(caption);		// Get limits after setting value
			mEditPanel.Children.Add(edit);
			edit.GotFocus += OnGotFocus;
			edit.LostFocus += OnLostFocus;
			// Registers this edit as the slave of an existing master edit. If the master has not
			// been created yet, nothing is recorded.
			if (master != BendSheet.E.None)
				if (GetNumeric(master) is var m and not null)
					mSlaves[m] = edit;
			if (dynamicLimit != BendSheet.E.None)
				mDynamicLimits[caption] = dynamicLimit;
			edit.Left = column * 130 + 10;
			edit.Top = row * 35;
			// A nonzero altStringId replaces the caption's own text.
			MakeLabel(altStringId == 0 ? caption.X() : altStringId.X(), row, column);
			if (UILib.DisplayAllUnits)
				mEditPanel.Add(UI.MakeUnitLabel(edit.Unit, edit));
			// A locked program disables every edit, whatever enable says.
			edit.IsEnabled = enable && !mStep.Pgm.IsLocked;
			return edit;
		}

		private RNumericEdit? GetNumeric(BendSheet.E tag) => mEditPanel.Children.OfType<RNumericEdit>().Where(a => a.Tag is BendSheet.E).FirstOrDefault(a => (BendSheet.E)a.Tag == tag);

		private RLabel MakeLabel(string txt, double row = 0, double column = 0)
		{
			var alignment = TextAlignment.Center;
			var x = 0.0;
			// Labels for column 0 are right-anchored at 0 and moved later by ReArrangeUI. Labels
			// for other columns are left-aligned at 270.
			if (column > 0)
			{
				x = 270;
				alignment = TextAlignment.Left;
			}
			var label = new RLabel(txt, align: alignment) { Top = row * 35, Tag = column };
			if (column > 0)
				label.Left = x;
			else
				label.Right = x;
			mEditPanel.Children.Add(label);
			return label;
		}

		private RTextBox MakeCheckboxAndNumeric(BendSheet.E caption, BendSheet.E cbcaption, string cbtxt, double row = 0, double column = 0, bool enable = true, BendSheet.E master = BendSheet.E.None, int altStringId = 0, BendSheet.E mastercb = BendSheet.E.None)
		{
			var edit = MakeNumeric(caption, row, column, enable, master, altStringId);
			edit.Name = caption.ToString();
			var cb = MakeCheckBox(cbcaption, cbtxt, row, column + 1);
			cb.Name = cbcaption.ToString();
			if (mastercb != BendSheet.E.None)
			{
				// The master checkbox must already be on the panel, because First throws if it is
				// missing.
				var slave = mEditPanel.Children.OfType<RCheckbox>().Where(a => a.Tag != null).First(a => (BendSheet.E)a.Tag == mastercb);
				mCheckBoxSlaves[slave] = cb;
			}
			return edit;
		}

		private RCheckbox MakeCheckBox(BendSheet.E caption, string cbtxt, double row = 0, double column = 0)
		{
			var cb = new RCheckbox(cbtxt, height: 25) { Left = column * 130 + 20, Top = row * 35 + 2, Tag = caption, WhiteTick = true };
			// ParallelRetract is stored as Yes/No, and every other checkbox property as On/Off.
			if (IsYesNo(caption))
				cb.Checked = (BendSheet.EYesNo)BendSheet.GetVal(caption, mStep) == BendSheet.EYesNo.Yes;
			else
				cb.Checked = (BendSheet.EOnOff)BendSheet.GetVal(caption, mStep) == BendSheet.EOnOff.On;
			AddRAEventHandler(cb, OnCheckBoxValueChanged);
			mEditPanel.Children.Add(cb);
			cb.IsEnabled = !mStep.Pgm.IsLocked;
			cb.Name = caption.ToString();
			return cb;
		}

		private RTextChoice MakeChoicebox(BendSheet.E caption, double row = 0, double column = 0, int stringID = 0)
		{
			var list = new RTextChoice(120, 30, RBrushes.CtrlBgrd, 21) { Left = column * 130 + 10, Top = row * 35 + 2, Tag = caption, DontChangeWidth = true };
			var choices = BendSheet.GetChoices(caption, mStep);
			list.Choices = choices.Select(a => a.descr);
			var currVal = BendSheet.GetVal(caption, mStep);
			// Maps each list index to its choice value. If no choice equals the current value, no
			// selection is made.
			var intObjMap = new Dictionary<int, object>();
			for (int i = 0; i < choices.Length; i++)
			{
				intObjMap[i] = choices[i].val;
				if (choices[i].val.Equals(currVal))
					list.Selection = i;
			}
			// Replaces the plain caption tag with a (caption, map) tuple, which
			// OnTextChoiceChanged unpacks to store the chosen value.
			list.Tag = (caption, intObjMap);
			AddRAEventHandler(list, OnTextChoiceChanged);
			mEditPanel.Children.Add(list);
			list.IsEnabled = !mStep.Pgm.IsLocked;
			list.Name = caption.ToString();
			MakeLabel(stringID == 0 ? caption.X() : stringID.X(), row + 0.2, column);
			return list;
		}

		private void OnDirectYChanged(object o, ERAProp prop)
		{
			var cb = o as RCheckbox;
			if (mStep.DirectY != cb.Checked)
				SetValue(BendSheet.E.DirectY, mStep, cb.Checked);
			// Direct-Y mode forces a single bump step. The focused edit is committed before the
			// rebuild so its typed value is not lost.
			if (mStep.DirectY)
				mStep.BumpSteps = 1;
			Commit();
			MakeEdits();
		}

		private void OnStepCountChanged(RNumericEdit a, double oldValue, double newValue)
		{
			var edit = mEditPanel.Children.OfType<RNumericEdit>().First(d => d.Tag != null && ((BendSheet.E)d.Tag == BendSheet.E.Radius));

			void SetEditLimits(RNumericEdit  edit)
			{
				edit.IsEnabled = true;
				// One step or fewer disables Radius and clears it to NaN with no limits; more
				// steps reload the stored radius and its limits.
				if (newValue <= 1)
				{
					edit.IsEnabled = false;
					edit.NanOK = true;
					edit.Value = double.NaN;
					edit.Min = double.NaN;
					edit.Max = double.NaN;
				}
				else
				{
					edit.Value = (double)BendSheet.GetVal(BendSheet.E.Radius, mStep);
					edit.Min = BendSheet.GetLimits(BendSheet.E.Radius, mStep).min;
					edit.Max = BendSheet.GetLimits(BendSheet.E.Radius, mStep).max;
					edit.NanOK = false;
				}
			}

			SetEditLimits(edit);
		}

		private void OnValueChanged(RNumericEdit edit, double oldValue, double newValue)
		{
			// Nothing is written when the value is unchanged, so leaving a field without editing
			// it causes no side effects.
			if (oldValue.EQ(newValue)) return;

			BendSheet.E caption = (BendSheet.E)edit.Tag;
			SetDoubleVal(caption, newValue);
			if (mSlaves.TryGetValue(edit, out RNumericEdit slave))
			{
				// A slave receives the master's value only when that value is within the slave's
				// range, or when both accept NaN and the value is NaN.
				if (edit.Value.IsWithinRange(slave.Min, slave.Max) || (edit.NanOK && slave.NanOK && edit.Value.IsNaN()))    // not forcing a range error by copying it..!!
					slave.Value = edit.Value;
			}
			if (caption is BendSheet.E.StepCount)
			{
				// Special case - setting zero
				OnStepCountChanged(edit, oldValue, newValue);
			}
			if (caption == BendSheet.E.Angle)
			{
				if (Parameters.KeepFlangeHeight)
					MsgDisplay.ShowErrorBriefly(3007.X("X"));
			}
			// Recomputes the partner edit's range from the value just stored, for example Ram2's
			// limits after Ram1 changes.
			if (mDynamicLimits.TryGetValue(caption, out var dynamicLimit) && GetNumeric(dynamicLimit) is RNumericEdit slave2)
				(slave2.Min, slave2.Max) = GetLimits(dynamicLimit);
		}

		private void OnCheckBoxValueChanged(object o, ERAProp prop)
		{
			if (prop == ERAProp.Click)
			{
				var cb = o as RCheckbox;
				if (cb != null)
				{
					var caption = (BendSheet.E)cb.Tag;
					// The checked state becomes 1 or 0, then the matching enum for the property.
					object f = IsYesNo(caption) ? (BendSheet.EYesNo)cb.Checked.AsInt() : (BendSheet.EOnOff)cb.Checked.AsInt();
					SetValue(caption, mStep, f);
					if (mCheckBoxSlaves.TryGetValue(cb, out var slave))
						slave.Checked = cb.Checked;
				}
			}
		}

		private void OnTextChoiceChanged(object o, ERAProp prop)
		{
			if (prop == ERAProp.Selection)
			{
				var list = o as RTextChoice;
				if (list != null)
				{
					if (list.Tag is ITuple tuple && tuple.Length == 2 && tuple[0] is BendSheet.E caption && tuple[1] is Dictionary<int, object> map)
					{
						SetValue(caption, mStep, map[list.Selection]);
						// Changing a surface choice schedules a full rebuild through UILib.UIExec
						// rather than rebuilding inside the selection handler.
						if (caption is BendSheet.E.NBGSurface1 or BendSheet.E.NBGSurface2)
							UILib.UIExec(RefreshUI);
					}
				}
			}
		}

		private void AddRAEventHandler(INotifyRAPropChanged control, RAPropChangedHandler handler)
		{
			control.PWatch(handler);
			mHandlers.Add(new KeyValuePair<INotifyRAPropChanged, RAPropChangedHandler>(control, handler));
		}

		internal void RemoveEventHandlers()
		{
			// Unwatches every handler registered since the last rebuild, so controls being
			// discarded no longer call back into this editor.
			mHandlers.ForEach(a => a.Key.PUnwatch(a.Value));
			mHandlers.Clear();
		}

		public void RefreshUI() { mPartPos = 1; MakeEdits(); }

		public void FocusError()
		{
			var focused = FocusedEdit;

			// If the focused edit refuses to lose focus, it keeps focus and nothing else happens.
			if (focused?.OKToDefocus() == false)
				return;		// they are still editing and its wrong - exit
			// Otherwise the first edit with an invalid value takes focus. If there is none, the
			// focused edit's range is shown, unless another error message is already showing.
			if (mEditPanel.Children.OfType<RNumericEdit>().FirstOrDefault(a => !a.IsValueOK) is { } editToFocus)
			{
				editToFocus.OKToDefocus();
				editToFocus.Focus();
			}
			else if (focused != null && MsgDisplay.LastError.IsBlank())
			{
				var limits = BendSheet.GetLimits((BendSheet.E)focused.Tag, mStep);
				MsgDisplay.ShowErrorBriefly(RNumericEdit.RangeError(limits.min, limits.max, focused.Unit));
			}
		}

		private RNumericEdit FocusedEdit => mEditPanel.Children.OfType<RNumericEdit>().FirstOrDefault(a => a.IsFocused);

		/// <summary>
		/// Returns the index of the first invalid step, searching from startBendNo and wrapping
		/// around, or -1. With 5 steps and a start of 3, the order is 3, 4, 0, 1, 2. An empty
		/// program returns -1.
		/// </summary>
		public static int Validate(BendProgram pgm, int startBendNo)
		{
			for (int i = 0; i < pgm.Count; i++)
			{
				var j = (startBendNo + i) % pgm.Count;
				var step = pgm[j];
				if (Validate(step))
					return j;
			}
			return -1;
		}

		/// <summary>
		/// Returns true when the step is invalid: some value lies outside its limits and is not an
		/// allowed NaN.
		/// </summary>
		public static bool Validate(BendStep step)
		{
			foreach (var prop in Captions)
			{
				var limits = BendSheet.GetLimits(prop, step);
				var val = (double)BendSheet.GetVal(prop, step);
				if (!val.IsWithinRange(limits.min, limits.max))
					if (!val.IsNaN() || !BendSheet.IsNanOK(prop))
						return true;
			}
			return false;
		}
	}
}
