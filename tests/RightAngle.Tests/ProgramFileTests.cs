using System.IO.Compression;
using PelbeRex;
using RightAngle;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// The program list's jobs (ProgList, FolderView, FolderOrganizer), through the program source the
/// list works on (RALib.PgmSrc) and the program classes, as the list's commands join them.
/// </summary>
public class ProgramFileTests
{
   [Fact]
   public void ProgramList_NamesNewPrograms_SortsByName_AndDeletes()
   {
      var dir = Shop.NewFolder();
      var src = RALib.PgmSrc;
      // The direct program editor names a new program after the next free "Prog~n".
      string Next(string name) => RA.GenerateNextFilename(Path.Combine(RALib.ProgramFolder, name)).fileName;
      var first = Next("Prog~1.fx");
      Shop.Direct(2, 90).Save(first);
      var second = Next("Prog~1.fx");
      Shop.Direct(2, 90).Save(second);
      Shop.Save(Shop.Direct(2, 90), "Prog~9");
      var tenth = Next("Prog~9.fx");
      Shop.Direct(2, 90).Save(tenth);
      File.WriteAllText(Path.Combine(dir, "notes.txt"), "");

      Assert.Equal(["Prog~1", "Prog~2", "Prog~9", "Prog~10"], src.Sort(src.Enumerate("*.fx"), ESortBy.AtoZ).Select(src.GetPartName));
      Assert.Equal("Prog~10", src.Sort(src.Enumerate("*.fx"), ESortBy.ZtoA).Select(src.GetPartName).First());

      // Opening for edit checks the program out of the source and in again (ProgList.Edit, RA.CanCheckOut).
      var opened = BendProgram.GetFromFile(tenth, -1, true).program;
      Assert.True(opened.Checkout(ECheckoutReason.EditProgram));
      opened.Checkin();

      src.Delete(second);
      Assert.DoesNotContain(second, src.Enumerate("*.fx"));
      Assert.Null(BendProgram.GetFromFile(second, -1).program);
   }

   [Fact]
   public void Organize_PointsTheListAtAnotherFolder()
   {
      var a = Shop.NewFolder();
      Shop.Save(Shop.Direct(2, 90), "InA");
      Shop.NewFolder();
      Shop.Save(Shop.Direct(2, 90), "InB");
      var fired = new List<ERAProp>();   // what ProgList.RAPropChanged reloads on
      RAPropChangedHandler watch = (_, p) => fired.Add(p);
      RALib.PWatch(watch);
      try
      {
         RALib.ProgramFolder = a;
         RALib.ProgramFolder = a.ToUpperInvariant();  // the same folder (Windows paths ignore case): no reload
         RALib.ProgramSortBy = RALib.ProgramSortBy == ESortBy.AtoZ ? ESortBy.ZtoA : ESortBy.AtoZ;
      }
      finally { RALib.PUnwatch(watch); }

      Assert.Equal([ERAProp.ProgramFolder, ERAProp.ProgramSortBy], fired);
      Assert.Equal(["InA"], RALib.PgmSrc.Enumerate("*.fx").Select(RALib.PgmSrc.GetPartName));
   }

   [Fact]
   public void LinkAndLock_ShowInTheListAndReload()
   {
      Shop.NewFolder();
      var next = Shop.Save(Shop.Direct(2, 90), "Second");
      var pgm = Shop.Direct(3, 90, 90, 135);
      var file = Shop.Save(pgm, "First");

      // ProgList.AddOrRemoveLink and LockUnlock load the program, change it and save it again.
      var first = BendProgram.GetFromFile(file, -1).program;
      first.NextProgram = next;
      first.LockPgm();
      first.Save(first.FileName);

      var back = BendProgram.GetFromFile(file, -1).program;
      Assert.Equal(next, back.NextProgram);
      Assert.True(back.IsLinkPgmAvailable);
      Assert.True(back.IsLocked);
      // The list cell (PgmDetail) reads the program file's summary.
      var summary = Summary(file);
      Assert.Equal(next, summary.GetS("raNextPgm"));
      Assert.True(summary.GetB("raLockPgm"));
      Assert.Equal((3, "Steel", 3.0), (summary.GetN("BendCount"), summary.GetS("RMaterial"), summary.GetD("RThickness")));

      // Decouple.
      back.NextProgram = null;
      back.Save(back.FileName);
      Assert.False(BendProgram.GetFromFile(file, -1).program.IsLinkPgmAvailable);
      Assert.True(Summary(file).GetS("raNextPgm").IsBlank());
   }

   static IniFile Summary(string file)
   {
      using var zip = new ZipArchive(RALib.PgmSrc.Open(file)!, ZipArchiveMode.Read);
      return new IniFile(zip.GetEntry("Summary")!.Open(), "Basic");
   }

