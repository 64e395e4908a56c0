// Stand-in for the Flux CAD/bend-technology kernel (outside library): a sheet-metal part (flat drawing, folded model, bend technology).
using System.Globalization;
using System.IO.Compression;

namespace Flux.API;

/// <summary>
/// A sheet-metal part: its flat drawing (Dwg), its folded model (Model) and the bend technology made for a machine.
/// Saved as a .fx file: a zip of the part (a curl) and the summary the program list reads. The stand-in folds by turning the drawing's bend lines into flexes and
/// unfolds back to the drawing the model was folded from; it reads no 3D model files.
/// </summary>
public class Part
{
	[Flags]
	public enum EFlags { NoRecord = 1 }

	public PartInfo Info { get; set; } = new();
	public Dictionary<string, object> MiscData { get; set; } = [];
	public Drawing2 Dwg { get; set; }
	public SheetModel Model { get; set; }
	/// <summary>A surface (non sheet-metal) 3D model waiting for SheetMetalize.</summary>
	public SheetModel SurfaceModel { get; set; }
	public EFlags Flags { get; set; }
	public BendTech BendTech { get; set; }

	/// <summary>Loads a part: a .fx program or a DXF drawing.</summary>
	public static Part Load(string file)
	{
		if (Path.GetExtension(file).Equals(".fx", StringComparison.OrdinalIgnoreCase))
		{
			using var st = File.OpenRead(file);
			var fx = LoadFX(st);
			fx.Info.FileName = file;
			return fx;
		}
		if (!Path.GetExtension(file).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
			throw new APIException(EResult.Aborted, $"Cannot read {Path.GetFileName(file)}: no reader for this file type");
		var prt = new Part { Dwg = Drawing2.Load(file) };
		prt.Info.Name = Path.GetFileNameWithoutExtension(file);
		prt.Info.SrcFilename = file;
		prt.Measure();
		return prt;
	}

	public static Part LoadFX(Stream st)
	{
		Part prt;
		try
		{
			using var zip = new ZipArchive(st, ZipArchiveMode.Read);
			var entry = zip.GetEntry(PartEntry);
			prt = entry == null ? null : KStore.Load<Part>(entry.Open());
		}
		catch (InvalidDataException)
		{
			prt = null;
		}
		if (prt == null)
			throw new APIException(EResult.Aborted, "Not a part file");
		prt.BendTech?.Attach(prt);
		// The model's bend lines are those of its flat drawing.
		if (prt.Model?.Flat != null)
			prt.Model.BendLines = prt.Model.BendLines
				.Select(b => prt.Model.Flat.Entities.OfType<E2Bendline>().FirstOrDefault(a => a.UID == b.UID) ?? b).ToList();
		return prt;
	}

	public void SaveFX(string path, ESaveFX flags)
	{
		Info.FileName = path;
		using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
		using (var w = new StreamWriter(zip.CreateEntry(PartEntry).Open()))
			w.Write(KStore.ToText(this));
		using (var w = new StreamWriter(zip.CreateEntry("Summary").Open()))
		{
			// [Basic]: the info and its key/value data; [Bending]: the number of bends.
			w.WriteLine("[Basic]");
			w.WriteLine($"Name={Info.Name}");
			w.WriteLine($"MatlName={Info.MatlName}");
			w.WriteLine($"Thickness={Info.Thickness.ToString(CultureInfo.InvariantCulture)}");
			foreach (var (key, value) in Info.Dict)
				w.WriteLine($"{key}={value}");
			w.WriteLine("[Bending]");
			w.WriteLine($"Count={BendTech?.Ops.Count ?? 0}");
		}
	}

	const string PartEntry = "Part";

	/// <summary>Folds the flat drawing: every bend line becomes a flex of the model.</summary>
	public void FoldTo3D(bool overwrite)
	{
		if (Model != null && !overwrite)
			return;
		if (Dwg == null)
			throw new APIException(EResult.Aborted, "No flat drawing to fold");
		var model = new SheetModel { Flat = Dwg, KFactor = Model?.KFactor ?? 0.5 };
		foreach (var bl in Dwg.Entities.OfType<E2Bendline>())
		{
			model.Flexes.Add(new E3Flex(new AirBendSpine(bl.InteriorAngle), bl.Radius, bl.KFactor));
			model.BendLines.Add(bl);
		}
		Model = model;
		Measure();
	}

	/// <summary>
	/// Makes the flat drawing from the model: the drawing it was folded from, with the flexes' radius and K-factor.
	/// A part with a drawing and no model to unfold (one read from a DXF) keeps its drawing.
	/// </summary>
	public void UnfoldTo2D(bool overwrite = false)
	{
		if (Dwg != null && (!overwrite || Model?.Flat == null))
			return;
		if (Model?.Flat == null)
			throw new APIException(EResult.Aborted, "No model to unfold");
		for (int i = 0; i < Model.BendLines.Count && i < Model.Flexes.Count; i++)
			(Model.BendLines[i].Radius, Model.BendLines[i].KFactor) = (Model.Flexes[i].Radius, Model.Flexes[i].KFactor);
		Dwg = Model.Flat;
		Measure();
	}

	/// <summary>Works out the part's sizes: the flat size from its drawing's outline, the model size from the model.</summary>
	void Measure()
	{
		if (Dwg != null && new Bound2(Dwg.Entities.OfType<E2Pline>().Select(a => a.Pline.Bound)) is { IsEmpty: false } b)
			Info.FlatSize = new Size2(b.Width, b.Height);
		if (Model?.Flat != null)
			Info.ModelSize = Model.FoldedSize();
	}

	/// <summary>Turns the surface model into the sheet-metal model.</summary>
	public void SheetMetalize(bool overwrite)
	{
		if (Model != null && !overwrite)
			return;
		Model = SurfaceModel ?? throw new APIException(EResult.Aborted, "No surface model");
		SurfaceModel = null;
	}

	/// <summary>The separate bodies of the part; a stand-in part is one body.</summary>
	public Part[] ExplodePart() => [this];

	/// <summary>Makes the bend technology of the part for the machine: one bend operation per flex of the model.</summary>
	public void MakeBendTech(BendMachine machine, bool canEdit)
	{
		if (Model == null && Dwg != null)
			FoldTo3D(false);
		var tech = new BendTech { Machine = machine, CanEdit = canEdit };
		if (Model != null)
			for (int i = 0; i < Model.Flexes.Count; i++)
			{
				var f = Model.Flexes[i];
				var bl = i < Model.BendLines.Count ? Model.BendLines[i] : null;
				double len = bl == null ? 0 : Enumerable.Range(0, bl.Pts.Length / 2).Sum(n => Dist(bl.Pts[2 * n], bl.Pts[2 * n + 1]));
				tech.Ops.Add(new BendOp
				{
					SeqNo = i,
					IntAngle = Math.Abs(f.Spine.Angle) * 180 / Math.PI,
					IsMountain = f.Spine.Angle < 0,
					Radius = f.Radius,
					ActualRadius = f.Radius,
					KFactor = f.KFactor,
					BendLength = len,
					BendLineUIDs = bl == null ? [] : [bl.UID],
					Kind = EBendKind.Air,
					Settings = machine?.Settings?.OpDefault?.Clone() ?? new BendOpSettings(),
				});
			}
		tech.Attach(this);
		BendTech = tech;
	}

	static double Dist(Point2 a, Point2 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}

/// <summary>Descriptive data of a part.</summary>
public class PartInfo
{
	public string Name { get; set; } = "";
	public string FileName { get; set; } = "";
	/// <summary>The file the part was imported from.</summary>
	public string SrcFilename { get; set; } = "";
	public string MatlName { get; set; } = "";
	public double Thickness { get; set; }
	public Size3 ModelSize { get; set; }
	public Size2 FlatSize { get; set; }
	/// <summary>Free key/value data stored with the part.</summary>
	public Dictionary<string, string> Dict { get; set; } = [];
}

/// <summary>The folded sheet-metal model of a part: its flexes (bend zones) and default K-factor.</summary>
public class SheetModel
{
	public double KFactor { get; set; } = 0.5;
	public List<E3Flex> Flexes { get; set; } = [];
	/// <summary>The flat drawing the model was folded from, and its bend lines in the order of Flexes.</summary>
	public Drawing2 Flat { get; set; }
	public List<E2Bendline> BendLines { get; set; } = [];

	/// <summary>
	/// Extents of the folded part: each point of the flat outline is turned about the bend lines that lie
	/// between it and the middle of the drawing, the farthest first, by its flex's bend angle (sharp
	/// bends, no thickness).
	/// </summary>
	public Size3 FoldedSize()
	{
		var outline = Flat.Entities.OfType<E2Pline>().SelectMany(a => a.Pline.Discretize(0.1)).ToList();
		if (outline.Count == 0)
			return default;
		var bound = new Bound2(outline);
		var mid = new Point2((bound.XMin + bound.XMax) / 2.0, (bound.YMin + bound.YMax) / 2.0);
		var pts = new List<(double X, double Y, double Z)>();
		foreach (var p in outline)
		{
			var crossed = new List<(double T, int I)>();
			for (int i = 0; i < BendLines.Count && i < Flexes.Count; i++)
			{
				Point2 a = BendLines[i].Pts[0], e = BendLines[i].Pts[^1];
				double cm = Cross(a, e, mid), cp = Cross(a, e, p);
				if (cp == 0 || (cp < 0) == (cm < 0))
					continue;   // on the middle's side (a middle on the line counts as its left)
				double t = cm / (cm - cp);
				double s = new Point2(mid.X + t * (p.X - mid.X), mid.Y + t * (p.Y - mid.Y)).LieOn(a, e);
				if (s > -1e-9 && s < 1 + 1e-9)
					crossed.Add((t, i));
			}
			(double X, double Y, double Z) q = (p.X, p.Y, 0);
			foreach (var (_, i) in crossed.OrderByDescending(c => c.T))
			{
				Point2 a = BendLines[i].Pts[0], e = BendLines[i].Pts[^1];
				double len = Math.Sqrt((e.X - a.X) * (e.X - a.X) + (e.Y - a.Y) * (e.Y - a.Y)), ux = (e.X - a.X) / len, uy = (e.Y - a.Y) / len;
				double inner = Flexes[i].Spine.Angle, fold = (inner < 0 ? -1 : 1) * (Math.PI - Math.Abs(inner)) * Math.Sign(Cross(a, e, p));
				// Rodrigues' turn of v = q - a about the unit axis u (in the flat's plane) by fold.
				double vx = q.X - a.X, vy = q.Y - a.Y, vz = q.Z, c = Math.Cos(fold), sn = Math.Sin(fold), dot = (ux * vx + uy * vy) * (1 - c);
				q = (a.X + vx * c + uy * vz * sn + ux * dot, a.Y + vy * c - ux * vz * sn + uy * dot, vz * c + (ux * vy - uy * vx) * sn);
			}
			pts.Add(q);
		}
		return new Size3(pts.Max(a => a.X) - pts.Min(a => a.X), pts.Max(a => a.Y) - pts.Min(a => a.Y), pts.Max(a => a.Z) - pts.Min(a => a.Z));
	}

	static double Cross(Point2 a, Point2 e, Point2 p) => (e.X - a.X) * (p.Y - a.Y) - (e.Y - a.Y) * (p.X - a.X);

	/// <summary>Picture of the model; the stand-in shows the outline it was folded from.</summary>
	public Figure GetThumbnail(Color32 bgrd, int w, int h, double xRot, double zRot) =>
		Figure.Render(Flat?.Entities.OfType<E2Pline>().Select(a => a.Pline) ?? [], w, h, bgrd);
}
