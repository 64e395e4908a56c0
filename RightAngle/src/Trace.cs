using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RightAngle
{
    /// <summary> For a group of plines, with each pline having a time as the Y dimension. </summary>
    class Trace
    {
        internal const string TraceFileName = "TraceFile.dat";
        /// <summary> Full path of the trace file </summary>
        public static string FileName => RA.DataFile(TraceFileName);
        /// <summary> How many plines make up the trace </summary>
        public int Count => mPlines.Count;
        /// <summary> How many points there are in a pline. This is also the number of time values in the Time Pline. </summary>
        public int PointCnt => mPlines.Count == 0 ? 0 : mPlines[0].Count;
        /// <summary> The time values at each pline location. </summary>
        public Pline Time { get; set; }
        /// <summary> The state vector </summary>
        public Pline ProgramState { get; set; }
        /// <summary> The press state vector </summary>
        public Pline PressState { get; set; }
        /// <summary> The DIP vector </summary>
        public Pline DIP { get; set; }
        /// <summary> The DOP vector </summary>
        public Pline DOP { get; set; }
        /// <summary> The status vector </summary>
        public Pline Status { get; set; }
        /// <summary> Names corresponding to each pline. </summary>
        public IList<string> Names => mNames;
        /// <summary> The list of plines. </summary>
        public IList<Pline> Plines => mPlines;
        /// <summary> Colors corresponding to each pline. </summary>
        public IList<Color32> Colors => mColors;
        public Drawing2 Dwg => mDwg;
        /// <summary> The points of all the Plines at index Position </summary>
        public List<Point2> Positions => mPlines.Select(a => a[Position].A).ToList();
        public List<Point2> Positions2 => mPlines.Select(a => a[Position2].A).ToList();
        /// <summary> The position we are on. Setting this clamps it within valid limits. </summary>
        public int Position
        {
            get => mPosition;
            // Clamping is to PointCnt, not PointCnt - 1, so Position can equal PointCnt, where
            // indexing a pline is out of range. With no plines it is always 0.
            internal set => mPosition = value.Clamp(0, PointCnt);
        }
        private int mPosition;
        /// <summary> The second position we are on. Setting this clamps it within valid limits. </summary>
        public int Position2
        {
            get => mPosition2;
            internal set => mPosition2 = value.Clamp(0, PointCnt);
        }
        private int mPosition2;
        /// <summary> The time at current position </summary>
        public double TimePos => Time[Position].A.Y;
        /// <summary> The time at the second position </summary>
        public double TimePos2 => Time[Position2].A.Y;
        /// <summary> Add a pline to the Trace </summary>
        public void Add(Pline pline, string name, Color32 color)
        {
            mDwg.AddPline(pline, name, color);
            mPlines.Add(pline);
            mNames.Add(name);
            mColors.Add(color);
        }

        readonly List<string> mNames = new List<string>();
        readonly List<Pline> mPlines = new List<Pline>();
        readonly List<Color32> mColors = new List<Color32>();
        readonly Drawing2 mDwg = new Drawing2();
        readonly TraceInfo mTraceInfo = TraceInfo.It;

        /// <summary> Generate a CSV from the contents of our Trace </summary>
        public string ToCSV()
        {
            StringBuilder builder = new StringBuilder();
            // The header has one column per name, in the same order as the data columns.
            builder.AppendLine($"Time,{string.Join(",", mNames)}");
            for (int i=0; i<PointCnt; i++)
            {
                // Each row is the time, then every pline's Y at index i, all to 3 decimals. Values
                // at reversed locations are negated, so a stored 12.5 is written as -12.500.
                builder.AppendLine($"{Time[i].A.Y.ToS(3)},{string.Join(",", LinqExtensions.Generate(Count).Select(j => new { Pline = mPlines[j], Index = j }).Select(a => (a.Pline[i].A.Y * (IsReversed(a.Index) ? -1 : 1)).ToS(3)).ToArray())}");
            }
            return builder.ToString();
        }

        /// <summary> Is this location reversed on the machine we traced? </summary>
        internal bool IsReversed(int location)
        {
            // The pline index is used directly as the TraceInfo location, so plines must be added
            // in the same order as the traced locations.
            return mTraceInfo[location].IsReversed;
        }
    }
}
