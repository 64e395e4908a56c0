using Flux.API;
using PelbeRex;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// A job on nothing but the data the build ships: the machine's settings, brake and materials of the
/// resource pack, and the kernel's own machine and material defaults (no machine.curl, no kernel
/// material table). Only the tools are chosen, as the program editor chooses them.
/// </summary>
public class DefaultDataTests : IDisposable
{
    readonly BendMachine mOldMachine = RALib.BMC;
    // The kernel's material table, which other tests' saves may have left: without it the kernel's
    // defaults are used.
    static readonly string KernelTable = Path.Combine(Sys.DataDir, "System", "material.curl");

    public DefaultDataTests()
    {
        DataSeed.Machine();
        DataSeed.Texts();
        TestEnv.CopyRes("Core/material.curl", RA.DataFile("material.curl"));
        if (File.Exists(KernelTable))
            File.Delete(KernelTable);
        BendMaterial.Reload();
        RALib.BMC = null;
    }

    public void Dispose()
    {
        DataComm.It.Stop();
        RALib.BMC = mOldMachine;
        BendMaterial.Reload();
    }

    /// <summary>
    /// A new direct program's first step (HomePage's single bend): its gauges are placed on the
    /// machine's fingers, its bend gets the shipped steel's force, and the controller cycles can be made.
    /// </summary>
    [Fact]
    public void NewDirectStep_BendsOnShippedData()
    {
        var pgm = new PgmDirect(new Part());
        pgm.MtlSettings.Thickness = 2;
        pgm.MtlSettings.Material = BendMaterial.Get("Steel");
        pgm.MtlSettings.Punch = new BPunch { Name = "P85", Height = 100, Angle = 85, Radius = 1 };
        pgm.MtlSettings.Die = new BDie { Name = "V16", Height = 60, Angle = 88, VWidth = 16 };
        var step = new StepDirect(pgm);
        pgm.Steps.Add(step);

        Assert.True(step.Z2 - step.Z1 >= RALib.BMC.MinZSpacing, $"{step.Z1} {step.Z2}");
        // DIN 6935 for 2 mm of 45 kg/mm² steel over 400 mm in a V16 die: some 50-60 kN.
        Assert.InRange(step.BendingForce, 50e3, 70e3);
        var (cycles, _) = PgmManager.GetCycleData(new MBendPgm(pgm).GetBendStep(0, 0, 1), EOpMode.SemiAuto, out var messages);
        Assert.DoesNotContain(messages, a => a.Item1 == ELog.Error);
        var bottom = cycles.First(a => a.State == EState.BypassBDCFromRetraction);
        Assert.InRange(bottom["Y1"].Tonnage + bottom["Y2"].Tonnage, 1, PressBrake.MaxTonnage);
        bottom.Populate([]);
    }
}
