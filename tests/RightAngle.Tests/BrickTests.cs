using System.Collections;
using System.Reflection;
using PelbeRex;
using Petrel;
using Xunit;

namespace RightAngle.Tests;

/// <summary>
/// RightAngle's LogEvents brick. Petrel's Brick.GetAll can't index RightAngle.dll here (its scan
/// skips an assembly whose types don't all load, and the WPF types don't), so the brick is created
/// as GetAll creates it and handed the calls BUtils hands every IPgmState / IMsgDisplaySink brick.
/// </summary>
public class BrickTests : IDisposable
{
    public void Dispose() => MLib.ClearSettings();

    static readonly string EventLog = RA.DataFile("eventlog.txt");

    /// <summary>A started brick over an event log that already holds these lines (as after a restart).</summary>
    static LogEvents StartBrick(int logCount, params string[] lines)
    {
        DataSeed.Machine();
        var ev = MLib.General.EventLog;
        ev.LogEvent = ev.ControllerStart = ev.ControllerStop = ev.LogStepChange = ev.PartDone = ev.ModeChange = ev.LogErrorEvent = EModeVal.Yes;
        ev.LogCount = logCount;
        // The brick's log is static: a new process starts with it empty.
        ((IList)typeof(LogEvents).GetField("sLog", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        File.WriteAllLines(EventLog, lines);
        var brick = (LogEvents)Activator.CreateInstance(typeof(LogEvents))!;
        brick.Initialize();
        return brick;
    }

    static string[] Events() => File.ReadAllLines(EventLog).Select(a => a.Split("event=\"")[1].Split('"')[0]).ToArray();

    [Fact]
    public void LogEvents_WritesTheEventLog()
    {
        var brick = StartBrick(10);
        brick.ProgramStarted("Box", 0, 5);
        brick.BendChanged("Box", 1);
        brick.ProgramCompleted("Box", 6);
        brick.Message(2, "", "E42");
        brick.ProgramStopped("Box", 2, 6);
        var mode = MachineStatus.It.Mode == EOperatingMode.Auto ? EOpMode.Manual : EOpMode.Auto;
        BUtils.ModeChanged(mode);
        Assert.True(SpinWait.SpinUntil(() => MachineStatus.It.Mode == MachineModeConverter.Convert(mode), 5000));
        Thread.Sleep(100);
        brick.Uninitialize();

        Assert.Equal(["error", "mode", "part_done", "start", "step", "stop"], Events().Order());
        Assert.Contains(File.ReadAllLines(EventLog), a => a.Contains("event=\"step\" name=\"Box\" bend=\"2\" "));
    }

    /// <summary>
    /// After a restart the log is read back (lines with no time are dropped) and, once LogCount is
    /// reached, the oldest entries give way.
    /// </summary>
    [Fact]
    public void EventLog_KeepsTheNewestLogCountEntries()
    {
        var brick = StartBrick(3,
            "not a log line",
            "<log time=\"01-02-2001 10:00:00:000\" event=\"old1\" />",
            "<log time=\"01-02-2002 10:00:00:000\" event=\"old2\" />");
        brick.ProgramStarted("Box", 0, 1);
        brick.ProgramStopped("Box", 0, 1);
        brick.Uninitialize();
        Assert.Equal(["old2", "start", "stop"], Events());
    }

    sealed class SlowStop : IInitializable
    {
        public bool Done;
        public void Initialize() { }
        public void Uninitialize() { Thread.Sleep(200); Done = true; }
    }

    [Fact]
    public void Exit_ReturnsOnlyAfterEveryUninitialize()
    {
        var stop = new SlowStop();
        typeof(BUtils).GetField("sIntializable", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new IInitializable[] { stop });
        bool was = Brick.DisableBrickMechanism;
        Brick.DisableBrickMechanism = false;
        try { BUtils.Exit(); }
        finally { Brick.DisableBrickMechanism = was; }
        Assert.True(stop.Done);
    }
}