   [Fact]
   public void Search_FindsProgramsByNameInSubfolders()
   {
      var dir = Shop.NewFolder();
      Directory.CreateDirectory(Path.Combine(dir, "Sub"));
      foreach (var f in new[] { "Bracket-A.fx", "Sub/Bracket-B.fx", "Other.fx", "Bracket_tmp_.fx", "Bracket.dxf" })
         File.WriteAllText(Path.Combine(dir, f), "");
      var search = new FileSearch(["*.fx"]);
      using var done = new ManualResetEventSlim();
      search.PWatch((_, p) => { if (p == ERAProp.SearchCompleted) done.Set(); });

      Assert.False(search.StartSearch(dir, " "));
      Assert.True(search.StartSearch(dir, "Bracket"));
      Assert.True(done.Wait(10000));
      Assert.Equal(["Bracket-A.fx", "Bracket-B.fx"], search.Files.Select(a => Path.GetFileName(a)).Order());
   }

   [Fact]
   public void Search_ResultsReadWhileItRuns_AreWholeLists()
   {
      var dir = Shop.NewFolder();
      for (int d = 0; d < 20; d++)
      {
         var sub = Directory.CreateDirectory(Path.Combine(dir, $"D{d}")).FullName;
         for (int i = 0; i < 200; i++)
            File.WriteAllText(Path.Combine(sub, $"Part{i}.fx"), "");
      }
      var search = new FileSearch(["*.fx"]);
      using var done = new ManualResetEventSlim();
      search.PWatch((_, p) => { if (p == ERAProp.SearchCompleted) done.Set(); });

      Assert.True(search.StartSearch(dir, "Part"));
      // The list and the dialog read the results as the search thread adds to them.
      while (!done.IsSet)
         Assert.All(search.Files, Assert.NotNull);
      Assert.Equal(4000, search.Files.Count);
   }

   const string Dlc = """
      %12
      :BRACKET I2 J1
      N1 K300 A90 X50 T1 W1 G73 H1400 D2
      N2 A135 X40
      M30
      N3 A45
      """;

   [Fact]
   public void DlcImport_MakesADirectProgramForTheList()
   {
      var dir = Shop.NewFolder();
      SetMaps();
      var dlc = Path.Combine(TestEnv.DataFolder, "bracket.dlc");
      File.WriteAllText(dlc, Dlc);

      var (pgm, errors, _) = DLCImporter.Load(dlc);

      Assert.Empty(errors);
      Assert.Equal("BRACKET.fx", Path.GetFileName(pgm!.FileName));
      Assert.Equal([90.0, 135.0], pgm.Steps.Select(a => a.Angle));
      Assert.Equal([300.0, 300.0], pgm.Steps.Select(a => a.BendLength));   // a bend carries on from the one before
      Assert.Equal([50.0, 40.0], pgm.Steps.Select(a => a.X1));
      Assert.Equal(-100, pgm[0].Z1);                                         // G73 is Z1, from the machine centre
      Assert.Equal(2, pgm[0].Repeat);
      Assert.Equal(("RAT-P88", "RAT-V16", 2.0, "Steel"),
         (pgm.MtlSettings.Punch.Name, pgm.MtlSettings.Die.Name, pgm.Thickness, pgm.MatlName));

      // ProgList.DoImport saves it into the program folder under its own name.
      pgm.Save(Path.Combine(dir, Path.GetFileName(pgm.FileName)));
      Assert.Equal(2, BendProgram.GetFromFile(Path.Combine(dir, "BRACKET.fx"), -1).program.Count);
   }

   [Fact]
   public void DlcImport_BendWithoutOpeningKeepsThePreviousOpening()
   {
      Shop.NewFolder();
      SetMaps();
      var dlc = Path.Combine(TestEnv.DataFolder, "opening.dlc");
      File.WriteAllText(dlc, "%12\n:OPEN I2 J1\nN1 K300 A90 X50 T1 W1 G234 H20 V60\nN2 A135 X40\nM30\n");

      var (pgm, errors, _) = DLCImporter.Load(dlc);

      Assert.Empty(errors);
      Assert.Equal([80.0, 80.0], pgm!.Steps.Select(a => a.ZTDC));
   }

   [Fact]
   public void LockedPartWithoutBendTech_StillMakesAProgram()
   {
      Shop.Init();
      var part = new Flux.API.Part();
      part.Info.Dict[BendProgram.PgmLockKey] = "1";
      var pgm = new Pgm3D(part, Path.Combine(TestEnv.DataFolder, "locked.fx"), -1);
      Assert.True(pgm.IsLocked);
      Assert.NotEqual(RALib.MachineID, pgm.MachineID);   // so the editor refuses it as locked
   }

