// Stand-in for the Flux CAD kernel (outside library): 2D drawing, its entities, and DXF read/write.
using System.Globalization;

namespace Flux.API;

public class Drawing2
{
	public List<E2Entity> Entities { get; } = [];

	public E2Pline AddPline(Pline pline, string layer, Color32 color)
	{
		var e = new E2Pline(pline, new Layer(layer, color));
		Entities.Add(e);
		return e;
	}

	/// <summary>
	/// Replaces a single straight open pline by a bendline along it with the given bend angle
	/// (radians); null when e is not such a pline.
	/// </summary>
	public E2Bendline ToBendLine(E2Pline e, double angle)
	{
		if (e == null || e.Pline.IsClosed || e.Pline.Count != 1 || e.Pline[0].IsCurved || !Entities.Remove(e))
			return null;
		var bl = new E2Bendline([e.Pline.P1, e.Pline.P2]) { Angle = angle };
		Entities.Add(bl);
		return bl;
	}

	/// <summary>Image of the drawing's plines on the background colour.</summary>
	public Figure GetThumbnail(int width, int height, Color32 bgrd) =>
		Figure.Render(Entities.OfType<E2Pline>().Select(a => a.Pline), width, height, bgrd);

	/// <summary>
	/// Writes the drawing as an ASCII DXF file (ENTITIES section only); bendlines go as lines on
	/// layer BEND with their signed bend angle in degrees (group 50).
	/// </summary>
	public void SaveDXF(string file)
	{
		var w = new List<string>();
		void G(int code, object val) { w.Add(code.ToString()); w.Add(Convert.ToString(val, CultureInfo.InvariantCulture)); }
		void XY(int code, Point2 p) { G(code, p.X); G(code + 10, p.Y); }
		G(0, "SECTION"); G(2, "ENTITIES");
		foreach (var ent in Entities)
			switch (ent)
			{
				case E2Pline { Pline: var pl } e when pl.Count == 1 && pl[0].IsCircle:
					G(0, "CIRCLE"); G(8, e.Layer.Name); XY(10, pl[0].Center); G(40, pl[0].Radius);
					break;
				case E2Pline { Pline: var pl } e:
					G(0, "POLYLINE"); G(8, e.Layer.Name); G(66, 1); G(70, pl.IsClosed ? 1 : 0);
					var segs = pl.Segs.ToList();
					foreach (var s in segs)
					{
						G(0, "VERTEX"); G(8, e.Layer.Name); XY(10, s.A);
						if (s.IsCurved) G(42, Math.Tan(s.Sweep / 4));
					}
					if (!pl.IsClosed) { G(0, "VERTEX"); G(8, e.Layer.Name); XY(10, pl.P2); }
					G(0, "SEQEND");
					break;
				case E2Point p: G(0, "POINT"); G(8, "0"); XY(10, p.Pt); break;
				case E2Text t: G(0, "TEXT"); G(8, "0"); XY(10, t.Pt); G(40, t.Height); G(1, t.Text); break;
				case E2Bendline bl:
					for (int i = 0; i + 1 < bl.Pts.Length; i += 2) { G(0, "LINE"); G(8, "BEND"); XY(10, bl.Pts[i]); XY(11, bl.Pts[i + 1]); G(50, bl.Angle * 180 / Math.PI); }
					break;
			}
		G(0, "ENDSEC"); G(0, "EOF");
		File.WriteAllLines(file, w);
	}

	/// <summary>
	/// Reads the ENTITIES section of an ASCII DXF file: LINE, ARC, CIRCLE, POLYLINE/VERTEX,
	/// LWPOLYLINE, POINT and TEXT (what SaveDXF writes; its lines on layer BEND come back as
	/// bendlines with their angle). Other entities are skipped.
	/// </summary>
	public static Drawing2 Load(string file)
	{
		var lines = File.ReadAllLines(file);
		var ents = new List<(string Type, List<(int Code, string Val)> G)>();
		string section = "";
		for (int i = 0; i + 1 < lines.Length; i += 2)
		{
			int code = int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture);
			string val = lines[i + 1].Trim();
			if (code == 0) ents.Add((val, []));
			else if (code == 2 && ents.Count > 0 && ents[^1].Type == "SECTION") section = val;
			else if (ents.Count > 0) ents[^1].G.Add((code, val));
			if (code == 0 && section != "ENTITIES" && val != "SECTION") ents.RemoveAt(ents.Count - 1);
		}

