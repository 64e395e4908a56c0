/*
 * Dialog for managing tool catalogs, with installed catalogs listed on the left and
 * not-yet-installed ones on the right. The buttons install or uninstall a catalog, flush the
 * selected catalog's inventory, or rebuild that inventory from each tool's catalog set. Each
 * successful change sets mDirty. On close, mDirty both triggers a TLibrary reload and becomes the
 * dialog result returned by Run. FillInstalled rebuilds both lists after every install or removal.
 * The watchers registered in the constructor are released in OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Flux.API;
using Utils = RightAngle.RUtils;

namespace RightAngle;

/// <summary>
/// UI for working with tool catalogs
/// </summary>
internal class ToolCatalog : RDialog
{
	private readonly RListBox mUsed;
	private readonly RListBox mLib;
	private readonly RButton mAdd;
	private readonly RButton mRemove;
	private readonly RButton mReset;
	private readonly RButton mAddInventory;
	private readonly List<TSInfo> mLibraryCatalog = [];
	/// <summary>
	/// Rebuilt by FillInstalled in name order, so it matches mUsed.Choices; entries are found by
	/// matching the selected text against Name.
	/// </summary>
	private List<TSInfo> mUsedCatalog;
	/// <summary>
	/// Lets the removal warning be confirmed once per dialog instance; later removals skip the
	/// prompt.
	/// </summary>
	private bool mAlreadyWarned;
	private bool mDirty;

	/// <summary>
	/// Launch the dialog
	/// </summary>
	public static bool Run() => new ToolCatalog().ShowDialog() == true;

	protected override void OnClosed(EventArgs e)
	{
		mToolBar.PUnwatch(Action);
		mAdd     .PUnwatch(AddCatalog);
		mRemove  .PUnwatch(RemoveCatalog);
		mReset   .PUnwatch(ResetInventory);
		mAddInventory.PUnwatch(AddInventory);
		// The library is reloaded only when something was actually changed.
		if (mDirty)
			TLibrary.It.Reload(false);
		base.OnClosed(e);
	}
	/// <summary>
	/// Constructor
	/// </summary>
	public ToolCatalog() : base(null, true, false)
	{
		Width  = 850;
		Height = 460;
		Name = ERNames.EditToolCatalogues.ToString();
		Background = RBrushes.DlgBgrd;
		Caption    = EStr.ToolCatalogues.X();

		Children.Add(mToolBar = new RToolbar(Width, 60, double.NaN)
		{
			Spread = true,
			Top    = Height - 60
		});
		mToolBar.SetButtons(ECmd.Done);
		mToolBar.PWatch(Action);

		//Used column.

		Children.Add(mUsed = new RListBox(30, 80, 300, 300));

		//Library column

		mLibraryCatalog = BTLIndex.Available.OrderBy(a => a.Name).Select(a => new TSInfo(a)).ToList();
		Children.Add(mLib = new RListBox(520, 80, 300, 300, mLibraryCatalog.Select(a => a.Name)));

		Children.Add(new RLabel(EStr.InstalledCatalogues.X(), 100) { Left = 30, Top = 50 });
		Children.Add(new RLabel(EStr.AvailableCatalogues.X(), 100) { Left = 500, Top = 50 });

		Children.Add(mAdd         = MakeButton(ERTag.AddCatalog,   350, 150));
		Children.Add(mRemove      = MakeButton(ERTag.RemoveCatalog,350, 100));
		Children.Add(mReset       = MakeButton(ERTag.ResetInventory, 350, 200, TextAlignment.Center));
		Children.Add(mAddInventory = MakeButton(ERTag.AddInventory, 350, 250, TextAlignment.Center));

		// Must follow creation of both list boxes, because it sets the choices of each.
		FillInstalled();

		mAdd     .PWatch(AddCatalog);
		mRemove  .PWatch(RemoveCatalog);
		mReset   .PWatch(ResetInventory);
		mAddInventory.PWatch(AddInventory);
	}

	private void Action(object o, ERAProp prop)
	{
		if (o == mToolBar && prop == ERAProp.Click)
		{
			// Run returns true only when some change was made.
			DialogResult = mDirty;
			Close();
		}
	}

	/// <summary>
	/// Equality and hash use ID only, so two entries with the same ID but different names compare
	/// equal.
	/// </summary>
	public class TSInfo
	{
		public TSInfo(BTLIndex btIdx)
		{
			ID = btIdx.Id;
			Name = btIdx.Name;
			ToolCount = btIdx.Tools;
			Version   = btIdx.Version;
		}
		public TSInfo(int id, string name, int toolCnt, int version)
		{
			ID = id;
			Name = name;
			ToolCount = toolCnt;
			Version = version;
		}
		public int ID { get; init; }
		public string Name { get; private set; }
		public int ToolCount { get; private set; }
		public int Version { get; private set; }

		public override int GetHashCode() => ID.GetHashCode();

		public override bool Equals(object obj) =>
			obj is TSInfo other && (ID == other.ID);
	}

	void ResetInventory(object o, ERAProp prop)
	{
		TSInfo info = mUsedCatalog.First(a => a.Name == mUsed.SelectedText);
		BToolLibrary lib = BToolLibrary.Get(info.ID, false);
		// An empty inventory shows an error and never reaches the confirmation prompt.
		if (!lib.Inventory.Tools.Any())
		{
			Toast.Error(EStr.EmptyInventory.X());
			return;
		}
		int tools = lib.Inventory.Tools.Count();

		if (!PromptBox.AskYesNo(this, EStr.ResetInventory.X(tools, lib.Name)))
			return;
		ResetToolList(lib);
		mDirty = true;
	}

	void AddInventory(object o, ERAProp prop)
	{
		TSInfo info = mUsedCatalog.First(a => a.Name == mUsed.SelectedText);
		BToolLibrary lib = BToolLibrary.Get(info.ID, false);
		// Every tool of the catalog is stored in TLibrary with pieces built from its CatalogSet,
		// and SaveInventory then persists the result.
		lib.Tools.ForEach(tool =>
		{
			TLibrary.Set(tool, tool.CatalogSet.Select(a => new Flux.API.BTool.Piece(a.Length, a.Kind, a.WZGArt)));
		});
		lib.SaveInventory();
		mDirty = true;
		Toast.Error(EStr.InventoryUpdated.X());
	}

	void AddCatalog(object o, ERAProp prop)
	{
		var choice = mLib.SelectedText;
		if (choice.IsBlank())
			return;
		TSInfo info = mLibraryCatalog.First(a => a.Name == choice);
		// When RA.Lite is set, only ID 1, or ID 41 under the IsJFY check, may be installed; this
		// matches the filter in FillInstalled.
		if (RA.Lite && info.ID != 1 && (info.ID != 41 || !Utils.Brake.IsJFY))
			{
				PromptBox.Alert(this, EStr.LiteVersion.X());
				return;
			}

		try
		{
			BToolLibrary.Install(info.ID);
			var btl = BToolLibrary.Get(info.ID, false);
			ResetToolList(btl);
			mDirty = true;
			FillInstalled();
			// The list is rebuilt after installing, so the new catalog is found again by its name
			// and selected.
			mUsed.Selection = mUsed.Choices.IndexOf(choice);
		}
		catch {  }
	}

	void RemoveCatalog(object o, ERAProp prop)
	{
		if (mUsedCatalog.Count == 1)
		{
			Toast.Error(EStr.DeletingLastCatalog.X());
			return;
		}

		//Warn about removal of 3D tools.

		if (!mAlreadyWarned)
		{
			string msg =
				EStr.RemoveCatalogWarning.X() + "\n\n" +
				EStr._3dToolWarning.X() + "\n" +
				EStr.ToolRemovalwarning.X() + "\n" +
				EStr.CantUndo.X();
			if (!PromptBox.AskYesNo(this, msg, true))
            	return;
			mAlreadyWarned = true;
		}

		try
		{
			string selection = mUsed.SelectedText;
			TSInfo info = mUsedCatalog.FirstOrDefault(a => a.Name == selection);
			if (info == null)
				return;
			// ID 0 can never be removed.
			if (info.ID == 0)
			{
				Toast.Error(EStr.UndeletableCatalog.X());
				return;
			}
			// Removal is refused when the selection is the only catalog with a non-zero ID; for
			// example, installed IDs {0, 5} give a count of 1.
			if (mUsedCatalog.Count(a => a.ID != 0) == 1)
			{
				Toast.Error(EStr.NoDeleteCatalog.X());
				return;
			}

			BToolLibrary.Uninstall(info.ID, true);
			mDirty = true;
			FillInstalled();
		}
		catch
		{
			// ignored
		}
	}

	private void FillInstalled()
	{
		mUsedCatalog = BTLIndex.Installed.OrderBy(a => a.Name).Select(a => new TSInfo(a)).ToList();
		mUsed.Choices = mUsedCatalog.Select(a => a.Name).ToList();
		// After the choices are replaced, the first item is selected if nothing remains selected.
		if (mUsed.SelectedText.IsBlank())
			mUsed.Selection = 0;

		//Setup library listbox.

		mLib.Choices = mLibraryCatalog.Where(ts =>
		{
			// Installed names are hidden from the library list, and under RA.Lite only the
			// permitted IDs are shown.
			if (mUsed.Choices.Contains(ts.Name))
				return false;
			if (!RA.Lite)
				return true;
			if (ts.ID == 1)
				return true;
			return RUtils.Brake.Brand.EqualsIC("JFY") && ts.ID == 41;
		}).Select(a => a.Name).ToList();
		if (mLib.SelectedText.IsBlank())
			mLib.Selection = 0;
	}

	private static void ResetToolList(BToolLibrary lib)
	{
		BToolList bt = lib.Inventory;
		// The flushed list is assigned back so the change passes through the Inventory setter.
		bt.Flush();
		lib.Inventory = bt;
	}

	/// <summary>
	/// Builds a 150×36 big-font button at the given position; the alignment defaults to left.
	/// </summary>
	private static RButton MakeButton(ERTag tag, int left, int top, TextAlignment align = TextAlignment.Left) =>
		new RButton(tag, 150, 36, UILib.BigFont, 19, true, align) { Left = left, Top = top };
}
