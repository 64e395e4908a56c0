// Stand-in for the Flux CAD/bend-technology kernel (outside library): tool libraries (catalogues), inventories and tool import.
using System.Globalization;

namespace Flux.API;

/// <summary>
/// A tool catalogue, kept in Sys.DataDir/BendTools/&lt;Id&gt;: tools.curl (the tools), inventory.curl (the pieces the
/// shop holds) and marker.bin while the catalogue is installed. Catalogue 0 holds the shop's own (custom) tools.
/// </summary>
public class BToolLibrary
{
	const string ToolsFile = "tools.curl", InventoryFile = "inventory.curl", Marker = "marker.bin";

	public int Id { get; set; }
	public string Name { get; set; } = "";
	public int Version { get; set; } = 1;
	public List<BTool> Tools { get; set; } = [];

	BToolList mInventory;
	/// <summary>The shop's pieces of this catalogue's tools; assigning it writes it.</summary>
	[KTransient]
	public BToolList Inventory
	{
		get
		{
			if (mInventory == null)
			{
				mInventory = KStore.Load<BToolList>(Path.Combine(Folder(Id), InventoryFile)) ?? new BToolList();
				mInventory.Relink(Tools);
			}
			return mInventory;
		}
		set
		{
			mInventory = value ?? new BToolList();
			Directory.CreateDirectory(Folder(Id));
			KStore.Save(mInventory, Path.Combine(Folder(Id), InventoryFile));
		}
	}

	/// <summary>The catalogue of the id; null when it has no tools file, unless create (catalogue 0 always exists).</summary>
	public static BToolLibrary Get(int id, bool create)
	{
		var lib = KStore.Load<BToolLibrary>(Path.Combine(Folder(id), ToolsFile));
		if (lib == null && (create || id == 0))
			lib = new BToolLibrary { Id = id, Name = id == 0 ? "Custom" : $"Catalogue {id}" };
		if (lib == null)
			return null;
		lib.Id = id;
		lib.Tools.ForEach(a => a.mOwner = lib);
		return lib;
	}

	/// <summary>Marks the catalogue installed (creating an empty one when its tools file is missing).</summary>
	public static void Install(int id)
	{
		Directory.CreateDirectory(Folder(id));
		File.WriteAllBytes(Path.Combine(Folder(id), Marker), []);
		if (!File.Exists(Path.Combine(Folder(id), ToolsFile)))
			Get(id, true).SaveTools();
	}

	/// <summary>Marks the catalogue not installed; removeInventory also drops the shop's pieces of it.</summary>
	public static void Uninstall(int id, bool removeInventory)
	{
		File.Delete(Path.Combine(Folder(id), Marker));
		if (removeInventory)
			File.Delete(Path.Combine(Folder(id), InventoryFile));
	}

	/// <summary>Deletes a tool of the custom catalogue; tools of other catalogues cannot be deleted.</summary>
	public bool DeleteTool(BTool tool)
	{
		if (Id != 0 || tool == null || Tools.RemoveAll(a => a.Guid == tool.Guid) == 0)
			return false;
		SaveTools();
		return true;
	}

	internal void SaveTools()
	{
		Directory.CreateDirectory(Folder(Id));
		KStore.Save(this, Path.Combine(Folder(Id), ToolsFile));
	}

	internal static string Folder(int id) => Path.Combine(Sys.DataDir, "BendTools", id.ToString(CultureInfo.InvariantCulture));

	internal static bool IsInstalled(int id) => id == 0 || File.Exists(Path.Combine(Folder(id), Marker));

	internal static IEnumerable<int> Ids
	{
		get
		{
			var root = Path.Combine(Sys.DataDir, "BendTools");
			var ids = Directory.Exists(root)
				? Directory.GetDirectories(root).Where(a => File.Exists(Path.Combine(a, ToolsFile)))
					.Select(a => int.TryParse(Path.GetFileName(a), out int n) ? n : -1).Where(a => a >= 0)
				: [];
			return ids.Append(0).Distinct().Order();
		}
	}
}

/// <summary>An entry of the kernel's catalogue of tool libraries.</summary>
public class BTLIndex
{
	public int Id { get; init; }
	public string Name { get; init; } = "";
	/// <summary>Number of tools in the catalogue.</summary>
	public int Tools { get; init; }
	public int Version { get; init; }

	/// <summary>Every catalogue the kernel holds (the custom catalogue 0 included).</summary>
	public static IEnumerable<BTLIndex> Available => BToolLibrary.Ids.Select(Make).ToList();

	/// <summary>The catalogues installed for use.</summary>
	public static IEnumerable<BTLIndex> Installed => BToolLibrary.Ids.Where(BToolLibrary.IsInstalled).Select(Make).ToList();

	static BTLIndex Make(int id)
	{
		var lib = BToolLibrary.Get(id, true);
		return new BTLIndex { Id = id, Name = lib.Name, Tools = lib.Tools.Count, Version = lib.Version };
	}
}

