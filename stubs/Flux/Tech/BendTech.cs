// Stand-in for the Flux CAD/bend-technology kernel (outside library): bend technology of a part (operations, settings, sequence, simulation).
using System.ComponentModel;

namespace Flux.API;

/// <summary>
/// The bend technology of a part on a machine: its bend operations in sequence order, their tool setups, the
/// view and simulation state. The stand-in keeps the data and does plain tooling from the inventory; it has no
/// collision checks or renderer.
/// </summary>
public class BendTech : INotifyPropertyChanged
{
	[Flags]
	public enum EView { Wall = 1, Web = 2, Flange = 4, Corner = 8, Bends = 16, HighlightF = 32, HighlightT = 64, Tls3x00b = 128 }
	public enum ESimTransport { Stop, OneCycle, Forward }

	public class TechSettings
	{
		/// <summary>When true, tooling ignores the inventory's piece counts.</summary>
		public bool InfiniteBInventory { get; set; } = true;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	BendMachine mMachine;
	[KTransient]
	public BendMachine Machine
	{
		get => mMachine ??= MachineId == null ? null : BendMachine.Get(MachineId);
		set { mMachine = value; MachineId = value?.Id; }
	}
	/// <summary>Id of the machine the technology is made for.</summary>
	public string MachineId { get; set; }
	public bool CanEdit { get; set; }
	/// <summary>The operations, ordered by SeqNo.</summary>
	public List<BendOp> Ops { get; set; } = [];
	public TechSettings Settings { get; set; } = new();
	[KTransient]
	public BToolList Inventory { get; set; } = new();
	public bool IsSequenceLocked { get; set; }
	public bool NoGAPAdjust { get; set; }
	public bool Active { get; set; }
	/// <summary>Changed since the program was last saved.</summary>
	public bool Dirty { get; set; }
	/// <summary>The operations' settings changed since they were last handed on.</summary>
	public bool CodeDirty { get; set; }
	public string ManualSeqStage { get; set; }
	public EView ViewMask { get; set; } = EView.Wall | EView.Flange;

	public int BendCount => Ops.Count;
	public int ErrorCount => Ops.Sum(a => a.ErrorCount);
	public int WarningCount => Ops.Sum(a => a.WarningCount);

	int mCurrentBend;
	public int CurrentBend
	{
		get => mCurrentBend;
		set { if (mCurrentBend != value) { mCurrentBend = value; Raise(nameof(CurrentBend)); } }
	}

	/// <summary>Simulation frame: bend number, stage (0..9), fraction of the stage.</summary>
	public Tuple<int, int, double> SimFrame { get; set; } = Tuple.Create(0, 0, 0.0);

	/// <summary>The distinct setups used by the operations, in order of first use.</summary>
	public BendSetup[] Setups => Ops.Select(a => a.Setup).Where(a => a != null).Distinct().ToArray();

	/// <summary>Runs of consecutive processable operations sharing a setup: one NC program each.</summary>
	List<List<BendOp>> NCGroups
	{
		get
		{
			var res = new List<List<BendOp>>();
			foreach (var op in Ops.Where(a => a.CanProcess))
				if (res.Count > 0 && res[^1][0].SetupNo == op.SetupNo)
					res[^1].Add(op);
				else
					res.Add([op]);
			return res;
		}
	}

	public int NCCount => NCGroups.Count;

	int mNCIndex = -1;
	/// <summary>Selects the NC program (setup run) the tech works on; -1 selects all operations.</summary>
	public void SetNCIndex(int index, bool refresh = true) => mNCIndex = index;

	/// <summary>The setup of the selected NC program (the first setup when all are selected).</summary>
	public BendSetup Setup
	{
		get
		{
			var groups = NCGroups;
			return mNCIndex >= 0 && mNCIndex < groups.Count ? groups[mNCIndex][0].Setup : Setups.FirstOrDefault();
		}
	}

	/// <summary>Surfaces of each back gauge of the machine.</summary>
	public BGSurfDef[][] BGSurfaces => Machine?.Gauges.Select(a => a.Surfaces).ToArray() ?? [];
	public BGSurfDef[] GetBGSurfaces(int nBG) => nBG < BGSurfaces.Length ? BGSurfaces[nBG] : [];

