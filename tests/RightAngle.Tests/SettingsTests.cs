using System.Reflection;
using PelbeRex;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// What the jobs below start from: the machine's data files copied from the pack as
/// MLib.InitSettings copies them on a first start, and the text lookup.
/// </summary>
static class DataSeed
{
    /// <summary>The settings, calibration and controller program files, then the settings loaded as at start-up.</summary>
    public static void Machine()
    {
        foreach (var name in MLib.sSettingFiles)
            TestEnv.CopyRes("Core/" + name, Path.Combine(RALib.DataMachineFolder, name));
        foreach (var name in MLib.sCalibFiles)
            TestEnv.CopyRes("Core/" + name, RA.DataFile(name));
        foreach (var name in MLib.sPgmFiles)
            TestEnv.CopyRes("Comm/" + name, RA.DataFile(name));
        MLib.ClearSettings();
        MLib.InitSettings();
    }

    /// <summary>
    /// The shipped Lang tables hold no entries; UILib reads them through ResUtils, which can't load
    /// here, so the lookup is handed the empty tables they give (every text falls back to its key).
    /// </summary>
    public static void Texts()
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(UILib).GetField("sXlat", flags)!.SetValue(null, new Dictionary<string, string>());
        typeof(StringExtensions).GetField("sEnglishNames", flags)!.SetValue(null, new Dictionary<string, string>());
    }
}

public class SettingsTests : IDisposable
{
    /// <summary>The shipped files back in place for the tests that follow.</summary>
    public void Dispose() => DataSeed.Machine();

    /// <summary>The settings editor's job: load a copy, change it, save it; the program then re-reads it.</summary>
    [Fact]
    public void EditedSettings_SavedAndReloaded()
    {
        DataSeed.Machine();
        var items = MLib.LoadSettings(MLib.SettingsFilePath);
        var gen = (GenSettings)items[0];
        gen.Machine.FrameStiffness = 321;
        gen.Machine.RAVersion = -1;
        ((List<AxisSettings>)items[2]).First(a => a.Name == "X2").IGain = 7;
        MLib.SaveSettings(items);

        MLib.ClearSettings();
        MLib.InitSettings();
        Assert.Equal(321, MLib.General.Machine.FrameStiffness);
        Assert.Equal(RA.BuildNo, MLib.General.Machine.RAVersion);
        Assert.Equal(7, MLib.AxisSettings.First(a => a.Name == "X2").IGain);
    }

    /// <summary>MachineChangerDlg re-initialises a machine's settings only when all its files are there and load.</summary>
    [Theory]
    [InlineData("", null, true)]
    [InlineData("Settings.curl", null, false)]
    [InlineData("PresCalib.txt", null, false)]
    [InlineData("Settings.curl", "List<object> [ PelbeRex.GenSettings {", false)]
    public void SettingsOK_OnlyWhenEveryFileIsThereAndLoads(string file, string? text, bool ok)
    {
        DataSeed.Machine();
        var path = MLib.sSettingFiles.Contains(file) ? Path.Combine(RALib.DataMachineFolder, file) : RA.DataFile(file);
        if (file != "" && text is null)
            File.Delete(path);
        else if (text is not null)
            File.WriteAllText(path, text);
        MLib.ClearSettings();
        Assert.Equal(ok, MLib.SettingsOK);
    }

    /// <summary>LoadSettings runs each section's RAPostLoad: a saved theme that is switched off falls back to Dark.</summary>
    [Theory]
    [InlineData(EColorTheme.Light, EColorTheme.Light)]
    [InlineData(EColorTheme.LORMETOR, EColorTheme.Dark)]
    public void Load_SwitchedOffTheme_FallsBackToDark(EColorTheme saved, EColorTheme loaded)
    {
        var file = RA.DataFile("theme-settings.curl");
        File.WriteAllText(file, $"List<object> [ PelbeRex.GenSettings {{ Display:{{ mColorTheme:{saved} }} }} ]");
        var gen = (GenSettings)MLib.LoadSettings(file)[0];
        Assert.Equal(loaded, gen.Display.ColorTheme);
    }
}
