using System.Text.Json;
using Tracer;
using Xunit;

namespace Tracer.Tests;

// TraceInfo.All itself names a WPF type (TracerElem), so it can't run here: the shipped layout is
// read as All reads it, from the embedded resource with a plain JsonSerializer call.
public class TraceInfoTests
{
    static List<TraceData> Shipped()
    {
        using var sr = new StreamReader(typeof(TraceData).Assembly.GetManifestResourceStream("Tracer.traceinfo.json")!);
        return JsonSerializer.Deserialize<List<TraceData>>(sr.ReadToEnd())!;
    }

    [Fact]
    public void ShippedLayout_HasContiguousLocations_AndTheSpecialKinds()
    {
        var all = Shipped();
        Assert.Equal(Enumerable.Range(0, all.Count), all.Select(a => a.Location).OrderBy(l => l));
        Assert.Equal(Enum.GetValues<ETKind>(), all.OrderBy(a => a.Location).Select(a => a.Kind));
        foreach (var kind in new[] { ETKind.Time, ETKind.ProgramState, ETKind.PressState, ETKind.DIP, ETKind.DOP, ETKind.YPowerState })
            Assert.Single(all, a => a.Kind == kind);
    }

    [Fact]
    public void ShippedTraceFile_IsWholeRowsOfTheLayout()
    {
        int rowSize = Shipped().Sum(a => TraceData.GetTypeSize(a.DataType));
        long length = new FileInfo(Path.Combine(AppContext.BaseDirectory, "TraceFile.dat")).Length;
        Assert.True(length > 0);
        Assert.Equal(0, length % rowSize);
    }
}
