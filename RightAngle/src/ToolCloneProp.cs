/*
 * Dialog that asks for a name and height for a copy of a tool, then builds the copy as an
 * importable library. On Done it warns when the name already exists. Modifytool then tries to
 * lengthen or shorten the profile by the height difference, cutting it across the deepest overlap
 * between two vertical segments. SaveTool exports the original tool to a temporary DXF file,
 * rebuilds the drawing with either the new outline or the original outlines, and rewrites its text
 * tags. It then loads that file into a TBendLibImport, which Run returns. Lib stays null if Done
 * never reaches SaveTool.
 */
using System;
using System.Linq;
using System.Windows;
using Flux.API;

namespace RightAngle;

/// <summary>
/// Two input boxes for clon params
/// </summary>
class ToolCloneProp : RDialog
{
	private TBendLibImport mLib;
	private const int CMinWidth = 280;

	/// <summary>
	/// Launch dialog
	/// </summary>
	public static TBendLibImport Run(RDialog parent, BTool tool)
	{
		var dlg = new ToolCloneProp(parent, tool);
		dlg.ShowDialog();
		return dlg.Lib;
	}
	ToolCloneProp(RDialog parent, BTool tool) : base(parent, true, false)
	{
		Width = 445;
		Caption = EStr.CloneTool.X();
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Background = RBrushes.DlgBgrd;
		mTool = tool;

		//Make fields
        int top = 60,
            left = 175;
		// The suggested name is the original name plus "_Custom".
		mName           = MakeEdit   (left, top, 200, EStr.NewToolName.X()); mName .Text = tool.Name + "_Custom";
		top += 40;
		mHeight         = MakeNumericEdit(left, top, 150, EStr.ToolHeight .X()); mHeight.Value = tool.Height;
		top += 20;
		// The dialog height follows the last row: 60 + 40 + 20 = 120, giving a Height of 210.
		Height = top + 90;

        //Add controls
        OKCancel = true;

        //Event handling
        mToolBar.PWatch(Action);
        // Focus is deferred until the dialog has been shown.
        UILib.DoAfter(0, () => mName.Focus());
    }
    public double   ToolHeight => mHeight.Value;
	public string   ToolName   => mName.Text;
	public BTool    Tool       => mTool;
	public TBendLibImport Lib => mLib;

