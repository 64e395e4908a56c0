// Stand-in for the Flux CAD/bend-technology kernel (outside library): the kernel's sheet materials.
namespace Flux.API;

/// <summary>
/// A sheet material of the kernel's table (Sys.DataDir/System/material.curl; with no such file the kernel's standard
/// materials). Tensile strength is stored ×10 in kg/mm² (450 for 45 kg/mm², as the program's material editor and force
/// formula read it), the E-modulus in N/mm². A material name the table lacks gets a record of its own, with its values
/// still to be set in the material editor.
/// </summary>
public class Material
{
	/// <summary>K-factor for a ratio of inner radius to thickness.</summary>
	public class BKFactor
	{
		public float RTRatio { get; set; }
		public float KFactor { get; set; }
	}

	public string Name { get; set; } = "";
	public string[] AltNames { get; set; } = [];
	public float Tensile { get; set; }
	/// <summary>Ratio of the angle after springback to the angle under load (1: none).</summary>
	public float SpringbackFactor { get; set; }
	public float EModulus { get; set; }
	/// <summary>K-factors by R/T ratio, ascending: three rows, as the material editor edits them (a row with no K-factor is unset).</summary>
	public BKFactor[] BendKFactor { get; set; } = [new(), new(), new()];

	/// <summary>
	/// K-factor for the bend: interpolated in BendKFactor by R/T, or when no row is set the DIN 6935 value
	/// (0.65 + 0.5·lg(R/T)) / 2, at most 0.5.
	/// </summary>
	public double GetKFactor(double thickness, double radius)
	{
		double rt = thickness > 0 ? radius / thickness : 0;
		var tbl = BendKFactor.Where(a => a != null && a.KFactor > 0).OrderBy(a => a.RTRatio).ToArray();
		if (tbl.Length == 0)
			return rt <= 0 ? 0.325 : Math.Clamp((0.65 + 0.5 * Math.Log10(rt)) / 2, 0, 0.5);
		if (rt <= tbl[0].RTRatio)
			return tbl[0].KFactor;
		for (int i = 1; i < tbl.Length; i++)
			if (rt <= tbl[i].RTRatio)
				return tbl[i - 1].KFactor + (tbl[i].KFactor - tbl[i - 1].KFactor) * (rt - tbl[i - 1].RTRatio) / (tbl[i].RTRatio - tbl[i - 1].RTRatio);
		return tbl[^1].KFactor;
	}

	/// <summary>Every material of the kernel's table.</summary>
	public static List<Material> All => Materials.All;

	/// <summary>The material of that name or alternative name (a new record when the table has none).</summary>
	public static Material Find(string name)
	{
		var m = All.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
			|| a.AltNames.Any(b => b.Equals(name, StringComparison.OrdinalIgnoreCase)));
		if (m == null && !string.IsNullOrEmpty(name))
			Add(m = new Material { Name = name, AltNames = [name] });
		return m;
	}

	/// <summary>A new material with a name not yet in the table.</summary>
	public static Material New()
	{
		int n = 1;
		while (All.Any(a => a.Name == $"Material {n}"))
			n++;
		return new Material { Name = $"Material {n}", AltNames = [$"Material {n}"] };
	}

	public static void Add(Material m)
	{
		if (m != null && !All.Contains(m))
			All.Add(m);
	}

	public static void Remove(Material m) => All.Remove(m);
}

/// <summary>The kernel's material table file.</summary>
public static class Materials
{
	static List<Material> sAll;

	internal static List<Material> All => sAll ??= KStore.Load<List<Material>>(FileName) ?? Standard();

	/// <summary>
	/// The kernel's standard materials, plain handbook values: mild steel (S235, Rm 45 kg/mm² ≈ 440 N/mm²), stainless
	/// (1.4301, 60 kg/mm² ≈ 590 N/mm², also called SS) and aluminium (AlMg3, 25 kg/mm² ≈ 245 N/mm²); the springback
	/// factor is DIN 6935's for a bend radius about the thickness. K-factors come from DIN 6935 (no table).
	/// </summary>
	static List<Material> Standard() => [
		new Material { Name = "Steel", AltNames = ["Steel"], Tensile = 450, EModulus = 206000, SpringbackFactor = 0.99f },
		new Material { Name = "Stainless", AltNames = ["Stainless", "SS"], Tensile = 600, EModulus = 193000, SpringbackFactor = 0.96f },
		new Material { Name = "Aluminium", AltNames = ["Aluminium"], Tensile = 250, EModulus = 70000, SpringbackFactor = 0.98f },
	];

	static string FileName => Path.Combine(Sys.DataDir, "System", "material.curl");

	/// <summary>Writes the table.</summary>
	public static void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(FileName));
		KStore.Save(All, FileName);
	}

	/// <summary>Drops the loaded table; the next use reads the file again.</summary>
	public static void Flush() => sAll = null;
}
