using PelbeRex;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// The program behind its licence check: the licence stand-in grants nothing, so every
/// licence-guarded feature reads off however the machine settings set it, and the program stays
/// on the demo controller. No test sets a licence.
/// </summary>
public class LicenceTests : IDisposable
{
    /// <summary>The next test starts from the shipped settings, with the demo link stopped.</summary>
    public void Dispose()
    {
        DataComm.It.Stop();
        DataSeed.Machine();
    }

    /// <summary>Stored settings that switch the licensed features on, as a licensed machine saves them.</summary>
    [Fact]
    public void RefusedLicence_KeepsGuardedFeaturesOff()
    {
        DataSeed.Machine();
        var file = MLib.SettingsFilePath;
        File.WriteAllText(file, File.ReadAllText(file)
            .Replace("    Machine:{\n", "    Machine:{\n      mSheetSupport:On\n")
            .Replace("    General:{\n", "    General:{\n      mRTDeflectionMethod:PressureSensor\n"));
        MLib.ClearSettings();
        MLib.InitSettings();
        Assert.Equal(ESwitch.On, MLib.General.Machine.SheetSupport);

        // One of each kind of guard: a switch read with the licence, a stored value hidden without it,
        // and a licence alone.
        Assert.False(Parameters.SheetSupport);
        Assert.Equal(ERTDeflectionMethod.None, MLib.YAxisSettings.General.RTDeflectionMethod);
        Assert.True(RA.Lite);
    }

    /// <summary>
    /// Outside testing too, a stored "no demo" and a machine with separate gauges still give the demo
    /// controller and coupled X gauges, since the simulation and single-gauge features are not licensed.
    /// </summary>
    [Fact]
    public void RefusedLicence_KeepsDemoModeAndCoupledGauges()
    {
        DataSeed.Machine();
        MUtil.DemoMode = false;
        RA.Testing = false;
        try
        {
            Assert.False(RALib.BMC.BGYTogether);
            Assert.True(MUtil.DemoMode);
            Assert.True(PressBrake.It.XTogether);
        }
        finally
        {
            RA.Testing = true;
        }
    }
}