/// <summary>A list of tools with the pieces held of each (an inventory).</summary>
public class BToolList
{
	public List<BTool> Tools { get; set; } = [];
	/// <summary>Pieces held, by tool Guid.</summary>
	public Dictionary<string, BTool.Piece[]> Pieces { get; set; } = [];

	public void Add(BTool tool)
	{
		if (tool != null && !Has(tool))
			Tools.Add(tool);
	}

	public void Remove(BTool tool)
	{
		Tools.RemoveAll(a => a.Guid == tool.Guid);
		Pieces.Remove(tool.Guid.ToString());
	}

	public bool Has(BTool tool) => tool != null && Tools.Any(a => a.Guid == tool.Guid);

	public IEnumerable<BTool.Piece> GetInventory(BTool tool) => Pieces.TryGetValue(tool.Guid.ToString(), out var p) ? p : [];

	public void SetInventory(BTool tool, IEnumerable<BTool.Piece> pieces)
	{
		Add(tool);
		Pieces[tool.Guid.ToString()] = pieces.ToArray();
	}

	/// <summary>Empties the list.</summary>
	public void Flush()
	{
		Tools.Clear();
		Pieces.Clear();
	}

	/// <summary>Puts the catalogue's own tool objects in place of the stored copies.</summary>
	internal void Relink(List<BTool> tools)
	{
		for (int i = 0; i < Tools.Count; i++)
			Tools[i] = tools.FirstOrDefault(a => a.Guid == Tools[i].Guid) ?? Tools[i];
	}
}

/// <summary>
/// Import of tool files into the custom catalogue (0): tool .curl files, or DXF outlines with KEY=VALUE texts (NAME,
/// KIND, HEIGHT, GROUP, VWIDTH, ANGLE, RADIUS) and a point at the tool's origin.
/// </summary>
public class TBendLibImport
{
	/// <summary>Tools new to the custom catalogue.</summary>
	public List<BTool> Imported { get; } = [];
	/// <summary>Tools replacing one of the custom catalogue (same Guid or name).</summary>
	public List<BTool> Updated { get; } = [];

	public void Load(string file) => Load([file]);

	public void Load(IEnumerable<string> files)
	{
		var custom = BToolLibrary.Get(0, true);
		foreach (var file in files)
		{
			var tools = Path.GetExtension(file).Equals(".dxf", StringComparison.OrdinalIgnoreCase)
				? [FromDxf(file)]
				: KStore.Load<List<BTool>>(file) ?? [];
			foreach (var t in tools)
				(custom.Tools.Any(a => a.Guid == t.Guid || a.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase)) ? Updated : Imported).Add(t);
		}
	}

	/// <summary>Writes the loaded tools into the custom catalogue.</summary>
	public void Save()
	{
		var custom = BToolLibrary.Get(0, true);
		foreach (var t in Updated)
		{
			var old = custom.Tools.FirstOrDefault(a => a.Guid == t.Guid || a.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
			if (old != null)
			{
				t.Guid = old.Guid;
				custom.Tools[custom.Tools.IndexOf(old)] = t;
			}
		}
		custom.Tools.AddRange(Imported);
		custom.Tools.ForEach(a => a.mOwner = custom);
		custom.SaveTools();
	}

	static BTool FromDxf(string file)
	{
		var dwg = Drawing2.Load(file);
		var texts = dwg.Entities.OfType<E2Text>().Select(a => a.Text.Split('=', 2)).Where(a => a.Length == 2)
			.GroupBy(a => a[0].Trim().ToUpperInvariant()).ToDictionary(a => a.Key, a => a.First()[1].Trim());
		string S(string key) => texts.TryGetValue(key, out var v) ? v : "";
		double D(string key) => double.TryParse(S(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
		var origin = dwg.Entities.OfType<E2Point>().Select(a => a.Pt).DefaultIfEmpty(Point2.Zero).First();
		var shapes = dwg.Entities.OfType<E2Pline>().Select(a => a.Pline.Clone().Xform(new Matrix2(1, 0, 0, 1, -origin.X, -origin.Y))).ToArray();
		if (!Enum.TryParse(S("KIND"), true, out BTool.EKind kind))
			kind = shapes.Length > 0 && new Bound2(shapes.Select(a => a.Bound)).YMax <= 0 ? BTool.EKind.Punch : BTool.EKind.Die;
		BTool tool = kind switch
		{
			BTool.EKind.Punch => new BPunch { Angle = D("ANGLE"), Radius = D("RADIUS") },
			BTool.EKind.Die => new BDie { Angle = (float)D("ANGLE"), Radius = D("RADIUS"), VWidth = D("VWIDTH") },
			_ => new BAdapter(),
		};
		tool.Kind = kind;
		tool.Name = tool.ShortName = S("NAME") is { Length: > 0 } n ? n : Path.GetFileNameWithoutExtension(file);
		tool.Group = S("GROUP");
		tool.Height = D("HEIGHT");
		tool.Shape = shapes;
		return tool;
	}
}
