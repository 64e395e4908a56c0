/*
 * Loads a machine-specific table of Y1, Y2 and mid deflection corrections keyed by tonnage, X
 * position and bend length, and answers correction queries by interpolating over it. Create parses
 * the resource once, mirrors each off-centre row across the table centre and caches the instance.
 * GetCorrection first tries a barycentric fit over tonnage, position and length. If that fails, it
 * falls back to interpolating by tonnage and position, and then by tonnage alone at the nearest
 * position. Each query returns the three corrections with their signs inverted, plus a flag that
 * is false when no interpolation produced a value.
 */
using static RightAngle.RUtils;

namespace PelbeRex;

public class DeflectionCalibrator
{
  private readonly List<Data> mData = [];

  /// <summary>
  /// One table row, filled from CSV columns 0 to 5 in field order.
  /// </summary>
  private struct Data
  {
    public double Tonnage;
    public double XPos;
    public double BendLength;
    public double Y1Correction;
    public double Y2Correction;
    public double YMidCorrection;

    public override string ToString() => $"T:{Tonnage.ToS(2)} L:{BendLength.ToS(2)} P:{XPos.ToS(2)}";
  }

  /// <summary>
  /// Instance shared by every caller once Create has succeeded.
  /// </summary>
  private static DeflectionCalibrator? sDC;
  public static DeflectionCalibrator? Create(double tableWidth = double.NaN)
  {
    // A cached instance is returned as is, so a tableWidth passed after the first successful call
    // has no effect.
    if (sDC != null)
      return sDC;
    var tw = tableWidth;
    if (tableWidth.IsNaN())
      tw = Brake.TableWidth;

    string[]? data = null;
    try
    {
      // The table file is chosen by machine series, so each series reads its own data.
      var machineType = RALib.Is1170Series(RALib.MachineID) ? "1170" : "1000";
      using var str = ResUtils.OpenRead($"Machine/{machineType}/deflection.txt");
      data = str.ReadAllLines().ToArray();
    }
    catch 
    {
    }
    // Any exception while opening or reading leaves data null. Null is then returned and nothing
    // is cached, so a later call reads the resource again.
    if (data == null)
      return null;

    var rv = new DeflectionCalibrator();
    foreach (var line in data)
    {
      var split = line.Split(',');
      // Lines starting with ';' and lines with fewer than six fields are skipped; extra fields are
      // ignored.
      if (line.Trim().StartsWith(";") || split.Length < 6)
        continue;
      var ma = new Data
      {
        Tonnage = split[0].ToDouble(0),
        XPos = split[1].ToDouble(0),
        BendLength = split[2].ToDouble(0),
        Y1Correction = split[3].ToDouble(0),
        Y2Correction = split[4].ToDouble(0),
        YMidCorrection = split[5].ToDouble(0),
      };
      rv.mData.Add(ma);
    }

    //Make list work for any width by mirroring the values
    var data2 = rv.mData.ToList();
    // Loops over a snapshot, so the mirror rows added here are not mirrored again. Example: with
    // tw 3000, a row at XPos 500 gains a twin at 2500 with Y1 and Y2 swapped, while a row at 1500
    // sits at the centre and is not duplicated.
    foreach (var d in data2)
    {
      if (!d.XPos.EQ(tw / 2, 5))
        rv.mData.Add(new Data
        {
          Tonnage = d.Tonnage,
          XPos = tw - d.XPos,
          BendLength = d.BendLength,
          Y1Correction = d.Y2Correction,
          Y2Correction = d.Y1Correction,
          YMidCorrection = d.YMidCorrection,
        });
    }
    return sDC = rv;
  }

  public (double, double, double, bool) GetCorrection(double tonnage, double xPos, double bendLength)
  {
    return GetBaryCentricCorrection(tonnage, xPos, bendLength);
  }