    protected override void OnClosed(EventArgs e)
    {
        mToolBar.PUnwatch(Action);
        base.OnClosed(e);
    }
    private void Action(object o, ERAProp prop)
    {
        // Only a MouseUp carrying a toolbar command is handled.
        if (prop == ERAProp.MouseUp && mToolBar.ClickedCmd != ECmd.None)
        {
            if (mToolBar.ClickedCmd == ECmd.Done)
            {
                var ok = true;
                if (TLibrary.It.FindTool(ToolName) != null)
					ok = PromptBox.AskYesNo(this, EStr.ExistingToolWithWarning.X(ToolName));
				if (ok)
				{
					var (newPline, blend) = Modifytool();
					// When shortening, the overlap must exceed the cut by more than 0.1. With Diff
					// −5, a blend of 4.8 is below 4.9, so the new shape is discarded.
					if (Diff < 0 && blend < -Diff - 0.1)
						newPline = null;
	                if (newPline == null)
						Toast.Error(EStr.CantDeepenTool.X());
                    // This runs even when newPline is null; SaveTool then keeps the original
                    // outlines.
                    SaveTool(newPline);
				}
            }
            // Done gives true even when the overwrite question was answered No.
            DialogResult = mToolBar.ClickedCmd == ECmd.Done;
		}
	}
    //Construct an edit
    private RTextBox MakeEdit(int x, int y, int dx, string caption)
    {
        RTextBox ed = new(dx) {  Height = 29, Left = x, Top = y, Owner = this };
        Children.Add(new RLabel(caption, CMinWidth, align:TextAlignment.Right){ Right = Width - x + 10, Top = y});
        Children.Add(ed);
        return ed;
    }
    //Construct an numeric edit
    private RNumericEdit MakeNumericEdit(int x, int y, int dx, string caption)
    {
        RNumericEdit ed = new(0, dx, EMeasure.Length) {  Height = 29, Left = x, Top = y, NanOK = true, Owner = this };
        Children.Add(new RLabel(caption, CMinWidth, align:TextAlignment.Right){ Right = Width - x + 10, Top = y});
        Children.Add(ed);
        return ed;
    }
    /// <summary>
    /// Positive when the new tool is taller than the original.
    /// </summary>
    double Diff => ToolHeight - mTool.Height;
	readonly BTool mTool;
	readonly RNumericEdit mHeight;
	readonly RTextBox mName;
	(Pline, double) Modifytool()
	{
		// Only tools with a single outline are reshaped; otherwise the method returns (null, 0).
		if (mTool.Shape.Length > 1)
			return default;
		Pline pline = mTool.Shape.First().Clone();

		//Which segments are the overlap?
		var xSegs = pline.Segs.Where(a=>!a.IsCurved && DoubleExtensions.EQ(Math.PI/2, Math.Abs(a.GetSlopeAt(0)))).OrderBy(a=>a.A.X).ToList();

		// xSegs holds the straight segments whose slope at the start is ±π/2, ordered by X.
		Segment seg0 = default, seg1 = default;
		double deepest = 0;
		// Each pair of segments at different X is checked, and the pair with the largest Y-range
		// overlap is kept. A pair is skipped when either segment lies wholly above 0 for an upper
		// tool, or wholly below 0 for a lower tool.
		for (int n = 0; n < xSegs.Count; n++)
		{
			Segment s1 = xSegs[n];
			for (int m = n + 1; m < xSegs.Count; m++)
			{
				Segment s2 = xSegs[m];
				if (!DoubleExtensions.EQ(s1.A.X, s2.A.X))
				{
					var y1 = new DRange(s1.A.Y, s1.B.Y);
					var y2 = new DRange(s2.A.Y, s2.B.Y);
					var outside = mTool.IsUpper
						? Math.Max(y1.Min, y2.Min) > 0
						: Math.Min(y1.Max, y2.Max) < 0;
					if (y1.OverlapDist(y2) > deepest && !outside)
					{
						seg0 = s1;
						seg1 = s2;
						deepest = y1.OverlapDist(y2);
					}
				}
			}
		}

		if (DoubleExtensions.IsZero(deepest))
			return default;

		// Rolling makes seg1's closest segment index 0, and bot is measured after the roll.
		int top   = pline.GetClosestSeg(seg1.GetPointAt(0.5));
		pline.Roll(top);
		int bot   = pline.GetClosestSeg(seg0.GetPointAt(0.5));
		var newPoly = new Pline() { IsClosed = true };
		// The new outline starts at seg1.A moved by Diff along −π/2, copies points 1..bot
		// unchanged, and shifts every later point by −Diff in Y.
		newPoly.Add(seg1.A.RadialMove(Diff, -Math.PI/2));
		for (int n = 1; n <= bot; ++n)
			newPoly.Add(pline[n]);
		var xform = Matrix2.Translation(0, -Diff);
		for (int n = bot+1; n < pline.Count; ++n)
			newPoly.Add(pline[n]*xform);

		// Lower tools are moved back up by Diff.
		if (!mTool.IsUpper)
			newPoly.Xform(Matrix2.Translation(0, Diff));

		return (newPoly, deepest);
	}
    void SaveTool(Pline pline)
    {
		var file = RA.DataFile("tmp.dxf");
		mTool.ExportDXF(file);
		var old  = Part.Load(file).Dwg;
		var bldr = new DwgBuilder();
		var diff = ToolHeight - mTool.Height;
		// Without a new shape, the original outlines are copied as they are and every point is
		// raised by the height difference.
		if (pline == null)
		{
			old.Entities.OfType<E2Pline>().ForEach(a => bldr.Add(a.Pline));
			old.Entities.OfType<E2Point>().Select(a=>a.Pt).ForEach(a => bldr.Add(new Point2(a.X, a.Y+diff)));
		}
		else
		{
			bldr.Add(pline);
			bldr.Add(Point2.Zero);
		}
		
		//Add text
		foreach (var txt in old.Entities.OfType<E2Text>())
		{
			string s = txt.Text;
			// Tags are matched case-insensitively by prefix; NAME, HEIGHT and GROUP are rewritten,
			// and VWIDTH= lines are dropped.
			if (s.StartsWithIC("NAME")) s = "NAME=" + ToolName;;
			if (s.StartsWithIC("HEIGHT")) s = $"HEIGHT={ToolHeight}";
			if (s.StartsWithIC("GROUP")) s = "GROUP=Custom";
			if (s.StartsWithIC("VWIDTH=")) continue;
			bldr.AddText(txt.Pt, s, txt.Height);
		}

		bldr.Save(file, false);

		//Make lib
		//Load it
		mLib = new TBendLibImport();
		// The library is read back from the same temporary file that was just written.
		mLib.Load(file);
	}
}
