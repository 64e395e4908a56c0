using System.IO.Compression;
using System.Text;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// Backup and restore (Maintenance's commands over Backup.Save / Backup.Load). The machine settings
/// part can't be saved here: its Parameter.txt is written by SettingsWriter through the settings
/// screen's names (AllSettings, a WPF type).
/// </summary>
public class BackupTests : IDisposable
{
    static readonly string Material = RA.DataFile("material.curl");
    static readonly string Folder = Path.Combine(TestEnv.DataFolder, "Backup");
    readonly string mProgramRoot = RALib.ProgramRootFolder;

    public void Dispose()
    {
        RALib.ProgramRootFolder = mProgramRoot;
        TestEnv.CopyRes("Core/material.curl", Material);
    }

    static void Start()
    {
        DataSeed.Machine();
        DataSeed.Texts();
        RALib.ProgramRootFolder = Path.Combine(Folder, "Programs");
        TestEnv.CopyRes("Core/material.curl", Material);
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
    }

    static string Archive(params string[] entries)
    {
        var file = Path.Combine(Folder, "made.dat");
        using var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create);
        foreach (var entry in entries)
            using (var s = zip.CreateEntry(entry.Split('=')[0]).Open())
                s.Write(Encoding.UTF8.GetBytes(entry.Split('=')[1]));
        return file;
    }

    [Fact]
    public void Backup_SavedAndRestored()
    {
        Start();
        var pgm = Path.Combine(RALib.ProgramRootFolder, "Shop", "Box.fx");
        Directory.CreateDirectory(Path.GetDirectoryName(pgm)!);
        File.WriteAllText(pgm, "program");
        var material = File.ReadAllText(Material);
        var what = EBackUpData.Program | EBackUpData.Materials;

        Assert.StartsWith("Achive has been created", Backup.Save(Folder, what));
        File.Delete(pgm);
        File.WriteAllText(Material, "changed");
        Assert.Equal(("", ""), Backup.Load(Directory.GetFiles(Folder, "*.dat").Single(), what, out _));
        Assert.Equal("program", File.ReadAllText(pgm));
        Assert.Equal(material, File.ReadAllText(Material));
    }

    /// <summary>An archive of a newer version, or with no settings of this machine, is refused before anything is written.</summary>
    [Theory]
    [InlineData(true, "The selected achive was created with a newer", "version.dat=99999", "material.curl=restored")]
    [InlineData(true, "The selected archive doesn't contain the current", "version.dat=0", "120300/Settings.curl=x", "material.curl=restored")]
    [InlineData(false, "The selected archive doesn't contain a machine", "version.dat=0", "Settings.curl=x", "material.curl=restored")]
    public void Archive_Refused_NothingWritten(bool thisMachine, string refusal, params string[] entries)
    {
        Start();
        var (msg, _) = Backup.Load(Archive(entries), EBackUpData.MachineSettings | EBackUpData.Materials, out _, thisMachine);
        Assert.StartsWith(refusal, msg);
        Assert.NotEqual("restored", File.ReadAllText(Material));
    }

    /// <summary>An archive of a machine whose id holds this one's digits is refused before the calibration is written.</summary>
    [Fact]
    public void Archive_OfAMachineWhoseIdHoldsThisId_Refused_CalibrationKept()
    {
        Start();
        var calib = RA.DataFile("PresCalib.txt");
        var before = File.ReadAllText(calib);
        var (msg, _) = Backup.Load(Archive("version.dat=0", $"9{RALib.MachineID}/Settings.curl=x", "PresCalib.txt=foreign"),
                                   EBackUpData.MachineSettings, out _);
        Assert.StartsWith("The selected archive doesn't contain the current", msg);
        Assert.Equal(before, File.ReadAllText(calib));
    }

    /// <summary>A program entry whose path leads out of the program folder is not restored.</summary>
    [Fact]
    public void Archive_ProgramOutsideTheProgramFolder_Skipped()
    {
        Start();
        var outside = Path.Combine(Folder, "Escaped.fx");
        Backup.Load(Archive("version.dat=0", "Programs/../Escaped.fx=x", "Programs/In.fx=y"), EBackUpData.Program, out _);
        Assert.False(File.Exists(outside));
        Assert.Equal("y", File.ReadAllText(Path.Combine(RALib.ProgramRootFolder, "In.fx")));
    }
}
