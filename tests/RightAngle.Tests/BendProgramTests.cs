using Flux.API;
using RightAngle;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// What the program jobs start from, as start-up leaves it: the machine's settings and materials in
/// the data folder, the texts (DataSeed), a machine with two back gauges, a program folder, and a
/// few tools in the shop's own catalogue with pieces in the inventory (the kernel keeps catalogues
/// under its Sys.DataDir).
/// </summary>
static class Shop
{
   static bool sReady;
   static readonly BendMachine sMachine = new() {
      Id = "90", TableLength = 3000, Tonnage = 100, OpenHeight = 400, NCXCenter = 1500, MinZSpacing = 100,
      Gauges = [Gauge(), Gauge()],
   };
   static int sFolders;

   public static void Init()
   {
      // Other tests swap the machine and drop the brake; the jobs here need this one.
      if (RALib.BMC != sMachine)
         RALib.BMC = sMachine;
      if (sReady)
         return;
      sReady = true;
      DataSeed.Machine();
      DataSeed.Texts();
      TestEnv.CopyRes("Core/material.curl", RA.DataFile("material.curl"));
      BendMaterial.Reload();

      // New tools reach the catalogue the way the tool editor adds them (ParametricToolEdit.ImportTool).
      BTool[] tools = [
         new BPunch { Name = "RAT-P88", ShortName = "P88", Group = "RAT", Height = 100, Angle = 88, Radius = 1 },
         new BDie { Name = "RAT-V8", ShortName = "V8", Group = "RAT", Height = 60, Angle = 88, VWidth = 8 },
         new BDie { Name = "RAT-V16", ShortName = "V16", Group = "RAT", Height = 60, Angle = 85, VWidth = 16 },
         new BDie { Name = "RAT-V24", ShortName = "V24", Group = "RAT", Height = 60, Angle = 88, VWidth = 24 },
         new BDie { Name = "RAT-V16S", ShortName = "V16S", Group = "RAT", Height = 320, Angle = 30, VWidth = 16 },
      ];
      Import(tools);
      foreach (var t in TLibrary.It.Tools.Where(a => a.Group == "RAT"))
         TLibrary.Set(t, [new BTool.Piece(835, BTool.EPiece.Body, "")]);
      TLibrary.It.SaveInventory();
      PressBrake.Unload();
   }

   /// <summary>Adds tools to the shop's catalogue as the tool editor does, and reloads the library.</summary>
   public static void Import(params BTool[] tools)
   {
      var import = new TBendLibImport();
      import.Load(tools.Select(a => { var f = RA.DataFile(a.Name + ".curl"); a.Save(f); return f; }).ToList());
      import.Save();
      TLibrary.It.Reload(true);
   }

   static BackGaugeDef Gauge() => new() {
      Stroke = new Bound3(0, 0, 0, 3000, 600, 200),
      Surfaces = [new FlatBGSurfDef { Cen = new Point3(0, 0, 0), DX = 40, DZ = 10 }, new FlatBGSurfDef { Cen = new Point3(0, 5, 20), DX = 40, DZ = 10 }],
   };

   public static BTool Tool(string name) => TLibrary.It.FindTool(name)!;

   /// <summary>Points the program list at a new empty folder, as the folder organizer does.</summary>
   public static string NewFolder()
   {
      Init();
      var dir = Path.Combine(TestEnv.DataFolder, "Programs", $"F{++sFolders}") + Path.DirectorySeparatorChar;
      Directory.CreateDirectory(dir);
      RALib.ProgramFolder = dir;
      return dir;
   }

   /// <summary>A direct program of the given bend angles, with the shop's punch and V16 die.</summary>
   public static PgmDirect Direct(double thickness, params double[] angles)
   {
      Init();
      var pgm = new PgmDirect(new Part());
      pgm.MtlSettings.Thickness = thickness;
      pgm.MtlSettings.Punch = (BPunch)Tool("RAT-P88");
      pgm.MtlSettings.PunchHint = EToolHint.Use;
      pgm.MtlSettings.Die = (BDie)Tool("RAT-V16");
      foreach (var a in angles)
         pgm.Steps.Add(new StepDirect(pgm) { Angle = a });
      return pgm;
   }

