using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RightAngle;

/// <summary>
/// Rotary Table, compares to Track list table with expandable levels and fixed-size scrolling view. The display is
/// in 3 layers to create easier scrolling and layout - top for col headings, left for row headings, and core cell center.
/// If the row count > say 8, then the scroll box will be limited in the height so that the entire table does not span 
/// the screen. Users should choose to use the app at 1920x1080 resolution to get more of the data on one screen.
/// </summary>
public class RARotTable : UserControl
{	// Nice styling - background is white, but each solid color block has a shadow, because the color is transparent.
	/// <summary>
	/// Alpha of 1 keeps the brush nearly invisible while still giving the element a non-null
	/// background for hit testing.
	/// </summary>
	readonly Brush mTransBrush = new SolidColorBrush(Color.FromArgb(1, 216, 216, 224));
	readonly Brush mGrpBrush = new SolidColorBrush(Color.FromArgb(64, 0x33, 0x33, 0x33));
	readonly Brush mSelBrush = RBrushes.FocusBgrd;

	const int CellFontSize = 21;
	readonly Dictionary<object, Image> mExpandMap = new();
	readonly Dictionary<object, int> mRowMap = new();
	readonly List<object> mRows = new();

	readonly RARotTableData mCB;	// Data and callbacks
	DockPanel mDock;
	Grid mTop, mLeft, mCore;		// The 3 views
	ScrollViewer mTopS, mLeftS, mCoreS;
	double myRow;

	Point mDownPt, mMovePt;
	bool mTextChanged;
	bool mEditing;
	readonly bool mReadOnly;
	public bool EditAllRows;

	Border[,] mCells;				// The core is a formatted grid of cells
	RNumericEdit mBox;				// Box used to edit a double
	Border mEBorder;				// Border that contains mBox
	bool mECombo;					// Text choice combo instead of numeric
	object mERow;					// Row and col of editing cell
	int mECol;

	public object SelectedRow => mERow;
	public object SelectedValue => mERow != null ? mCB.GetData(mERow, mECol) : null;

	/// <summary>
	/// Control the commit of data on a timer, simpler than all the hookups.
	/// </summary>
	public void Commit()
	{
		TryUpdateData();
		StopEditing();
	}

	public void ScrollTo(int col)
	{	mTopS?.ScrollToHorizontalOffset(col * mCB.ColWidth);
	}

	public void Regenerate()
	{	BuildContent();
	}

	public void RefreshValues(int col)
	{
		foreach (var row in mRows)
			Refresh(row, col);
	}

	public void RefreshAllRows(params object[] rows)
	{
		for (int i = 0; i < mCB.Cols; i++)
			rows.ForEach(row => Refresh(row, i));
	}

	public void CopySelectedRowToAll()
	{
		if (mERow == null)
			return;

		PushData(mERow, mECol, mCB.GetData(mERow, mECol), true);
	}

	/// <summary>
	/// Clients can store the width set in App.xaml and adjust the callback accordingly when creating the table.
	/// </summary>
	public RARotTable(RARotTableData data, bool allowEditing)
	{
		mCB = data;
		mCB.Table = this;
		mReadOnly = !allowEditing;

		Focusable = true;
		IsTabStop = true;

		mGrpBrush.Freeze();
		mTransBrush.Freeze();

		BuildContent();
	}

	/// <summary>
	/// Static, so collapsed groups stay collapsed across rebuilds and across every table instance
	/// that shares the same group objects.
	/// </summary>
	static readonly HashSet<object> mCollapsed = new();

