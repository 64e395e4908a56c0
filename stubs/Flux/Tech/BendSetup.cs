// Stand-in for the Flux CAD/bend-technology kernel (outside library): tool setups and the tools mounted in them.
namespace Flux.API;

/// <summary>A tool setup: the tool stacks mounted along the beams for some bend operations. Saved as a .bsetup curl.</summary>
public class BendSetup
{
	public BendSetup() { }
	public BendSetup(BendTech owner) => Owner = owner;

	[KTransient]
	public BendTech Owner { get; set; }
	public BendMount[] Mounts { get; set; } = [];

	/// <summary>Position of the setup in its tech's Setups; -1 when no operation uses it.</summary>
	public int Index => Owner == null ? -1 : Array.IndexOf(Owner.Setups, this);
	/// <summary>The operations bent with this setup.</summary>
	public IEnumerable<BendOp> OpsUsing => Owner?.Ops.Where(a => a.Setup == this) ?? [];

	public BendMount AddMount(BendMount mount)
	{
		mount.Setup = this;
		Mounts = [.. Mounts, mount];
		return mount;
	}

	/// <summary>Adds an empty mount for a tool of the kind under the operation; its tool is chosen by ReplaceTools.</summary>
	public BendMount AddMount(BTool.EKind kind, BendOp op) =>
		AddMount(new BendMount(null, new Point3(op?.XPosition ?? 0, 0, 0), [new BMPiece(op?.BendLength ?? 0)], false) { Kind = kind });

	internal void RemoveMount(BendMount mount) => Mounts = Mounts.Where(a => a != mount).ToArray();

	/// <summary>
	/// Puts newTool in place of each old mount (at the given position, else the old one, with the same pieces), takes
	/// the old and trash mounts out and lists the new mounts in newMnts.
	/// </summary>
	public void ReplaceTools(BendMount[] olds, List<BAdapter> adapters, List<BendMount> newMnts, BendMount[] trash,
		Dictionary<BendMount, Point3> positions, BTool newTool)
	{
		foreach (var old in olds)
		{
			var pt = positions.TryGetValue(old, out var p) ? p : old.MountPt;
			RemoveMount(old);
			newMnts.Add(AddMount(new BendMount(newTool, pt, old.Pieces.Select(a => new BMPiece(a.Length, a.Kind)).ToList(), old.IsFlipped)));
		}
		foreach (var t in trash)
			RemoveMount(t);
	}

	public void DeSelectAll() => Mounts.ToList().ForEach(a => a.IsSelected = false);

	public BendSetup Clone()
	{
		var res = new BendSetup(Owner);
		foreach (var m in Mounts)
			res.AddMount(new BendMount(m.Tool, m.MountPt, m.Pieces.Select(a => new BMPiece(a.Length, a.Kind)).ToList(), m.IsFlipped) { Kind = m.Kind });
		return res;
	}

	public void Save(string file) => KStore.Save(this, file);

	public static BendSetup Load(string file)
	{
		var setup = KStore.Load<BendSetup>(file);
		setup.Attach(setup.Owner);
		return setup;
	}

	internal void Attach(BendTech owner)
	{
		Owner = owner;
		foreach (var m in Mounts)
			m.Setup = this;
	}
}

/// <summary>
/// A tool mounted in a setup: MountPt is X along the table (the middle of the mount), Y across, Z the height of the
/// tool's clamping end (negative below the upper beam for stacked upper tools).
/// </summary>
public class BendMount
{
	public BendMount() { }

	public BendMount(BTool tool, Point3 mountPt, List<BMPiece> pieces, bool isFlipped)
	{
		Tool = tool;
		MountPt = mountPt;
		Pieces = pieces ?? [];
		IsFlipped = isFlipped;
		if (tool != null)
			Kind = tool.Kind;
	}

	public BTool Tool { get; set; }
	/// <summary>Kind of the tool the mount holds (kept while the tool is still to be chosen).</summary>
	public BTool.EKind Kind { get; set; }
	public Point3 MountPt { get; set; }
	public List<BMPiece> Pieces { get; set; } = [];
	public bool IsFlipped { get; set; }
	public bool IsSelected { get; set; }
	internal BendSetup Setup { get; set; }

	public bool IsUpper => Tool?.IsUpper ?? Kind is BTool.EKind.Punch or BTool.EKind.PunchAdapter or BTool.EKind.PunchHolder;
	/// <summary>Length along the table; setting it makes the mount one piece of that length.</summary>
	public double Length
	{
		get => Pieces.Sum(a => a.Length);
		set => Pieces = [new BMPiece(value, Pieces.FirstOrDefault()?.Kind ?? BTool.EPiece.Body)];
	}
	/// <summary>Horns (ears) at the ends: bit 1 left, bit 2 right.</summary>
	public int Ears { get; set; }
	public bool HasLeftEar => (Ears & 1) != 0;
	public bool HasRightEar => (Ears & 2) != 0;

	public void SetEars(bool left, bool right) => Ears = (left ? 1 : 0) | (right ? 2 : 0);

	/// <summary>Turns the tool round (front to back).</summary>
	public void DoFlip() => IsFlipped = !IsFlipped;
	public double XPosition
	{
		get => MountPt.X;
		set => MountPt = new Point3(value, MountPt.Y, MountPt.Z);
	}
	/// <summary>Left end along the table.</summary>
	public double LPosition => XPosition - Length / 2;
	public DRange XSpan => new(LPosition, LPosition + Length);

	/// <summary>The mounts of the same beam whose span meets this one (this mount included).</summary>
	public IEnumerable<BendMount> ToolStack =>
		Setup?.Mounts.Where(a => a.IsUpper == IsUpper && a.LPosition <= LPosition + Length && a.LPosition + a.Length >= LPosition) ?? [this];

	/// <summary>True when the mount uses more pieces of a length than the tool's inventory holds.</summary>
	public bool HasExcess
	{
		get
		{
			if (Tool?.Owner == null)
				return false;
			var held = Tool.Owner.Inventory.GetInventory(Tool).GroupBy(a => a.Length).ToDictionary(a => a.Key, a => a.Count());
			return Pieces.GroupBy(a => a.Length).Any(g => !held.TryGetValue(g.Key, out int n) || n < g.Count());
		}
	}

	/// <summary>
	/// Puts an adapter under this mount: the new mount takes this mount's place and this mount moves by the adapter's
	/// height. With no adapter given the new mount is empty, its tool to be chosen by ReplaceTools.
	/// </summary>
	public BendMount AddAdapter(BAdapter adapter)
	{
		var kind = IsUpper ? BTool.EKind.PunchAdapter : BTool.EKind.DieAdapter;
		var mnt = new BendMount(adapter, MountPt, Pieces.Select(a => new BMPiece(a.Length, a.Kind)).ToList(), false) { Kind = kind };
		if (adapter != null)
			MountPt = new Point3(MountPt.X, MountPt.Y, MountPt.Z + (IsUpper ? -adapter.Height : adapter.Height));
		return Setup != null ? Setup.AddMount(mnt) : mnt;
	}

	/// <summary>Takes the mount out of its setup.</summary>
	public void Remove() => Setup?.RemoveMount(this);
}