   public static string Save(BendProgram pgm, string name)
   {
      var file = Path.Combine(RALib.ProgramFolder, name + RALib.FluxExtn);
      pgm.Save(file);
      return file;
   }
}

public class BendProgramTests
{
   [Fact]
   public void DirectProgram_SavedAndReloadedWithItsSteps()
   {
      Shop.NewFolder();
      var pgm = Shop.Direct(2, 90, 135);
      var step = pgm[1];
      step.BendLength = 250;
      step.X1 = 42;
      step.Repeat = 3;
      step.VBendPercent = 80;
      step.StepChange2 = Flux.API.EBGTransition.WaitAfterBend;
      pgm.Y1AdjustAngle = 0.5;
      var file = Shop.Save(pgm, "Direct");

      var (loaded, error) = BendProgram.GetFromFile(file, -1);

      Assert.Null(error);
      var direct = Assert.IsType<PgmDirect>(loaded);
      Assert.Equal([90.0, 135.0], direct.Steps.Select(a => a.Angle));
      var back = direct[1];
      Assert.Same(direct, back.Pgm);
      Assert.Equal((250, 42, 3), (back.BendLength, back.X1, back.Repeat));
      Assert.Equal(80, back.VBendPercent);
      Assert.Equal(Flux.API.EBGTransition.WaitAfterBend, back.StepChange2);
      Assert.Equal(0.5, direct.Y1AdjustAngle);
      Assert.Equal(("RAT-V16", 2.0), (direct.MtlSettings.Die.Name, direct.Thickness));
      Assert.Equal("Direct", direct.Name);

      // Run: PgmManager.LoadPgm computes the step's cycles and BufferManager downloads them (abort,
      // count, the cycles, program info, start). The gauge move's speeds are added by CycleDataLoader,
      // which reads the controller through the main window's thread: the ram's cycles go here.
      var run = new MBendPgm(direct).GetBendStep(1, 0, 1);
      var (cycles, _) = PgmManager.GetCycleData(run, EOpMode.SemiAuto, out var messages);
      Assert.DoesNotContain(messages, a => a.Item1 == ELog.Error);
      Assert.Equal(42, cycles[0]["X1"].Position);
      Assert.InRange(run.Tonnage, 1, PressBrake.MaxTonnage);
      try
      {
         Assert.Equal(ECommResult.Success, DemoControllerTests.Send(EBufferID.ProgramAbort));
         Assert.Equal(ECommResult.Success, DemoControllerTests.Send(EBufferID.BufferCount));
         Assert.All(cycles.Skip(1), a => Assert.Equal(ECommResult.Success, DemoControllerTests.Send(EBufferID.BufferData, a)));
         Assert.Equal(ECommResult.Success, DemoControllerTests.Send(EBufferID.PgmInfo));
         Assert.Equal(ECommResult.Success, DemoControllerTests.Send(EBufferID.ProgramStart));
      }
      finally { DataComm.It.Stop(); }
   }

   [Fact]
   public void EditorCopy_TellsWhetherTheProgramChanged()
   {
      // DirectPgmEditor keeps a clone and saves on Done only when the program differs from it.
      var pgm = Shop.Direct(2, 90, 120);
      var copy = pgm.Clone();
      Assert.True(RA.SameAs(pgm, copy, null));

      pgm[1].Angle = 121;
      Assert.False(RA.SameAs(pgm, copy, null));
      Assert.Equal(120, copy[1].Angle);
   }

   class Link { public Link? Next; public int N; }

   [Fact]
   public void SameAs_NullReferenceFieldsCompareWithoutThrowing()
   {
      Assert.True(RA.SameAs(new Link(), new Link(), null));
      Assert.False(RA.SameAs(new Link { Next = new Link() }, new Link(), null));
      Assert.False(RA.SameAs(new Link(), new Link { Next = new Link() }, null));
   }

   [Fact]
   public void RunSequence_RepeatsSkipsAndWraps()
   {
      // The controller is fed step after step (MBendPgm): a step repeats Repeat times, a step with
      // Repeat 0 is skipped in auto, and after the last step the first comes again.
      var pgm = Shop.Direct(2, 90, 135, 120);
      pgm[0].Repeat = 2;
      pgm[1].Repeat = 0;
      var run = new MBendPgm(pgm);

      var s = run.GetBendStep(0, 0, 1);
      var seen = new List<(int, int)>();
      for (int i = 0; i < 4; i++, s = s.NextStep)
         seen.Add((s.StepNo, s.RepeatNo));

      Assert.Equal([(0, 1), (0, 2), (2, 1), (0, 1)], seen);
   }