	void BuildContent()
	{
		mDock = new DockPanel();
		mECol = 0;

		mERow = null;			// E - Edit box state
		mBox = null;

		mRowMap.Clear();
		mRows.Clear();
		mExpandMap.Clear();

		if (mCB.Cols == 0)
		{	Content = mDock;
			return;
		}

		var tmp = MakeCell(" ");		// Compute initial row height with a small string
		tmp.Measure(new Size(9999, 9999));
		// Row height comes from measuring a one-space cell, so every row, header and spacer uses
		// the same rounded height.
		myRow = Math.Round(tmp.DesiredSize.Height, MidpointRounding.AwayFromZero);

		var panel = new StackPanel();
		// Spacers above and below the row names match the header row and the horizontal scrollbar,
		// so left rows line up with core rows.
		panel.Add(new Border(){ Height = myRow });

		mLeft = new Grid(){ VerticalAlignment = VerticalAlignment.Top };
		panel.Add(mLeft);
		panel.Add(new Border(){ Height = myRow });
		mLeftS = UI.MakeScrollViewer(panel, PanningMode.Both, ScrollBarVisibility.Disabled, ScrollBarVisibility.Hidden);

		// All 3 scrollviewers are driven to have the same offset (e above), but the core
		// generates the wheel, keys, and touch. Disable these features on the left and top.
		mLeftS.PreviewMouseWheel += (s,e) => e.Handled = true;
		// Left and core push offsets to each other; the echo stops because setting an unchanged
		// offset raises no further ScrollChanged.
		mLeftS.ScrollChanged += (s,e) =>
		{	mCoreS.ScrollToVerticalOffset(mLeftS.VerticalOffset);
		};
		mDock.Add(mLeftS, Dock.Left);

		// The extra 0 here makes column alignment more accurate, perhaps caused by the scrollbar size?
		mTop = new Grid(){ Margin = Geo.Thk(0, 0, 50, 0) };
		mTopS = UI.MakeScrollViewer(mTop, PanningMode.Both, ScrollBarVisibility.Hidden, ScrollBarVisibility.Disabled);
		mTopS.ScrollChanged += (s,e) =>
		{	mCoreS.ScrollToHorizontalOffset(mTopS.HorizontalOffset);
		};
		mDock.Add(mTopS, Dock.Top);

		mCore = new Grid(){ VerticalAlignment = VerticalAlignment.Top };
		mCoreS = UI.MakeScrollViewer(mCore);
		mCoreS.ScrollChanged += (s,e) =>
		{	mLeftS.ScrollToVerticalOffset(mCoreS.VerticalOffset);
			mTopS.ScrollToHorizontalOffset(mCoreS.HorizontalOffset);
		};
		mDock.Children.Add(mCoreS);

		int cols = mCB.Cols;		// Create layouts, sized to 1 col and 1 row
		mTop.AddRow(myRow);
		foreach (var group in mCB.Groups)
		{	
			// Fill in left row names and the and core group rows with a header?
			int n = mLeft.RowDefinitions.Count;

			// A group header row is only added when there are two or more groups; with one group
			// its rows start at grid row 0.
			if (mCB.Groups.Count > 1)
			{	mLeft.AddRow(myRow);
				var brd = MakeCell(group, left:true);
				brd.BorderThickness = Geo.Thk(0, 1, 0, 0);
				brd.Background = RBrushes.CtrlBgrd;
				brd.Tag = group;
				brd.MouseUp += OnToggleGroup;
				brd.MouseDown += OnGroupMouseDown;

				var spanel = new StackPanel(){ Orientation = Orientation.Horizontal };
				var img = UI.GetUIIcon("expand-open").ToImage(0, 0).Set(VerticalAlignment.Center).SetMargin(4, 0, 2, 0);
				img.Width = img.Height = myRow - 6;
				img.Stretch = Stretch.Uniform;
				// The cell's text is moved out of the border so the expand icon can sit in front
				// of it in one horizontal panel.
				var child = brd.Child;
				brd.Child = null;
				spanel.Add(img).Add(child);
				brd.Child = spanel;

				mLeft.Add(brd, n, 0);
				mExpandMap.Add(group, img);

				mCore.AddRow(myRow);		// Core
				brd = MakeCell(" ");
				brd.Background = RBrushes.CtrlBgrd;
				brd.BorderThickness = Geo.Thk(0, 1, 0, 0);
				brd.Tag = group;
				brd.MouseUp += OnToggleGroup;
				brd.MouseDown += OnGroupMouseDown;
				mCore.Add(brd, n, 0);
				// The core header is one cell spanning every column, so a click anywhere across
				// the row toggles the group.
				Grid.SetColumnSpan(brd, cols);
			}
			n = mLeft.RowDefinitions.Count;
			foreach (var row in mCB.Rows(group))
			{	
				mCore.AddRow(myRow);
				mLeft.AddRow(myRow);

				string s = UI.GetUnitLegend(mCB.GetSemantics(row));
				var lbrd = MakeCell(row, left:true, suffix:s);
				lbrd.BorderThickness = Geo.Thk(0, 1, 0, 0);
				mLeft.Add(lbrd, n, 0);

				// mRowMap gives the grid row index shared by mLeft, mCore and mCells; header rows
				// take indices but have no map entry.
				mRowMap.Add(row, n);
				mRows.Add(row);
				n++;
			}
		}

		double width = mCB.ColWidth;
		for (int i = 0; i < cols; i++)
		{	mTop.AddColumn(width);
			mCore.AddColumn(width);
			var brd = MakeCell(mCB.ColName(i));
			brd.BorderThickness = Geo.Thk(1,0,0,0);
			mTop.Add(brd, 0, i);
		}

		// Sized by left row count so header indices stay valid; their slots remain null in mCells.
		mCells = new Border[mLeft.RowDefinitions.Count, cols];		// Query all rows and cols (minus collapsed rows) to fill in data
		for (int c = 0; c < cols; c++)
		foreach (var group in mCB.Groups)
		foreach (var row in mCB.Rows(group))
		{	var type = mCB.GetSemantics(row);
			var data = mCB.GetData(row, c);
			bool read = mCB.IsReadOnly(row, c) || mReadOnly;
			var brd = MakeCell(data, sem:type, readOnly:read);
			brd.Tag = new object[]{row, c};
			// Cells with no data get no mouse handlers, so they can never be selected or edited.
			if (data != null)
			{	brd.MouseUp += OnCellClicked;
				brd.MouseDown += OnMouseDown;
				brd.MouseMove += OnMouseMove;
			}

			int n = mRowMap[row];
			mCells[n, c] = brd;
			mCore.Add(brd, n, c);
		}

		// Turn off rows in any already collapsed groups
		foreach (var group in mCB.Groups)
			SetGroupSize(group);

		Content = mDock;
	}

