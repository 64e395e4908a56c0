using System.Windows;
using Flux.API;

namespace RightAngle {
	/// <summary>
	/// The tool inventory screen. It lists tools by kind, shape group and name (the lists
	/// TLibrary.GetKinds, GetShapes and GetTools make) and shows the selected tool's details. In
	/// Inventory mode it shows every tool of the inventory, and its button bar adds, edits, clones
	/// and deletes tools, adds a piece length and searches; in a Pick mode it offers the
	/// inventory's tools of that kind, or the given tools, and Done hands the selected one back
	/// through Tool.
	/// </summary>
	internal class ToolInventoryPanel : RDialog {
		public enum EMode {
			/// <summary>Shows the tools in the inventory.</summary>
			Inventory,
			PickPunch,
			PickDie,
			PickPunchHolder,
			PickDieHolder,
			/// <summary>Picks one of the tools the caller passes.</summary>
			PickGivenTools,
		}

		/// <summary>
		/// The tool chosen by the last Run; null when it was cancelled or nothing was chosen.
		/// </summary>
		public static BTool? Tool { get; private set; }

		/// <summary>
		/// Shows the screen with current selected (when it is listed) and returns true when a tool was
		/// chosen with Done.
		/// </summary>
		public static bool Run(EMode mode, BTool? current, IEnumerable<BTool>? tools = null) {
			Tool = null;
			return new ToolInventoryPanel(mode, current, tools).ShowDialog() == true && Tool != null;
		}

		ToolInventoryPanel(EMode mode, BTool? current, IEnumerable<BTool>? tools) : base(null, true, false, true) {
			mMode = mode;
			// Inventory mode makes room on the right for its button bar.
			Width = mode == EMode.Inventory ? 980 + ButtonBarWidth : 980;
			Height = 560;
			Name = (mode == EMode.Inventory ? ERNames.ToolInventory : ERNames.ToolInventoryPanel).ToString();
			Background = RBrushes.DlgBgrd;
			BorderThickness = RBorderThickness;
			Caption = mode.X();
			mTools = (tools ?? GetTools(mode)).ToList();

			Children.Add(mKinds = new RListBox(20, 70, 200, 400) { Name = ERNames.ToolType.ToString() });
			Children.Add(mGroups = new RListBox(230, 70, 200, 400) { Name = ERNames.ToolGroups.ToString() });
			Children.Add(mNames = new RListBox(440, 70, 220, 400) { Name = ERNames.ToolNames.ToString() });
			Children.Add(mDetail = new ToolDetail() { Left = 670, Top = 60 });

			if (mode == EMode.Inventory) {
				OK = true;
				ButtonBar = true;
				mButtonBar.Cmds = Cmds;
				mButtonBar.PWatch(OnCommand);
			}
			else {
				OKCancel = true;
			}
			mToolBar.PWatch(Action);

			mKindList = TLibrary.GetKinds(mTools);
			mKinds.Choices = mKindList.Select(a => a.X()).ToList();
			Select(current ?? mTools.FirstOrDefault());

			mKinds.PWatch(OnSelection);
			mGroups.PWatch(OnSelection);
			mNames.PWatch(OnSelection);
		}

		/// <summary>
		/// The inventory's tools of the mode's kind; when the inventory holds none of that kind, the
		/// library's tools of that kind, as TLibrary's defaults fall back.
		/// </summary>
		static IEnumerable<BTool> GetTools(EMode mode) {
			var lib = TLibrary.It;
			BTool.EKind? kind = mode switch {
				EMode.PickPunch => BTool.EKind.Punch,
				EMode.PickDie => BTool.EKind.Die,
				EMode.PickPunchHolder => BTool.EKind.PunchHolder,
				EMode.PickDieHolder => BTool.EKind.DieHolder,
				_ => null,
			};
			if (kind == null) {
				return lib.InventoryTools;
			}
			var tools = lib.InventoryTools.Where(a => a.Kind == kind).ToList();
			return tools.Count > 0 ? tools : lib.Tools.Where(a => a.Kind == kind);
		}

		protected override void OnClosed(EventArgs e) {
			mToolBar.PUnwatch(Action);
			if (mMode == EMode.Inventory) {
				mButtonBar.PUnwatch(OnCommand);
			}
			mKinds.PUnwatch(OnSelection);
			mGroups.PUnwatch(OnSelection);
			mNames.PUnwatch(OnSelection);
			base.OnClosed(e);
		}

		void Action(object o, ERAProp prop) {
			if (prop != ERAProp.Click) {
				return;
			}
			if (mToolBar.ClickedCmd == ECmd.Done) {
				Tool = SelectedTool;
				DialogResult = true;
			}
			Close();
		}

