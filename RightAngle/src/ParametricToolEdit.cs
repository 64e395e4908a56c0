/*
 * Full-screen modal editor that creates or edits a parametric bend tool (die, punch or holder) and
 * imports it into the tool library. Run puts the incoming tool in a static slot, shows the dialog
 * and returns that slot, which a successful OK replaces with the library's reloaded copy. Choosing
 * a tool type rebuilds the type-specific controls and fills them with defaults. Each numeric field
 * losing focus, and each valency, flip or type change, calls MetricChanged. MetricChanged reads
 * the edits into a parameter dictionary, asks BTool.GetTool for a new tool and draws its side
 * view. Edits are found by their Tag, which is their label text, so labels double as parameter
 * keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Flux.API;
using RightAngle;
using Path = System.Windows.Shapes.Path;

namespace RightAngle;

internal class ParametricToolEdit : RDialog
{
	#region Copy from BParametric
	// Copy this here, so that we can edit it. It is loaded from BParametric, but cannot be modifed...
	internal static string GetSplParams(BParametric.EType type)
	{
		return type switch
		{
			BParametric.EType.Sgl => "",
			BParametric.EType.Hem40 => "L5,L6,L8",
			_ => ""
		};
	}
	#endregion

	/// <summary>
	/// Index order matches the priority drop-down's rows, so a selection index maps straight to a
	/// priority value here; in edit mode the tool's NPenalty is used directly as that index.
	/// </summary>
	readonly List<BTool.EPriority> mPriorities = new BTool.EPriority[] { BTool.EPriority.Best, BTool.EPriority.Good, BTool.EPriority.Great, BTool.EPriority.Worst }.ToList();
	/// <summary>
	/// Seven tool-type captions; a selection index 0..6 here also indexes the image table in
	/// UpdateToolImage and the switches in UpdateToolType, GetShapeType and SetDefaultMetrics.
	/// </summary>
	readonly string[] mChoices = new[] { StringExtensions.X(508), StringExtensions.X(509), StringExtensions.X(510), StringExtensions.X(511), StringExtensions.X(512), StringExtensions.X(513), StringExtensions.X(3006) };
	Pline[]? mSideView = null;
	/// <summary>
	/// Set only while SetToEdit writes a value, making MetricChanged return at once so that write
	/// can't start a rebuild.
	/// </summary>
	bool miSettingMetric;
	/// <summary>
	/// Holds every child added by OnToolTypeChanged (labels, edits, combos, checkbox); they are
	/// removed on the next type change and searched by Tag for parameter values.
	/// </summary>
	List<UIElement>mParams = new List<UIElement>();
	BTool.EKind mKind = BTool.EKind.Die;
	const int TextSize = 19;
	const int LabelSize = 20;
	const int TextWidth = 250;
#pragma warning disable IDE0052 // Remove unread private members
	/// <summary>
	/// 19 + 8 + 3 = 30 pixels, the height given to the edits, combos and checkbox.
	/// </summary>
	const int EditHeight = TextSize + 2 * 4 + 3;  // padding + margin
#pragma warning restore IDE0052 // Remove unread private members
	const int Gap = 5;
	/// <summary>
	/// Offsets added to each control's left and top by the Make helpers; they are reassigned before
	/// each layout section, so a control's position depends on their values at the time of the
	/// call.
	/// </summary>
	int XMove = 140;
	int YMove = 70;
	const int YLine = 455;
	const int XLine = 500;
	const int ToolTonnageMax = 10000;
	const int ToolEditMax = 500;
	/// <summary>
	/// Carries the result out of Run: it holds the tool passed in and is replaced only when OK
	/// imports something, so Cancel returns the input (null for a new tool).
	/// </summary>
	static BTool? sTool;
	BTool mTool;
	RTextBox mName = null!;
	RDropDownList mToolType = null!;
	RDropDownList? mTopValency = null!;
	RDropDownList? mBotValency = null!;
	RDropDownList mPriority = null!;
	RDropDownList? mValency = null!;
	RCheckbox mRobust = null!;
	RNumericEdit mTonnage = null!;
	RImage mDetail = null!;
	Path mToolPath = null!;
	bool mFlipped = false;
	readonly BendMachine mBMC;
	bool mEdit;
	/// <summary>
	/// Piece layout from the shoulder dialog, passed to BTool.GetTool on each later rebuild; null
	/// until that dialog is accepted.
	/// </summary>
	List<BParamPiece>? mPieces;

	public static BTool? Run(RDialog parent )
	{
		return Run(parent, null);
	}
	/// <summary>
	/// Blocks until the dialog closes; the returned value is whatever sTool holds at that point.
	/// </summary>
	public static BTool? Run(RDialog parent, BTool? tool)
	{
		sTool = tool;
	
		new ParametricToolEdit(parent, sTool, null ).ShowDialog();
		return sTool;
	}

	private ParametricToolEdit(RDialog parent, BTool? tool, BTool? a) : base(parent, false, false, true, true)
	{
		// A non-null tool means edit mode: name and type are locked, defaults come from the tool,
		// and OK expects an update rather than a new entry.
		mEdit = tool != null;

		Width = UILib.ScreenSize.Item1;
		Height = UILib.ScreenSize.Item2;
		Caption = StringExtensions.X(1061);
		CaptionHeight = 0;
		#region Bend Machine?
		mBMC = RALib.BMC;
		#endregion

		Background = RBrushes.WinBgrd;

		ButtonBar = true;
		BtnBarRightGap = RMisc.RightGap;
		mButtonBar.AvailableHeight = UILib.ScreenSize.Item2;
		mButtonBar.Splits = new[] { 3 };
		mButtonBar.Cmds = new[]
		{
			ECmd.FlipTool,
			ECmd.Horn,
			ECmd.None,ECmd.None,
			ECmd.Cancel,
			ECmd.OK
		};

		mButtonBar.PWatch(Action);

		// For a new tool this is null until OnToolTypeChanged assigns the library's default die.
		mTool = tool!;
		mKind = mTool?.Kind ?? BTool.EKind.Die;
		string toolName = mEdit ? mTool!.Name : "T1";
		// Picks the first unused name in the sequence T1, T2, …; e.g. with T1 and T2 in the
		// library the loop stops at T3.
		if (mTool == null)
		{
			for (int i = 1; ; i++)
			{
				toolName = "T" + i;
				BTool? toolAlreadyExists = TLibrary.It.FindTool(toolName);
				if (toolAlreadyExists == null)
					break;
			}
		}
		PopulateUI(toolName);
	}
	/// <summary>
	/// Detaches the handlers attached in this dialog so the button bar and combos no longer call
	/// into a closed window.
	/// </summary>
	override protected void OnClosed(EventArgs e)
	{
		mButtonBar.PUnwatch(Action);
		mToolType!.PUnwatch(OnToolTypeChanged);
		mTopValency?.PUnwatch(OnValencyChanged);
		mBotValency?.PUnwatch(OnValencyChanged);
		mValency?.PUnwatch(OnValencyChanged);
		base.OnClosed(e);
	}
	/// <summary>
	/// Round-trips the tool through a file: saves it to temp.curl in the data folder and loads that
	/// file into an importer, whose Imported or Updated list the caller inspects.
	/// </summary>
	internal static TBendLibImport ImportTool(BTool tool)
	{
		string temp = RA.DataFile("temp.curl");
		tool.Save(temp);
		TBendLibImport import = new();

		import.Load(new[] { temp });
		return import;
	}
	private void Action(object? sender, ERAProp prop)
	{
		switch (mButtonBar.ClickedCmd)
		{
			case ECmd.Cancel:
				Close();
				break;
			case ECmd.OK:
				{
					// Checks run in order and each failure overwrites msg, so only the last
					// failing rule is shown; e.g. a new name that contains '/' and already exists
					// reports only the duplicate.
					string name = mName.Text.Trim();
					string msg = "";
					if (name.Any(a => "$:\\/?\"<>".Contains(a)))
						msg = StringExtensions.X(1060) +"  $:\\/?\"<> ";
					if (name.IsBlank())
						msg = StringExtensions.X(1063);	// name can't be blank
					if (!mEdit && TLibrary.It.FindTool(name) != null)
						msg = StringExtensions.X(1059);
					if (!msg.IsBlank())
					{
						Toast.Error(msg);
						// Focus is set through DoAfter rather than directly; the break keeps the
						// dialog open so the name can be corrected.
						UILib.DoAfter(0, () => mName.Focus());
						break;
					}

					// Rebuilds mTool from the current fields so the imported tool matches what is
					// on screen.
					MetricChanged();
					TBendLibImport import = ImportTool(mTool);

					// Edit mode looks for the existing entry in the importer's updated list; a new
					// tool looks in its imported list.
					var imported = mEdit ? import.Updated : import.Imported;
					string toastMsg = StringExtensions.X(1058);
					if (imported.Count > 0)
					{
						import.Save();
						// The library is reloaded before the lookup so sTool refers to the
						// library's stored copy, found by the imported tool's Guid.
						toastMsg = string.Format((mEdit ? StringExtensions.X(6000) : StringExtensions.X(419)), imported[0].Name);
						TLibrary.It.Reload(true);
						sTool = TLibrary.It.FindTool(imported.First().Guid);
					}
					// Toast.Error is used for both outcomes; toastMsg keeps its X(1058) text when
					// nothing was imported, and the dialog closes either way.
					Toast.Error(toastMsg);
					Close();
				}
				break;
			case ECmd.FlipTool:
				// The toggled flag is written into the tool's Args as "Flipped" by MetricChanged,
				// which also redraws the side view.
				mFlipped = !mFlipped;
				if (mFlipped)
					mButtonBar.SetModal(ECmd.FlipTool);
				else
					mButtonBar.ClearModal(ECmd.FlipTool);
				MetricChanged();
				break;
			case ECmd.Horn:
				// Pieces from an accepted shoulder dialog only take effect on the next
				// MetricChanged; nothing is rebuilt here.
				ShoulderDefiner dlg = new(this, mTool!);
				if (dlg.ShowDialog() == true)
				{
					mPieces = dlg.PieceInfo;
				}
				break;
		}
	}

	/// <summary>
	/// Lays out the fixed part of the dialog: name box, type selector, the dotted divider lines and
	/// the preview area right of XLine, then builds the type-specific fields through
	/// OnToolTypeChanged.
	/// </summary>
	private void PopulateUI(string toolName)
	{
		int top = 0;
		mName = MakeTextEdit(StringExtensions.X(500), toolName , 0, top, TextWidth);
		top += 35;
		// YMove is raised before the type selector so it lands at 264 + 200 = 464, just under the
		// horizontal divider at 455, while the name box above used the initial YMove of 70.
		YMove = 200;
		top += 229;
		_ = MakeLabel(StringExtensions.X(501), 2, top);
		mToolType = new RTextChoice(250, 30, RBrushes.CtrlBgrd, TextSize)
		{
			TMargin = 0,
			LMargin = 2,
			Left = XMove + 2,
			Top = YMove + top,
			Choices = mChoices
		};
		mName.IsEnabled = mToolType.IsEnabled = !mEdit;
		// Reverse of GetShapeType: the tool's parametric type picks the selector row, e.g. Hem40
		// gives 6.
		if (mEdit)
			mToolType.Selection =  mTool!.Parametric!.Type switch
			{
				BParametric.EType.Sgl => 1,
				BParametric.EType.P40 => 2,
				BParametric.EType.P30P80 => 3,
				BParametric.EType.Hem40 => 6,
				BParametric.EType.Hem15 => 5,
				BParametric.EType.HemChannel => 4,
				_ => 0
			};

		else
			mToolType.Selection = mKind switch
			{
				BTool.EKind.Punch => 1,
				BTool.EKind.Die => 0,
				BTool.EKind.DieHolder => 4,
				_ => 5
			};

		mToolType.PWatch(OnToolTypeChanged);

		Children.Add(mToolPath = new Path { Stroke = Brushes.Black, StrokeThickness = 2, Fill = RBrushes.Color192 });
		// The preview fills the space right of the vertical divider, less the button bar, and is
		// anchored 20 px above the bottom.
		mToolPath.Width = UILib.ScreenSize.Item1 - XLine - 40 - mButtonBar.Width - 10;
		mToolPath.Height = (UILib.ScreenSize.Item2 - YLine - LabelSize - LabelSize);
		mToolPath.SetLeft(XLine + 20).SetBottom(20);
		Children.Add(mDetail = new RImage { Left = XLine + 20, Top = 20 });
		Children.Add(mToolType);
		Children.Add(new RLine(new Point(20, YLine - 1), new Point(XLine - 1, YLine - 1), RPens.BlackDot, false));

		Children.Add(new RLine(new Point(XLine, 22), new Point(XLine, UILib.ScreenSize.Item2-22), RPens.BlackDot, false));

		// Called directly once to build the initial fields and tool; later calls come from the
		// selector watch.
		OnToolTypeChanged(null, ERAProp.Selection);

		var unitsHelp = new StackPanel { Orientation = Orientation.Horizontal };

		unitsHelp.Add((new RImage { Source = ResUtils.GetImage("ruler.png") }) );
		unitsHelp.Add((new TextBlock { Text = UI.GetUnitLegend(EMeasure.Length), Foreground = RBrushes.Text, FontSize = 20, FontFamily = UILib.BigFont }).SetMargin(5,0,0,0));
		Children.Add(unitsHelp.SetLeft(10).SetTop(Height - 30));
	}
	/// <summary>
	/// Maps a selector row to a tool kind; rows outside 0..6 leave mKind as it was.
	/// </summary>
	private void UpdateToolType()
	{
		switch (mToolType!.Selection)
		{
			case 0:  // Custom
            case 6:  // Hem
				mKind = BTool.EKind.Die;
				break;
			case 1:  // Single
            case 2:
            case 3:
				mKind = BTool.EKind.Punch;
				break;
			case 4:
				mKind = BTool.EKind.DieHolder;
				break;
			case 5:
				mKind = BTool.EKind.PunchHolder;
				break;
		}

	}
	/// <summary>
	/// Picks the detail picture by selector row; punch rows 1..3 get a _Shoulder or _Head suffix
	/// from the current valency, e.g. row 2 with a shoulder valency loads PPunch1_Shoulder.png.
	/// </summary>
	void UpdateToolImage()
	{
		string[] tbl = { "PDie", "PPunch0", "PPunch1", "PPunch2", "PDieHolder", "PPunchHolder", "PHemDie" };
		string s = tbl[mToolType.Selection];
		if (IsPunchCustomTool)
			s += IsShoulderPunch ? "_Shoulder" : "_Head";
		mDetail.Source = ResUtils.GetImage(s+".png");
	}
	bool IsShoulderPunch
	{
		get {
			// A failed parse is ignored and v keeps the enum's default value.
			_ = Enum.TryParse(mValency!.SelectedChoice, out EBValency v);
			return BParametric.IsShoulderValency(v);
		}
	}
	EBValency DieValency
	{
		get
		{
			// Only a die with a valency combo reports its selected valency; anything else, or an
			// unparsable choice, yields D1.
			if (mKind == BTool.EKind.Die && mValency != null)
			{
				if (Enum.TryParse(mValency.SelectedChoice, out EBValency v))
					return v;
			}
			return EBValency.D1;
		}
	}
	bool IsPunchCustomTool => mToolType!.Selection is >= 1 and <= 3;

	private void UpdateTool()
	{
		// Nothing to draw until MetricChanged has built a side view.
		if (mSideView == null)
			return;

		// Scales the polyline into the path's box, centred on its middle, with the stroke
		// thickness taken off the height so the outline fits.
		mToolPath.Data = new PlineScaler(mSideView, mToolPath.Width / 2, (mToolPath.Height / 2) - mToolPath.StrokeThickness / 2, mToolPath.Width, mToolPath.Height - mToolPath.StrokeThickness, true, true).Geometry;
	}
	private void OnValencyChanged(object? sender, ERAProp prop)
	{
		// Custom-die defaults differ when the valency is D04, so die defaults are reapplied in
		// full, overwriting typed values, before the rebuild.
		if (mKind == BTool.EKind.Die)
			SetDefaultMetrics(false);

		MetricChanged();
		if (IsPunchCustomTool)
			UpdateToolImage();
		UpdateTool();
	}

	/// <summary>
	/// Tears down and rebuilds the type-specific controls, then resets them to defaults and
	/// rebuilds the tool.
	/// </summary>
	void OnToolTypeChanged(object? sender, ERAProp prop)
	{
		UpdateToolType();
		XMove = 140;
        YMove = YLine+10;
        // Controls from the previous type are removed and its combos unwatched before new ones are
        // built; flip is cleared for the new type.
        mParams.ForEach(a => Children.Remove(a));
        mParams.Clear();

        mTopValency?.PUnwatch(OnValencyChanged);
        mBotValency?.PUnwatch(OnValencyChanged);
        mValency?.PUnwatch(OnValencyChanged);

        mFlipped = false;
		// The Horn command, which opens the shoulder dialog, is offered only for punches.
		mButtonBar.Cmds = new[] { ECmd.FlipTool, mKind == BTool.EKind.Punch ? ECmd.Horn : ECmd.None, ECmd.None, ECmd.None, ECmd.Cancel, ECmd.OK };
        // Everything added from here on is collected into mParams at the end of this method.
        int saveChildrenCount = Children.Count;
		int diameters = 0;
		int top = 35;
		switch (mKind)
		{
			case BTool.EKind.Die:

				// A new die starts from the library's default die, which also supplies the tonnage
				// below.
				if (!mEdit)
					mTool = TLibrary.It.DefaultDie;
				MakeNumericEdit("Alpha", double.NaN, 0, top, 100, false, -1, EMeasure.Angle, ToolEditMax );
				MakeNumericEdit("V", double.NaN, 150, top, 100, false, -1, EMeasure.Length, ToolEditMax );
				top += 35;
				MakeNumericEdit("R", double.NaN, 0, top, 100, false, -1, EMeasure.Length, ToolEditMax );
				MakeNumericEdit("H", double.NaN, 150, top, 100, false, -1, EMeasure.Length, ToolEditMax );
				// Hem40 (row 6) uses L1..L8, the custom die L1..L9.
				diameters = ShapeType == 6 ? 8 : 9;
				XMove = 140; YMove = 35;
				break;
			case BTool.EKind.Punch:
				MakeNumericEdit("Alpha", double.NaN, 0, top, 100, false, -1, EMeasure.Angle, ToolEditMax );
				MakeNumericEdit("R", double.NaN, 150, top, 100, false, -1, EMeasure.Length, ToolEditMax );
				top += 35;
				MakeNumericEdit("H", double.NaN, 0, top, 100, false, -1, EMeasure.Length, ToolEditMax );
				// P30P80 (row 3) needs L1..L13; other punches L1..L8.
				diameters = ShapeType == 3 ? 13 : 8;
				XMove = 140; YMove = 35;
				break;
			case BTool.EKind.PunchHolder:
			case BTool.EKind.DieHolder:
				{
					bool upper = mKind == BTool.EKind.PunchHolder;
					// Holder fields allow NaN, so the fill-blanks pass in MetricChanged never
					// writes them, and a NaN read falls back to the reader's default.
					MakeNumericEdit("H", double.NaN, 0, top, 100, true, -1, EMeasure.Length, ToolEditMax );
					top += 35;
					MakeNumericEdit("L1", double.NaN, 0, top, 100, true, -1, EMeasure.Length, ToolEditMax );
					MakeNumericEdit("L2", double.NaN, 150, top, 100, true, -1, EMeasure.Length, ToolEditMax );
					top += 38;
					// Both holder combos list the same side: a punch holder offers P valencies for
					// top and bottom, a die holder D valencies.
					mTopValency = MakeValencyCombo(StringExtensions.X(505), 0, top, TextWidth, upper);
					SelectDefaultValency(mTopValency, mKind);
					mTopValency.PWatch(OnValencyChanged);
					top += 35;
					mBotValency = MakeValencyCombo(StringExtensions.X(506), 0, top, TextWidth, upper);
					SelectDefaultValency(mBotValency, mKind);
					mBotValency.PWatch(OnValencyChanged);
					// Puts the tonnage row at 70, the same place it reaches in the die and punch
					// cases.
					top = 70;
				XMove = 140; YMove = 35;
				break;
			}

		}
		// Tonnage is read from the current mTool: the tool being edited, the default die, or the
		// tool most recently built by MetricChanged.
		mTonnage = MakeNumericEdit(StringExtensions.X(502), mTool.GetTonnage(), 0, top, 100, true, 1, EMeasure.ToolTonnage, ToolTonnageMax);
		_ = new RLabel(UI.GetUnitLegend(EMeasure.ToolTonnage), double.NaN, double.NaN, null, TextSize, TextAlignment.Right) { Left = 100 + XMove, Top = top + YMove + 7 }.AddTo(this);
		if (mKind == BTool.EKind.Die || mKind == BTool.EKind.Punch)
		{
			top += 38;
			mValency = MakeValencyCombo(StringExtensions.X(503), 0, top, TextWidth, mKind == BTool.EKind.Punch);
			SelectDefaultValency(mValency, mKind);
			mValency.PWatch(OnValencyChanged);
			// A die or punch uses one combo for both valencies; clearing the holder combos makes
			// MetricChanged read mValency for top and bottom.
			mTopValency = mBotValency = null;
		}
		else
			top += 3;

		top += 35;
		MakePriorityList(0, top);
		top += 34;
		mRobust = MakeCheckbox(StringExtensions.X(504), mEdit ? mTool!.IsCoining : false, 2, top);

		// Diameter edits form a three-column grid starting at y 460 + 115 = 575; e.g. L7 is column
		// 0, row 2, at top 575 + 70 = 645 and left 60.
		XMove = 60; YMove = 460;
		for (int i = 1; i <= diameters; i++)
		{
			// The flag is passed as nanok: L7 on the custom die and Hem40, and L12 and L13 on
			// P30P80, may be left blank.
			bool checkbox = i == 7 && (ShapeType == 0 || ShapeType == 6);
			if (ShapeType == 3)
			{
				if (i == 12 || i == 13)
					checkbox = true;
			}
			MakeNumericEdit("L" + i, 20, ((i - 1) % 3) * 150, ((i - 1) / 3) * 35 + 115, 100, checkbox, -1, EMeasure.Length, 500);
		}

		// Records each control created since saveChildrenCount, so the next type change can remove
		// them and Tag lookups can find them.
		for (int i = saveChildrenCount; i < Children.Count; i++)
			mParams.Add(Children[i]);

		// Overwrites each field with defaults before the first build for this type.
		SetDefaultMetrics(false);
		UpdateToolImage();
		MetricChanged();
	}

 
	/// <summary>
	/// Rebuilds mTool from the current field values and redraws the preview.
	/// </summary>
	void MetricChanged()
	{
		if (miSettingMetric)
			return;

        // First fills blank fields that must have a value, so the reads below see numbers.
        SetDefaultMetrics(true);
		// Alpha accepts zero; the other reads replace zero or negatives with the default, e.g. R =
		// 0 becomes 1.
		float angle = GetFromEdit("Alpha", 30, true);
		float radius = GetFromEdit("R", 1);
		float height = GetFromEdit("H", 120);
		float vwidth = GetFromEdit("V", 6);

		// With no holder combos both valencies come from mValency; an unparsable choice becomes
		// Unknown for the top and Nix for the bottom.
		string? topval = mTopValency == null ? mValency!.SelectedChoice : mTopValency.SelectedChoice;
		string? botval = mBotValency == null ? mValency!.SelectedChoice : mBotValency.SelectedChoice;
		if (!Enum.TryParse(topval, out EBValency enumTopVal))
			enumTopVal = EBValency.Unknown;

		if (!Enum.TryParse(botval, out EBValency enumBotVal))
			enumBotVal = EBValency.Nix;

		Dictionary<string, string> prm = new()
		{
			["Angle"] = angle.ToS(),
			["Radius"] = radius.ToS(),
			["Kind"] = mKind.ToString(),
			["TopValency"] = enumTopVal.ToString(),
			["BotValency"] = enumBotVal.ToString(),
			["VWidth"] = vwidth.ToS(),
			["Name"] = mName.Text.Trim(),
			["MaxLoad"] = ((double)(mTonnage.Value * 9.8 * (RALib.Unit == EUnit.Inch ? 3 : 1))).ToS(),
			["Priority"] = ((int)mPriorities[mPriority.Selection]).ToString(),
			["Robust"] = mRobust.Checked ? "1" : "0",
			["Pieces"] = "20,50,100",
			["Height"] = height.ToS(),
		};

		// A 180° angle zeroes radius and V width.
		if (DoubleExtensions.EQ(180, angle))
		{
			prm["Radius"] = "0";
			prm["VWidth"] = "0";
		}

        // Hem40 also passes L5, L6 and L8 as "Params", read with the one-argument GetFromEdit, so
        // a missing or invalid edit contributes 1.
        if (ShapeType == 6)
        {
            prm["Group"] = "Hem";
            prm.Add("Params", string.Join(',', GetSplParams(BParametric.EType.Hem40).Split(',').Select(GetFromEdit)));
        }

        // In edit mode the old tool's Args dictionary is moved onto each rebuilt tool, so its
        // entries persist across rebuilds and are then overwritten from the edits.
        Dictionary<string, float>? keptArgs = mEdit ? mTool.Parametric.Args : null;
		mTool = BTool.GetTool(GetShapeType(), prm, mPieces );
        if (mEdit && keptArgs != null)
			mTool!.Parametric.Args = keptArgs;

        // Edit mode copies as many L values as the tool's Args already hold; new tools try
        // L1..L13, and H2 is copied just before L9; missing edits are skipped by SetFromEdit.
        int diameters = mEdit ? mTool!.Parametric.Args.Where(a => a.Key.StartsWith('L')).Count() : 13;
		Enumerable.Range(1, diameters).ForEach(i =>
		{
			if (i == 9)
				SetFromEdit("H2");
			SetFromEdit($"L{i}");
		});
		mTool!.Parametric.Args["Flipped"] = mFlipped ? 1 : 0;

		mSideView = mTool!.Parametric.Build();

		UpdateTool();

		// D04 dies are marked to flip together.
		if (DieValency == EBValency.D04)
			mTool.FlipTogether = true;
	}

	/// <summary>
	/// Inverse of the selector mapping in PopulateUI; rows outside 0..6 become Custom.
	/// </summary>
	BParametric.EType GetShapeType()
	{
		return ShapeType switch
		{
			0 => BParametric.EType.Custom,
			1 => BParametric.EType.Sgl,
			2 => BParametric.EType.P40,
			3 => BParametric.EType.P30P80,
			4 => BParametric.EType.HemChannel,
			5 => BParametric.EType.Hem15,
			6 => BParametric.EType.Hem40,
			_ => BParametric.EType.Custom,
		};
	}

	/// <summary>
	/// Looks up an edit by Tag; a missing edit, or NaN in an edit that disallows it, reads as 1,
	/// while a NaN-allowed edit can return NaN.
	/// </summary>
	float GetFromEdit(string name)
	{
		var ed = mParams.OfType<RNumericEdit>().FirstOrDefault(a => (string?)a.Tag == name);
		if (ed == null)
			return 1;
		if (!ed.NanOK && double.IsNaN(ed.Value))
			return 1;
		return (float)ed.Value;
	}
	/// <summary>
	/// Writes an edit's value into the tool's Args under the same name; a missing edit or
	/// disallowed NaN leaves Args untouched.
	/// </summary>
	void SetFromEdit(string name)
	{
		var ed = mParams.OfType<RNumericEdit>().FirstOrDefault(a => (string?)a.Tag == name);
		if (ed == null)
			return;
		if (!ed.NanOK && double.IsNaN(ed.Value))
			return;
		mTool.Parametric.Args[name] = (float)ed.Value;
	}
	/// <summary>
	/// NaN falls back to defvalue, as does any value up to 0.000001 unless zeroOK; a missing edit
	/// reads 1 and does not fall back, e.g. V on a punch gives 1, not 6.
	/// </summary>
	float GetFromEdit(string name, float defvalue, bool zeroOK=false)
	{
		double d = GetFromEdit(name);
		if (double.IsNaN(d))
			return defvalue;
		if (!zeroOK && d <= 0.000001)
			return defvalue;
		return (float)d;
	}

	/// <summary>
	/// Same as the selector row; 0 before the selector exists.
	/// </summary>
	int ShapeType => mToolType == null ? 0 : mToolType.Selection;
	#region Helpers
	/// <summary>
	/// Right-aligns the label: with Right = screen width − left − XMove + 10, its right edge sits
	/// 10 px left of a control placed at left + XMove.
	/// </summary>
	private RLabel MakeLabel(string text, int left, int top)
	{
		RLabel? l = new(text, double.NaN, double.NaN, null, LabelSize, TextAlignment.Right)
		{
			Right = UILib.ScreenSize.Item1 - left - XMove + 10,
			Top = top + YMove
		};
		Children.Add(l);
		return l;
	}
	private RTextBox MakeTextEdit(string? label, string? text, int left, int top, int width)
	{
		// An empty label adds no label.
		if (label != "")
			_ = MakeLabel(label!, left, top + 2);

		RTextBox t = new(width, UILib.MonospacedFont, TextSize)
		{
			Text = text,
			Left = left + XMove,
			Top = top + YMove,
			Height = EditHeight,
			Margin = Geo.Thk(2, 3, 0, 0),
			Padding = Geo.Thk(2, 2, 0, 0),
			Owner = this
		};

		Children.Add(t);
		return t;
	}

	/// <summary>
	/// Tag holds the label so GetFromEdit, SetFromEdit and SetToEdit can find this edit by name;
	/// values are limited to 0..max.
	/// </summary>
	private RNumericEdit MakeNumericEdit(string? label, double val, int left, int top, int width, bool nanok=false, int decimals=-1, EMeasure measure = EMeasure.Length, double max = ToolEditMax)
	{
		if (label != "")
			_ = MakeLabel(label!, left + 1, top + 15 - 10);
		RNumericEdit e = new(val, width, measure, UILib.MonospacedFont, TextSize,decimals)
		{
			Left = left + XMove,
			Top = top + YMove,
			Height = EditHeight,
			Margin = Geo.Thk(2, 3, 0, 0),
			Padding = Geo.Thk(2, 3, 0, 0),
			Owner = this,
			NanOK = nanok,
			Tag=label

		};
		e.Min = 0;
		e.Max = max;
		
		// Each numeric edit rebuilds the tool when it loses focus, so the preview follows typed
		// values.
		e.LostFocus += (object o, RoutedEventArgs e) => MetricChanged();
		Children.Add(e);
		return e;
	}

	private RDropDownList MakeValencyCombo(string label, int x, int y, int dx, bool top)
	{
		_ = MakeLabel(label, x, y);
		RTextChoice cb = new(dx, EditHeight, RBrushes.CtrlBgrd, TextSize)
		{
			Left = x + XMove + 2,
			Top = y + YMove,
			TMargin = 2,
			LMargin = 2,
			DontChangeWidth = true
		};
		// Offers only valencies with a non-empty outline, filtered by name prefix: P for the upper
		// side, D for the lower.
		cb.Choices = Enum.GetValues(typeof(EBValency)).OfType<EBValency>().Where(a => BParametric.GetValencyPline(a).Length>0).Select(a => a.ToString()).Where(a=> a.StartsWith(top ? "P" : "D")).ToArray();
		Children.Add(cb);
		return cb;
	}

	private RDropDownList? MakePriorityList(int x, int y)
	{
		// Drops an earlier priority list if one is still attached before making the new one.
		if (mPriority != null)
			Children.Remove(mPriority);
		mPriority = new RTextChoice(250, EditHeight, RBrushes.CtrlBgrd, TextSize)
		{
			Left = x + XMove + 2,
			Top = y + YMove,
			TMargin=0,
		};

		mPriority.Choices = mPriorities.Select(a => StringExtensions.X(a)).ToArray();
		// New tools start on row 1, Good.
		mPriority.Selection = (mEdit ? (int)mTool!.NPenalty : 1);

		_ = MakeLabel(StringExtensions.X(507), x, y + 4);

		Children.Add(mPriority);
		return mPriority;
	}

	private RCheckbox MakeCheckbox(string label, bool iChecked, int x, int y)
	{
		RCheckbox c = new(label, null, TextSize, EditHeight)
		{
			Left = x + XMove,
			Top = y + YMove
		};
		c.Checked = iChecked;
		c.WhiteTick = true;
		Children.Add(c);
		return c;

	}
	/// <summary>
	/// New tool: selects the first combo entry found in the machine's punch or die list, which is
	/// only D04 for a die on a JFY machine. Edit mode: selects the entry matching the tool's top or
	/// bottom valency. No match leaves the selection as is.
	/// </summary>
	private void SelectDefaultValency(RDropDownList cb, BTool.EKind kind)
	{
		bool upper = kind == BTool.EKind.Punch || kind == BTool.EKind.PunchHolder;
        EBValency[] macVals = upper ? mBMC.PunchValency : mBMC.DieValency;
        if (kind == BTool.EKind.Die && mBMC.IsJFY())
            macVals = new EBValency[] { EBValency.D04 };

        int index = cb.Choices.ToList().IndexOf(a =>
		{
			if (!mEdit)
				return macVals.Any(b => b.ToString() == a);
			return a == (upper ? mTool!.TopValency : mTool!.BottomValency).ToString();
		});
		if (index != -1)
			cb.Selection = index;
    }

    private void SetToEdit(string name, double value, bool iOnlyIfNan = false)
    {
        miSettingMetric = true;
        var ed = mParams.OfType<RNumericEdit>().FirstOrDefault(a => (string?)a.Tag == name);
        if (ed != null)
        {
            // With iOnlyIfNan only blank edits that disallow NaN are filled; otherwise the value
            // is always written.
            if (!iOnlyIfNan || ((ed.Text.IsBlank() && !ed.NanOK)))
                ed.Value = value;
        }
        miSettingMetric = false;
    }

	/// <summary>
	/// Builds a "key=value" list and writes each pair to the edit with that Tag; keys without an
	/// edit for this type, like V on a punch, are ignored.
	/// </summary>
	private void SetDefaultMetrics(bool iOnlyIfNan)
	{
		string GetArgs() => string.Join(",", mTool!.Parametric.Args.Where(c => c.Key.StartsWith('L')).Select(e => $"{e.Key}={e.Value}"));

        // Edit mode takes the tool's own height, V, angle, radius and L args; new tools use fixed
        // sets per selector row, the custom die switching sets when the valency is D04.
        string setup = mEdit
            ? $"H={mTool.Height},V={mTool.GetVWidth()},Alpha={mTool.GetAngle()},R={mTool.GetRadius()},{GetArgs()}"
            : ShapeType switch
			{
				0 => DieValency == EBValency.D04 ? "H=46,V=16,Alpha=86,R=1,L1=10,L2=36,L3=10,L4=36,L5=0,L6=0,L7=20,L8=46,L9=46"
				: "H=100,V=16,Alpha=30,R=1.5,L1=15,L2=15,L3=30,L4=30,L5=20,L6=20,L8=70,L9=70",
				6 => "H=100,V=12,Alpha=30,R=1.5,L1=30,L2=30,L3=35,L4=35,L5=15,L6=50,L8=20",
				1 => "H=150,Alpha=30,R=1,L1=16,L2=75,L3=5,L4=20,L5=18,L6=40,L7=30,L8=20",
				2 => "H=150,Alpha=30,R=1,L1=40,L2=16,L3=70,L4=16,L5=18,L6=30,L7=5,L8=22",
				3 => "H=150,Alpha=30,R=1,L1=15,L2=40,L3=30,L4=30,L5=18,L6=30,L7=20,L8=25,L9=30,L10=45,L11=30,L12=15,L13=40",
				4 or 5 => "H=100,L1=30,L2=30",
				_ => null,
			};

		// Example: "H=100,L1=30,L2=30" writes 100 to H and 30 to L1 and L2.
		foreach (string pair in setup!.Split(','))
		{
			string[] kv = pair.Split('=');
			SetToEdit(kv[0], StringExtensions.ToDouble(kv[1]), iOnlyIfNan );
		}
	}


	#endregion region
}