	/// <summary>
	/// Create a Border that displays its contents in bigger text.
	/// </summary>
	Border MakeCell(object obj, EMeasure sem = EMeasure.None, bool left = false, bool readOnly = false, string suffix = null)
	{
		var tbox = MakeTextBlock(obj, sem, readOnly);
		if (left)
			tbox.HorizontalAlignment = HorizontalAlignment.Left;

		Border brd = new()
		{	BorderThickness = Geo.Thk(1,1,0,0), BorderBrush = RBrushes.Contrast, Background = RBrushes.WinBgrd };

		if (suffix == null)
			brd.Child = tbox;
		else
		{	var spanel = new StackPanel(){ Orientation = Orientation.Horizontal };
			spanel.Add(tbox);
			var l = new TextBlock(){ Text = suffix, Foreground = RBrushes.UnitLabel, FontSize = 16.8 };
			l.SetMargin(6,0, 3, 0);
			spanel.Add(l);
			brd.Child = spanel;
		}

		return brd;
	}
	TextBlock MakeTextBlock(object obj, EMeasure sem, bool readOnly)
	{
		double scale = UI.GetScale(sem);		// If it is double, apply scale and round, else a general tostring
		// Small scales get three decimals so converted values do not round to zero, e.g. a scale
		// of 0.03937 shows 1 as 0.039.
		int dp = scale < 0.1 ? 3 : 2;
		bool num = obj is not Enum;

		string s = mCB.GetPrintable(obj);
		if (s == null)
			s = num ? UI.ToS(obj, scale, dp) : obj.X();

		TextBlock tbox = new()
		{	Text = s, Margin = Geo.Thk(3, 0, 3, 0), HorizontalAlignment = HorizontalAlignment.Right, Foreground = readOnly ? RBrushes.ReadOnlyText : RBrushes.Text };

		tbox.FontFamily = num ? UILib.MonospacedFont : UILib.BigFont;
		tbox.FontSize = CellFontSize;
		return tbox;
	}
	
