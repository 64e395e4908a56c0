using Flux.API;
using PelbeRex;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// The cycles the controller is sent for a bend step (PgmManager.GetCycleData -> ValdanoCDC) and for
/// the manual gauge move (JogCDC), on a machine with two back gauges, a 3000 mm table and its
/// cylinders 2600 mm apart, bending 2 mm steel of the shipped material table (its strength and
/// modulus set as the material editor sets them: the kernel stand-in's table holds none).
/// </summary>
public class CycleDataTests : IDisposable
{
    readonly BendMachine mOldMachine = RALib.BMC;
    readonly BendMaterial mSteel;
    readonly (double, double) mSteelWas;

    public CycleDataTests()
    {
        DataSeed.Machine();
        DataSeed.Texts();
        MLib.General.Machine.CylinderMachineLength = 2600;
        TestEnv.CopyRes("Core/material.curl", RA.DataFile("material.curl"));
        BendMaterial.Reload();
        mSteel = BendMaterial.All.First(a => a.Name == "Steel");
        mSteelWas = (mSteel.Tensile, mSteel.EModulus);
        (mSteel.Tensile, mSteel.EModulus) = (45, 206000);
        RALib.BMC = new BendMachine {
            Id = "90", TableLength = 3000, Tonnage = 100, OpenHeight = 400, NCXCenter = 1500, MinZSpacing = 100,
            Gauges = [Gauge(), Gauge()],
        };
        PressBrake.Unload();
    }

    public void Dispose()
    {
        DataComm.It.Stop();
        (mSteel.Tensile, mSteel.EModulus) = mSteelWas;
        RALib.BMC = mOldMachine;
        PressBrake.Unload();
    }

    static BackGaugeDef Gauge() => new() {
        Stroke = new Bound3(0, 0, 0, 3000, 600, 200),
        Surfaces = [new FlatBGSurfDef { Cen = new Point3(0, 0, 0), DX = 40, DZ = 10 }],
    };

    /// <summary>A one-step direct program, as the single-bend button makes it, with its tools and material chosen.</summary>
    PgmDirect AirBend()
    {
        var pgm = new PgmDirect(new Part());
        pgm.MtlSettings.Thickness = 2;
        pgm.MtlSettings.Material = mSteel;
        pgm.MtlSettings.Punch = new BPunch { Name = "P85", Height = 100, Angle = 85, Radius = 1 };
        pgm.MtlSettings.Die = new BDie { Name = "V16", Height = 60, Angle = 88, VWidth = 16 };
        pgm.Steps.Add(new StepDirect(pgm) { Angle = 90 });
        return pgm;
    }

    static MBendStep Step(BendProgram pgm) => new MBendPgm(pgm).GetBendStep(0, 0, 1);

    /// <summary>
    /// PgmManager.LoadPgm's cycles for an air bend: gauge to the step's targets, ram to slow-down,
    /// pinch, bottom (with the step's force), decompression and back up.
    /// </summary>
    [Fact]
    public void AirBend_CyclesFollowTheStep()
    {
        var step = Step(AirBend());
        var (cycles, _) = PgmManager.GetCycleData(step, EOpMode.SemiAuto, out var messages);

        Assert.DoesNotContain(messages, a => a.Item1 == ELog.Error);
        Assert.Equal(new[] { EState.GaugeTargetMovement, EState.TowardsSlowPoint, EState.BodyCorrectionHoldPosition,
                      EState.BypassBDCFromRetraction, EState.DecompressionPoint, EState.ReleasePoint }, cycles.Select(a => a.State));
        var gauge = cycles[0];
        Assert.Equal(step.X1, gauge["X1"].Position);
        Assert.Equal(step.Z1, gauge["Z1"].Position);
        Assert.Equal(step.Z2, gauge["Z2"].Position);
        Assert.Equal(step.R1, gauge["R1"].Position);
        Assert.Equal(step.SlowDownPosition, cycles[1]["Y1"].Position);
        Assert.Equal(step.PinchPosition, cycles[2]["Y2"].Position);
        var bottom = cycles[3];
        Assert.Equal(step.Y1, bottom["Y1"].Position);
        Assert.Equal(step.Y2, bottom["Y2"].Position);
        Assert.True(step.Y1 > step.PinchPosition && step.Y1 < step.MaxDieVDepth + step.YReference);
        Assert.Equal(step.Y1Tonnage, bottom["Y1"].Tonnage);
        Assert.InRange(step.Tonnage, 1, PressBrake.MaxTonnage);
        Assert.Equal(step.OpeningPosition, cycles[5]["Y1"].Position);
        bottom.Populate([]);
    }

    /// <summary>A target outside an axis' travel, or gauges closer than the machine allows, is an error of the step.</summary>
    [Theory]
    [InlineData("X1", 700, 471)]
    [InlineData("R1", -10, 470)]
    [InlineData("Z2", -180, 354)]
    public void TargetOutOfRange_IsAnError(string axis, double value, int messageId)
    {
        var pgm = AirBend();
        typeof(StepDirect).GetProperty(axis)!.SetValue(pgm[0], value);
        PgmManager.GetCycleData(Step(pgm), EOpMode.SemiAuto, out var messages);
        var error = Assert.Single(messages, a => a.Item1 == ELog.Error);
        Assert.Contains(messageId.ToString(), error.Item2);
    }

