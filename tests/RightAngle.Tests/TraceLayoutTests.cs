using System.Buffers.Binary;
using System.Reflection;
using Flux.API;
using Xunit;

namespace RightAngle.Tests;

/// <summary>The trace layout (Core/TraceInfo.curl) and the controller's trace file read by it (TraceView's TraceParser).</summary>
public class TraceLayoutTests
{
    /// <summary>
    /// TraceInfo.All loads the pack's layout with Sys.LoadCurl through ResUtils, which can't load here:
    /// the same entry is loaded from the pack's stream and handed to it.
    /// </summary>
    static List<TraceData> ShippedLayout()
    {
        var all = (List<TraceData>)Sys.LoadCurl(TestEnv.Pack.Open("Res/Core/TraceInfo.curl"));
        typeof(TraceInfo).GetField("sAll", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, all);
        DataSeed.Texts();
        return all;
    }

    /// <summary>Each record holds field L of record r as the value 100 r + L, big-endian.</summary>
    static string WriteTrace(List<TraceData> layout, int records, int extraBytes)
    {
        var bytes = new List<byte>();
        for (int r = 0; r < records; r++)
            foreach (var f in layout.OrderBy(a => a.Location))
            {
                var buf = new byte[TraceData.GetTypeSize(f.DataType)];
                int v = 100 * r + f.Location;
                switch (f.DataType)
                {
                    case ETDataType.Real: BinaryPrimitives.WriteSingleBigEndian(buf, v); break;
                    case ETDataType.DInt: BinaryPrimitives.WriteUInt32BigEndian(buf, (uint)v); break;
                    case ETDataType.Int: BinaryPrimitives.WriteUInt16BigEndian(buf, (ushort)v); break;
                    default: buf[0] = (byte)v; break;
                }
                bytes.AddRange(buf);
            }
        bytes.AddRange(new byte[extraBytes]);
        var file = RA.DataFile("layout-trace.dat");
        File.WriteAllBytes(file, bytes.ToArray());
        return file;
    }

    /// <summary>TraceParser indexes the columns by location, so each kind sits once at locations 0..n-1.</summary>
    [Fact]
    public void ShippedLayout_EachKindOnceAtContiguousLocations()
    {
        var all = ShippedLayout();
        Assert.Equal(Enum.GetValues<ETKind>(), all.Select(a => a.Kind).Order());
        Assert.Equal(Enumerable.Range(0, all.Count), all.Select(a => a.Location).Order());
        Assert.All(Enum.GetValues<ETKind>(), k => Assert.Equal(k, TraceInfo.It[TraceInfo.It[k].Location].Kind));
    }

    [Fact]
    public void TraceFile_ReadByTheLayout()
    {
        var all = ShippedLayout();
        var trace = new TraceParser(WriteTrace(all, 2, 0)).Process();
        int time = TraceInfo.It[ETKind.Time].Location, status = TraceInfo.It[ETKind.Status].Location;
        Assert.Equal((time, 100.0 + time), (trace.Time.P1.Y, trace.Time.P2.Y));
        Assert.Equal(100.0 + status, trace.Status.P2.Y);
        Assert.Equal(all.Count(a => a.IsVisible), trace.Count);
        Assert.Equal(101.0, trace.Plines[1].P2.Y);
    }

    /// <summary>Bytes short of a whole record are left out; a file shorter than one record is refused (TraceView reports it).</summary>
    [Theory]
    [InlineData(2, 5)]
    [InlineData(0, 5)]
    public void TraceFile_PartRecordsLeftOut(int records, int extraBytes)
    {
        var parser = new TraceParser(WriteTrace(ShippedLayout(), records, extraBytes));
        if (records == 0)
            Assert.Throws<InvalidOperationException>(() => parser.Process());
        else
            Assert.Equal(records - 1, parser.Process().Time.Count);
    }
}