	void SetGroupSize(object group)
	{
		bool yes = mCollapsed.Contains(group);
		// Collapsing sets row heights to 0 instead of removing rows, so mRowMap and mCells indices
		// stay fixed.
		GridLength size = new(yes ? 0 : myRow);

        foreach (var row in mCB.Rows(group))
        {	var n = mRowMap[row];
			mCore.RowDefinitions[n].Height = size;
			mLeft.RowDefinitions[n].Height = size;
		}
		if (mExpandMap.TryGetValue(group, out var img))
			img.Source = UI.GetUIIcon(yes ? "expand-open" : "expand-close");
	}

	public void Refresh(object row, int col)
	{	// Refresh the display of a row wrt an updated model
		if (!mRowMap.TryGetValue(row, out var n))
			return;

		var brd = mCells[n,col];
		var read = mCB.IsReadOnly(row, col) || mReadOnly;
		brd.Child = MakeTextBlock(mCB.GetData(row,col), mCB.GetSemantics(row), read);
	}

	void ShiftFocus(Key key)
	{
		int col = mECol;
		int row = mRows.IndexOf(mERow);

		if (row == -1)
			return;

		// The cap on tries is the larger of columns and rows, enough to pass every read-only or
		// empty cell in the moving direction.
		int dc = 0, dr = 0, tr = Math.Max(mCB.Cols, mRows.Count);
		switch (key)
		{
			case Key.Down: case Key.Enter: dr++; break;
			case Key.Up: dr--; break;
		}
		if (dr == 0) return;
		
		// Skips collapsed rows by growing the step; the i != mRows.Count guard stops the loop once
		// every row has been tried when all are collapsed.
		for (int i = 0; ; i++)
		{	int j = (row+dr+mRows.Count*2)%mRows.Count;
			if (mCore.RowDefinitions[mRowMap[mRows[j]]].Height.Value.IsZero() && i != mRows.Count)
				dr += dr < 0 ? -1 : 1;
			else
				break;
		}

		for (int i = 0; i < tr; i++)
		{
			row = (row+dr+mRows.Count*2)%mRows.Count;
			// dc is always 0 here, so only the row changes.
			col = (col+dc+mCB.Cols)%mCB.Cols;

			if (StartEditing(mRows[row], col))
				break;
		}
	}

	bool PushData(object row, int col, object data, bool forceedit = false)
	{
		// The first column's set decides success; copies into other columns ignore their own
		// results.
		if (!mCB.SetData(row, col, data))
			return false;

		if (EditAllRows || forceedit)
			for (int i = 0; i < mCB.Cols; i++)
				if (i != col)
				{
					mCB.SetData(row, i, data);
					Refresh(row, i);
				}

		return true;
	}

