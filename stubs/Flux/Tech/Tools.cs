// Stand-in for the Flux CAD/bend-technology kernel (outside library): bend tools (punches, dies, adapters) and parametric tools.
using System.Globalization;

namespace Flux.API;

/// <summary>
/// A press-brake tool of a tool library. Upper tools (punch, punch adapter/holder) hang from y = 0 down to -Height,
/// lower tools stand from y = 0 up to Height. Angles are in degrees.
/// </summary>
public class BTool
{
	public enum EKind { Punch, Die, PunchAdapter, DieAdapter, PunchHolder, DieHolder }
	public enum EPiece { Body, Wing, LSegment, RSegment, Radius, VDeepHem }
	/// <summary>Priority of a tool in automatic tooling; stored as its number (the tool editor's row).</summary>
	public enum EPriority { Best, Good, Great, Worst }
	public enum ESplFlavor
	{
		Normal, LongBottoming, eCornerSplit, FL_ClampDie, FL_ClampPunch, HemFixedElement, HemSpringElement, IOHem, IOPunch,
		RollerHemDie, RollerHemPunch, SpringBendFree, SpringHem, VAlign1, VariWidth,
	}

	/// <summary>A segment length of a tool as catalogued or held in the inventory.</summary>
	public class Piece
	{
		public Piece() { }
		public Piece(double length, EPiece kind, string wzgArt) { Length = length; Kind = kind; WZGArt = wzgArt; }

		public double Length { get; set; }
		public EPiece Kind { get; set; }
		/// <summary>Article number of the piece.</summary>
		public string WZGArt { get; set; }
	}

	public BTool() { }

	public string Name { get; set; } = "";
	public string ShortName { get; set; } = "";
	public string Group { get; set; } = "";
	public Guid Guid { get; set; } = Guid.NewGuid();
	public EKind Kind { get; set; }
	public double Height { get; set; }
	/// <summary>Side-view outlines of the tool.</summary>
	public Pline[] Shape { get; set; } = [];
	public ESplFlavor SplFlavor { get; set; }
	public double[] SplParams { get; set; } = [];
	/// <summary>Maximum load per length.</summary>
	public double MaxLoad { get; set; }
	public EBValency TopValency { get; set; }
	public EBValency BottomValency { get; set; }
	public EPriority NPenalty { get; set; } = EPriority.Good;
	public bool IsCoining { get; set; }
	public bool FlipTogether { get; set; }
	/// <summary>The pieces the tool is made in, as catalogued.</summary>
	public Piece[] CatalogSet { get; set; } = [];
	/// <summary>Definition of a parametric tool; null for a drawn tool.</summary>
	public BParametric Parametric { get; set; }

	/// <summary>The library the tool was loaded from.</summary>
	public BToolLibrary Owner => mOwner;
	internal BToolLibrary mOwner;

	public bool IsUpper => Kind is EKind.Punch or EKind.PunchAdapter or EKind.PunchHolder;

	/// <summary>Copies of the tool's outlines.</summary>
	public Pline[] GetShapes() => Shape.Select(a => a.Clone()).ToArray();

	/// <summary>Writes the tool alone to a tool file (.curl), as TBendLibImport reads it.</summary>
	public void Save(string file) => KStore.Save(new List<BTool> { this }, file);

	/// <summary>
	/// Writes the tool's outline to a DXF file: the shapes, the origin point and KEY=VALUE texts for the fields that
	/// TBendLibImport reads back.
	/// </summary>
	public void ExportDXF(string file)
	{
		var bldr = new DwgBuilder();
		foreach (var s in Shape)
			bldr.Add(s);
		bldr.Add(Point2.Zero);
		var texts = new List<string> { $"NAME={Name}", $"KIND={Kind}", $"HEIGHT={F(Height)}", $"GROUP={Group}" };
		if (this is BPunch p)
			texts.AddRange([$"ANGLE={F(p.Angle)}", $"RADIUS={F(p.Radius)}"]);
		if (this is BDie d)
			texts.AddRange([$"VWIDTH={F(d.VWidth)}", $"ANGLE={F(d.Angle)}", $"RADIUS={F(d.Radius)}"]);
		double y = 0;
		foreach (var s in texts)
			bldr.AddText(new Point2(0, y -= 10), s, 5);
		bldr.Save(file, false);
	}

