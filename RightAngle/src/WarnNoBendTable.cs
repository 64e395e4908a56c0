/*
 * Shows a fixed-width dialog saying no bend table is configured, with two buttons whose watched
 * handlers set DialogResult, true for the edit button and false for the other, then unwatches both
 * on close.
 */
namespace RightAngle;

using System.Windows;

internal class WarnNoBendTable : RDialog
{
	const int Size = 21;
	const int LMargin = 16;
	readonly RButton mEdit, mKFactor;

	public WarnNoBendTable(RDialog parent) : base(parent)
	{
		Background = RBrushes.DlgBgrd;
		Caption = "K-Factor";

		Width = 420;

		var label = new RLabel("No Bend Table has been configured", Width, align: TextAlignment.Center)
		{	Left = 0, Top = 50 };
		Children.Add(label);

		Children.Add(mEdit = new(ERTag.EditBDTable, Width - 32, 36)
		{	Left = LMargin, Top = label.Top + label.Height + 13 });
		mEdit.PWatch(OnBDTableEdit);

		// The second button's tag follows Parameters.UseTBS.
		ERTag etag = Parameters.UseTBS ? ERTag.UseRotaryBendTable : ERTag.UseBendDeductions;
		Children.Add(mKFactor = new(etag, Width - 32, 36)
		{	Left = LMargin, Top = mEdit.Top + 50 });

		// Leaves room for the second button, which sits 50 below mEdit and is 36 tall.
		Height = mEdit.Top + 105;
		mKFactor.PWatch(OnKFactor);
	}

	protected override void OnClosed(EventArgs e)
	{
		mEdit.PUnwatch(OnBDTableEdit);
		mKFactor.PUnwatch(OnKFactor);

		base.OnClosed(e);
	}
	void OnBDTableEdit(object o, ERAProp prop)
	{
		DialogResult = true;		
	}
	void OnKFactor(object o, ERAProp prop)
	{
		DialogResult = false;
	}
}