   static void SetMaps()
   {
      var brake = PressBrake.It;
      brake.PunchMap = new() { ["1"] = "P88", ["2"] = "RAT-P88+NoHolder" };
      brake.DieMap = new() { ["1"] = "V16", ["3"] = "V24" };
      brake.MatlMap = new() { ["1"] = "Steel" };
   }

   /// <summary>
   /// A DXF with an outline and two bend lines (up 90°, down 45°) through ImportDXF's steps: Part.Load,
   /// SetupUI's unfold, the status line's flat size; Import3D's DXF check folds it (its model size) and
   /// DoTooling bends and saves it; the program's flat pattern (ProgList.SaveAsFlat, then ShowDXF)
   /// reads back with its bends.
   /// </summary>
   [Fact]
   public void DxfImport_UnfoldsWithItsBendsAndSizes()
   {
      var dir = Shop.NewFolder();
      var dxf = Path.Combine(dir, "Tray.dxf");
      File.WriteAllLines(dxf, ["0", "SECTION", "2", "ENTITIES",
         "0", "LWPOLYLINE", "8", "0", "70", "1", "10", "0", "20", "0", "10", "200", "20", "0", "10", "200", "20", "100", "10", "0", "20", "100",
         "0", "LINE", "8", "BEND", "10", "50", "20", "0", "11", "50", "21", "100", "50", "90",
         "0", "LINE", "8", "BEND", "10", "150", "20", "0", "11", "150", "21", "100", "50", "-45",
         "0", "ENDSEC", "0", "EOF"]);
      double[] Bends(Flux.API.Part p) => p.Dwg.Entities.OfType<Flux.API.E2Bendline>().Select(a => Math.Round(a.Angle * 180 / Math.PI, 6)).ToArray();

      var part = Flux.API.Part.Load(dxf);
      part.UnfoldTo2D(true);
      Assert.Equal([90.0, -45.0], Bends(part));
      Assert.Equal((200.0, 100.0), (part.Info.FlatSize.X, part.Info.FlatSize.Y));

      part.Info.Thickness = 2;
      Assert.Equal(Flux.API.EResult.OK, RA.FoldTo3D(part, true));
      var size = part.Info.ModelSize;
      Assert.Equal((135.355, 100, 85.355), (Math.Round(size.X, 3), Math.Round(size.Y, 3), Math.Round(size.Z, 3)));   // 100 + 35.4 across, 50 up, 35.4 down
      // RA.DoTooling's steps around the tooling (RA.AutoTool and Pgm3D's setups reach screen types).
      part.MakeBendTech(RALib.BMC, false);
      Assert.Equal([90.0, 135.0], part.BendTech.Ops.Select(a => Math.Round(a.IntAngle, 6)));
      part.UnfoldTo2D();
      var file = Path.Combine(dir, "Tray.fx");
      part.SaveFX(file, default);

      // ProgList.SaveAsFlat: Pgm3D.SaveFlat of the program loaded from its file.
      var saved = Flux.API.Part.Load(file);
      saved.UnfoldTo2D(false);
      var flat = Path.Combine(dir, "Tray-flat.dxf");
      saved.Dwg.SaveDXF(flat);
      Assert.Equal([90.0, -45.0], Bends(Flux.API.Part.Load(flat)));
   }

   [Theory]
   [InlineData("N1 K300 A90 T7 W7", true, new[] { 15, 16 })]             // tool numbers the maps don't know
   [InlineData("N1 A90 T1 W1\nN2 A90 T1 W3", true, new[] { 580 })]       // a second die in one program
   [InlineData("N1 A90 T1 W1\nN2 A90 T2 W1", true, new[] { 583 })]       // a holder the library lacks
   [InlineData("N1 A90 T1 W1 G27", false, new[] { 590 })]                // a G word without its H value
   public void DlcImport_ReportsWhatItCannotTake(string bends, bool makesProgram, int[] messages)
   {
      Shop.Init();
      SetMaps();
      var dlc = Path.Combine(TestEnv.DataFolder, "fault.dlc");
      File.WriteAllText(dlc, "%3\n:F I2 J1\n" + bends + "\nM30\n");

      var (pgm, errors, _) = DLCImporter.Load(dlc);

      Assert.Equal(makesProgram, pgm != null);
      Assert.Equal(messages.Select(a => StringExtensions.X(a)), errors);
   }

   [Theory]
   [InlineData("missing.fx", null)]
   [InlineData("text.fx", "not a program")]
   [InlineData("nopart.fx", "zip")]
   public void OpeningABrokenProgramFile_GivesNoProgram(string name, string? content)
   {
      var dir = Shop.NewFolder();
      var file = Path.Combine(dir, name);
      if (content == "zip")
         using (var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
            zip.CreateEntry("Summary");
      else if (content != null)
         File.WriteAllText(file, content);

      var (pgm, error) = BendProgram.GetFromFile(file, -1, true);

      Assert.Null(pgm);
      Assert.Null(error);
   }
}