	/// <summary>Builds a parametric tool of the given shape type from the editor's parameters.</summary>
	public static BTool GetTool(BParametric.EType type, Dictionary<string, string> prm, List<BParamPiece> pieces)
	{
		string S(string key, string def = "") => prm.TryGetValue(key, out var v) ? v : def;
		double D(string key) => double.TryParse(S(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
		_ = Enum.TryParse(S("Kind"), out EKind kind);
		BTool tool = kind switch
		{
			EKind.Punch => new BPunch { Angle = D("Angle"), Radius = D("Radius") },
			EKind.Die => new BDie { Angle = (float)D("Angle"), Radius = D("Radius"), VWidth = D("VWidth") },
			_ => new BAdapter(),
		};
		tool.Kind = kind;
		tool.Name = tool.ShortName = S("Name");
		tool.Group = S("Group", "Custom");
		tool.Height = D("Height");
		tool.MaxLoad = D("MaxLoad");
		tool.IsCoining = S("Robust") == "1";
		if (int.TryParse(S("Priority"), out int pri))
			tool.NPenalty = (EPriority)pri;
		if (Enum.TryParse(S("TopValency"), out EBValency top))
			tool.TopValency = top;
		if (Enum.TryParse(S("BotValency"), out EBValency bot))
			tool.BottomValency = bot;
		tool.SplParams = S("Params").Split(',', StringSplitOptions.RemoveEmptyEntries)
			.Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray();
		tool.CatalogSet = S("Pieces").Split(',', StringSplitOptions.RemoveEmptyEntries)
			.Select(a => new Piece(double.Parse(a, CultureInfo.InvariantCulture), EPiece.Body, "")).ToArray();
		tool.Parametric = new BParametric { Type = type, Pieces = pieces ?? [], mTool = tool };
		tool.Shape = tool.Parametric.Build();
		return tool;
	}

	static string F(double v) => v.ToString(CultureInfo.InvariantCulture);
}

public class BPunch : BTool
{
	public BPunch() => Kind = EKind.Punch;

	public double Angle { get; set; }
	public double Radius { get; set; }
}

public class BDie : BTool
{
	public BDie() => Kind = EKind.Die;

	public float Angle { get; set; }
	public double Radius { get; set; }
	/// <summary>Nominal V opening: the distance between the sharp shoulder edges.</summary>
	public double VWidth { get; set; }
	public double VWidthSharp => VWidth;
	/// <summary>Distance between the points where the shoulder radii meet the top face.</summary>
	public double VWidthTangent => VWidth + 2 * Radius * Math.Tan((Math.PI / 2 - Angle * Math.PI / 360) / 2);
}

/// <summary>A punch or die adapter (holder, extender) between the beam and the tool.</summary>
public class BAdapter : BTool
{
	public BAdapter() => Kind = EKind.PunchAdapter;

	/// <summary>An extender raises the tool without changing its clamping.</summary>
	public bool IsExtender { get; set; }
	public bool IsUpperAdapter => IsUpper;

	/// <summary>True when the tool's clamping end fits this adapter.</summary>
	public bool CanHold(BTool tool) =>
		tool != null && tool.IsUpper == IsUpper && (IsUpper ? tool.TopValency == BottomValency : tool.BottomValency == TopValency);
}

/// <summary>Definition of a parametric tool: its shape type and length arguments (L1, L2, ..., Flipped).</summary>
public class BParametric
{
	public enum EType { Custom, Sgl, P40, P30P80, HemChannel, Hem15, Hem40 }

	public EType Type { get; set; }
	public Dictionary<string, float> Args { get; set; } = [];
	public List<BParamPiece> Pieces { get; set; } = [];
	internal BTool mTool;

	/// <summary>
	/// Side view of the tool: a body of the tool's height, ending in a tip of its angle (punch) or cut by a V of
	/// its opening and angle (die); adapters are a plain block. Args["W"] sets the body width.
	/// </summary>
	public Pline[] Build()
	{
		var t = mTool;
		if (t == null || t.Height <= 0)
			return [];
		double h = t.Height;
		double w = Args.TryGetValue("W", out float fw) && fw > 0 ? fw : Math.Max(20, h / 4);
		var pl = new Pline { IsClosed = true };
		switch (t)
		{
			case BPunch p: {
				double tip = Math.Min(h, w / 2 / Math.Tan(Math.Max(p.Angle, 1) * Math.PI / 360));
				pl.Add(new Point2(-w / 2, 0)).Add(new Point2(w / 2, 0)).Add(new Point2(w / 2, -h + tip))
					.Add(new Point2(0, -h)).Add(new Point2(-w / 2, -h + tip));
				break;
			}
			case BDie d when d.VWidth > 0: {
				w = Math.Max(w, d.VWidth * 2);
				double depth = Math.Min(h * 0.9, d.VWidth / 2 / Math.Tan(Math.Max(d.Angle, 1) * Math.PI / 360));
				pl.Add(new Point2(-w / 2, 0)).Add(new Point2(w / 2, 0)).Add(new Point2(w / 2, h)).Add(new Point2(d.VWidth / 2, h))
					.Add(new Point2(0, h - depth)).Add(new Point2(-d.VWidth / 2, h)).Add(new Point2(-w / 2, h));
				break;
			}
			default: {
				double y = t.IsUpper ? -h : h;
				pl.Add(new Point2(-w / 2, 0)).Add(new Point2(w / 2, 0)).Add(new Point2(w / 2, y)).Add(new Point2(-w / 2, y));
				break;
			}
		}
		if (Args.TryGetValue("Flipped", out float flipped) && flipped != 0)
			pl.Xform(new Matrix2(-1, 0, 0, 1, 0, 0));
		return [pl];
	}

	/// <summary>Valencies that are shoulder (rather than head) clamping; the stand-in's valencies have none.</summary>
	public static bool IsShoulderValency(EBValency v) => false;

	/// <summary>
	/// Outline of the clamping end of a valency. Unknown and Nix are no clamping system and have none; the stand-in
	/// carries no tang drawings, so a real valency gives one empty outline.
	/// </summary>
	public static Pline[] GetValencyPline(EBValency v) => v is EBValency.Unknown or EBValency.Nix ? [] : [new Pline()];
}

/// <summary>One piece (body or wing) of a shoulder tool and its arguments.</summary>
public class BParamPiece
{
	public BParamPiece() { }
	public BParamPiece(BTool.EPiece kind) => Kind = kind;

	public BTool.EPiece Kind { get; set; }
	public Dictionary<string, float> Args { get; set; } = [];
}

/// <summary>A piece mounted on the machine (part of a BendMount): its kind and length.</summary>
public class BMPiece
{
	public BMPiece() { }
	public BMPiece(double length, BTool.EPiece kind = BTool.EPiece.Body) { Length = length; Kind = kind; }

	public BTool.EPiece Kind { get; set; }
	public double Length { get; set; }
}
