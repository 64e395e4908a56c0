/*
 * Builds CSV tables from the .fx bend programs found anywhere under a folder, one row per program.
 * For each file, the private constructor loads the program, parses its trace data and takes one
 * bend step. GatherData or GatherData2 then writes that step's values into the shared static
 * builder sSB through the Out overloads. Process or OutDebugData collects the rows under a header
 * line, and files that throw while loading or gathering get no row.
 */
namespace RightAngle;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Flux.API;

internal class BendData
{
    private BendData(BendProgram pgm)
    {
        mPgm = pgm;
        // Trace bytes pass through one fixed file in the data folder, so each construction
        // overwrites the copy left by the previous one before TraceParser reads it.
        var tempFilePath = RA.DataFile("tmp.dat");
        File.WriteAllBytes(tempFilePath, mPgm.GetTraceData());
        mTrace = new TraceParser(tempFilePath).Process();
        mStep = new MBendPgm(mPgm).GetBendStep(0, 0, 1, false);
    }

    private readonly BendProgram mPgm;
    private readonly Trace mTrace;
    private readonly MBendStep mStep;

    public static void Process(string folderName, string outFileName)
    {
        // The header is the property-name list itself, so the columns line up with the values
        // GatherData reads in the same order.
        var lines = new List<string>() { string.Join(",", sData) };
        foreach (var fxFile in Directory.EnumerateFiles(folderName, "*.fx", SearchOption.AllDirectories))
        {
            try
            {
                // Any exception from loading, parsing or gathering skips this file without adding
                // a row.
                var me = new BendData(BendProgram.GetFromFile(fxFile, -1).Item1);
                lines.Add(me.GatherData());
            }
            catch
            { }

        }

        File.WriteAllLines(outFileName, lines);
    }

    public static void OutDebugData(string folderName, string outFileName)
    {
        var lines = new List<string>() { string.Join(",", sDebugData) };
        foreach (var fxFile in Directory.EnumerateFiles(folderName, "*.fx", SearchOption.AllDirectories))
        {
            try
            {
                var me = new BendData(BendProgram.GetFromFile(fxFile, -1).Item1);
                lines.Add(me.GatherData2());
            }
            catch
            { }

        }

        File.WriteAllLines(outFileName, lines);
    }

    string GatherData2()
    {
        // Example: a tonnage of 10 gives 10 / 3.53 * 9.8 * 2 ≈ 55.52, the value compared below
        // with the peak pressure feedback.
        double ToCylinderPressure(double ton) => ton / 3.53 * 9.8 * 2; //  2 Cylinders, 3.53 area cm2
        // sSB is shared by all instances, so it is cleared first and its text must be taken before
        // the next row is gathered.
        sSB.Clear();
        Out(mStep.Thickness, mStep.AngleForCorrection);
        Out(mStep.Y1Adjust.ToValidNumber() / mStep.AngleSensitivity);
        Out(ToCylinderPressure(mStep.Y1Tonnage));
        Out(GetMax(ETKind.Y1PressureFeedback));
        Out(ToCylinderPressure(mStep.Y1Tonnage) - GetMax(ETKind.Y1PressureFeedback));
        Out(ToCylinderPressure(mStep.Y2Tonnage));
        Out(GetMax(ETKind.Y2PressureFeedback));
        Out(ToCylinderPressure(mStep.Y2Tonnage) - GetMax(ETKind.Y2PressureFeedback));
        Out(mStep.Y1, GetMax(ETKind.Y1Scale), mStep.Y1 - GetMax(ETKind.Y1Scale));
        Out(mStep.Y2, GetMax(ETKind.Y2Scale), mStep.Y2 - GetMax(ETKind.Y2Scale));
        Out(mStep.AngleSensitivity);
        Out(mStep.MatlName);
        Out(mStep.DieVWidth);
        Out(mStep.BendLength, mStep.BendPosition);
        return sSB.ToString();
    }
    

    string GatherData()
    {
        sSB.Clear();
        // Reads each listed property of MBendStep by name through reflection. A name with no such
        // property, or a property that does not box a double, throws, and Process then skips the
        // file.
        Out(sData.Select(a => (double)typeof(MBendStep).GetProperty(a)!.GetValue(mStep)).ToArray());
        return sSB.ToString();
    }

    double GetMax(ETKind kind)
    {
        // First throws when TraceInfo.All has no entry of this kind. For reversed channels the
        // lowest value is negated, so a YMin of -120 yields 120.
        var td = TraceInfo.All.First(a => a.Kind == kind);
        var plin = mTrace.Plines[td.Location];
        return td.IsReversed ? -plin.Bound.YMin : plin.Bound.YMax;
    }

    /// <summary>
    /// Every value is followed by a comma, so each row ends with a trailing comma.
    /// </summary>
    void Out(double val) { sSB.Append($"{val.ToS(2)},"); }

    static void OutL(string val) { sSB.AppendLine(val); }
    void Out(string val) { sSB.Append($"{val},"); }
    static void Out(params double[] values) => sSB.Append(string.Join(",", values.Select(a => a.ToS(2))) + ",");

    static readonly string[] sDebugData = new string[]
    {
        "Thickness",
        "Angle",
        "Delta Angle",
        "Y1 Pressure",
        "Actual Y1 Pressure",
        "Delta Y1 Pressure",
        "Y2 Pressure",
        "Actual Y2 Pressure",
        "Delta Y2 Pressure",
        "Y1 Position",
        "Actual Y1 Position",
        "Delta Y1 Position",
        "Y2 Position",
        "Actual Y2 Position",
        "Delta Y2 Position",
        "AngleSensitivity",
        "Material",
        "V Width",
        "Bend Length",
        "Bend Position (Center)",
    };    

    static readonly StringBuilder sSB = new StringBuilder();

    /// <summary>
    /// Each name must match a double property of MBendStep, and the same list forms the header row
    /// of Process.
    /// </summary>
    static readonly string[] sData = new[]
    {
        "Thickness",
        "PunchRadius",
        "PunchAngle",
        "PunchAngle",
        "UpperToolHeight",
        "DieRadius",
        "DieAngle",
        "LowerToolHeight",
        "DieVWidth",
        "Angle",
        "BendPosition",
        "BendLength",
        "Tensile",
        "VRRatio",
        "EModulus",
        "HardeningExponent",
        "Y1",
        "CrownAim",
        "Y2",
        "AngleSensitivity",
    };
}
