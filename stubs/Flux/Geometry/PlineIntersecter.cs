// Stand-in for the Flux CAD kernel (outside library): collision test between groups of plines.
namespace Flux.API;

public static class PlineIntersecter
{
	/// <summary>
	/// Pairs of plines from different groups that cross, touch, or where one closed pline holds the
	/// other. Arcs are tested as chords within 0.001.
	/// </summary>
	public static IEnumerable<(Pline, Pline)> GetCollisions(IEnumerable<IEnumerable<Pline>> groups)
	{
		var gs = groups.Select(g => g.Select(p => (Pline: p, Pts: p.Discretize(0.001))).Where(a => a.Pts.Count > 0)
			.Select(a => (a.Pline, a.Pts, Bnd: (a.Pts.Min(p => p.X), a.Pts.Min(p => p.Y), a.Pts.Max(p => p.X), a.Pts.Max(p => p.Y)))).ToList()).ToList();
		for (int i = 0; i < gs.Count; i++)
			for (int j = i + 1; j < gs.Count; j++)
				foreach (var p in gs[i])
					foreach (var q in gs[j])
						if (Overlap(p.Bnd, q.Bnd) && Collide(p.Pts, p.Pline.IsClosed, q.Pts, q.Pline.IsClosed))
							yield return (p.Pline, q.Pline);
	}

	// Boxes (xmin, ymin, xmax, ymax) of the chord points, kept in doubles.
	static bool Overlap((double, double, double, double) a, (double, double, double, double) b) =>
		a.Item1 <= b.Item3 && b.Item1 <= a.Item3 && a.Item2 <= b.Item4 && b.Item2 <= a.Item4;

	static bool Collide(List<Point2> p, bool pClosed, List<Point2> q, bool qClosed)
	{
		int np = pClosed ? p.Count : p.Count - 1, nq = qClosed ? q.Count : q.Count - 1;
		for (int i = 0; i < np; i++)
			for (int j = 0; j < nq; j++)
				if (Cross(p[i], p[(i + 1) % p.Count], q[j], q[(j + 1) % q.Count]))
					return true;
		return (pClosed && q.Count > 0 && Inside(q[0], p)) || (qClosed && p.Count > 0 && Inside(p[0], q));
	}

	// Segments a-b and c-d meet (touching included).
	static bool Cross(Point2 a, Point2 b, Point2 c, Point2 d)
	{
		double d1 = Side(c, d, a), d2 = Side(c, d, b), d3 = Side(a, b, c), d4 = Side(a, b, d);
		if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
			return true;
		return (d1 == 0 && Within(c, d, a)) || (d2 == 0 && Within(c, d, b)) || (d3 == 0 && Within(a, b, c)) || (d4 == 0 && Within(a, b, d));
	}

	static double Side(Point2 a, Point2 b, Point2 p)
	{
		double v = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
		return Math.Abs(v) < 1e-12 ? 0 : v;
	}

	static bool Within(Point2 a, Point2 b, Point2 p) =>
		p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);

	// Even-odd test of p against the closed polygon poly.
	static bool Inside(Point2 p, List<Point2> poly)
	{
		bool inside = false;
		for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
			if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
				p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
				inside = !inside;
		return inside;
	}
}
