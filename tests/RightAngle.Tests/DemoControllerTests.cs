using System.Collections.Concurrent;
using System.Reflection;
using PelbeRex;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// The demo controller the program talks to under testing (DataComm.It -> DemoComm with DemoPLC and
/// DemoSafetyComm). DemoComm's reads also look at the main window's thread, which needs WPF, so the
/// controller's memory is read here straight from DemoComm.
/// </summary>
public class DemoControllerTests : IDisposable
{
    public DemoControllerTests() => DataSeed.Machine();

    public void Dispose() => DataComm.It.Stop();

    static double Memory(int addr) =>
        ((ConcurrentDictionary<int, double>)typeof(DemoComm).GetField("mDemoDPR", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(DataComm.It)!).GetValueOrDefault(addr, double.NaN);

    internal static ECommResult Send(EBufferID id, params CycleData[] cycles)
    {
        List<byte> data = [1];
        foreach (var cd in cycles)
            cd.Populate(data);
        return DataComm.It.SendBufferData(id, [.. data], CancellationToken.None);
    }

    /// <summary>
    /// Start-up's communication (PLCMachine.Start): the demo link with the demo safety link, whose
    /// errors reach the program's error event; PLCMachine.Reload then sets the machine's outputs.
    /// </summary>
    [Fact]
    public void StartUp_UsesDemoLink_AndSetsMachineOutputs()
    {
        var comm = DataComm.It;
        Assert.IsType<DemoComm>(comm);
        var safety = Assert.IsType<DemoSafetyComm>(comm.SafetyComm);
        Assert.True(comm.IsSafetyCommActive);

        var errors = new List<DataCommEventArgs>();
        EventHandler<DataCommEventArgs> onError = (_, e) => errors.Add(e);
        DataComm.ErrorRaised += onError;
        try
        {
            safety.RaiseError("light curtain");
        }
        finally
        {
            DataComm.ErrorRaised -= onError;
        }
        Assert.Equal(EMessage.Error, Assert.Single(errors).Type);

        PressBrake.RTMachine.Reload();
        Assert.Equal(1, Memory(PLCMachine.Light));
        Assert.Equal(1, Memory(PLCMachine.EPB));
        Assert.Equal(1, Memory(3720));
    }

    /// <summary>A download step out of order is refused, and the controller takes no write at address 0.</summary>
    [Theory]
    [InlineData(EBufferID.BufferData)]
    [InlineData(EBufferID.BufferCount, EBufferID.PgmInfo)]
    [InlineData(EBufferID.ProgramStart)]
    [InlineData(EBufferID.BufferCount, EBufferID.BufferData, EBufferID.BufferCount)]
    public void Download_OutOfOrder_IsRefused(params EBufferID[] steps)
    {
        var cycle = new PLCCycleData(EState.GaugeTargetMovement, [new PLCAxisData(PressBrake.It.X1, EAxisCommand.Move, 80, 50, 0)],
            0, 0, ECycleStartHint.None, null);
        Assert.Equal(ECommResult.Success, Send(EBufferID.ProgramAbort));
        for (int i = 0; i < steps.Length; i++)
        {
            var result = steps[i] == EBufferID.BufferData ? Send(steps[i], cycle) : Send(steps[i]);
            Assert.Equal(i == steps.Length - 1 ? ECommResult.InCorrect : ECommResult.Success, result);
        }
        Assert.Throws<MiddlewareCommException>(() => DataComm.It.WriteBool(0, true));
    }
}
