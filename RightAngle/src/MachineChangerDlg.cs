/*
 * Lets the user pick the active bend machine from a list that can be searched and is grouped by
 * brand, and switches to that machine when the dialog's Done command is clicked. MachineChanger
 * owns a search box and a MachineList. Each text change discards the list and builds a new one
 * filtered by the search text, so the selection returns to the installed machine id. MachineList
 * keeps only machines of type "Bend", groups them by brand using the first three characters of
 * their id, and tracks the clicked row in MacID. On Done, the dialog writes mTable.MacID into
 * RALib.MachineID and reinitialises the machine, putting the id back if no BendMachine is found
 * for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Flux.API;
using static RightAngle.StringResources;

namespace RightAngle;
/// <summary>
/// Dialog whose DialogResult is true only when the chosen machine is already active or was switched
/// to successfully.
/// </summary>
class MachineChanger : RDialog
{
   /// <summary>
   /// The search row starts at y 45 and takes 40, so the table begins at 85.
   /// </summary>
   const int MCListTop = 85;
   const int LMargin = 10;
   /// <summary>
   /// Height of the table, also added to the running y that sizes the dialog.
   /// </summary>
   const int MCHeight = 550; // Fixed height

   MachineList mTable;
   /// <summary>
   /// Every rebuilt list starts with this id selected, not with the row the user last clicked.
   /// </summary>
   readonly int mInstalledMCId;
   readonly RTextBox mSearch;

   public MachineChanger(RDialog parent, int machineId) : base(parent, true, false, true, false, true)
   {
      mInstalledMCId = machineId;
      // With a width of 700 the search box is 630 wide and the search icon sits at x 645, while
      // the list is 680 wide at left 10.
      Width = 700;
      Caption = msg(1056);
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Background = RBrushes.DlgBgrd;
      double y = 45;   // Top

      Children.Add(mSearch = new RTextBox(Width - 70){ Height = 30, Top = y, Left = LMargin });
      Children.Add(new RImage
      {
         Left = Width - 55,
         Top = y + 2,
         Source = ResUtils.GetImage($"Search.png"),
      });
      mSearch.TextChanged += OnSearchTextChanged;
      y += 40;

      AddTable();
      y += MCHeight;

      // Worked height: 45 + 40 + 550 + 70 = 705.
      Height = y + 70;
      OKCancel = true;
      // Action receives toolbar property changes until OnClosed unsubscribes it.
      mToolBar.PWatch(Action);
      // The delegate reads the mTable field when it runs, so focus goes to whichever table is
      // current at that time.
      UILib.DoAfter(0, delegate { mTable.Focus(); });
   }

   protected override void OnClosed(EventArgs e)
   {
      base.OnClosed(e);
      // Both subscriptions made in the constructor are removed here.
      mSearch.TextChanged -= OnSearchTextChanged;
      mToolBar.PUnwatch(Action);
   }

   /// <summary>
   /// Any clicked command other than Done ends with DialogResult false. For Done, choosing the
   /// machine that is already active returns true at once. Otherwise the new id is set before
   /// HomePage.InitMachine is called. If BendMachine.Get finds nothing, only RALib.MachineID is put
   /// back and message 578 reports the id.
   /// </summary>
   void Action(object o, ERAProp prop)
   {
      // Only Click notifications act; other property changes are ignored.
      if (prop != ERAProp.Click)
         return;
      bool success = false;
      if (mToolBar.ClickedCmd == ECmd.Done)
      {
         if (mTable.MacID.ToInt() == RALib.MachineID)
         {
            DialogResult = true;
            return;
         }
         // Kept so the id can be reverted when the lookup below fails.
         int prevMachineId = RALib.MachineID;
         RALib.MachineID = mTable.MacID.ToInt();
         HomePage.InitMachine();
         if (BendMachine.Get(mTable.MacID) == null)
         {
            RALib.MachineID = prevMachineId;
            Toast.Error(msg(578, mTable.MacID));
            success = false;
         }
         else
         {
            // Settings are reinitialised only when MLib reports them OK.
            if (MLib.SettingsOK)
               MLib.ReInitSettings(true);
            success = true;
         }
      }
      DialogResult = success;
   }

   void OnSearchTextChanged(object sender, TextChangedEventArgs e)
   {
      // Rebuilding on each keystroke reruns the filter and grouping, and drops any row clicked in
      // the previous list.
      AddTable();
   }

   void AddTable()
   {
      // The old table is removed before the new one is added, so only one list occupies this spot.
      Children.Remove(mTable);
      mTable = new MachineList(mInstalledMCId, 680, MCHeight, mSearch.Text);
      mTable.SetLeft(LMargin).SetTop(MCListTop);
      Children.Add(mTable);
   }
}

/// <summary>
/// UI List to select the type of machine
/// </summary>
public class MachineList : UserControl
{
   #region Static

   /// <summary>
   /// Maps the first three characters of a machine id to a brand group. GetBrand sends any id not
   /// listed here, or shorter than three characters, to "Others".
   /// </summary>
   static readonly Dictionary<string, string> sOEMIds = new()
   {
      // Valdano
      ["120"] = "Valdano",
      ["121"] = "Valdano",
      ["220"] = "Valdano",
      ["320"] = "Valdano",

      // Accurpress
      ["112"] = "Accurpress",

      // Amada
      ["152"] = "Amada",

      // Cincinnati
      ["132"] = "Cincinnati",

      // Dener
      ["252"] = "Dener",

      // Ermaksan
      ["242"] = "Ermaksan",

      // JFY
      ["202"] = "JFY",

      // Komatsu
      ["172"] = "Komatsu",

      // LVD
      ["142"] = "LVD",

      // Muratec
      ["192"] = "Muratec",

      // PrimaPower
      ["162"] = "PrimaPower",

      // Safan
      ["182"] = "Safan",

      // Ursviken
      ["212"] = "Ursviken",

      // Proteck
      ["222"] = "Proteck",

      // Bystronic
      ["122"] = "Bystronic",

      // Adira
      ["232"] = "Adira",
   };

   /// <summary>
   /// Placed between id and NC name in each machine row; OnMachineSelection splits on it to get the
   /// id back.
   /// </summary>
   const string Sep = " • ";
   const int CellFontSize = 21;

   #endregion

   #region Members

   /// <summary>
   /// Maps each brand to its machines sorted by Id. Key order sets row order in BuildContent and
   /// the offsets in SelectedToVisible.
   /// </summary>
   readonly Dictionary<string, List<MCIndex>> mMacList;
   /// <summary>Group, image</summary>
   readonly Dictionary<object, Image> mExpandMap = new();
   /// <summary>
   /// Starts as the installed machine id and changes on each row click; the owning dialog reads it
   /// on Done.
   /// </summary>
   public string MacID = "";

   /// <summary>
   /// Alpha 1 of 255: an almost transparent background given to the previously selected row when
   /// another row is clicked.
   /// </summary>
   readonly Brush mTransBrush = new SolidColorBrush(Color.FromArgb(1, 216, 216, 224));
   readonly Brush mSelBrush = RBrushes.FocusBgrd;
   /// <summary>
   /// Set while building for the row matching MacID and again on each click, so only one row keeps
   /// mSelBrush.
   /// </summary>
   TextBlock mPrevSel;

   /// <summary>
   /// Grid row index of each machine row, used by SetGroupSize to resize a group.
   /// </summary>
   readonly Dictionary<object,int> mRowMap = new();
   readonly List<object> mRows = new();
   /// <summary>
   /// Groups whose machine rows are shrunk to zero height; header clicks toggle membership.
   /// </summary>
   readonly HashSet<object> mCollapsed = new();
   /// <summary>
   /// Set by a press on a header so that a release toggles a group only after such a press.
   /// </summary>
   bool mGroupMouseDown;

   DockPanel mDock;
   Grid mCore;
   ScrollViewer mCoreS;
   double myRow;
   #endregion

   /// <summary>
   /// When 17 or more machines pass the filter, every group except the selected machine's brand is
   /// collapsed. If MacID matches no machine, the first group stays open instead. The view then
   /// scrolls toward the selected row.
   /// </summary>
   public MachineList(int machineId, double width, double height, string search)
   {
      Width = width;
      Height = height;
      Focusable = true;
      IsTabStop = true;
      mSelBrush.Freeze();
      mTransBrush.Freeze();

      IEnumerable<MCIndex> sel = Flux.API.Machine.Available.Where(a => a.Type == "Bend");
      // A blank search keeps all bend machines; otherwise a machine stays when ContainsIC holds
      // for its Id or its NCName.
      if (!search.IsBlank())
         sel = sel.Where(a => a.Id.ContainsIC(search) || a.NCName.ContainsIC(search));

      mMacList = sel
                 .GroupBy(a => GetBrand(a.Id))
                 .ToDictionary(g => g.Key, g => g.OrderBy(a => a.Id).ToList());

      MacID = machineId.ToString();
      BuildContent();

      // Skip(16).Any() is true for 17 or more matches; smaller lists stay fully expanded.
      if (sel.Skip(16).Any())
         CollapseOtherGroups();

      SelectedToVisible();
  }

   #region Secondary Methods
   /// <summary>
   /// Each brand gets a header row myRow high with an expand icon. Below it comes one row per
   /// machine, myRow + 4 high and indented 40, showing "Id • NCName". Machine rows are recorded in
   /// mRowMap and mRows.
   /// </summary>
   void BuildContent()
   {
      mDock = new DockPanel();

      mRowMap.Clear();
      mRows.Clear();
      mExpandMap.Clear();

      // default row height
      Border b = MakeCell(" ");
      // A blank cell measured with ample space gives the natural height of one text line at the
      // cell font. Rounded half away from zero, it becomes the row unit used throughout.
      b.Measure(new Size(9999, 9999));
      myRow = Math.Round(b.DesiredSize.Height, MidpointRounding.AwayFromZero);

      // Control Host
      var stack = new StackPanel();
      mCore = new Grid() { VerticalAlignment = VerticalAlignment.Top };
      stack.Add(mCore);

      mCoreS = UI.MakeScrollViewer(stack, PanningMode.Both, ScrollBarVisibility.Hidden,
                                   ScrollBarVisibility.Visible, true);
      mDock.Add(mCoreS);

      foreach (string group in mMacList.Keys)
      {
         int row = mCore.RowDefinitions.Count;
         if (mMacList.Count > 0)
         {
            // add group header
            mCore.AddRow(myRow);
            Border groupCell = MakeCell(group, true);
            groupCell.Tag = group;
            groupCell.MouseUp += OnGroupMouseUp;
            groupCell.MouseDown += OnGroupMouseDown;

            var stk = new StackPanel() { Orientation = Orientation.Horizontal };
            var img = UI.GetUIIcon("expand-open").ToImage().Set(VerticalAlignment.Center).SetMargin(4, 0, 4, 0);
            img.Width = img.Height = myRow - 6;
            img.Stretch = Stretch.Uniform;
            var elm = groupCell.Child;
            // The text block must leave the border before it joins the stack, since a WPF element
            // can have only one parent.
            groupCell.Child = null;   // To break parent tree
            stk.Add(img).Add(elm);
            groupCell.Child = stk;
            mCore.Add(groupCell, row);
            // The icon is kept per group so SetGroupSize can swap its picture.
            mExpandMap.Add(group, img);
         }
         // Machine rows start right after the header just added.
         row = mCore.RowDefinitions.Count;
         foreach (MCIndex ma in mMacList[group])
         {
            mRowMap.Add(ma, row);
            mRows.Add(ma);
            mCore.AddRow(myRow + 4);
            // The row for MacID is built highlighted, which also stores it in mPrevSel.
            var id = MakeTextBlock($"{ma.Id}{Sep}{ma.NCName}", ma.Id == MacID);
            id.SetMargin(40, 0, 0, 0);
            mCore.Add(id, row);
            row++;
         }
      }

      Content = mDock;
   }

   Border MakeCell(string text, bool highlight = false)
   {
      TextBlock t = MakeTextBlock(text);
      var b = new Border
      {
         BorderBrush = RBrushes.Contrast
      };
      if (highlight)
         b.Background = RBrushes.CtrlBgrd;
      b.Child = t;
      return b;
   }

   /// <summary>
   /// Every text block gets OnMachineSelection, headers included; header text has no Sep, so clicks
   /// on headers are ignored there.
   /// </summary>
   TextBlock MakeTextBlock(string text, bool selected = false)
   {
      var t = new TextBlock()
      {
         Text = text,
         HorizontalAlignment = HorizontalAlignment.Left,
         Foreground = RBrushes.Text,
         Width = Width - 40,
      };
      t.FontFamily = UILib.BigFont;
      t.FontSize = CellFontSize;
      if (selected)
      {
         t.Background = mSelBrush;
         mPrevSel = t;
      }
      t.MouseDown += OnMachineSelection;
      return t;
   }

   /// <summary>
   /// expanded is true when the group is in mCollapsed. In that case its machine rows get height 0
   /// and the icon shows "expand-open"; otherwise the rows get myRow and the icon "expand-close".
   /// Header rows are never resized.
   /// </summary>
   void SetGroupSize(object group)
   {
      bool expanded = mCollapsed.Contains(group);
      GridLength len = new GridLength(expanded ? 0 : myRow);
      List<MCIndex> misOfGroup = mMacList[(string)group];
      foreach (MCIndex mis in misOfGroup)
      {
         int row = mRowMap[mis];
         mCore.RowDefinitions[row].Height = len;
      }
  
      mExpandMap[group].Source = UI.GetUIIcon(expanded ? "expand-open" : "expand-close");
  }

   void CollapseOtherGroups()
   {
      // The selected machine's brand stays open, or the first group when MacID matches none. An
      // empty list leaves nothing to do.
      string group = SelectedBrand ?? mMacList.Keys.FirstOrDefault();

      if (group == null)
         return;

      // collapse all other groups except the selected group
      mCollapsed.AddRange(mMacList.Keys.Where(a => a != group));
      // The open group is also passed through SetGroupSize, so its rows are set to myRow.
      foreach (string key in mMacList.Keys)
         SetGroupSize(key);
   }

   /// <summary>
   /// The offset adds one myRow for each header before the selected brand and one myRow for each
   /// machine ahead of the selected one in its group. For example, with the third brand, the fourth
   /// machine and myRow 30, the offset is 2 × 30 + 3 × 30 = 150. Machine rows of earlier groups are
   /// not counted.
   /// </summary>
   void SelectedToVisible()
   {
      // Nothing to scroll to when no row was built selected.
      if (mPrevSel == null)
         return;
      string group = SelectedBrand;
      if (group == null)
         return;
      double y = 0;
      foreach (string key in mMacList.Keys)
      {
         if (key == group)
            break;
         y += myRow;  // group height
      }
      var list = mMacList.FirstOrDefault(a => a.Key == group).Value;
      if (list != null)
      {
         foreach (MCIndex mi in list)
         {
            if (mi.Id == MacID)
               break;
            y += myRow;
         }
      }
      mCoreS.ScrollToVerticalOffset(y);
   }
   #endregion

   #region Event Handlers
   void OnMachineSelection(object sender, MouseButtonEventArgs e)
   {
      TextBlock tb = sender as TextBlock;
      // Header text yields one part, so only machine rows change the selection; the first part,
      // trimmed, is the machine id.
      string[] id = tb.Text.Split(Sep, StringSplitOptions.RemoveEmptyEntries).ToArray();
      if (id.Length == 1)
         return;
      if (mPrevSel != null)
         mPrevSel.Background = mTransBrush;
      mPrevSel = tb;
      tb.Background = mSelBrush;
      MacID = id[0].Trim();
   }

   void OnGroupMouseDown(object sender, MouseButtonEventArgs e)
   {
      mGroupMouseDown = true;
   }

   void OnGroupMouseUp(object sender, MouseButtonEventArgs e)
   {
      // A release without a press on a header does nothing.
      if (!mGroupMouseDown)
         return;
      mGroupMouseDown = false;
      var key = ((Border)sender).Tag;
      // HashSet.Add returns false when the group is already collapsed, in which case it is
      // removed, so each click toggles.
      if (!mCollapsed.Add(key))
         mCollapsed.Remove(key);
      SetGroupSize(key);
   }
   #endregion

   #region Properties
   string GetBrand(string id)
   {
      // Example: id "1521234" maps by "152" to Amada; "99" is too short and becomes Others.
      if (id.Length < 3)
         return "Others";
      return sOEMIds.SafeGet(id[..3], "Others");
   }

   /// <summary>
   /// Key of the first group holding MacID, or null when no group holds it.
   /// </summary>
   string SelectedBrand => mMacList.FirstOrDefault(a => a.Value.Any(b => b.Id == MacID)).Key;
   #endregion
}