	/// <summary>
	/// Tools the operations: with BendToolingUseSetups the given setup is used, else one new setup gets the suggested
	/// (or else the first) punch, die and holders of the inventory, as long as the longest bend.
	/// </summary>
	public void DoBendTooling(EDoFlags flags, BendSetup[] setups)
	{
		BendSetup setup;
		if (flags.HasFlag(EDoFlags.BendToolingUseSetups) && setups?.Length > 0)
			setup = setups[0];
		else
		{
			setup = new BendSetup(this);
			var tools = Inventory.Tools.ToList();
			BTool Pick(BTool.EKind kind, Func<BendOp, string> hint) =>
				tools.Where(a => a.Kind == kind).FirstOrDefault(a => Ops.Any(o => hint(o) == a.Name))
				?? tools.FirstOrDefault(a => a.Kind == kind);
			double len = Ops.Count == 0 ? 100 : Ops.Max(a => a.BendLength);
			double zUp = 0, zDown = 0;
			foreach (var (kind, hint) in new (BTool.EKind, Func<BendOp, string>)[] {
				(BTool.EKind.PunchHolder, o => o.PunchHolderHint), (BTool.EKind.DieHolder, o => o.DieHolderHint),
				(BTool.EKind.Punch, o => o.SuggestedPunch), (BTool.EKind.Die, o => o.SuggestedDie) })
			{
				var tool = Pick(kind, hint);
				if (tool == null)
					continue;
				double z = tool.IsUpper ? zUp : zDown;
				setup.AddMount(new BendMount(tool, new Point3(0, 0, z), [new BMPiece(len)], false));
				if (tool.IsUpper) zUp -= tool.Height; else zDown += tool.Height;
			}
		}
		setup.Owner = this;
		foreach (var op in Ops)
			op.Setup = setup;
		CodeDirty = true;
		Raise("BendSequence");
	}

	/// <summary>Moves the simulation: Stop leaves the frame, OneCycle goes to the next bend, Forward to the end.</summary>
	public void SimTransport(ESimTransport t, int speed, Action done = null)
	{
		if (t == ESimTransport.OneCycle && BendCount > 0)
			SimFrame = Tuple.Create((SimFrame.Item1 + 1) % BendCount, 0, 0.0);
		else if (t == ESimTransport.Forward && BendCount > 0)
			SimFrame = Tuple.Create(BendCount - 1, 9, 1.0);
		done?.Invoke();
	}

	internal void Attach(Part part)
	{
		foreach (var op in Ops)
		{
			op.Owner = this;
			op.Setup?.Attach(this);
		}
	}

	void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One bend operation of a BendTech. Angles in degrees, lengths in mm.</summary>
public class BendOp : BSimStage
{
	/// <summary>Position and chosen surface of one back gauge for this bend.</summary>
	public class Gauge
	{
		public Point3 Position { get; set; }
		/// <summary>How far the gauge draws back (X, Y, Z) when the bend starts.</summary>
		public Vector3 Retraction { get; set; }
		/// <summary>Index of the gauge surface the sheet rests against.</summary>
		public int Surface { get; set; }
	}

	[KTransient]
	public BendTech Owner { get; set; }
	public BendTech Tech => Owner;
	public int SeqNo { get; set; }
	public EBendKind Kind { get; set; }
	public new EBendOpState State { get; set; }
	public BendOpSettings Settings { get; set; } = new();
	public Dictionary<string, object> MiscData { get; set; } = [];
	public Gauge[] BGData { get; set; } = [new(), new()];
	public int[] BendLineUIDs { get; set; } = [];

	/// <summary>Interior angle of the bend.</summary>
	public double IntAngle { get; set; }
	public double Radius { get; set; }
	public double ActualRadius { get; set; }
	public double KFactor { get; set; }
	public double BendLength { get; set; }
	/// <summary>Middle of the bend along the table.</summary>
	public double XPosition { get; set; }
	public double FlatWidth { get; set; }
	public Bound3 FlatBound { get; set; }
	public double BendingForce { get; set; }
	public double Springback { get; set; }
	public double BendPoint { get; set; }
	public double OpenStroke { get; set; }
	public double BoxHeight { get; set; }
	public float BendSpeed { get; set; }
	public EHandlingFlip PartFlip { get; set; }
	public Flux.API.EBGTransition BGTransition { get; set; } = EBGTransition.TDC;

	public bool IsMountain { get; set; }
	public bool IsFlipped { get; set; }
	public bool IsSkipped { get; set; }
	public bool IsSelected { get; set; }
	public bool IsBumping { get; set; }
	public int BumpStepCount { get; set; } = 1;
	public bool LBAEnabled { get; set; } = true;
	public bool RBAEnabled { get; set; } = true;
	public bool IsPrebend { get; set; }
	public bool IsHemPrebend { get; set; }
	public bool Prebending { get; set; }
	public double PrebendAngle { get; set; }
	public int GroupId { get; set; }
	public int ErrorCount { get; set; }
	public int WarningCount { get; set; }

	/// <summary>Tool names the tooling should prefer for this bend.</summary>
	public string SuggestedPunch { get; set; }
	public string SuggestedDie { get; set; }
	public string PunchHolderHint { get; set; }
	public string DieHolderHint { get; set; }

	public bool CanProcess => !IsSkipped;
	public bool IsGroupBend => GroupId != 0;
	/// <summary>A large radius is bent in bump steps.</summary>
	public bool IsLargeR => IsBumping;
	public bool CanModifyPrebend => !IsSkipped && !IsBumping;