	// Either the cell is being fully edited with a number edit box, or selected text list.
	bool StartEditing(object row, int col)
	{
		// mEditing is set before the read-only and null checks, so a refused start still counts as
		// editing.
		mTextChanged = false;
		mEditing = true;

		if (mCB.IsReadOnly(row, col))
			return false;

		object o = mCB.GetData(row, col);
		if (o == null)
			return false;

		mERow = row;
		mECol = col;
		var brd = mCells[mRowMap[row], col];

		// Enum values are edited in place through keys and a popup list, with no text box.
		if (o is Enum)
		{	brd.Background = mSelBrush;
			brd.KeyDown += OnChoiceKey;
			mECombo = true;
			mEBorder = brd;
			brd.Focusable = true;
			brd.Focus();
			return true;
		}

		// The redundant toString is to guarantee double extra digits
		double scale = UI.GetScale(mCB.GetSemantics(row));
		int dp = RALib.DecimalPlace;
		var s = UI.ToS(o, scale, dp);

		// The box gets the value already scaled to display units; TryUpdateData divides by the
		// scale again when saving.
		mBox = new RNumericEdit(s.ToDouble(0), mCB.ColWidth)
		{	Text = s, Background = Brushes.Transparent, Margin = Geo.Thk(1,0,1,0),  BorderThickness = Geo.Thk(0),
			TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
			Owner = this
		};

		mBox.PreviewKeyDown += OnTextBoxKeyDown;
		mBox.TextChanged += OnTextBoxTextChanged;
		mBox.LostFocus += OnLostFocus;

		brd.Child = mBox;
		// Range is in model units, while the box shows scaled units; the saved value is clamped
		// again after unscaling.
		var (min, max) = mCB.GetRange(row, col);
		mBox.Min = min;
		mBox.Max = max;
		mBox.Focus();

		return true;
	}
	void OnLostFocus(object sender, RoutedEventArgs e)
	{	Commit();
	}

	void StopEditing()
	{
		mEditing = false;
		if (mBox != null)
		{	Refresh(mERow, mECol);
			mBox = null;
		}
		if (mEBorder != null)
		{	mEBorder.Background = Brushes.Transparent;
			mEBorder.Focusable = false;
			mEBorder.KeyDown -= OnChoiceKey;
			mEBorder = null;
			mECombo = false;
		}
	}
	bool TryUpdateData()
	{
		// Nothing is written unless the text changed, so focusing and leaving a cell never alters
		// the model.
		if (mTextChanged && mBox != null)
		{	
			object o = mCB.GetData(mERow, mECol);
			// Returning true with no data lets the caller carry on as if the save worked.
			if (o == null)
				return true;

			if (o is double || o is float)
			{
				var (min, max) = mCB.GetRange(mERow,mECol);
				// A parse failure returns false, which keeps the box open on Tab, Enter, Up or
				// Down.
				if (!RA.TryParse(mBox.Text, out double v))
					return false;

				// Example: scale 25.4 with text 50.8 saves 2.0 before clamping to the range.
				double val = (v/UI.GetScale(mCB.GetSemantics(mERow))).Clamp(min, max);	// Scaled but still unrounded

				if (o is float)
				{
					float dval = (float) val;
					return PushData(mERow, mECol, dval);
				}
				else
					return PushData(mERow, mECol, val);
			}
			else if (o is string)
				return PushData(mERow, mECol, mBox.Text);
		}
		return true;
	}

	void OnMouseDown(object sender, MouseButtonEventArgs e)     { mDownPt = e.GetPosition(this); }
	void OnMouseMove(object sender, MouseEventArgs e)           { mMovePt = e.GetPosition(this);  }

