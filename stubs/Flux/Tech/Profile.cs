// Stand-in for the Flux CAD/bend-technology kernel (outside library): 2D bend profiles (a chain of flanges and bends).
namespace Flux.API;

/// <summary>
/// A bend profile: flanges (segments) joined by bends, laid out from Origin along +X. Each segment's Length is its
/// straight part on the sheet's mid-line; its Angle (degrees, positive turns left) and Radius (inner) describe the bend
/// to the next segment. Saved as a curl file.
/// </summary>
public class Profile
{
	public Profile() { }

	public Profile(string matlName, double thickness)
	{
		MatlName = matlName;
		Thickness = thickness;
	}

	public string MatlName { get; set; } = "";
	public double Thickness { get; set; }
	public double KFactor { get; set; } = 0.5;
	/// <summary>Default inner radius of the bends.</summary>
	public double Radius { get; set; }
	public double ExtrudeLength { get; set; }
	public Dictionary<string, string> MiscData { get; set; } = [];
	/// <summary>Index of the segment that stays in place.</summary>
	public int Base { get; set; }
	public Point2 Origin { get; set; }
	public List<PrSeg> Segments { get; set; } = [];

	public int Count => Segments.Count;
	public PrSeg this[int i] => Segments[i];

	/// <summary>Length of the flat blank: the straight parts and the developed lengths of the bends.</summary>
	public double UnfoldLength => Segments.Sum(a => a.Length) + Segments.Take(Math.Max(Count - 1, 0)).Sum(a => a.BendDevelopedLength);

	/// <summary>The mid-line of the profile.</summary>
	public Pline Pline
	{
		get
		{
			ComputeSegEnds();
			var pl = new Pline();
			foreach (var s in Segments)
			{
				pl.Add(s.Ain);
				if (s.Next == null)
					pl.Add(s.Bin);
				else if (!s.Bin.EQ(s.Next.Ain))
					pl.Add(new Segment(s.Bin, s.Next.Ain, s.Cen, s.Angle * Math.PI / 180));
			}
			return pl;
		}
	}

	public void AddSeg(PrSeg seg)
	{
		seg.Owner = this;
		Segments.Add(seg);
		ComputeSegEnds();
	}

	public void RemoveSegAt(int i)
	{
		Segments.RemoveAt(i);
		if (Base >= Count)
			Base = Math.Max(Count - 1, 0);
		ComputeSegEnds();
	}

	/// <summary>Lays the segments out from Origin: their straight ends (Ain, Bin) and bend centres (Cen). Reading those does it too.</summary>
	public void ComputeSegEnds()
	{
		var pos = Origin;
		double dir = 0;
		foreach (var s in Segments)
		{
			s.Owner = this;
			s.mAin = pos;
			s.mSlope = dir;
			var bin = s.mBin = new Point2(pos.X + s.Length * Math.Cos(dir), pos.Y + s.Length * Math.Sin(dir));
			double th = s.Angle * Math.PI / 180, r = s.Radius + Thickness / 2;
			if (th == 0 || s == Segments[^1])
			{
				s.mCen = bin;
				pos = bin;
				continue;
			}
			double side = Math.Sign(th);
			var cen = s.mCen = new Point2(bin.X - side * r * Math.Sin(dir), bin.Y + side * r * Math.Cos(dir));
			double a0 = Math.Atan2(bin.Y - cen.Y, bin.X - cen.X) + th;
			pos = new Point2(cen.X + r * Math.Cos(a0), cen.Y + r * Math.Sin(a0));
			dir += th;
		}
	}

	public Profile Clone()
	{
		var p = (Profile)MemberwiseClone();
		p.MiscData = new(MiscData);
		p.Segments = [];
		foreach (var s in Segments)
			p.AddSeg(s.Clone());
		return p;
	}

	/// <summary>Same material, thickness, K-factor, length and the same segments.</summary>
	public bool SimilarTo(Profile other) =>
		other != null && other.Count == Count && other.MatlName == MatlName && other.Thickness == Thickness && other.KFactor == KFactor
		&& other.ExtrudeLength == ExtrudeLength
		&& Segments.Zip(other.Segments).All(a => a.First.Length == a.Second.Length && a.First.Angle == a.Second.Angle
			&& a.First.Radius == a.Second.Radius && a.First.BumpSteps == a.Second.BumpSteps && a.First.DimStyle == a.Second.DimStyle);

