using System.Reflection;
using Flux.API;
using PelbeRex;
using Xunit;

namespace RightAngle.Tests;

/// <summary>The shipped data files, each loaded through the loader the program reads it with.</summary>
public class DataFileTests
{
    /// <summary>The default settings and each machine series' variant that InitSettings may copy instead.</summary>
    [Theory]
    [InlineData("Core/Settings.curl")]
    [InlineData("Core/1100/Settings.curl")]
    [InlineData("Core/1066/Settings.curl")]
    [InlineData("Core/B41/Settings.curl")]
    [InlineData("Core/B41/3100/100/Settings.curl")]
    [InlineData("Core/B41/3100/150/Settings.curl")]
    [InlineData("Core/B41/4100/225/Settings.curl")]
    public void ShippedSettings_LoadThroughMLib(string entry)
    {
        var items = MLib.LoadSettings(TestEnv.CopyRes(entry, RA.DataFile("series-settings.curl")));
        Assert.Equal(100, ((GenSettings)items[0]).Machine.FrameStiffness);
        Assert.Equal(250, ((YAxisSettings)items[1]).General.Maximum);
        Assert.Equal(["X1", "X2", "Z1", "Z2", "R1", "R2"], ((List<AxisSettings>)items[2]).Select(a => a.Name));
        Assert.Equal(50, ((DefaultSettings)items[3]).BendCycle.SlowDownSpeedPercent);
    }

    /// <summary>brake.curl through PressBrake.It (its brake object opens the demo controller's link).</summary>
    [Fact]
    public void ShippedBrake_LoadsThroughPressBrake()
    {
        DataSeed.Machine();
        PressBrake.Unload();
        var axes = PressBrake.It.Axes;
        Assert.Equal(["Y1", "Y2", "X1", "X2", "Z1", "Z2", "R1", "R2"], axes.Select(a => a.Name));
        Assert.Equal(Enumerable.Range(0, 8), axes.Select(a => (int)a.ID));
        Assert.All(axes, a => Assert.Equal(a.Name[0] == 'Y' ? Axis.EType.Ram : Axis.EType.BG, a.Type));
        Assert.Same(axes[3], PressBrake.It.X2);
    }

    [Fact]
    public void ShippedAddress_LoadsThroughAddress()
    {
        DataSeed.Machine();
        PressBrake.Unload();
        Assert.Equal(["Y1", "Y2", "X1", "X2", "Z1", "Z2", "R1", "R2"], Address.It.Axes.Select(a => a.Name));
        Assert.Equal(6, Address.It["r1"].ID);
    }

    /// <summary>
    /// The tool and material maps (PressBrake.GetMap, for the DLC import) are read straight from the pack
    /// with Sys.LoadCurl (ResUtils can't load here, so the entry is handed over as its stream): each must
    /// load as the map GetMap casts it to, else the import silently gets an empty map.
    /// </summary>
    [Theory]
    [InlineData("Core/punchmap.curl", typeof(Dictionary<string, string>))]
    [InlineData("Core/diemap.curl", typeof(Dictionary<string, string>))]
    [InlineData("Core/matlmap.curl", typeof(Dictionary<string, string>))]
    public void ShippedMap_LoadsAsAMap(string entry, Type type)
        => Assert.IsType(type, Sys.LoadCurl(TestEnv.Pack.Open("Res/" + entry)));

    /// <summary>
    /// UILib.Init reads a theme through the own IniFile: RBrushes.Init sets one brush per [Colors] key
    /// (a brush left unnamed stays null), RMisc.Init one measure per [Misc] key.
    /// </summary>
    [Theory]
    [InlineData("dark")]
    [InlineData("light")]
    [InlineData("lormetor")]
    public void ThemeIni_NamesEveryBrushAndMeasure(string theme)
    {
        var ini = new IniFile(TestEnv.Pack.Open($"Res/UI/{theme}.ini"), "");
        var brushes = typeof(RBrushes).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.SetMethod != null);
        Assert.Equal(brushes.Select(p => p.Name).Order(), ini.GetSection("Colors").Keys.Order());

        var misc = ini.GetSection("Misc");
        Assert.NotEmpty(misc);
        RMisc.Init(ini);
        foreach (var (key, value) in misc)
            Assert.Equal(double.Parse(value), (double)typeof(RMisc).GetProperty(key)!.GetValue(null)!);
    }
}