		/// <summary>
		/// The Inventory mode's commands. Each screen or call below reloads TLibrary when it changes
		/// the library, and the lists are then refilled from it.
		/// </summary>
		void OnCommand(object o, ERAProp prop) {
			BTool? tool = SelectedTool;
			switch (mButtonBar.ClickedCmd) {
			case ECmd.New:
				Refill(ParametricToolEdit.Run(this) ?? tool);
				break;
			case ECmd.Edit:
				Refill(ParametricToolEdit.Run(this, tool));
				break;
			case ECmd.Clone: {
				// The clone is imported as the tool editor imports a new tool.
				TBendLibImport import = ToolCloneProp.Run(this, tool!);
				if (import == null) {
					break;
				}
				string toastMsg = StringExtensions.X(1058);
				if (import.Imported.Count > 0) {
					import.Save();
					toastMsg = string.Format(StringExtensions.X(419), import.Imported[0].Name);
					TLibrary.It.Reload(true);
					Refill(import.Imported[0]);
				}
				Toast.Error(toastMsg);
				break;
			}
			case ECmd.Delete:
				if (tool!.Owner!.Delete(tool)) {
					Refill(null);
				}
				break;
			case ECmd.AddLength:
				// The new length joins the tool's pieces; Reload saves the inventory.
				if (new ToolLengthEditor(this).ShowDialog() == true) {
					TLibrary.Set(tool!, TLibrary.GetPieces(tool!).Append(new BTool.Piece(ToolLengthEditor.Length, BTool.EPiece.Body, "")));
					TLibrary.It.Reload(true);
					Refill(tool);
				}
				break;
			case ECmd.Search: {
				var pnt = mButtonBar.GetDlgLoc(ECmd.Search);
				var dlg = new SmallDlg("", pnt) { Name = ERNames.ToolSearch.ToString() };
				if (dlg.ShowDialog2(pnt, true, 0.6, -15) == true) {
					mFilter = new BToolSearchFilter(dlg.Text);
					Refill(tool);
				}
				break;
			}
			case ECmd.StopSearch:
				mFilter = null;
				Refill(tool);
				break;
			}
		}

		/// <summary>
		/// Refills the lists from the library as TLibrary.Reload left it, narrowed by the search, and
		/// selects the library's instance of tool when it is listed.
		/// </summary>
		void Refill(BTool? tool) {
			mTools = GetTools(mMode).Where(a => mFilter == null || mFilter.Matches(a)).ToList();
			mButtonBar.Cmds = Cmds;
			mKindList = TLibrary.GetKinds(mTools);
			mFilling = true;
			mKinds.Choices = mKindList.Select(a => a.X()).ToList();
			mFilling = false;
			Select(tool == null ? null : TLibrary.It.FindTool(tool.Guid));
		}

		/// <summary>
		/// Search turns into StopSearch while a search narrows the lists.
		/// </summary>
		ECmd[] Cmds => [ECmd.New, ECmd.Edit, ECmd.Clone, ECmd.Delete, ECmd.AddLength, mFilter == null ? ECmd.Search : ECmd.StopSearch];

		void OnSelection(object o, ERAProp prop) {
			if (prop != ERAProp.Selection || mFilling) {
				return;
			}
			if (o == mKinds) {
				FillGroups(null);
			}
			else if (o == mGroups) {
				FillNames(null);
			}
			else if (o == mNames) {
				ShowDetail();
			}
		}

		/// <summary>
		/// Selects the kind, group and name of tool in the three lists; a tool that is not listed
		/// selects the first entry of each.
		/// </summary>
		void Select(BTool? tool) {
			if (tool != null && !mTools.Contains(tool)) {
				tool = null;
			}
			mFilling = true;
			mKinds.Selection = tool == null ? 0 : Math.Max(0, Array.IndexOf(mKindList, tool.Kind));
			mFilling = false;
			FillGroups(tool);
		}

		void FillGroups(BTool? tool) {
			mGroupList = mKindList.Length == 0 ? [] : TLibrary.GetShapes(mTools, SelectedKind);
			mFilling = true;
			mGroups.Choices = mGroupList.Select(a => a ?? "").ToList();
			mGroups.Selection = tool == null ? 0 : Math.Max(0, Array.IndexOf(mGroupList, tool.Group));
			mFilling = false;
			FillNames(tool);
		}

		void FillNames(BTool? tool) {
			mToolList = mGroupList.Length == 0 ? [] : TLibrary.GetTools(mTools, SelectedKind, mGroupList[mGroups.Selection.Clamp(0, mGroupList.Length - 1)]);
			mFilling = true;
			mNames.Choices = mToolList.Select(a => a.Name ?? "").ToList();
			mNames.Selection = tool == null ? 0 : Math.Max(0, Array.IndexOf(mToolList, tool));
			mFilling = false;
			ShowDetail();
		}

		void ShowDetail() {
			var tool = SelectedTool;
			if (tool != null) {
				mDetail.Tool = tool;
			}
			mDetail.Visibility = tool != null ? Visibility.Visible : Visibility.Hidden;
			if (mMode == EMode.Inventory) {
				ECmd[] cmds = [ECmd.Edit, ECmd.Clone, ECmd.Delete, ECmd.AddLength];
				if (tool == null) {
					mButtonBar.Disable(cmds);
				}
				else {
					mButtonBar.Enable(cmds);
				}
			}
		}

		BTool.EKind SelectedKind => mKindList[mKinds.Selection.Clamp(0, mKindList.Length - 1)];

		BTool? SelectedTool => mToolList.Length == 0 ? null : mToolList[mNames.Selection.Clamp(0, mToolList.Length - 1)];

		readonly EMode mMode;
		List<BTool> mTools;
		BTool.EKind[] mKindList;
		string[] mGroupList = [];
		BTool[] mToolList = [];
		bool mFilling;
		BToolSearchFilter? mFilter;
		readonly RListBox mKinds, mGroups, mNames;
		readonly ToolDetail mDetail;
	}
}
