/*
 * Edits one bendline in a dialog: AddUI builds angle, direction, type, radius and bump-count
 * fields from the bendline's current values, and OnTypeChanged greys out and resets the fields
 * that the chosen type doesn't use. When the toolbar's Done command is clicked, UpdateValue writes
 * the fields back into the bendline before the dialog result is set; any other command closes with
 * a false result and leaves the bendline unchanged. The type choice is watched from AddUI until
 * OnClosed.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Flux.API;

namespace RightAngle
{
	internal class BendEditor : RDialog
	{
		const int TextSize = 24;
		const int LblTextSize = 22;
		RNumericEdit mAngle = null!;
		RNumericEdit mRadius = null!;
		RNumericEdit mSteps = null!;
		RTextChoice mDirection = null!;
		RTextChoice mType = null!;
		/// <summary>
		/// Edited in place; the caller sees the new values through its own reference.
		/// </summary>
		readonly E2Bendline mBendline;

		/// <summary>
		/// OnTypeChanged is also subscribed inside AddUI, so both watches are in place once
		/// construction ends.
		/// </summary>
		public BendEditor(E2Bendline bendline) : base(null, false, false, true, false, true, double.NaN)
		{
			mBendline = bendline;
			Width = 420;
			Height = 345;
			Background = RBrushes.DlgBgrd;
			BorderThickness = RBorderThickness;
			Caption = 86.X();
			OKCancel = true;
			mToolBar.PWatch(Action);
			AddUI();
		}

		/// <summary>
		/// Removes the watches added in the constructor and AddUI.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			mToolBar.PUnwatch(Action);
			mType.PUnwatch(OnTypeChanged);
		}

		private void Action (object o, ERAProp prop)
		{
			// Only a mouse-up on the toolbar that produced a command counts; other property
			// changes and clicks are ignored.
			if(prop == ERAProp.MouseUp && o == mToolBar && mToolBar.ClickedCmd != ECmd.None)
			{
				bool done = mToolBar.ClickedCmd == ECmd.Done;
				if(done)
				{
					UpdateValue();
				}
				// True only for Done; the caller's ShowDialog result reflects this.
				DialogResult = done;
			}
		}

		void UpdateValue()
		{
			// Direction choice 0 means a positive angle, 1 a negative one, matching how AddUI
			// chose it from the sign of Angle.
			var sign = mDirection.Selection == 0 ? 1 : -1;
			// A type 1 bendline that already has zero interior angle keeps its angle magnitude and
			// only takes the new sign.
			if (mType.Selection == 1 && mBendline.InteriorAngle.IsZero())
			{
				mBendline.Angle = System.Math.Abs(mBendline.Angle) * sign;
			}
			else
			{
				// Degrees from the field become radians. With type 1 and a nonzero interior angle,
				// the field holds 0 from OnTypeChanged, so the interior angle becomes 0.
				mBendline.InteriorAngle = mAngle.Value.D2R() * sign;
			}
			
			// When the type isn't 2, OnTypeChanged has set both fields to NaN, and those values
			// are written as they stand.
			mBendline.Radius = mRadius.Value;
			mBendline.BumpCount = (short)mSteps.Value;
		}

		void AddUI()
		{
			int yPos = 50;
			// The interior angle is shown as its absolute value in degrees, limited to 0–180; its
			// sign is shown by the direction choice instead.
			var tuple = MakeEdit(System.Math.Abs(mBendline.InteriorAngle.R2D()), yPos, "Angle", 0, 180, 44, EMeasure.Angle);
			mAngle = tuple.Item1;
			mLAngle = tuple.Item2;

			Children.Add(new RLabel(UI.GetUnitLegend(EMeasure.Angle), double.NaN, double.NaN, null, 19, TextAlignment.Left, RBrushes.UnitLabel) { Left = (mAngle.Width) + 10 + mAngle.Left, Top = yPos + 7, });
			yPos += 45;
			// A positive Angle selects choice 0; zero or negative selects choice 1.
			mDirection = new RTextChoice(220,36,RBrushes.CtrlBgrd, TextSize,UILib.MonospacedFont){ Left=180, Top=yPos, LMargin = 2, TMargin = 2, Choices= [89.X(), 90.X()], Selection = mBendline.Angle > 0 ? 0 : 1};
			Children.Add(mDirection);
			Children.Add(new RLabel(88.X(), 140, double.NaN, null, LblTextSize, TextAlignment.Right, null) { Left = 20, Top = yPos + 2, });
			yPos += 45;

			{
				mType = new RTextChoice(220, 36, RBrushes.CtrlBgrd, TextSize, UILib.MonospacedFont){ Left = 180, Top = yPos, LMargin = 2, TMargin = 2, Choices = [92.X(), 93.X(), 94.X()]};
				// The initial type comes from the bendline: zero interior angle selects type 1,
				// 3 or more bumps selects type 2, otherwise type 0.
				if(mBendline.InteriorAngle.IsZero())
				{
					mType.Selection=1;
				}
				else if(mBendline.BumpCount >= 3)
				{
					mType.Selection=2;
				}
				mType.PWatch(OnTypeChanged);
				Children.Add(mType);
				Children.Add(new RLabel(91.X(), 140, double.NaN, null, LblTextSize, TextAlignment.Right, null) { Left = 20, Top = yPos + 2, });
				yPos += 45;
				tuple = MakeEdit(mBendline.Radius,yPos, "Radius", 0, 1000, 87, EMeasure.Length);
				mRadius = tuple.Item1;
				mLRadius = tuple.Item2;
				mRadius.NanOK = true;
				yPos += 45;
				tuple = MakeEdit(mBendline.BumpCount,yPos, "Bump Count", 3, 50, 95, EMeasure.None);
				mSteps = tuple.Item1;
				mLSteps = tuple.Item2;
				mSteps.NanOK = true;
			}
			// Applies the initial type's enabling and defaults; this must run after the radius and
			// bump-count fields exist, because it touches them.
			OnTypeChanged(null, ERAProp.Selection);
			UILib.DoAfter(0,()=>mAngle.Focus());
		}

		/// <summary>
		/// Adds a numeric field at x 180 and its right-aligned label at x 20 on row y, and returns
		/// both so OnTypeChanged can recolour the label.
		/// </summary>
		Tuple<RNumericEdit, RLabel> MakeEdit(double fValue, int y, string tag, double min, double max, int stringId, EMeasure measure)
		{
			var edit = new RNumericEdit(fValue, 120, measure) { FontFamily = UILib.MonospacedFont, FontSize = TextSize, Tag = tag, Left = 180, Top = y, Height = 36, Padding = Geo.Thk(2,2,0,0), Owner=this };
			// The limits are applied unless min is NaN.
			if(!min.IsNaN())
			{
				edit.Min = min;
				edit.Max = max;
			}
			Children.Add(edit);
			var lbl = new RLabel(stringId.X(), 140, double.NaN, null, LblTextSize, TextAlignment.Right, null) { Left = 20, Top = y + 2, LMargin = 2 };
			Children.Add(lbl);
			return Tuple.Create(edit, lbl);
		}

		/// <summary>
		/// Types other than 2 clear radius and bump count to NaN and lock them. Type 2 unlocks them
		/// and fills a NaN radius with a unit-dependent default and a NaN bump count with 7. Type 1
		/// forces the angle to 0 and locks it. The other types unlock the angle and turn a zero
		/// angle into 90.
		/// </summary>
		void OnTypeChanged(object? o, ERAProp prop)
		{
			var sel = mType.Selection;
			if(sel != 2)
			{
				mRadius.Value=double.NaN;
				mSteps.Value = double.NaN;
				mRadius.Foreground = mSteps.Foreground = Brushes.Gray;
				mRadius.IsReadOnly=mSteps.IsReadOnly = true;
				mRadius.Focusable = mSteps.Focusable = false;
				mLRadius.TextBrush = mLSteps.TextBrush = Brushes.Gray;
			}
			else
			{
				if(double.IsNaN(mRadius.Value)) mRadius.Value = RALib.Unit==EUnit.Inch ? 63.5 : 50;
				if(double.IsNaN(mSteps.Value)) mSteps.Value = 7;
				mRadius.Foreground = mSteps.Foreground = RBrushes.Text;
				mRadius.IsReadOnly=mSteps.IsReadOnly = false;
				mRadius.Focusable = mSteps.Focusable = true;
				mLRadius.TextBrush = mLSteps.TextBrush = RBrushes.Text;
			}
			if(sel == 1)
			{
				mAngle.Value=0;
				mAngle.Foreground = mLAngle.TextBrush = Brushes.Gray;
				mAngle.IsReadOnly = true;
				mAngle.Focusable = false;
			}
			else
			{
				if(mAngle.Value.IsZero()) mAngle.Value = 90;
				mAngle.Foreground = mLAngle.TextBrush = RBrushes.Text;
				mAngle.IsReadOnly = false;
				mAngle.Focusable = true;
			}
			InvalidateVisual();
		}
		/// <summary>
		/// The labels are kept so OnTypeChanged can grey them along with their fields.
		/// </summary>
		RLabel mLAngle = null!;
		RLabel mLRadius= null!;
		RLabel mLSteps = null!;

	}
}
