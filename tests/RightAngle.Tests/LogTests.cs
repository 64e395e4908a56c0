using PelbeRex;
using Xunit;

namespace RightAngle.Tests;

/// <summary>The program's log (PLog): one folder a day under the log directory, a file per kind of message.</summary>
public class LogTests : IDisposable
{
    public void Dispose() => MLib.ClearSettings();

    static readonly string LogDir = Path.Combine(TestEnv.DataFolder, "Logs");
    static bool sStarted;

    /// <summary>Logging begun as start-up begins it, into a log directory that holds two days past the two kept.</summary>
    static void Start()
    {
        DataSeed.Machine();
        var log = MLib.General.Log;
        log.LogDirectory = LogDir;
        log.MaximumDays = 2;
        log.LogInterval = 1;
        if (sStarted)
            return;
        sStarted = true;
        foreach (var day in new[] { "2000-01-01", "2000-01-02", DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd") })
            Directory.CreateDirectory(Path.Combine(LogDir, day));
        PLog.Init();
        PLog.Reset();
    }

    [Fact]
    public void Messages_ReachTheDaysLog_OldDaysPruned()
    {
        Start();
        PLog.OutL(ELog.Error, "Pump {0} stopped", 2);
        var file = Path.Combine(LogDir, DateTime.UtcNow.ToString("yyyy-MM-dd"), "logerrordata.txt");
        // Written by the log's own timer, every LogInterval seconds.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(file) && File.ReadAllText(file).Contains("Pump 2 stopped"), 5000));
        Assert.True(SpinWait.SpinUntil(() => Directory.GetDirectories(LogDir).Length == 2, 5000));
        Assert.False(Directory.Exists(Path.Combine(LogDir, "2000-01-02")));
    }

    [Fact]
    public void Prune_NonDateFolderIsNotCountedAsAKeptDay()
    {
        DataSeed.Machine();
        var dir = Path.Combine(TestEnv.DataFolder, "LogsPrune");
        var log = MLib.General.Log;
        log.LogDirectory = dir;
        log.MaximumDays = 2;
        var now = DateTime.UtcNow;
        string yesterday = now.AddDays(-1).ToString("yyyy-MM-dd"), today = now.ToString("yyyy-MM-dd");
        foreach (var d in new[] { "2000-01-01", "2000-01-02", yesterday, today, "Export" })
            Directory.CreateDirectory(Path.Combine(dir, d));

        typeof(PLog).GetMethod("DeleteOtherData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, [null]);

        Assert.Equal(new[] { "Export", today, yesterday }.Order(), Directory.GetDirectories(dir).Select(Path.GetFileName).Order());
    }

    /// <summary>A finished trace goes to the day's Trace folder, which keeps the newest TraceNoOfBends.</summary>
    [Fact]
    public void Traces_NewestTraceNoOfBendsKept()
    {
        Start();
        MLib.General.Log.TraceNoOfBends = 2;
        var folder = Directory.CreateDirectory(Path.Combine(PLog.LogLocation, PLog.TraceFolderName)).FullName;
        foreach (var name in new[] { "old1.dat", "old2.dat" })
        {
            File.WriteAllText(Path.Combine(folder, name), "");
            Thread.Sleep(20);
        }
        PLog.SaveTrace([1, 2, 3]);
        Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(folder).Any(a => new FileInfo(a).Length == 3), 5000));
        Assert.Equal(["old2.dat"], Directory.GetFiles(folder).Where(a => new FileInfo(a).Length == 0).Select(Path.GetFileName));
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    /// <summary>Each kind of message is logged only while its setting is on; cycle data goes with BendData.</summary>
    [Theory]
    [InlineData(ELog.Error, ESwitch.On, true)]
    [InlineData(ELog.Error, ESwitch.Off, false)]
    [InlineData(ELog.Warning, ESwitch.Off, false)]
    [InlineData(ELog.Info, ESwitch.Off, false)]
    [InlineData(ELog.CycleData, ESwitch.Off, false)]
    [InlineData(ELog.none, ESwitch.On, false)]
    public void EachKind_LoggedOnlyWhileSwitchedOn(ELog kind, ESwitch on, bool logged)
    {
        DataSeed.Machine();
        var log = MLib.General.Log;
        log.ErrorMessage = log.WarningMessage = log.Information = log.BendData = on;
        Assert.Equal(logged, PLog.CanLog(kind));
    }
}
