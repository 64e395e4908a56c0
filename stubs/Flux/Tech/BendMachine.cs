// Stand-in for the Flux CAD/bend-technology kernel (outside library): press-brake machine definitions and their catalogue.
namespace Flux.API;

/// <summary>
/// A press-brake machine definition, kept by the kernel in Sys.DataDir/Machine/&lt;Id&gt;/machine.curl with its
/// bend settings in settings.curl beside it. Lengths in mm, tonnage in kN (MLib picks the B41/3100/100 settings for 1000).
/// </summary>
public class BendMachine
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	/// <summary>Name of the machine's NC model.</summary>
	public string NCName { get; set; } = "";
	/// <summary>Kind of machine ("Bend" for a press brake).</summary>
	public string Type { get; set; } = "Bend";
	public string Brand { get; set; } = "";
	public bool IsValdano { get; set; }
	public double TableLength { get; set; }
	public double Tonnage { get; set; }
	public double OpenHeight { get; set; }
	/// <summary>X of the NC origin measured from the machine's centre.</summary>
	public double NCXCenter { get; set; }
	public double MinZSpacing { get; set; }
	/// <summary>The back gauges' Z (along the table) is set by hand.</summary>
	public bool BGXManual { get; set; }
	public bool BGYTogether { get; set; }
	public bool BGZTogether { get; set; }
	/// <summary>The machine can use the tool-based bend calculation (TBS).</summary>
	public bool UsingTBS { get; set; }
	public EBValency[] PunchValency { get; set; } = [];
	public EBValency[] DieValency { get; set; } = [];
	public BackGaugeDef[] Gauges { get; set; } = [];

	[KTransient]
	public MachineSettings Settings { get; set; } = new();

	/// <summary>The machine's bend calculator.</summary>
	public BendCalc BendCalc => new(this);

	/// <summary>Stroke of a back gauge: X along the table, Y depth, Z height.</summary>
	public Bound3 GetBGStroke(int nBG) => nBG < Gauges.Length ? Gauges[nBG].Stroke : default;

	/// <summary>True when the tool's clamping end fits the beam (a machine listing no valencies takes any).</summary>
	public bool CanUse(BTool tool)
	{
		if (tool == null)
			return false;
		var vals = tool.IsUpper ? PunchValency : DieValency;
		return vals.Length == 0 || vals.Contains(tool.IsUpper ? tool.TopValency : tool.BottomValency);
	}

	public void SaveSettings()
	{
		Directory.CreateDirectory(Folder(Id));
		KStore.Save(Settings, Path.Combine(Folder(Id), "settings.curl"));
	}

	static readonly Dictionary<string, BendMachine> sCache = [];

	/// <summary>
	/// The machine of the id, loaded once; null for an id not installed. A kernel with no machine installed starts
	/// with its default definition, installed under the first id asked for.
	/// </summary>
	public static BendMachine Get(string id)
	{
		lock (sCache)
		{
			if (sCache.TryGetValue(id, out var bmc))
				return bmc;
			var file = Path.Combine(Folder(id), "machine.curl");
			var root = Path.Combine(Sys.DataDir, "Machine");
			if (!Directory.Exists(root) || !Directory.GetDirectories(root).Any(a => File.Exists(Path.Combine(a, "machine.curl"))))
			{
				Directory.CreateDirectory(Folder(id));
				KStore.Save(Default(id), file);
			}
			bmc = KStore.Load<BendMachine>(file);
			if (bmc == null)
				return null;
			bmc.Id = id;
			bmc.Settings = KStore.Load<MachineSettings>(Path.Combine(Folder(id), "settings.curl")) ?? new MachineSettings();
			return sCache[id] = bmc;
		}
	}

	/// <summary>
	/// The kernel's default press brake, as the program's shipped settings describe it (Res/Core/Settings.curl: 980 kN,
	/// Y stroke 250, cylinders 2600 apart; brake.curl: gauges X1/X2, Z1/Z2, R1/R2): a 3100 mm table of 1000 kN
	/// (100 t), 400 mm open height, centre at mid-table, and two back gauges that each travel the whole table
	/// (Z, absolute), 0..600 mm deep (X) and 0..200 mm high (R), with a two-step finger: the front stop face
	/// (at Y 0, Z 0) and a step 25 mm behind and 25 mm above it, both faces 40 wide and 15 high.
	/// </summary>
	static BendMachine Default(string id)
	{
		static BackGaugeDef Gauge() => new()
		{
			Stroke = new Bound3(0, 0, 0, 3100, 600, 200),
			Surfaces = [
				new FlatBGSurfDef { Cen = new Point3(0, 0, 0), DX = 40, DZ = 15 },
				new FlatBGSurfDef { Cen = new Point3(0, 25, 25), DX = 40, DZ = 15 },
			],
		};
		return new BendMachine
		{
			Id = id, Name = id, TableLength = 3100, Tonnage = 1000, OpenHeight = 400, NCXCenter = 1550, MinZSpacing = 100,
			Gauges = [Gauge(), Gauge()],
		};
	}

	internal static void Forget(string id)
	{
		lock (sCache)
			sCache.Remove(id);
	}

	internal static void ForgetAll()
	{
		lock (sCache)
			sCache.Clear();
	}

	internal static string Folder(string id) => Path.Combine(Sys.DataDir, "Machine", id);
}

/// <summary>Bend settings of a machine: the defaults of new bend operations and the calculation method.</summary>
public class MachineSettings
{
	public BendOpSettings OpDefault { get; set; } = new();
	public EBendCalc BendCalc { get; set; }
	/// <summary>Angle a hem is pre-bent to, degrees.</summary>
	public float HemPrebendAngle { get; set; }
}

/// <summary>The machine catalogue of the kernel.</summary>
public static class Machine
{
	/// <summary>Every machine the kernel holds (a folder of Sys.DataDir/Machine with a machine.curl).</summary>
	public static IEnumerable<MCIndex> Available
	{
		get
		{
			var root = Path.Combine(Sys.DataDir, "Machine");
			if (!Directory.Exists(root))
				return [];
			return Directory.GetDirectories(root).Where(a => File.Exists(Path.Combine(a, "machine.curl"))).Select(Path.GetFileName).Select(BendMachine.Get)
				.Select(a => new MCIndex { Id = a.Id, NCName = a.NCName, Type = a.Type }).ToList();
		}
	}

	/// <summary>Drops the loaded definition of the machine so that the next use reads it again.</summary>
	public static void Reload(string id) => BendMachine.Forget(id);
}

/// <summary>An entry of the machine catalogue.</summary>
public class MCIndex
{
	public string Id { get; set; } = "";
	public string NCName { get; set; } = "";
	public string Type { get; set; } = "";
}

/// <summary>A back gauge of a machine: its stroke and the surfaces a sheet can rest on.</summary>
public class BackGaugeDef
{
	public Bound3 Stroke { get; set; }
	public BGSurfDef[] Surfaces { get; set; } = [];
}

/// <summary>A surface of a back-gauge finger.</summary>
public abstract class BGSurfDef
{
	/// <summary>Centre of the surface on the finger: Y depth, Z height.</summary>
	public Point3 Cen { get; set; }

	public override string ToString() => $"{Cen.Y:0.##}/{Cen.Z:0.##}";
}

/// <summary>A flat stop face of DZ height.</summary>
public class FlatBGSurfDef : BGSurfDef
{
	/// <summary>Width of the face along the table.</summary>
	public double DX { get; set; }
	public double DZ { get; set; }
}

/// <summary>The tip of a finger.</summary>
public class FingerBGSurfDef : BGSurfDef
{
}
