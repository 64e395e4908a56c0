// Stand-in for the Flux CAD kernel (outside library): polyline of lines and arcs.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Flux.API;

/// <summary>
/// A chain of points; the segment from each point to the next is a line, or an arc when the point
/// carries a sweep and centre. Segment i runs from point i to point i+1 (to point 0 when closed).
/// Text form (ToString and the string constructor): "M x,y", then per segment "L x,y" (also
/// "H x", "V y") or "A cx,cy,sweep x,y", and "Z" when closed.
/// </summary>
public class Pline
{
	readonly List<(Point2 Pt, double Sweep, Point2 Cen)> mNodes = [];

	public Pline() { }

	public Pline(string path)
	{
		foreach (Match m in Regex.Matches(path, "([MLHVAZ])([^MLHVAZ]*)"))
		{
			var a = m.Groups[2].Value.Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
				.Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
			var last = mNodes.Count > 0 ? mNodes[^1].Pt : Point2.Zero;
			switch (m.Groups[1].Value)
			{
				case "M": case "L": Add(new Point2(a[0], a[1])); break;
				case "H": Add(new Point2(a[0], last.Y)); break;
				case "V": Add(new Point2(last.X, a[0])); break;
				case "A":
					mNodes[^1] = (last, a[2], new Point2(a[0], a[1]));
					mNodes.Add((new Point2(a[3], a[4]), 0, Point2.Nil));
					break;
				case "Z":
					IsClosed = true;
					// The closing point repeats the first one and is dropped.
					if (mNodes.Count > 1 && mNodes[^1].Pt.EQ(mNodes[0].Pt)) mNodes.RemoveAt(mNodes.Count - 1);
					break;
			}
		}
	}

	public bool IsClosed { get; set; }

	/// <summary>Number of segments.</summary>
	public int Count => IsClosed ? mNodes.Count : Math.Max(mNodes.Count - 1, 0);

	public Segment this[int i]
	{
		get
		{
			var n = mNodes[i];
			return new(n.Pt, mNodes[(i + 1) % mNodes.Count].Pt, n.Cen, n.Sweep);
		}
	}

	public IEnumerable<Segment> Segs => Enumerable.Range(0, Count).Select(i => this[i]);

	public Point2 P1 => mNodes.Count == 0 ? Point2.Nil : mNodes[0].Pt;
	public Point2 P2 => mNodes.Count == 0 ? Point2.Nil : IsClosed ? P1 : mNodes[^1].Pt;

	public Bound2 Bound
	{
		get
		{
			var pts = mNodes.Select(a => a.Pt).ToList();
			foreach (var s in Segs.Where(a => a.IsCurved))
				for (int k = 0; k < 4; k++)
				{
					var p = new Point2(s.Center.X + s.Radius * Math.Cos(k * Math.PI / 2), s.Center.Y + s.Radius * Math.Sin(k * Math.PI / 2));
					if (s.IsCircle || s.GetLie(p) is >= 0 and <= 1) pts.Add(p);
				}
			return new Bound2(pts);
		}
	}

	public Pline Add(Point2 pt)
	{
		mNodes.Add((pt, 0, Point2.Nil));
		return this;
	}

	/// <summary>Adds the segment's start point with its arc; its end is the next point added (or the first, when closed).</summary>
	public Pline Add(Segment seg)
	{
		mNodes.Add((seg.A, seg.Sweep, seg.Center));
		return this;
	}

	public Pline Clone()
	{
		var pl = new Pline { IsClosed = IsClosed };
		pl.mNodes.AddRange(mNodes);
		return pl;
	}

	/// <summary>Transforms this pline in place and returns it.</summary>
	public Pline Xform(Matrix2 m)
	{
		for (int i = 0; i < mNodes.Count; i++)
		{
			var (pt, sweep, cen) = mNodes[i];
			mNodes[i] = (pt * m, m.Determinant < 0 ? -sweep : sweep, sweep != 0 ? cen * m : cen);
		}
		return this;
	}

	/// <summary>Makes segment n the first one.</summary>
	public void Roll(int n)
	{
		var head = mNodes.Take(n).ToList();
		mNodes.RemoveRange(0, n);
		mNodes.AddRange(head);
	}

	/// <summary>Index of the segment nearest to p (-1 when there is none).</summary>
	public int GetClosestSeg(Point2 p) =>
		Count == 0 ? -1 : Enumerable.Range(0, Count).MinBy(i => this[i].DistTo(p));

