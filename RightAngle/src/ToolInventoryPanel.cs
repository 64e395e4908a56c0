/*
 * Ranks bending dies for a sheet thickness, keeps one lazily built view of every installed tool
 * library, and provides a small dialog for entering a tool length. DieComparer scores a die by how
 * far its V-width lies from a width looked up in a thickness table. TLibrary.GetSuitableDies
 * filters the dies, sorts them with that comparer, then reorders them by a penalty. TLibrary
 * caches its merged tool array until Reload clears it, and it remembers the default punch and die
 * by Guid in static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Flux.API;

namespace RightAngle {
	internal class DieComparer : Comparer<BDie> {
		public DieComparer(double thick) => mfThick = thick;
		readonly double mfThick;

		/// <summary>
		/// The nominal width is recomputed on every comparison. A die narrower than nominal counts
		/// double, so with a nominal of 16 a 12 die scores 8 and a 20 die scores 4, and the 20 die
		/// sorts first. Equal scores fall back to the smaller angle first. Both arguments are
		/// dereferenced, so callers pass only non-null dies.
		/// </summary>
		public override int Compare(BDie? a, BDie? b) {
			double fNominal = SuggestOptimalDieWidth(mfThick);

			double fDeviationA = a!.VWidth - fNominal;
			double fDeviationB = b!.VWidth - fNominal;

			if (fDeviationA < 0) {
				fDeviationA *= 2;
			}
			if (fDeviationB < 0) {
				fDeviationB *= 2;
			}

			fDeviationA = Math.Abs(fDeviationA);
			fDeviationB = Math.Abs(fDeviationB);

			return fDeviationA.EQ(fDeviationB) ? (a.Angle.EQ(b.Angle) ? 0 : (a.Angle < b.Angle ? -1 : 1)) : (fDeviationA < fDeviationB ? -1 : 1);
		}

		/// <summary>
		/// Each thickness in sDieTableThicknesses pairs with the die width in sDieTableWidths at the
		/// same index. Both arrays must keep the same length and ascending order.
		/// </summary>
		static readonly double[] sDieTableThicknesses = [0.75, 1, 1.25, 1.5, 1.75, 2, 2.5, 3, 3.5, 4, 4.5, 5, 6, 7, 8, 10, 12];
		static readonly double[] sDieTableWidths = [6, 8, 10, 12, 12, 16, 20, 24, 30, 30, 40, 40, 50, 60, 70, 80, 90];
		static double SuggestOptimalDieWidth(double thickness) {
			// Scans the intervals from the top down and uses the first one holding the thickness,
			// with the widths at the same indices.
			for (int n = sDieTableThicknesses.Length - 1; n >= 1; n--) {
				double t0 = sDieTableThicknesses[n - 1];
				double t1 = sDieTableThicknesses[n];

				if (thickness >= t0 && thickness <= t1) {
					double fThickness = thickness.LieOn(t0, t1);
					return fThickness.Along(sDieTableWidths[n - 1], sDieTableWidths[n]);
				}
			}

			// Reached only above 12 or below 0.75, since the loop covers the closed range in
			// between; a NaN thickness fails every comparison and yields 6.
			return thickness >= 12 ? 90 : 6;
		}
	}

	[PStatic]
	internal class TLibrary {
		#region Construction & Destruction
		static TLibrary? sIt = null;
		[AllowNull]
		internal BToolLibrary[] mLib;
		/// <summary>
		/// Created on first access; the constructor loads every library through Reload.
		/// </summary>
		public static TLibrary It => sIt ??= new();

		private TLibrary() {
			Reload(false);
		}

		BTool[]? mTools = null;
		public IEnumerable<BTool> Tools {
			// Stays cached until Reload sets mTools back to null.
			get => mTools ??= mLib.SelectMany(a => a.Tools).ToArray();
		}

		/// <summary>
		/// A tool counts as stocked if any library's inventory holds it.
		/// </summary>
		public bool HasInventory(BTool tool) => mLib.Select(a => a.Inventory).Any(a => a.Has(tool));
		public static BTool.Piece[] GetPieces(BTool tool) => tool.Owner!.Inventory.GetInventory(tool).ToArray();
		public static void Set(BTool tool, IEnumerable<BTool.Piece> pieces) => tool.Owner!.Inventory.SetInventory(tool, pieces);
		public IEnumerable<BTool> InventoryTools => Tools.Where(HasInventory);
		public IEnumerable<BAdapter> InventoryPunchHolders => InventoryTools.OfType<BAdapter>().Where(a => a.IsUpperAdapter);
		public IEnumerable<BAdapter> InventoryDieHolders => InventoryTools.OfType<BAdapter>().Where(a => a.IsUpperAdapter == false);

		public void SaveInventory() => mLib.ForEach(a => a.SaveInventory());
		#endregion Construction

		public List<BDie> GetSuitableDies(double fThickness, bool exactThickness = true) {
			List<BDie> Dies = (exactThickness ? InventoryTools : Tools).OfType<BDie>().ToList();
			// Drops dies narrower than four times the thickness or with an angle of 89 or more;
			// for a thickness of 3, any V-width under 12 is removed.
			Dies.RemoveIf(a => a.VWidth < fThickness*4 || a.Angle >= 89);

			if (Dies.Count == 0) {
				// If nothing passes, every die is used again unfiltered, including the ones just
				// removed.
				Dies = Tools.OfType<BDie>().ToList();
			}

			Dies.Sort(new DieComparer(fThickness));
			// OrderBy is stable, so within each penalty the comparer order is kept, and penalty 2
			// dies come before penalty 3 dies.
			Dies = Dies.OrderBy(GetDefaultPenalty).ToList();

			return Dies;
		}

		public int GetDefaultPenalty(BDie die) {
			// In the library with Id 1, certain name prefixes and the VLM group get the higher
			// penalty; otherwise height alone decides.
			if (die.Owner!.Id == 1) {
				if (die.Name.StartsWith("KEV") || die.Name.StartsWith("FEV") || die.Name.StartsWith("KVL")) {
					return 3;
				}
				else if (die.Group == "VLM") {
					return 3;
				}
			}

			return die.Height > 301 ? 3 : 2;
		}

		[PStatic]
		static Guid sDefaultPunchID;
		BPunch? mDefaultPunch = null;
		public BPunch? DefaultPunch {
			get {
				// Tries, in order, the saved Guid, a normal punch from inventory, and then any
				// punch, and stores the result's Guid for later sessions.
				if (mDefaultPunch == null) {
					mDefaultPunch = FindTool(sDefaultPunchID) as BPunch;

					mDefaultPunch ??= InventoryTools.FirstOrDefault(a => a.Kind == BTool.EKind.Punch && a.SplFlavor == BTool.ESplFlavor.Normal) as BPunch;

					mDefaultPunch ??= Tools.FirstOrDefault(a => a.Kind == BTool.EKind.Punch) as BPunch;

					sDefaultPunchID = mDefaultPunch!.Guid;
				}
				return mDefaultPunch;
			}
			set {
				// A null value is ignored, so the current default is kept.
				if (value != null) {
					mDefaultPunch = value;
					sDefaultPunchID = value.Guid;
				}
			}
		}

		[PStatic]
		static Guid sDefaultDieID;
		BDie? mDefaultDie = null;
		public BDie? DefaultDie {
			get {
				// Follows the same fallback order as DefaultPunch, except the inventory step takes
				// any die.
				if (mDefaultDie == null) {
					mDefaultDie = FindTool(sDefaultDieID) as BDie;

					mDefaultDie ??= InventoryTools.FirstOrDefault(a => a.Kind == BTool.EKind.Die) as BDie;

					mDefaultDie ??= Tools.FirstOrDefault(a => a.Kind == BTool.EKind.Die) as BDie;

					sDefaultDieID = mDefaultDie!.Guid;
				}
				return mDefaultDie;
			}
			set {
				if (value != null) {
					mDefaultDie = value;
					sDefaultDieID = value.Guid;
				}
			}
		}

		public static BToolLibrary[] LoadAllLibraries() => BTLIndex.Installed.Select(a => BToolLibrary.Get(a.Id, false)).NonNull().ToArray();

		public BTool? FindTool(Guid guid) => Tools.FirstOrDefault(a => a.Guid == guid);
		public BTool? FindTool(string name) => Tools.FirstOrDefault(a => a.Name.EqualsIC(name));

		/// <summary>
		/// Orders before Distinct, so the result is sorted with no duplicates.
		/// </summary>
		public static BTool.EKind[] GetKinds(IEnumerable<BTool> tools) => tools.Select(a => a.Kind).OrderBy(a => a).Distinct().ToArray();
		public static string[] GetShapes(IEnumerable<BTool> tools, BTool.EKind kind) => tools.Where(a => a.Kind == kind).Select(a => a.Group).OrderBy(a => a).Distinct().ToArray();
		public static BTool[] GetTools(IEnumerable<BTool> tools, BTool.EKind kind, string group) => tools.Where(a => a.Kind == kind && a.Group == group).Select(a => a).OrderBy(a => a.Name).ToArray();

		public static bool ValencyOK(BTool tool) => RALib.BMC.CanUse(tool);
		/// <summary>
		/// Highlights only for these three info values, and only when the tool cannot be used.
		/// </summary>
		public static Brush GetBrushForValency(EInfo info, BTool tool) => ((info == EInfo.MissingMenses || info == EInfo.BentToCurvature || info == EInfo.AlternativeCompilation) && ValencyOK(tool) == false) ? RBrushes.HighlightText : RBrushes.Text;

		public void Reload(bool saveInventory = false) {
			if (saveInventory) {
				// The constructor passes false because It would build another instance while sIt
				// is still null.
				It?.SaveInventory();
			}
			mLib = LoadAllLibraries();
			mTools = null;
		}
	}

	internal class ToolLengthEditor : RDialog {
		/// <summary>
		/// Static, so the last accepted length seeds the next dialog.
		/// </summary>
		public static double Length = 50;
		readonly RNumericEdit mEdit;

		public ToolLengthEditor(RDialog parent) : base(parent, false, true, true, false, true) {
			Width = 350;
			Height = 170;
			Background = RBrushes.DlgBgrd;
			BorderThickness = RBorderThickness;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			OKCancel = true;

			Caption = StringExtensions.X(414);

			Children.Add(new RLabel(StringExtensions.X(415), 140, double.NaN, null, double.NaN, TextAlignment.Right) { Left = 25, Top = 60 });
			Children.Add(mEdit = new(Length, 100, EMeasure.LengthMM) { Height = 30, Left = 168, Top = 60, Margin = new(2, 2, 0, 0), Owner = this });
			mEdit.Min = 1;
			mEdit.Max = 4000;
			Children.Add(UI.MakeUnitLabel(EMeasure.LengthMM, mEdit)!);

			// Focus is deferred until the dialog has been laid out.
			UILib.DoAfter(0, () => mEdit.Focus());
			// Paired with the PUnwatch in OnClosed so the handler does not outlive the dialog.
			mToolBar.PWatch(Action);
		}

		protected override void OnClosed(EventArgs e) {
			mToolBar.PUnwatch(Action);
			base.OnClosed(e);
		}

		private void Action(object o, ERAProp prop) {
			// Any click closes the dialog, but only Done commits the edited value and sets
			// DialogResult to true.
			if (prop != ERAProp.Click) {
				return;
			}

			if (mToolBar.ClickedCmd == ECmd.Done) {
				Length = mEdit.Value;
				DialogResult = true;
			}

			Close();
		}
	}
}