  /// <summary>
  /// Picks the XPos nearest to xPos, takes the row with the closest bend length for each tonnage at
  /// that XPos, and interpolates Y1 and Y2 linearly between the tonnages that bracket the request.
  /// </summary>
  private (double, double, double, bool) GetCorrectionByTonnage(double tonnage, double xPos, double bendLength)
  {
    //check position
    var position = mData.MinBy(a => Math.Abs(a.XPos - xPos)).XPos;
    //check bend length
    var data1 = mData
      .Where(a => a.XPos.EQ(position))
      .GroupBy(a => a.Tonnage)
      .ToList();
    //get the best bend length for each group
    var data2 = data1
      .Select(a => a.MinBy(b => Math.Abs(b.BendLength - bendLength)))
      .ToList();
    //now interpolate between the 2 tonnages
    if (data2.Count >=2)
    {
      // GroupBy keeps the order in which tonnages first appear, so first and last here are the
      // first and last tonnages listed in the table.
      var t = tonnage.Clamp(data2[0].Tonnage, data2.Final().Tonnage);
      for (var i = 1; i < data2.Count; i++)
      {
        var (xMin, xMax) = (data2[i - 1], data2[i]);
        if (t > xMin.Tonnage - 0.000001 && t < xMax.Tonnage + 0.000001)
        {
          // Example: t 150 between tonnages 100 and 200 gives lie 0.5, so each correction is the
          // mean of the two rows.
          var lie = (t - xMin.Tonnage) / (xMax.Tonnage - xMin.Tonnage);
          var cor1 = xMin.Y1Correction * (1 - lie) + xMax.Y1Correction * lie;
          var cor2 = xMin.Y2Correction * (1 - lie) + xMax.Y2Correction * lie;
          // This path returns no mid correction, so that value is zero.
          return (-cor1, -cor2, 0, true);
        }
      }
    }
    return (0, 0, 0, false);
  }

  /// <summary>
  /// Brackets the request between two tonnages and two table positions, takes the closest
  /// bend-length row at each of the four corners, and interpolates over tonnage and position.
  /// </summary>
  private (double, double, double, bool) GetCorrectionByTonnageAndPosition(double tonnage, double xPos, double bendLength)
  {
    if (mData == null || mData.Count <= 0)
      return (0, 0, 0, false);

    var ton = tonnage;

    //Check tonnage bounds
    var allTonnages = mData
      .Where(a => !a.BendLength.IsZero())
      .Select(a => a.Tonnage)
      .Distinct()
      .OrderBy(a => a)
      .ToList();
    ton = tonnage.Clamp(allTonnages[0], allTonnages.Final());
    List<Data> pos = [];

    //Find the two tonnages we're going to interpolate between
    int firstIdx = allTonnages.IndexOf(a => a > ton - 0.000001);
    // An index below 1 also covers a tonnage clamped to the lowest value, so that case fails
    // rather than interpolating.
    if (firstIdx < 1)
      return (0, 0, 0, false);

    double ton1 = allTonnages[firstIdx - 1];
    var ton2 = allTonnages[firstIdx];

    //Now go through the 2 groups at t1 and t2 to see if we have the required positions
    var positions = mData
      .Where(a => a.Tonnage.EQ(ton1) && !a.BendLength.IsZero())
      .Select(a => a.XPos)
      .Distinct()
      .OrderBy(a => a)
      .ToList();
    // xPos is not clamped, so a position at or below the lowest table position, or above the
    // highest, fails here.
    firstIdx = positions.IndexOf(a => a > xPos - 0.000001);
    if (firstIdx < 1)
      return (0, 0, 0, false);

    for (var i = 0; i <= 1; i++)
      pos.Add(mData
        .Where(a => a.Tonnage.EQ(ton1) && a.XPos.EQ(positions[firstIdx - i]))
        .MinBy(a => Math.Abs(a.BendLength - bendLength)));

    //Now at t2
    positions = mData
      .Where(a => a.Tonnage.EQ(ton2) && !a.BendLength.IsZero())
      .Select(a => a.XPos)
      .Distinct()
      .OrderBy(a => a)
      .ToList();
    firstIdx = positions.IndexOf(a => a > xPos - 0.000001);
    if (firstIdx < 1)
      return (0, 0, 0, false);
    for (var i = 0; i <= 1; i++)
      pos.Add(mData
        .Where(a => a.Tonnage.EQ(ton2) && a.XPos.EQ(positions[firstIdx - i]))
        .MinBy(a => Math.Abs(a.BendLength - bendLength)));

    pos = pos
      .OrderBy(a => a.Tonnage)
      .ThenBy(a => a.XPos)
      .ToList();

    // After sorting, d1 and d2 are the low and high positions at ton1, and d4 and d3 are the low
    // and high positions at ton2.
    Data d1 = pos[0], d4 = pos[2], d2 = pos[1], d3 = pos[3];

    // Blends the three corrections of a1 and a2 with weight l on a2; BendLength is left at zero.
    Data GetData(double d, double pos, Data a1, Data a2, double l) => new()
    {
      Tonnage = d,
      XPos = pos,
      Y1Correction = a1.Y1Correction * (1 - l) + a2.Y1Correction * l,
      Y2Correction = a1.Y2Correction * (1 - l) + a2.Y2Correction * l,
      YMidCorrection = a1.YMidCorrection * (1 - l) + a2.YMidCorrection * l
    };

    // The low or high corners sit at different positions for the two tonnages, so each side is
    // treated as a line in the tonnage and position plane and cut at tonnage ton.
    if (!d1.XPos.EQ(d4.XPos) || !d2.XPos.EQ(d3.XPos))
    {
      //Interpolate on line
      var A1 = Geo.P2(d1.Tonnage, d1.XPos);
      var A2 = Geo.P2(d4.Tonnage, d4.XPos);
      // B1 and B2 define the vertical line at tonnage ton across positions 0 to 10000.
      var B1 = Geo.P2(ton, 0);
      var B2 = Geo.P2(ton, 10000);
      //solve line intersection
      if (!Geo.LineXLine(A1, A2, B1, B2, out var pAt5000))
        return (0, 0, 0, false);
      // l is the fraction along the d1 to d4 edge where the cut lies, and it weights the
      // corrections.
      var l = pAt5000.LieOn(A1, A2);
      var dAt5000 = GetData(ton, pAt5000.Y, d1, d4, l);

      A1 = Geo.P2(d2.Tonnage, d2.XPos);
      A2 = Geo.P2(d3.Tonnage, d3.XPos);
      if (!Geo.LineXLine(A1, A2, B1, B2, out var pAt10000))
        return (0, 0, 0, false);
      l = pAt10000.LieOn(A1, A2);
      var dAt10000 = GetData(ton, pAt10000.Y, d2, d3, l);

      //interpolate this result on the value of xPos
      l = (xPos - dAt5000.XPos) / (dAt10000.XPos - dAt5000.XPos);
      // Blends the two edge results by where xPos lies between their cut positions.
      var r = GetData(ton, xPos, dAt5000, dAt10000, l);

      return (-r.Y1Correction, -r.Y2Correction, -r.YMidCorrection, true);
    }
    else
    {
      //Double linear interpolate (convert to d.l. (w.r.t. tonnage and position
      var tLie = (ton - ton1) / (ton2 - ton1);
      // Example: ton1 100, ton2 200 and ton 150 give tLie 0.5. With positions 1000 and 2000 and
      // xPos 1250, pLie below is 0.25.
      var left = GetData(ton, d1.XPos, d1, d4, tLie); //L: idx=0
      var right = GetData(ton, d2.XPos, d2, d3, tLie); //R:idx = 1

      // In this branch d3.XPos equals d2.XPos, so the denominator is the span between the low and
      // high positions.
      var pLie = (xPos - d1.XPos) / (d3.XPos - d1.XPos);
      var atPosition = GetData(ton, xPos, left, right, pLie);

      //Old routine used to invert the tables so we'll keep the same
      return (-atPosition.Y1Correction, -atPosition.Y2Correction, -atPosition.YMidCorrection, true);
    }

  }