   [Fact]
   public async Task RunSequence_EveryStepSkipped_StaysOnTheStep()
   {
      var pgm = Shop.Direct(2, 90, 135);
      pgm[0].Repeat = 0;
      pgm[1].Repeat = 0;
      var s = new MBendPgm(pgm).GetBendStep(0, 0, 1);

      var next = Task.Run(() => s.NextStep);
      Assert.Same(next, await Task.WhenAny(next, Task.Delay(5000)));   // NextStep returns
      Assert.Equal(0, (await next).StepNo);
      Assert.Equal(0, s.PrevStep.StepNo);
   }

   [Fact]
   public void StepWithoutDie_IsAPlainBendWithNoHemming()
   {
      var pgm = Shop.Direct(2, 90);
      pgm[0].Mounts = [];
      Assert.Equal(EHemType.NoHemming, pgm[0].HemmingType);
      Assert.Equal(EBendKind.NORMAL, pgm[0].BendType);
   }

   [Fact]
   public void StopAtMute_SetAgainOnAMutedStep_StaysMuted()
   {
      Shop.Init();
      var op = new BendOp { Owner = new BendTech() };
      op.Settings.BendSafetyMethod = EBendSafety.NormalMute;
      var step = new Step3D(null!, op);
      step.LSStopAtMute = true;
      Assert.Equal(EBendSafety.NormalMute, op.Settings.BendSafetyMethod);
      step.LSStopAtMute = false;
      Assert.Equal(EBendSafety.Normal, op.Settings.BendSafetyMethod);
   }

   [Fact]
   public void BendCalculation_SharperAngleGoesDeeperWithMoreForce()
   {
      var pgm = Shop.Direct(2, 90, 135);
      var steel = pgm.MtlSettings.Material;
      var kept = (steel.Tensile, steel.EModulus);
      (steel.Tensile, steel.EModulus) = (40, 210000);  // as the material editor sets them (kg/mm², N/mm²)
      try
      {
         var run = new MBendPgm(pgm);
         var (b90, b135) = (run.GetBendStep(0, 0, 1), run.GetBendStep(1, 0, 1));

         Assert.Equal(PressBrake.It.OpenHeight - 100 - 60 - 2, b90.PinchPosition);
         Assert.True(b90.Y1 > b135.Y1 && b135.Y1 > b135.PinchPosition, $"{b90.Y1} {b135.Y1}");
         Assert.True(b90.Force > b135.Force && b135.Force > 0, $"{b90.Force} {b135.Force}");
         Assert.InRange(b90.Springback, 0.1, 10);
      }
      finally { (steel.Tensile, steel.EModulus) = kept; }
   }

   [Theory]
   [InlineData(16, 0, EToolHint.Auto, 16 / 6.18)]     // radius from the die's V and the material's V/R ratio
   [InlineData(16, 3, EToolHint.Use, 3)]              // a chosen punch with a larger radius wins
   [InlineData(16, 3, EToolHint.Auto, 16 / 6.18)]     // an automatic punch does not
   public void StepRadius_FollowsDieAndPunch(double vWidth, double punchRadius, EToolHint hint, double radius)
   {
      var pgm = Shop.Direct(2, 90);
      ((BPunch)Shop.Tool("RAT-P88")).Radius = punchRadius;
      try
      {
         pgm.MtlSettings.Die = (BDie)Shop.Tool($"RAT-V{vWidth}");
         pgm.MtlSettings.PunchHint = hint;
         var step = pgm[0];
         Assert.Equal(radius, step.Radius, 6);

         // An explicit radius stays, and the bend's flat width follows it.
         var width = step.FlatWidth;
         step.Radius = radius + 1;
         Assert.Equal(radius + 1, step.Radius, 6);
         Assert.Equal(width + Math.PI / 2, step.FlatWidth, 6);
      }
      finally
      {
         ((BPunch)Shop.Tool("RAT-P88")).Radius = 1;
      }
   }
}
