using Flux.API;
using RightAngle;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// The tool library (TLibrary) as the tool screens use it: tools added by the tool editor or
/// cloned, deleted tools, the inventory's pieces, the inventory panel's lists and search, and the
/// die chosen for a thickness.
/// </summary>
public class ToolLibraryTests
{
   [Fact]
   public void NewTool_IsImportedAndListed()
   {
      // The tool editor's OK: the tool goes through ImportTool's temp file, a new tool is one the
      // import adds, and after the reload the caller gets the library's own instance.
      Shop.Init();
      var die = new BDie { Name = "RAT-T1", ShortName = "T1", Group = "RAT-New", Height = 70, Angle = 60, VWidth = 12 };
      string temp = RA.DataFile("temp.curl");
      die.Save(temp);
      var import = new TBendLibImport();
      import.Load([temp]);
      import.Save();
      TLibrary.It.Reload(true);

      var tool = TLibrary.It.FindTool(import.Imported[0].Guid);
      Assert.NotNull(tool);
      Assert.Same(tool, TLibrary.It.FindTool("rat-t1"));   // the editor's taken-name check
      Assert.Equal([tool], TLibrary.GetTools(TLibrary.It.Tools, BTool.EKind.Die, "RAT-New"));
   }

   [Fact]
   public void Clone_IsImportedBesideItsSource()
   {
      // ToolCloneProp rewrites the source's DXF under the new name and loads it as an import; the
      // inventory panel imports it as a new tool.
      Shop.Init();
      var src = Shop.Tool("RAT-V24");
      var file = RA.DataFile("tmp.dxf");
      src.ExportDXF(file);
      var old = Part.Load(file).Dwg;
      var bldr = new DwgBuilder();
      old.Entities.OfType<E2Pline>().ForEach(a => bldr.Add(a.Pline));
      bldr.Add(Point2.Zero);
      foreach (var txt in old.Entities.OfType<E2Text>())
         bldr.AddText(txt.Pt, txt.Text.StartsWithIC("NAME") ? "NAME=RAT-V24_Custom" : txt.Text, txt.Height);
      bldr.Save(file, false);
      var import = new TBendLibImport();
      import.Load(file);
      import.Save();
      TLibrary.It.Reload(true);

      var clone = TLibrary.It.FindTool(import.Imported[0].Guid)!;
      Assert.Equal("RAT-V24_Custom", clone.Name);
      Assert.NotEqual(src.Guid, clone.Guid);
      Assert.NotNull(TLibrary.It.FindTool(src.Guid));
   }

   [Fact]
   public void Delete_TakesTheToolOutOfLibraryAndInventory()
   {
      Shop.Init();
      Shop.Import(new BDie { Name = "RAT-Del", ShortName = "Del", Group = "RAT-Del", Height = 70, Angle = 60, VWidth = 12 });
      var tool = Shop.Tool("RAT-Del");
      TLibrary.Set(tool, [new BTool.Piece(400, BTool.EPiece.Body, "")]);

      Assert.True(tool.Owner.Delete(tool));
      Assert.Null(TLibrary.It.FindTool(tool.Guid));
      Assert.False(BToolLibrary.Get(0, false).Inventory.Has(tool));
   }

   [Fact]
   public void AddLength_JoinsTheToolsPieces()
   {
      // The inventory panel's AddLength: the new length joins the pieces through TLibrary.Set, and
      // Reload(true) saves the inventory before it reloads.
      Shop.Init();
      var tool = Shop.Tool("RAT-V8");
      var lengths = TLibrary.GetPieces(tool).Select(a => a.Length).Append(120).ToArray();
      TLibrary.Set(tool, TLibrary.GetPieces(tool).Append(new BTool.Piece(120, BTool.EPiece.Body, "")));
      TLibrary.It.Reload(true);
      Assert.Equal(lengths, TLibrary.GetPieces(Shop.Tool("RAT-V8")).Select(a => a.Length));
   }

   [Fact]
   public void SearchFilter_NamesAndConditions()
   {
      // The RAT tools: P88 (punch, 88°), V8 (88°), V16 (85°), V24 (88°), V16S (30°, 320 high).
      Shop.Init();
      var tools = TLibrary.It.Tools.Where(a => a.Group == "RAT").ToArray();
      string[] Found(string filter) => tools.Where(new BToolSearchFilter(filter).Matches).Select(a => a.Name).Order().ToArray();

      // A name is part of the name or short name, in any case; names are alternatives.
      Assert.Equal(["RAT-P88", "RAT-V16S"], Found("p88; 16s"));
      // R, A, H or V with <, >, = or nothing and a number is a condition; all must hold, and a tool
      // without that value (a punch's V) fails it.
      Assert.Equal(["RAT-V16", "RAT-V24"], Found("V>16, A>80"));
      Assert.Equal(["RAT-V8"], Found("v8"));
      Assert.Equal(["RAT-V16S"], Found("RAT, H>300"));
      // A condition whose number does not parse is searched as a name.
      Assert.Empty(Found("V<x"));
   }

   [Theory]
   [InlineData(4, new[] { "RAT-V24", "RAT-V16", "RAT-V16S" })]             // under 4 × thickness is left out
   [InlineData(25, new[] { "RAT-V24", "RAT-V16", "RAT-V8", "RAT-V16S" })]  // none wide enough: every die, best first
   public void SuitableDies_ForAThickness(double thickness, string[] order)
   {
      Shop.Init();
      var dies = TLibrary.It.GetSuitableDies(thickness).Where(a => a.Group == "RAT").Select(a => a.Name);
      Assert.Equal(order, dies);
   }

   [Fact]
   public void MaterialSettings_PickASuitableDieWhenNoneIsKept()
   {
      // A program whose die is not in the library gets one suiting its thickness (MatlSettings.Die).
      Shop.Init();
      var ms = new MatlSettings("Steel") { Thickness = 4 };
      Assert.Null(ms.SelectedDie);
      Assert.True(ms.Die.VWidth >= 16);
      Assert.NotNull(ms.Punch);
   }
}
