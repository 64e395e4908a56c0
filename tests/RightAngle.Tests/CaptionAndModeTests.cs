using Flux.API;
using Petrel;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// The captions the tool check reports (ERTag texts) and the operating mode the plug-ins are told.
/// </summary>
public class CaptionAndModeTests
{
    static string[] Lines(string report) => report.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A program whose die and punch holder are gone from the library, checked before and on loading.</summary>
    [Fact]
    public void ToolCheck_ReportsTheValidationTexts()
    {
        Shop.Init();
        var data = new Dictionary<string, string>();
        new MatlSettings("Steel") { Thickness = 1.5, Punch = (BPunch)Shop.Tool("RAT-P88"), PunchHint = EToolHint.Use, Die = (BDie)Shop.Tool("RAT-V16") }.SaveTo(data);
        (data["Die"], data["SelectedDieName"]) = (Guid.NewGuid().ToString(), "Gone");
        (data["PunchHolder"], data["SelectedPunchHolderName"], data["PunchHolderHint"]) = (Guid.NewGuid().ToString(), "Gone", "Use");
        var ms = MatlSettings.Get(data);

        // No translation is shipped, so each tag shows its own name split on its capitals.
        Assert.Equal(["Validation Die Will Be Changed", "Validation Punch Holder Will Be Changed"], Lines(ms.ValidateAndChangeToolData(false)));
        Assert.Equal(["Validation Changed Die", "Validation Changed Punch Holder"], Lines(ms.ValidateAndChangeToolData(true)));
    }

    /// <summary>
    /// Each mode the program sets on the brake (PLCBrake.Mode hands it to BUtils.ModeChanged), and the
    /// PLC's Reset, reaches the plug-ins' MachineStatus; the velocity jog as the jog before homing.
    /// </summary>
    [Fact]
    public void EachOperatingMode_ReachesThePlugIns()
    {
        (EOpMode, EOperatingMode)[] modes = [
            (EOpMode.Program, EOperatingMode.Program), (EOpMode.Manual, EOperatingMode.Manual),
            (EOpMode.SemiAuto, EOperatingMode.SemiAuto), (EOpMode.Auto, EOperatingMode.Auto),
            (EOpMode.Diagnostic, EOperatingMode.Diagnostic), (EOpMode.Calibration, EOperatingMode.Calibration),
            (EOpMode.JogBeforeHome, EOperatingMode.JogBeforeHome), (EOpMode.JogVelocity, EOperatingMode.JogBeforeHome),
            (EOpMode.Reset, EOperatingMode.JogBeforeHome)];
        foreach (var (mode, expected) in modes)
        {
            // From another mode first, so that a mode left unchanged can't pass. Each change runs
            // on a task of its own: one is awaited before the next is made.
            var before = expected == EOperatingMode.Manual ? EOpMode.Program : EOpMode.Manual;
            if (MachineStatus.It.Mode == expected)
                BUtils.ModeChanged(before);
            Assert.True(SpinWait.SpinUntil(() => MachineStatus.It.Mode != expected, 5000));
            BUtils.ModeChanged(mode);
            Assert.True(SpinWait.SpinUntil(() => MachineStatus.It.Mode == expected, 5000), mode.ToString());
        }
    }
}