		var dwg = new Drawing2();
		var layers = new Dictionary<string, Layer>();
		List<(Point2, double)> verts = null;
		bool closed = false;
		Layer polyLayer = null;
		foreach (var (type, g) in ents)
		{
			double D(int c) => g.Where(a => a.Code == c).Select(a => double.Parse(a.Val, CultureInfo.InvariantCulture)).FirstOrDefault();
			Point2 P(int c) => new(D(c), D(c + 10));
			string name = g.FirstOrDefault(a => a.Code == 8).Val ?? "0";
			var layer = layers.TryGetValue(name, out var l) ? l : layers[name] = new Layer(name, Layer.White);
			void AddPl(Pline pl) => dwg.Entities.Add(new E2Pline(pl, layer));
			switch (type)
			{
				case "LINE" when name == "BEND": dwg.Entities.Add(new E2Bendline([P(10), P(11)]) { Angle = D(50) * Math.PI / 180 }); break;
				case "LINE": AddPl(Pline.MakeLine(P(10), P(11))); break;
				case "CIRCLE":
				case "ARC":
					Point2 c = P(10), s = Polar(c, D(40), type == "ARC" ? D(50) : 0), e = Polar(c, D(40), type == "ARC" ? D(51) : 0);
					AddPl(Pline.MakeArc(s, c, e, false));
					break;
				case "POINT": dwg.Entities.Add(new E2Point(P(10))); break;
				case "TEXT": dwg.Entities.Add(new E2Text(P(10), g.FirstOrDefault(a => a.Code == 1).Val ?? "", D(40))); break;
				case "LWPOLYLINE":
					verts = [];
					foreach (var (code, val) in g)
					{
						double v = code is 10 or 20 or 42 ? double.Parse(val, CultureInfo.InvariantCulture) : 0;
						if (code == 10) verts.Add((new Point2(v, 0), 0));
						else if (code == 20) verts[^1] = (new Point2(verts[^1].Item1.X, v), 0);
						else if (code == 42) verts[^1] = (verts[^1].Item1, v);
					}
					AddPl(FromBulges(verts, ((int)D(70) & 1) != 0));
					verts = null;
					break;
				case "POLYLINE": verts = []; closed = ((int)D(70) & 1) != 0; polyLayer = layer; break;
				case "VERTEX": verts?.Add((P(10), D(42))); break;
				case "SEQEND":
					if (verts != null) dwg.Entities.Add(new E2Pline(FromBulges(verts, closed), polyLayer));
					verts = null;
					break;
			}
		}
		return dwg;
	}

	static Point2 Polar(Point2 c, double r, double deg) =>
		new(c.X + r * Math.Cos(deg * Math.PI / 180), c.Y + r * Math.Sin(deg * Math.PI / 180));

	// A bulge b on a vertex makes the segment to the next vertex an arc of sweep 4·atan(b).
	static Pline FromBulges(List<(Point2 Pt, double Bulge)> verts, bool closed)
	{
		var pl = new Pline { IsClosed = closed };
		for (int i = 0; i < verts.Count; i++)
		{
			var (a, bulge) = verts[i];
			if (bulge == 0 || (!closed && i == verts.Count - 1)) { pl.Add(a); continue; }
			var b = verts[(i + 1) % verts.Count].Pt;
			double sweep = 4 * Math.Atan(bulge), dx = b.X - a.X, dy = b.Y - a.Y;
			double h = 0.5 / Math.Tan(sweep / 2);
			pl.Add(new Segment(a, b, new Point2((a.X + b.X) / 2 - dy * h, (a.Y + b.Y) / 2 + dx * h), sweep));
		}
		return pl;
	}
}

public class Layer
{
	public Layer(string name, Color32 color) { Name = name; Color = color; }

	internal static readonly Color32 White = new(255, 255, 255);

	public string Name { get; }
	public Color32 Color { get; }
}

/// <summary>Base of the entities of a Drawing2; each has its own UID.</summary>
public abstract class E2Entity
{
	static int sLastUID;

	public int UID { get; } = Interlocked.Increment(ref sLastUID);
}

public class E2Pline : E2Entity
{
	public E2Pline(Pline pline, Layer layer) { Pline = pline; Layer = layer; }

	public Pline Pline { get; }
	public Layer Layer { get; }
}

public class E2Point : E2Entity
{
	public E2Point(Point2 pt) { Pt = pt; }

	public Point2 Pt { get; }
}

public class E2Text : E2Entity
{
	public E2Text(Point2 pt, string text, double height) { Pt = pt; Text = text; Height = height; }

	public Point2 Pt { get; }
	public string Text { get; }
	public double Height { get; }
}

/// <summary>
/// A bend line on a flat drawing. Pts holds pairs of end points. Angle is the signed bend angle,
/// InteriorAngle the angle left between the flanges (π - |Angle|, same sign), both in radians;
/// negative is a mountain bend.
/// </summary>
public class E2Bendline : E2Entity
{
	public E2Bendline(Point2[] pts) { Pts = pts; }

	public Point2[] Pts { get; }
	public double Angle { get; set; }
	public double InteriorAngle
	{
		get => (Angle < 0 ? -1 : 1) * (Math.PI - Math.Abs(Angle));
		set => Angle = (value < 0 ? -1 : 1) * (Math.PI - Math.Abs(value));
	}
	public double Radius { get; set; }
	public double KFactor { get; set; }
	public short BumpCount { get; set; }
}

/// <summary>Collects plines, points and texts and writes them as an ASCII DXF file.</summary>
public class DwgBuilder
{
	readonly Drawing2 mDwg = new();

	public void Add(Pline pline) => mDwg.Entities.Add(new E2Pline(pline, new Layer("0", Layer.White)));
	public void Add(Point2 pt) => mDwg.Entities.Add(new E2Point(pt));
	public void AddText(Point2 pt, string text, double height) => mDwg.Entities.Add(new E2Text(pt, text, height));

	/// <summary>Writes the DXF file; only the text form exists (binary is refused).</summary>
	public void Save(string file, bool binary)
	{
		if (binary) throw new NotSupportedException("binary DXF");
		mDwg.SaveDXF(file);
	}
}
