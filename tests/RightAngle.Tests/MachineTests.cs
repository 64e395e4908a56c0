using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Flux.API;
using PelbeRex;
using Xunit;

namespace RightAngle.Tests;

/// <summary>Saving the machine settings, and importing and changing machines.</summary>
public class MachineTests : IDisposable
{
    /// <summary>The test machine and its shipped files back in place for the tests that follow.</summary>
    public void Dispose()
    {
        RALib.MachineID = 90;
        DataSeed.Machine();
    }

    /// <summary>
    /// EditSettings.RegenerateAndSave: the edited copy saved, the cache dropped, then the controller's files written
    /// as MLib.GenerateMKandYParam writes them (it also refreshes WPF dialogs, so its two writers run here). ResUtils
    /// can't load here, so the writer is handed the pack's ncr.default.mk split as its DefaultKeys splits it.
    /// </summary>
    [Fact]
    public void SavedSettings_ReachTheRegeneratedMKAndYParam()
    {
        DataSeed.Machine();
        var items = MLib.LoadSettings(MLib.SettingsFilePath);
        ((GenSettings)items[0]).Machine.FrameStiffness = 37;
        ((List<AxisSettings>)items[2]).First(a => a.Name == "X1").PosLimit = 612;
        MLib.SaveSettings(items);
        MLib.ClearSettings();

        var writer = new MKWriter();
        using (var st = TestEnv.Pack.Open("Res/Core/ncr.default.mk"))
            typeof(MKWriter).GetField("mDefaultKeys", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(writer,
                st.ReadAllLines().Select(a => a.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToDictionary(a => Enum.Parse<EMKKey>(a[0]), b => b[1]));
        writer.Save(MLib.GetDataFile(MLib.MKFile));
        File.WriteAllBytes(MLib.GetDataFile(MLib.YParamFile), Enumerable.Repeat((byte)0xFF, 1 << 16).ToArray());   // a longer earlier file
        using (var param = new BinaryParamWriter(MLib.GetDataFile(MLib.YParamFile)))
            new ParamWriter().Save(MLib.Settings, param);

        var mk = File.ReadAllLines(MLib.GetDataFile(MLib.MKFile)).Select(a => a.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToDictionary(a => a[0], a => a[1].TrimEnd(';').Split(','));
        Assert.Equal(Enum.GetNames<EMKKey>(), mk.Keys);
        Assert.Equal(["250", "250", "612", "600"], mk["MK_AXIS_SOFTWARE_LIMIT_POSITIVE"].Take(4));
        Assert.Equal(["1"], mk["MK_AXIS_SCALING_FACTOR"]);
        using var yparam = new BinaryReader(File.OpenRead(MLib.GetDataFile(MLib.YParamFile)));
        Assert.Equal(1, yparam.ReadByte());
        var records = new List<(int, float)>();
        while (yparam.BaseStream.Position < yparam.BaseStream.Length)
            records.Add((yparam.ReadUInt16(), yparam.ReadSingle()));
        Assert.Contains((181, 37f), records);
        Assert.DoesNotContain(records, r => r.Item1 == ushort.MaxValue);
    }

    /// <summary>
    /// Machine.ImportMachine (behind its file dialog): the package unpacked into the kernel's machine folder of the id
    /// the program finds in its machine.curl; then MachineChanger's change to it, the machine's files in place as
    /// InitSettings copies them, and its refusal of an id that is not installed (BendMachine.Get null).
    /// </summary>
    [Fact]
    public void ImportedMachine_IsListedAndChangedTo_UnknownIdRefused()
    {
        DataSeed.Machine();
        Assert.Contains("90", Flux.API.Machine.Available.Select(a => a.Id));

        var src = Path.Combine(TestEnv.DataFolder, "package");
        var bmc = KStore.Load<BendMachine>(Path.Combine(Sys.DataDir, "Machine", "90", "machine.curl"));
        bmc.Id = "12000001";
        bmc.TableLength = 4100;
        Directory.CreateDirectory(src);
        KStore.Save(bmc, Path.Combine(src, "machine.curl"));
        var package = Path.Combine(TestEnv.DataFolder, "12000001.bmc");
        ZipFile.CreateFromDirectory(src, package);

        var temp = Path.Combine(TestEnv.DataFolder, "RATempMC");
        ZipFile.ExtractToDirectory(package, temp, true);
        var pattern = (Regex)typeof(Machine).GetField("sPattern", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var pid = pattern.Match(File.ReadAllText(Path.Combine(temp, "machine.curl"))).Groups[1].Value;
        ZipFile.ExtractToDirectory(package, Path.Combine(Sys.DataDir, "Machine", pid), true);
        Assert.Contains("12000001", Flux.API.Machine.Available.Select(a => a.Id));

        RALib.MachineID = int.Parse(pid);
        DataSeed.Machine();
        Assert.Equal(4100, BendMachine.Get(RALib.MachineID.ToString()).TableLength);
        Assert.True(MLib.SettingsOK);

        Assert.Null(BendMachine.Get("12999999"));
        Assert.DoesNotContain("12999999", Flux.API.Machine.Available.Select(a => a.Id));
    }
}
