using Flux.API;
using RightAngle;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// The tool library (TLibrary) as the tool screens use it: tools added by the tool editor, the
/// inventory's pieces, the lists of the inventory panel, and the die chosen for a thickness.
/// </summary>
public class ToolLibraryTests
{
   [Fact]
   public void NewTool_ReachesLibraryInventoryAndLists_AndIsDeleted()
   {
      Shop.Init();
      var die = new BDie { Name = "RAT-Hem12", ShortName = "H12", Group = "RAT-Hem", Height = 70, Angle = 60, VWidth = 12 };
      Shop.Import(die);

      var tool = TLibrary.It.FindTool(die.Guid);
      Assert.NotNull(tool);
      Assert.Same(tool, TLibrary.It.FindTool("rat-hem12"));
      // The inventory panel lists kinds, then shape groups, then names.
      Assert.Contains(BTool.EKind.Die, TLibrary.GetKinds(TLibrary.It.Tools));
      Assert.Contains("RAT-Hem", TLibrary.GetShapes(TLibrary.It.Tools, BTool.EKind.Die));
      Assert.Equal([tool], TLibrary.GetTools(TLibrary.It.Tools, BTool.EKind.Die, "RAT-Hem"));

      // Pieces held in the shop are kept over a reload (ToolCatalog's "add inventory").
      TLibrary.Set(tool, [new BTool.Piece(400, BTool.EPiece.Body, "A1"), new BTool.Piece(100, BTool.EPiece.Body, "A2")]);
      TLibrary.It.SaveInventory();
      TLibrary.It.Reload();
      tool = TLibrary.It.FindTool(die.Guid)!;
      Assert.Contains(tool, TLibrary.It.InventoryTools);
      Assert.Equal([400.0, 100.0], TLibrary.GetPieces(tool).Select(a => a.Length));

      Assert.True(tool.Owner.Delete(tool));
      Assert.Null(TLibrary.It.FindTool(die.Guid));
      Assert.DoesNotContain(TLibrary.It.InventoryTools, a => a.Guid == die.Guid);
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
