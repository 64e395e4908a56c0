/*
 * Holds a loaded trace: parallel lists of channel points, names and colours indexed by channel,
 * plus time and state series and two cursor indexes. Positions, Positions2, TimePos and TimePos2
 * read every channel, or the time series, at the cursor indexes. Those indexes are clamped to the
 * first channel's point count. Bound gives the extent of all points. ToCSV writes one row per
 * point, with the time followed by every channel, flipping the sign of channels that TraceInfo
 * marks reversed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Tracer
{
  internal class Trace
  {
    /// <summary>
    /// Index i in all three lists describes the same channel; Add appends to all three together so
    /// they stay the same length.
    /// </summary>
    readonly List<string> mNames = new List<string>();
    readonly List<List<Point>> mDataPts = new List<List<Point>>();
    readonly List<Color> mColors = new List<Color>();
    List<Point> mTime;
    List<Point> mProgramState;
    List<Point> mPressState;
    List<Point> mDIP;
    List<Point> mDOP;
    List<Point> mYPowerState;
    Rect mRect = Rect.Empty;
    int mPosition;
    int mPosition2;
    readonly TraceInfo mTraceInfo = TraceInfo.It;

    public static string FileName => Lib.GetDataFile(TraceFileName);
    internal const string TraceFileName = "TraceFile.dat";
    public int Count => mDataPts.Count;
    /// <summary>
    /// Counts only the first channel's points, so the cursor clamp and ToCSV expect every channel
    /// to have that many points.
    /// </summary>
    public int PointCnt => mDataPts.Count == 0 ? 0 : mDataPts[0].Count;
    public List<Point> Time { get => mTime; set => mTime = value; }
    public List<Point> ProgramState { get => mProgramState; set => mProgramState = value; }
    public List<Point> PressState { get => mPressState; set => mPressState = value; }
    public List<Point> DIP { get => mDIP; set => mDIP = value; }
    public List<Point> DOP { get => mDOP; set => mDOP = value; }
    public List<Point> YPowerState { get => mYPowerState; set => mYPowerState = value; }
    public IList<string> Names => mNames;
    public IList<List<Point>> DataPts => mDataPts;
    public IList<Color> Colors => mColors;
    public List<Point> Positions => mDataPts.Select(a => a[Position]).ToList();
    public List<Point> Positions2 => mDataPts.Select(a => a[Position2]).ToList();

    /// <summary>
    /// Values outside the range are clamped; for example, with 100 points, 150 becomes 99 and -5
    /// becomes 0.
    /// </summary>
    public int Position { get => mPosition; internal set => mPosition = value.Clamp(0, PointCnt - 1); }
    public int Position2 { get => mPosition2; internal set => mPosition2 = value.Clamp(0, PointCnt - 1); }
    /// <summary>
    /// Cursor times are the Y values of the time series at the cursor indexes.
    /// </summary>
    public double TimePos => mTime[Position].Y;
    public double TimePos2 => mTime[Position2].Y;

    public Rect Bound
    {
      get
      {
        // Computed on the first read that finds points and kept afterwards. With no points, x1
        // stays below x0, so the rect stays empty and is computed again on the next read.
        if (mRect.IsEmpty)
        {
          var pts = DataPts.SelectMany(a => a);

          double x0 = double.MaxValue, y0 = double.MaxValue;
          double x1 = double.MinValue, y1 = double.MinValue;
          foreach (var pt in pts)
          {
            if (pt.X < x0) x0 = pt.X;
            if (pt.Y < y0) y0 = pt.Y;
            if (pt.X > x1) x1 = pt.X;
            if (pt.Y > y1) y1 = pt.Y;
          }
          if (x1 >= x0) mRect = new Rect(x0, y0, x1 - x0, y1 - y0);
        }
        return mRect;
      }
    }

    public void Add(List<Point> pts, string name, Color color)
    {
      mDataPts.Add(pts);
      mNames.Add(name);
      mColors.Add(color);
    }

    public string ToCSV()
    {
      var sb = new StringBuilder();
      sb.AppendLine("Time," + string.Join(",", mNames));
      // Each row starts with the time value, then each channel's Y, sign-flipped when that channel
      // is reversed; for example, a reversed channel holding -2.5 is written as 2.5.
      for (int i = 0; i < PointCnt; i++)
        sb.AppendLine(Time[i].Y.ToS(3) + "," +
                      string.Join(",", Enumerable.Range(0, Count)
                                                 .Select(j => new { pline = mDataPts[j], Index = j })
                                                 .Select(a => ((IsReversed(a.Index) ? -1 : 1) * a.pline[i].Y).ToS(3))));

      return sb.ToString();
    }

    /// <summary>
    /// Looks up the channel index in the TraceInfo instance captured when this trace was
    /// constructed.
    /// </summary>
    internal bool IsReversed(int location) => mTraceInfo[location].IsReversed;
  }
}