	/// <summary>The flat blank of the profile extruded by ExtrudeLength, with a bend line at every bend.</summary>
	public Part MakeExtrudeDwg()
	{
		var dwg = new Drawing2();
		double w = ExtrudeLength, x = 0;
		dwg.AddPline(Pline.MakeRectangle(new Bound2(0, 0, UnfoldLength, w)), "0", new Color32(255, 255, 255));
		for (int i = 0; i < Count - 1; i++)
		{
			var s = Segments[i];
			x += s.Length + s.BendDevelopedLength / 2;
			var bl = dwg.ToBendLine(dwg.AddPline(Pline.MakeLine(new Point2(x, 0), new Point2(x, w)), "BEND", new Color32(255, 255, 0)), s.Angle * Math.PI / 180);
			if (bl != null)
				(bl.Radius, bl.KFactor, bl.BumpCount) = (s.Radius, KFactor, (short)s.BumpSteps);
			x += s.BendDevelopedLength / 2;
		}
		var prt = new Part { Dwg = dwg };
		prt.Info.MatlName = MatlName;
		prt.Info.Thickness = Thickness;
		prt.Info.FlatSize = new Size2(UnfoldLength, w);
		return prt;
	}

	public void Save(string file) => KStore.Save(this, file);

	public static Profile Load(string file)
	{
		var p = KStore.Load<Profile>(file) ?? throw new APIException(EResult.Aborted, $"Cannot read the profile {file}");
		p.ComputeSegEnds();
		return p;
	}
}

/// <summary>A segment (flange) of a profile and the bend that follows it.</summary>
public class PrSeg
{
	public PrSeg() { }

	public PrSeg(Profile owner, double length, double angle) : this(owner, length, angle, owner?.Radius ?? 0, 0, 1, 0) { }

	public PrSeg(Profile owner, double length, double angle, double radius, int dimStyle, int bumpSteps, double chordalDeviation)
	{
		Owner = owner;
		Length = length;
		Angle = angle;
		Radius = radius;
		DimStyle = dimStyle;
		BumpSteps = Math.Max(bumpSteps, 1);
	}

	[KTransient]
	public Profile Owner { get; set; }
	/// <summary>Straight length on the mid-line.</summary>
	public double Length { get; set; }
	/// <summary>Bend to the next segment, degrees; positive turns left.</summary>
	public double Angle { get; set; }
	/// <summary>Inner radius of the bend.</summary>
	public double Radius { get; set; }
	/// <summary>Bits: 1 the length is shown to the sharp at the start, 2 at the end.</summary>
	public int DimStyle { get; set; }
	public int BumpSteps { get; set; } = 1;
	public int UID { get; set; } = -1;
	/// <summary>Largest die opening for the bend.</summary>
	public double MaxDieVWidth => 2 * Math.Min(Length, Next?.Length ?? Length);
	public double FlatDevelopedLength { get; set; }

	internal Point2 mAin, mBin, mCen;
	internal double mSlope;
	/// <summary>Start and end of the straight part on the mid-line, and the centre of the bend after it (laid out on reading).</summary>
	public Point2 Ain { get { Owner?.ComputeSegEnds(); return mAin; } }
	public Point2 Bin { get { Owner?.ComputeSegEnds(); return mBin; } }
	public Point2 Cen { get { Owner?.ComputeSegEnds(); return mCen; } }
	double SlopeR { get { Owner?.ComputeSegEnds(); return mSlope; } }

	int Index => Owner?.Segments.IndexOf(this) ?? -1;
	public PrSeg Next => Owner != null && Index >= 0 && Index + 1 < Owner.Count ? Owner[Index + 1] : null;
	public PrSeg Prev => Owner != null && Index > 0 ? Owner[Index - 1] : null;