  /// <summary>
  /// Gathers up to eight nearby rows from two bracketing bend lengths, two tonnages and two
  /// positions each. It then tries every choice of four rows as a tetrahedron around the request
  /// and averages the valid results.
  /// </summary>
  private (double, double, double, bool) GetBaryCentricCorrection(double tonnage, double xPos, double bendLength)
  {
    List<double> allLengths = mData
      .Select(a => a.BendLength)
      .OrderBy(a => a)
      .Distinct()
      .ToList();

    // Bend lengths include zero-length rows here; at least two distinct values are needed to form
    // a bracket.
    if (allLengths.Count < 2)
      return (0, 0, 0, false);

    var length = bendLength.Clamp(allLengths[0], allLengths.Final());
    int firstIdx = allLengths.IndexOf(a => a > length - 0.000001);
    // A length at the lowest value is forced into the first bracket, between the first and second
    // lengths.
    if (firstIdx <= 0)
      firstIdx = 1;

    double length1 = allLengths[firstIdx - 1];
    var length2 = allLengths[firstIdx];

    List<double> allTons = mData
      .Where(a => a.BendLength.EQ(length1))
      .Select(a => a.Tonnage)
      .Distinct()
      .OrderBy(a => a)
      .ToList();
    // Tonnages come only from rows at length1. ton1 is the first tonnage at or above the request
    // and ton2 is the one below it. When nothing qualifies, both stay NaN and no rows are
    // gathered.
    firstIdx = allTons.IndexOf(a => a > tonnage - 0.000001);
    double ton1 = double.NaN;
    double ton2 = double.NaN;
    if (firstIdx >= 0)
      ton1 = allTons[firstIdx];
    if (firstIdx >= 1)
      ton2 = allTons[firstIdx - 1];

    List<Data> pos0 = [];
    if (!ton1.IsNaN())
    {
      pos0.AddRange(GetNeighbours(mData, ton1, length1, xPos));
      pos0.AddRange(GetNeighbours(mData, ton1, length2, xPos));
    }
    if (!ton2.IsNaN())
    {
      pos0.AddRange(GetNeighbours(mData, ton2, length1, xPos));
      pos0.AddRange(GetNeighbours(mData, ton2, length2, xPos));
    }
    // Rows with a negative bend length are dropped before fitting.
    pos0 = pos0.Where(a => a.BendLength > -0.000001).ToList();

    if (pos0.Count >= 4)
    {
      // Each combination holds four indices into pos0; with eight rows that gives 70 candidate
      // tetrahedra.
      var combos = pos0.Count.Generate()
        .GetKCombs(4)
        .Select(a => a.ToList())
        .ToList();
      var b = new Data()
      {
        Tonnage = tonnage,
        BendLength = length,
        XPos = xPos
      };

      var result = new List<(double, double, double, bool)>();
      foreach (var c in combos)
      {
        var d = SolveCorrection(pos0[c[0]], pos0[c[1]], pos0[c[2]], pos0[c[3]], b);
        if (d.Item4)
          result.Add(d);
      }

      if (result.Count > 0)
      {
        // Results are already sign-inverted, so the average keeps that convention.
        var rX = result.Average(a => a.Item1);
        var rY = result.Average(a => a.Item2);
        var rM = result.Average(a => a.Item3);
        return (rX, rY, rM, true);
      }
    }

    // Exceptions from the 2D routine are caught and logged, and control moves on to the 1D
    // routine.
    try
    {
      PLog.OutL(ELog.Warning, "Using 2d calibration");
      var cal = GetCorrectionByTonnageAndPosition(tonnage, xPos, bendLength);
      if (cal.Item4)
        return cal;
    }
    catch 
    {
      PLog.OutL(ELog.Warning, "2d calibratio failed");
    }
    PLog.OutL(ELog.Warning, "Using 1d calibration");
    return GetCorrectionByTonnage(tonnage, xPos, bendLength);

    // Returns the row at the first XPos at or above xPos, then the row at the XPos just below it,
    // for the given tonnage and length; either one is absent at the ends.
    static IEnumerable<Data> GetNeighbours(List<Data> data, double tonnage, double bendLength, double xPos)
    {
      var res = data
        .Where(a => a.BendLength.EQ(bendLength) && a.Tonnage.EQ(tonnage))
        .Select(a => a.XPos)
        .Distinct()
        .OrderBy(a => a)
        .ToList();
      var firstIdx = res.IndexOf(a => a > xPos - 0.000001);
      if (firstIdx >= 0)
        yield return data
          .First(a => a.BendLength.EQ(bendLength) && a.Tonnage.EQ(tonnage) && a.XPos.EQ(res[firstIdx]));
      if (firstIdx >= 1)
        yield return data
          .First(a => a.BendLength.EQ(bendLength) && a.Tonnage.EQ(tonnage) && a.XPos.EQ(res[firstIdx - 1]));
    }

    // Rejects the tetrahedron when every Y1 correction is zero, when the request lies outside it,
    // or when the weights fail to rebuild the request. Otherwise it returns the weighted,
    // sign-inverted corrections.
    static (double, double, double, bool) SolveCorrection(Data b1, Data b2, Data b3, Data b4, Data bD)
    {
      if (b1.Y1Correction.IsZero() && b2.Y1Correction.IsZero() && b3.Y1Correction.IsZero() && b4.Y1Correction.IsZero())
        return (double.NaN, double.NaN, double.NaN, false);
      else
      {
        var l = GetBarycentric(b1, b2, b3, b4, bD);
        if (!IsInside(l))
          return (double.NaN, double.NaN, double.NaN, false);

        if (!Verifies(b1, b2, b3, b4, bD, l))
          return (double.NaN, double.NaN, double.NaN, false);

        var r = Interpolate(b1, b2, b3, b4, l);
        return (r.Item1, r.Item2, r.Item3, true);
      }

      //This validates the barycentric coordinates
      static bool IsInside((double λ1, double λ2, double λ3) l, double epsilon = 0.0001) =>
        l.λ1 > -epsilon && l.λ2 > -epsilon && l.λ3 > -epsilon && (1 - l.λ1 - l.λ2 - l.λ3) > -epsilon;

      // Rebuilds tonnage, length and position from the weights, so weights from a badly
      // conditioned inverse are rejected.
      static bool Verifies(Data b1, Data b2, Data b3, Data b4, Data bD, (double λ1, double λ2, double λ3) l)
      {
        var (λ1, λ2, λ3) = l;
        var λ4 = 1 - λ1 - λ2 - λ3;
        //Test an interpolation back to b
        var bL_t = b1.Tonnage * λ1 + b2.Tonnage * λ2 + b3.Tonnage * λ3 + b4.Tonnage * λ4;
        var bL_l = b1.BendLength * λ1 + b2.BendLength * λ2 + b3.BendLength * λ3 + b4.BendLength * λ4;
        var bL_p = b1.XPos * λ1 + b2.XPos * λ2 + b3.XPos * λ3 + b4.XPos * λ4;

        return bD.Tonnage.EQ(bL_t) && bD.BendLength.EQ(bL_l) && bD.XPos.EQ(bL_p);
      }

      static (double, double, double) Interpolate(Data b1, Data b2, Data b3, Data b4, (double λ1, double λ2, double λ3) l)
      {
        var (λ1, λ2, λ3) = l;
        var λ4 = 1 - λ1 - λ2 - λ3;

        var yCor1 = b1.Y1Correction * λ1 + b2.Y1Correction * λ2 + b3.Y1Correction * λ3 + b4.Y1Correction * λ4;
        var yCor2 = b1.Y2Correction * λ1 + b2.Y2Correction * λ2 + b3.Y2Correction * λ3 + b4.Y2Correction * λ4;
        var yCorM = b1.YMidCorrection * λ1 + b2.YMidCorrection * λ2 + b3.YMidCorrection * λ3 + b4.YMidCorrection * λ4;
        return (-yCor1, -yCor2, -yCorM);
      }

      // Solves A·λ = b − b4 with b4 as the origin. Example: when b equals b4, all three λ are
      // zero, the fourth weight is 1, and the result is b4's corrections.
      static (double λ1, double λ2, double λ3) GetBarycentric(Data b1, Data b2, Data b3, Data b4, Data b)
      {
        //The matrix for b1...b3 where b4 is the origin
        Matrix3 A = new(
             b1.Tonnage - b4.Tonnage, b2.Tonnage - b4.Tonnage, b3.Tonnage - b4.Tonnage, 0,
             b1.XPos - b4.XPos, b2.XPos - b4.XPos, b3.XPos - b4.XPos, 0,
             b1.BendLength - b4.BendLength, b2.BendLength - b4.BendLength, b3.BendLength - b4.BendLength, 0,
             0, 0, 0, 1
            );

        var invA = A.GetInverse();

        // A singular matrix returns −1 weights, which IsInside always rejects.
        if (Determinant(A).IsZero())
          return (-1, -1, -1);

        //Subtract b4 from b, which is the origin and we use b1...3 as a move away from the origin
        var l1 = invA.M11 * (b.Tonnage - b4.Tonnage) + invA.M12 * (b.XPos - b4.XPos) + invA.M13 * (b.BendLength - b4.BendLength);
        var l2 = invA.M21 * (b.Tonnage - b4.Tonnage) + invA.M22 * (b.XPos - b4.XPos) + invA.M23 * (b.BendLength - b4.BendLength);
        var l3 = invA.M31 * (b.Tonnage - b4.Tonnage) + invA.M32 * (b.XPos - b4.XPos) + invA.M33 * (b.BendLength - b4.BendLength);

        return (l1, l2, l3);
      }

      // Uses only the upper 3×3 block; the fourth row and column are identity padding.
      static double Determinant(Matrix3 m) =>
        m.M11 * m.M22 * m.M33 + m.M12 * m.M23 * m.M31 + m.M13 * m.M21 * m.M32 - m.M13 * m.M22 * m.M31 - m.M12 * m.M21 * m.M33 - m.M11 * m.M23 * m.M32;

    }
  }
}