    /// <summary>
    /// PgmManager.BringBGToFrontForZPosition's cycles: the ram opens just below its top, then the
    /// gauge goes to its front stop at R's safety height; a machine with all gauge axes free can't.
    /// </summary>
    [Fact]
    public void ManualZPosition_OpensRamThenBringsGaugeToFront()
    {
        var step = Step(AirBend());
        var brake = PressBrake.It;
        Assert.Throws<MiddlewareCommException>(() => JogCDC.CreateManualZPos(step));

        brake.XTogether = true;
        var cycles = JogCDC.CreateManualZPos(step);
        Assert.Equal(new[] { EState.ReleasePoint, EState.GaugeTargetMovement }, cycles.Select(a => a.State));
        Assert.Equal(brake.Y1.MinPos + 5, cycles[0]["Y1"].Position);
        Assert.Equal(brake.X1.HardMinPos, cycles[1]["X1"].Position);
        Assert.Equal(step.SafetyR, cycles[1]["R1"].Position);
        Assert.Equal(ECycleStartHint.HardBGMove, cycles[1].CycleStartHint);
    }

    /// <summary>
    /// An axis' compensation table (the Compensation dialog's rows): targets are corrected by the
    /// interpolated value, the end values hold beyond the table, and a position read back is undone.
    /// </summary>
    [Fact]
    public void Compensation_CorrectsTargetsAndPositionsReadBack()
    {
        var x1 = PressBrake.It.X1;
        x1.Calibrator = AxisCalibrator.Create([Tuple.Create(0.0, 0.0), Tuple.Create(100.0, 0.2), Tuple.Create(500.0, -0.2)]);
        Assert.Equal(50.1, x1.GetCorrectedPos(50), 6);
        Assert.Equal(250.05, x1.GetCorrectedPos(250), 6);
        Assert.Equal(599.8, x1.GetCorrectedPos(600), 6);
        foreach (var pos in new[] { 20.0, 250.0, 480.0 })
            Assert.Equal(pos, x1.Calibrator.GetActualPosition(x1.GetCorrectedPos(pos)), 6);
    }

    /// <summary>A jog that stops, or one asked for outside Manual and jog-before-homing, makes no cycle.</summary>
    [Theory]
    [InlineData(EJogFunc.Stop, EOpMode.Manual)]
    [InlineData(EJogFunc.Plus, EOpMode.Auto)]
    public void Jog_NoCycleWhenStoppedOrNotInJogMode(EJogFunc func, EOpMode mode)
    {
        Assert.Null(JogCDC.Create([PressBrake.It.X1], func, EHWDelta.Zero, double.NaN, mode));
    }

    /// <summary>The start byte the controller gets for a cycle's state and start hint.</summary>
    [Theory]
    [InlineData(EState.TowardsSlowPoint, ECycleStartHint.None, ECycleStart.Trigger)]
    [InlineData(EState.GaugeTargetMovement, ECycleStartHint.None, ECycleStart.PressPedalNotRequired)]
    [InlineData(EState.GaugeTargetMovement, ECycleStartHint.PressPedalRequired | ECycleStartHint.TriggerExternal, ECycleStart.TriggerExternal)]
    [InlineData(EState.GaugeDelay, ECycleStartHint.PressPedalRequired, ECycleStart.PressPedalNotRequired)]
    [InlineData(EState.TowardsHemmingBendPoint, ECycleStartHint.Trigger, ECycleStart.Trigger | ECycleStart.ForceBend)]
    [InlineData(EState.PinchPointWithoutRetract, ECycleStartHint.NextBGMove, ECycleStart.Dummy | ECycleStart.NextBGMove)]
    [InlineData(EState.ReleasePoint, ECycleStartHint.Dummy | ECycleStartHint.Trigger, ECycleStart.NextBGMove)]
    public void StartValue_FollowsStateAndHint(EState state, ECycleStartHint hint, ECycleStart expected)
    {
        var cd = new PLCCycleData(state, [], 0, 0, hint, null);
        Assert.Equal((byte)expected, cd.StartValue);
    }

    /// <summary>A cycle or axis target with a value left unset (NaN) is refused before anything is written.</summary>
    [Theory]
    [InlineData("dwell")]
    [InlineData("position")]
    public void UnsetValue_IsRefused(string which)
    {
        var y1 = PressBrake.It.Y1;
        double V(string name) => which == name ? double.NaN : 1;
        var data = new List<byte>();
        Assert.Throws<MiddlewareCommException>(() =>
            new PLCCycleData(EState.TowardsSlowPoint, [new PLCAxisData(y1, EAxisCommand.Move, V("position"), V("speed"), V("tonnage"))],
                             V("dwell"), V("crown"), ECycleStartHint.None, null).Populate(data));
        Assert.Equal(which == "dwell" ? 0 : 23, data.Count);
    }

    /// <summary>Program names sort as the program list shows them: numbers by value, letters without case.</summary>
    [Theory]
    [InlineData("b2", "b13", -1)]
    [InlineData("B2", "b2", 0)]
    [InlineData("part007", "part7", 0)]
    [InlineData("1a", "a1", -1)]
    [InlineData("ab", "a", 1)]
    [InlineData("a\uff11", "a\uff12", -1)]
    public async Task ProgramNames_SortNaturally(string a, string b, int expected)
    {
        var task = Task.Run(() => Math.Sign(CybeleticOrder.It.Compare(a, b)));
        Assert.True(await Task.WhenAny(task, Task.Delay(2000)) == task, "the comparison did not end");
        Assert.Equal(expected, await task);
    }
}
