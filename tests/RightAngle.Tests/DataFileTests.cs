using System.Reflection;
using Flux.API;
using PelbeRex;
using Xunit;

namespace RightAngle.Tests;

/// <summary>The shipped data files, each loaded through the loader the program reads it with.</summary>
public class DataFileTests
{
    /// <summary>
    /// The default settings and the series variants that InitSettings may copy instead and that differ
    /// from it (the 1100, 1066, B41 and B41/3100/100 files are the same bytes as the default).
    /// </summary>
    [Theory]
    [InlineData("Core/Settings.curl")]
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
    /// UILib.Init reads a theme through the own IniFile: RBrushes.Init sets one brush per [Colors] key
    /// (a brush left unnamed stays null).
    /// </summary>
    [Theory]
    [InlineData("dark")]
    [InlineData("light")]
    [InlineData("lormetor")]
    public void ThemeIni_NamesEveryBrush(string theme)
    {
        var ini = new IniFile(TestEnv.Pack.Open($"Res/UI/{theme}.ini"), "");
        var brushes = typeof(RBrushes).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.SetMethod != null);
        Assert.Equal(brushes.Select(p => p.Name).Order(), ini.GetSection("Colors").Keys.Order());
    }
}