	/// <summary>
	/// Crossings of the line a-b with the segments, with the index of the segment crossed. The line
	/// is taken between a and b, or unbounded when infinite is set.
	/// </summary>
	public List<Tuple<Point2, int>> GetIntersections(Point2 a, Point2 b, bool infinite = false)
	{
		const double eps = 1e-9;
		var res = new List<Tuple<Point2, int>>();
		double dx = b.X - a.X, dy = b.Y - a.Y;
		bool OnLine(double t) => infinite || (t >= -eps && t <= 1 + eps);
		for (int i = 0; i < Count; i++)
		{
			var s = this[i];
			if (!s.IsCurved)
			{
				double ex = s.B.X - s.A.X, ey = s.B.Y - s.A.Y, den = dx * ey - dy * ex;
				if (Math.Abs(den) < eps) continue;
				double fx = s.A.X - a.X, fy = s.A.Y - a.Y;
				double t = (fx * ey - fy * ex) / den, u = (fx * dy - fy * dx) / den;
				if (OnLine(t) && u >= -eps && u <= 1 + eps)
					res.Add(Tuple.Create(new Point2(a.X + t * dx, a.Y + t * dy), i));
			}
			else
			{
				double fx = a.X - s.Center.X, fy = a.Y - s.Center.Y, r = s.Radius;
				double qa = dx * dx + dy * dy, qb = 2 * (fx * dx + fy * dy), qc = fx * fx + fy * fy - r * r;
				double disc = qb * qb - 4 * qa * qc;
				if (qa < eps || disc < 0) continue;
				var ts = disc < eps ? new[] { -qb / (2 * qa) } : new[] { (-qb - Math.Sqrt(disc)) / (2 * qa), (-qb + Math.Sqrt(disc)) / (2 * qa) };
				foreach (var t in ts.Where(OnLine))
				{
					var p = new Point2(a.X + t * dx, a.Y + t * dy);
					if (s.IsCircle || s.GetLie(p) is >= -eps and <= 1 + eps)
						res.Add(Tuple.Create(p, i));
				}
			}
		}
		return res;
	}

	/// <summary>Points along the pline; arcs become chords that stray at most tol from the arc.</summary>
	public List<Point2> Discretize(double tol)
	{
		var res = new List<Point2>();
		foreach (var s in Segs)
		{
			res.Add(s.A);
			if (!s.IsCurved) continue;
			double step = tol < s.Radius ? 2 * Math.Acos(1 - tol / s.Radius) : Math.PI / 2;
			int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(s.Sweep) / step));
			for (int k = 1; k < n; k++) res.Add(s.GetPointAt((double)k / n));
		}
		if (!IsClosed && mNodes.Count > 0) res.Add(mNodes[^1].Pt);
		return res;
	}

	public override string ToString()
	{
		if (mNodes.Count == 0) return "";
		static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
		var sb = new StringBuilder($"M{N(P1.X)},{N(P1.Y)}");
		foreach (var s in Segs)
			sb.Append(s.IsCurved ? $" A{N(s.Center.X)},{N(s.Center.Y)},{N(s.Sweep)} {N(s.B.X)},{N(s.B.Y)}" : $" L{N(s.B.X)},{N(s.B.Y)}");
		return IsClosed ? sb.Append(" Z").ToString() : sb.ToString();
	}

	public static Pline MakeLine(Point2 a, Point2 b) => new Pline().Add(a).Add(b);

	public static Pline MakeRectangle(Bound2 b) => new Pline { IsClosed = true }
		.Add(new Point2(b.XMin, b.YMin)).Add(new Point2(b.XMax, b.YMin)).Add(new Point2(b.XMax, b.YMax)).Add(new Point2(b.XMin, b.YMax));

	/// <summary>Arc from start to end about cen; start = end gives a full circle.</summary>
	public static Pline MakeArc(Point2 start, Point2 cen, Point2 end, bool clockwise)
	{
		double a0 = Segment.Angle(cen, start), a1 = Segment.Angle(cen, end);
		double sweep = clockwise ? -PMath.Norm(a0 - a1) : PMath.Norm(a1 - a0);
		var pl = new Pline();
		if (start.EQ(end))
		{
			pl.mNodes.Add((start, clockwise ? -PMath.TwoPI : PMath.TwoPI, cen));
			pl.IsClosed = true;
			return pl;
		}
		pl.mNodes.Add((start, sweep, cen));
		return pl.Add(end);
	}

	/// <summary>Arc from start through mid to end (a line when the three points are in a row).</summary>
	public static Pline MakeArc(Point2 start, Point2 mid, Point2 end)
	{
		Point2 s = start, m = mid, e = end;
		double d = 2 * (s.X * (m.Y - e.Y) + m.X * (e.Y - s.Y) + e.X * (s.Y - m.Y));
		if (Math.Abs(d) < 1e-12) return MakeLine(start, end);
		double ss = s.X * s.X + s.Y * s.Y, mm = m.X * m.X + m.Y * m.Y, ee = e.X * e.X + e.Y * e.Y;
		var cen = new Point2((ss * (m.Y - e.Y) + mm * (e.Y - s.Y) + ee * (s.Y - m.Y)) / d,
			(ss * (e.X - m.X) + mm * (s.X - e.X) + ee * (m.X - s.X)) / d);
		bool ccw = (m.X - s.X) * (e.Y - m.Y) - (m.Y - s.Y) * (e.X - m.X) > 0;
		return MakeArc(start, cen, end, !ccw);
	}
}