	/// <summary>
	/// Clicks switch the editing cell. We have to check the mouse movement to see whether it
	/// should suppress a click.
	/// </summary>
	void OnCellClicked(object sender, MouseButtonEventArgs e)
	{	var brd = (Border) sender;

		// Clicks after more than 10 pixels of pointer movement count as a pan or drag and are
		// ignored.
		if (mDownPt.DistToSq(mMovePt) > 10*10)
			return;

		if (mReadOnly) return;
		var tag = brd.Tag as object[];
		var row = tag[0];
		var col = (int) tag[1];

		if (mCB.IsReadOnly(row, col))
			return;

		if (mEBorder == brd)
		{
			if (mECombo)
			{	var cur = mCB.GetData(mERow, mECol);

				// Pop up a ui.RTextChoice
				var scope = mCB.GetScope(mERow, mECol);
				// With two choices or fewer, clicking just cycles to the next value instead of
				// showing a list.
				if (scope.Count <= 2)
				{	OnChoiceKey(Key.Space);
					return;
				}

				int sel = scope.IndexOf(cur);
				var rt = new RTextChoice(150, 20){ Choices = scope.Select(a => a.X()) };
				if (sel != -1)
					rt.Selection = sel;

				double x = 0, y = 0;
				if (mEBorder.IsDescendantOf(this))
				{	var p = mEBorder.TransformToAncestor(this).Transform(default);
					// Popup position is clamped so it stays within screen size, using the cell's
					// position in this control.
					x = p.X.Clamp(0, UILib.ScreenSize.Item1 - rt.Width);
					y = p.Y.Clamp(0, UILib.ScreenSize.Item2 - rt.ChoiceCount * rt.Height);
				}
				new RTextChoice.TextChoices(rt, x, y).ShowDialog();
			
				int n = rt.Selection;
				if (n != -1 && n != sel)
				{	PushData(mERow, mECol, scope[n]);
					Refresh(mERow, mECol);
				}
			}
		}
		else
		{	// Here, we just stop the current editing session and create a new one at the cell
			// Clicking the cell already being edited does nothing, so the text box is not rebuilt
			// mid-edit.
			if (mERow != row || mECol != col || !mEditing)
			{
				TryUpdateData();
				StopEditing();
				StartEditing(row, col);
			}
		}
	}
	void OnChoiceKey(object sender, KeyEventArgs e)
	{	e.Handled = OnChoiceKey(e.Key);
	}
	bool OnChoiceKey(Key key)
	{
		int dm = 0;
		switch (key)
		{
			case Key.Space: case Key.PageDown: dm = 1; break;
			case Key.PageUp: dm = -1; break;
		}
		if (dm != 0)
		{	
			var cur = mCB.GetData(mERow, mECol);
			var scope = mCB.GetScope(mERow, mECol);
			// Adding twice the count keeps the modulo positive when stepping back from index 0 or
			// when IndexOf returns -1.
			int sel = (scope.IndexOf(cur) + dm + scope.Count*2) % scope.Count;

			PushData(mERow, mECol, scope[sel]);
			Refresh(mERow, mECol);
			return true;
		}
		else
		{	switch (key)
			{	case Key.Tab: case Key.Up: case Key.Down:
					StopEditing();
					ShiftFocus(key);
					return true;
			}
		}
		return false;
	}

	void OnTextBoxTextChanged(object sender, TextChangedEventArgs e)
	{	// It would be nice to accept tab, enter or clicking outside the box. Validation?
		mTextChanged = true;
	}
	void OnTextBoxKeyDown(object sender, KeyEventArgs e)
	{
		switch (e.Key)
		{	case Key.Escape:
				StopEditing();
				break;
			case Key.Tab: case Key.Enter: case Key.Down: case Key.Up:
				if (TryUpdateData())
				{	StopEditing();
					ShiftFocus(e.Key);
				}
				break;
			default:
				// Other keys reach the text box unhandled and so are typed normally.
				return;
		}
		e.Handled = true;
	}

	bool mGroupMouseDown;
	void OnGroupMouseDown(object sender, MouseButtonEventArgs e)
	{	mGroupMouseDown = true;
	}
	void OnToggleGroup(object sender, MouseButtonEventArgs e)
	{
		// The toggle only fires when the press also landed on a group header, so a drag released
		// over one does not toggle.
		if (!mGroupMouseDown)
			return;
		
		mGroupMouseDown = false;
		var group = (sender as Border).Tag;
		// Add returns false when the group is already collapsed; it is then removed, flipping the
		// state.
		if (!mCollapsed.Add(group)) mCollapsed.Remove(group);
		SetGroupSize(group);
	}
}