	BendSetup mSetup;
	public BendSetup Setup
	{
		get => mSetup;
		set { mSetup = value; if (value != null && Owner != null) value.Owner = Owner; }
	}
	public int SetupNo => mSetup == null || Owner == null ? -1 : Array.IndexOf(Owner.Setups, mSetup);

	/// <summary>The setup's mounts that lie under this bend.</summary>
	public IEnumerable<BendMount> Mounts
	{
		get
		{
			double lo = XPosition - BendLength / 2, hi = XPosition + BendLength / 2;
			return Setup?.Mounts.Where(m => m.LPosition <= hi && m.LPosition + m.Length >= lo) ?? [];
		}
	}

	/// <summary>Height of the upper tool stack (holder plus punch).</summary>
	public double PunchHeight => Mounts.Where(a => a.IsUpper && a.Tool != null).Select(a => -a.MountPt.Z + a.Tool.Height).DefaultIfEmpty(0).Max();
	/// <summary>Height of the lower tool stack (holder plus die).</summary>
	public double DieHeight => Mounts.Where(a => !a.IsUpper && a.Tool != null).Select(a => a.MountPt.Z + a.Tool.Height).DefaultIfEmpty(0).Max();

	/// <summary>Indices of the surfaces of a back gauge the sheet can rest on.</summary>
	public int[] GetPossibleBGSurfaces(int nBG) => Enumerable.Range(0, Owner?.GetBGSurfaces(nBG).Length ?? 0).ToArray();

	/// <summary>Places the back gauges from the part's flanges; the stand-in has no flange geometry and places none.</summary>
	public bool AutoPlaceBG(int mode = 0) => false;

	/// <summary>Two bends in opposite directions form a Z bend.</summary>
	public bool MakesZBendWith(BendOp other) => other != null && other.IsMountain != IsMountain;

	/// <summary>Takes the bend out of its group.</summary>
	public void Ungroup()
	{
		if (GroupId != 0 && Owner != null)
			Owner.Ops.Where(a => a.GroupId == GroupId).ToList().ForEach(a => a.GroupId = 0);
		GroupId = 0;
	}

	/// <summary>Picture of the tools of this bend seen from the side.</summary>
	public Figure GetImage(int cx, int cy, double lie, Color32 bgrd, int xRot, int zRot, BendTech.EView mask) =>
		Figure.Render(Mounts.Where(a => a.Tool != null)
			.SelectMany(m => m.Tool.Shape.Select(s => s.Clone().Xform(new Matrix2(1, 0, 0, 1, m.MountPt.Y, m.MountPt.Z)))), cx, cy, bgrd);
}

/// <summary>Ram and back-gauge settings of a bend operation (and a machine's defaults). Speeds mm/s, times s.</summary>
public class BendOpSettings
{
	public Flux.API.EBGTransition BGTransition { get; set; } = EBGTransition.Delayed;
	public float BGTransitionDelay { get; set; }
	public bool BGParallelRetract { get; set; }
	public EBendSafety BendSafetyMethod { get; set; } = EBendSafety.Default;
	public EFootSwitch FootSwitch { get; set; } = EFootSwitch.Station1;
	public float RamZSafety { get; set; }
	public float RamZOpen { get; set; }
	public float RamZDecompress { get; set; }
	public bool RamAutoDecompress { get; set; } = true;
	public float RamPinchCorrect { get; set; }
	public float RamPinchDelay { get; set; }
	public float RamBendDelay { get; set; }
	public float RamVClosing { get; set; }
	public float RamVPinch { get; set; }
	public float RamVBend { get; set; }
	public float RamVDecompress { get; set; }
	public float RamVOpen { get; set; }

	public BendOpSettings Clone() => (BendOpSettings)MemberwiseClone();
}

/// <summary>Several bend operations handled together.</summary>
public class BendOpsGlob
{
	static int sLastGroup;
	readonly BendOp[] mOps;

	public BendOpsGlob(BendOp[] ops) => mOps = ops;

	/// <summary>Makes the operations one group bent in the same stroke (a Z bend when isZBend).</summary>
	public void GroupBends(bool isZBend)
	{
		int id = Interlocked.Increment(ref sLastGroup);
		foreach (var op in mOps)
			op.GroupId = id;
	}
}

/// <summary>One bend operation handled on its own.</summary>
public class BendOpGlob
{
	readonly BendOp mOp;

	public BendOpGlob(BendOp op) => mOp = op;

	/// <summary>Gives the operation the setup of the given index of its tech.</summary>
	public void AssignSetup(int setupNo)
	{
		var setups = mOp.Owner?.Setups ?? [];
		if (setupNo >= 0 && setupNo < setups.Length)
			mOp.Setup = setups[setupNo];
	}
}

/// <summary>A stage of the bend simulation: the feasibility status of the bend.</summary>
public class BSimStage
{
	public EBStatus State { get; set; }
}