	/// <summary>Direction of the segment, degrees.</summary>
	public double Slope => SlopeR * 180 / Math.PI;
	/// <summary>Interior angle of the bend, with the bend's sign.</summary>
	public double IntAngle => Math.Sign(Angle) * (180 - Math.Abs(Angle));
	public double FlatLength => Length;
	double T => Owner?.Thickness ?? 0;
	/// <summary>Length of the bend on the neutral fibre.</summary>
	public double BendDevelopedLength => Math.Abs(Angle) * Math.PI / 180 * (Radius + (Owner?.KFactor ?? 0.5) * T);
	/// <summary>Distance from the bend's tangent point to the sharp (the mid-lines' intersection).</summary>
	public double PullbackB => (Radius + T / 2) * Math.Tan(Math.Abs(Angle) * Math.PI / 360);
	/// <summary>The sharp of the bend: where the mid-lines of this segment and the next meet.</summary>
	public Point2 ICP => new(Bin.X + PullbackB * Math.Cos(SlopeR), Bin.Y + PullbackB * Math.Sin(SlopeR));
	/// <summary>Start and end of the segment on the inside of the bends.</summary>
	public Point2 A => Prev == null ? Ain : Toward(Prev.Cen, Ain, Prev.Radius, Prev.Radius + T / 2);
	public Point2 B => Next == null ? Bin : Toward(Cen, Bin, Radius, Radius + T / 2);
	public bool Hem => Math.Abs(Angle) >= 179.9;
	/// <summary>Gap inside a hem.</summary>
	public double HemGap => 2 * Radius;
	public bool NonStdAngle => Math.Abs(Math.Abs(Angle) - 90) > 1e-6;
	public bool NonStdRadius => Owner != null && Math.Abs(Radius - Owner.Radius) > 1e-6;
	/// <summary>Largest inner radius the legs of the bend leave room for.</summary>
	public double MaxRadius
	{
		get
		{
			double t = Math.Tan(Math.Abs(Angle) * Math.PI / 360);
			double leg = Math.Min(Length, Next?.Length ?? Length);
			return t < 1e-9 ? leg : Math.Max(leg / t - T, 0);
		}
	}
	/// <summary>Correction from Length to the length shown by the dimension style (to the sharps).</summary>
	public double DimStyleCorrection =>
		((DimStyle & 1) != 0 && Prev != null ? Prev.PullbackB : 0) + ((DimStyle & 2) != 0 && Next != null ? PullbackB : 0);

	/// <summary>Largest deviation of the bump steps' chords from the bend arc.</summary>
	public double ChordalDeviation
	{
		get => BumpSteps <= 1 ? 0 : Radius * (1 - Math.Cos(Math.Abs(Angle) * Math.PI / 180 / (2 * BumpSteps)));
		set
		{
			if (value <= 0 || Radius <= 0 || value >= Radius)
				return;
			BumpSteps = Math.Max(1, (int)Math.Ceiling(Math.Abs(Angle) * Math.PI / 180 / (2 * Math.Acos(1 - value / Radius))));
		}
	}

	/// <summary>
	/// The point the length is measured from at the start or the end: the sharp of the bend there when the dimension
	/// style says so (aux then holds the extension line to it), else the end of the straight part.
	/// </summary>
	public Point2 GetDimPoint(bool start, List<Point2> aux)
	{
		aux.Clear();
		var (end, toSharp) = start ? (Ain, (DimStyle & 1) != 0 && Prev != null) : (Bin, (DimStyle & 2) != 0 && Next != null);
		if (!toSharp)
			return end;
		var sharp = start ? Prev.ICP : ICP;
		aux.Add(end);
		aux.Add(sharp);
		return sharp;
	}

	/// <summary>Switches the dimension style of the start or the end.</summary>
	public void BumpDimStyle(bool start) => DimStyle ^= start ? 1 : 2;

	public PrSeg Clone()
	{
		var s = (PrSeg)MemberwiseClone();
		s.Owner = null;
		return s;
	}

	/// <summary>Most bump steps for a bend: one per 5 degrees.</summary>
	public static int GetBumpStep(double angle, double radius) => (int)Math.Ceiling(Math.Abs(angle) / 5);

	static Point2 Toward(Point2 cen, Point2 p, double r, double rp) =>
		rp <= 0 ? p : new Point2(cen.X + (p.X - cen.X) * r / rp, cen.Y + (p.Y - cen.Y) * r / rp);
}

public static class ProfileExtensions
{
	/// <summary>
	/// The profile of a polyline of lines (with arcs between them as bend radii), or null when it is no such chain.
	/// Lengths are the straight lines, angles the turns between them.
	/// </summary>
	public static Profile ToProfile(this Pline pl)
	{
		if (pl == null || pl.IsClosed || pl.Count == 0)
			return null;
		var segs = pl.Segs.ToList();
		var prof = new Profile();
		for (int i = 0; i < segs.Count; i++)
		{
			var s = segs[i];
			if (s.IsCurved)
				return null;
			double angle = 0, radius = 0;
			if (i + 1 < segs.Count)
			{
				var n = segs[i + 1];
				if (n.IsCurved)
				{
					if (i + 2 >= segs.Count || segs[i + 2].IsCurved)
						return null;
					angle = n.Sweep * 180 / Math.PI;
					radius = n.Radius;
					segs.RemoveAt(i + 1);
				}
				else
				{
					angle = (Math.Atan2(n.B.Y - n.A.Y, n.B.X - n.A.X) - Math.Atan2(s.B.Y - s.A.Y, s.B.X - s.A.X)) * 180 / Math.PI;
					angle = Math.IEEERemainder(angle, 360);
				}
			}
			prof.AddSeg(new PrSeg(prof, s.Length, angle, radius, 0, 1, 0));
		}
		prof.Origin = pl.P1;
		prof.ComputeSegEnds();
		return prof;
	}
}
