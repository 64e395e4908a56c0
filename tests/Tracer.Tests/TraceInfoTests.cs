using System.Runtime.CompilerServices;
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
    }

    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "mData")]
    static extern ref byte[] Data(TraceParser parser);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "GetData")]
    static extern List<List<double>> GetData(TraceParser parser, List<TraceData> input);

    /// <summary>
    /// TracerElem.SetFile's parse, TraceParser.Process up to the points it makes (WPF): the file's
    /// bytes, then GetData over the layout. The expected values were read once from the file's bytes
    /// as big-endian rows of the layout (16 Real, then DInt, Byte, Byte, DInt, DInt, Byte: 79 bytes).
    /// </summary>
    [Fact]
    public void ShippedTraceFile_ParsesIntoRowsOfTheLayout()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "TraceFile.dat");
        var parser = new TraceParser(file);
        Data(parser) = File.ReadAllBytes(file);
        var layout = Shipped();
        var rows = GetData(parser, layout);

        Assert.Equal(200, rows.Count);
        int time = layout.Single(a => a.Kind == ETKind.Time).Location;
        Assert.Equal((0.0, 1990.0), (rows[0][time], rows[^1][time]));
        int lvdt = layout.Single(a => a.Kind == ETKind.AINLVDT1).Location;
        Assert.Equal([100, 43.43145751953125, 20, 98.74341583251953], new[] { 0, 50, 100, 199 }.Select(i => rows[i][lvdt]));
    }
}
