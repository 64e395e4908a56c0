using Flux.API;
using RightAngle;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// Materials and bend tables as the material editor (MaterialEditor, BDTable) keeps them, and the
/// material settings a program carries (MatlSettings).
/// </summary>
public class MaterialTests
{
   [Fact]
   public void MaterialEditor_NewMaterialIsSavedReloadedAndDeleted()
   {
      Shop.Init();
      BendMaterial.AddMaterial();                              // Add
      var m = BendMaterial.All[^1];
      m.Name = "RAT-Brass";                                    // UpdateMaterial
      (m.Tensile, m.VRratio, m.HardeningExponent, m.EModulus) = (30, 7, 0.3, 100000);
      Assert.Equal(3, m.BendKFactor.Length);                   // the editor's three R/T rows
      var rows = m.BendKFactor;
      (rows[0].RTRatio, rows[0].KFactor, rows[1].RTRatio, rows[1].KFactor, rows[2].RTRatio, rows[2].KFactor) = (1, 0.3f, 3, 0.4f, 5, 0.45f);
      m.BendKFactor = rows.OrderBy(a => a.RTRatio).ToArray();
      m.BDEntries.Add(new BDEntry { Thickness = 2, VWidth = 16, PRadius = 1, Deduction = 3.7 });  // Deductions
      BendMaterial.Save();                                     // Done, saved
      BendMaterial.Reload();

      var back = BendMaterial.Get("RAT-Brass");
      Assert.Equal("RAT-Brass", back.Name);
      Assert.Equal((30.0, 7.0, 0.3, 100000.0), (back.Tensile, back.VRratio, back.HardeningExponent, back.EModulus));
      Assert.Equal(0.35, back.GetKFactor(2, 4), 3);            // R/T 2 lies halfway between the rows 1 and 3
      Assert.Equal(3.7, back.BDEntries.Single().Deduction);

      Assert.True(BendMaterial.RemoveMaterial(BendMaterial.All.IndexOf(back)));  // Delete
      BendMaterial.Save();
      BendMaterial.Reload();
      Assert.DoesNotContain(BendMaterial.All, a => a.Name == "RAT-Brass");
   }

   [Theory]
   [InlineData(EDeduction.BDTable, 2, 3.7)]            // the bend table's entry for thickness, V and punch radius
   [InlineData(EDeduction.BDTable, 2.005, 3.7)]        // within the table's 0.01 tolerance
   [InlineData(EDeduction.BDTable, 3, double.NaN)]     // no entry for 3 mm: the K-factor deduction
   [InlineData(EDeduction.Custom, 2, 4.2)]             // the deduction typed in for the program
   public void Deduction_FromBendTableCustomOrKFactor(EDeduction kind, double thickness, double expected)
   {
      Shop.Init();
      var ms = Settings(thickness);
      var steel = ms.Material;
      steel.BDEntries.Add(new BDEntry { Thickness = 2, VWidth = 16, PRadius = 1, Deduction = 3.7 });
      try
      {
         if (expected.IsNaN())
            expected = ms.GetDeduction(Math.PI / 2);   // DeductType KFactor
         ms.DeductType = kind;
         ms.CustomDeduct = 4.2;
         Assert.Equal(expected, ms.GetDeduction(Math.PI / 2), 6);
      }
      finally { steel.BDEntries.Clear(); }
   }

   static MatlSettings Settings(double thickness) => new("Steel") {
      Thickness = thickness, Punch = (BPunch)Shop.Tool("RAT-P88"), PunchHint = EToolHint.Use, Die = (BDie)Shop.Tool("RAT-V16"),
   };

   [Fact]
   public void ProgramMaterialSettings_KeptAsKeyValues()
   {
      Shop.Init();
      var ms = Settings(1.5);
      ms.Material = BendMaterial.Get("stainless");
      (ms.DeductType, ms.FlipDie, ms.ExtrudeLength) = (EDeduction.Custom, true, 750);
      var data = new Dictionary<string, string>();
      ms.SaveTo(data);

      var back = MatlSettings.Get(data);

      Assert.Equal(("Stainless", 1.5, "RAT-V16", "RAT-P88"), (back.Material.Name, back.Thickness, back.Die.Name, back.Punch.Name));
      Assert.Equal((EDeduction.Custom, true, 750.0, EToolHint.Use), (back.DeductType, back.FlipDie, back.ExtrudeLength, back.PunchHint));
   }

   [Theory]
   [InlineData("RAT-V24", "RAT-V24")]   // the die is in the library under another id: found by name
   [InlineData("Gone", null)]           // not at all: the die suiting the thickness
   public void MissingDie_IsReplacedWhenTheProgramIsChecked(string dieName, string? expected)
   {
      Shop.Init();
      var data = new Dictionary<string, string>();
      Settings(1.5).SaveTo(data);
      (data["Die"], data["SelectedDieName"], data["Material"]) = (Guid.NewGuid().ToString(), dieName, "Unobtainium");

      var ms = MatlSettings.Get(data);
      Assert.Null(ms.SelectedDie);
      Assert.True(ms.LowerToolHeight >= ms.Die.Height);  // from the fallback die while the saved one is missing
      var report = ms.ValidateAndChangeToolData(true);

      Assert.NotEmpty(report);
      Assert.Equal(expected ?? TLibrary.It.GetSuitableDies(1.5)[0].Name, ms.SelectedDie!.Name);
      Assert.Same(BendMaterial.All[0], ms.Material);     // an unknown material falls back to the first
   }
}
