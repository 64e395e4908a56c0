// Stand-in for the Flux CAD/bend-technology kernel (outside library): the kernel's system data (folders, version, selection), global settings, repository link and errors.
namespace Flux.API;

public static partial class Sys
{
	/// <summary>The kernel's data folder (machines, tool catalogues, materials): CommonApplicationData/Flux/Data
	/// (the RightAngle tests point it at their own folder).</summary>
	public static string DataDir { get; internal set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Flux", "Data");

	/// <summary>Version of the kernel.</summary>
	public static string FluxVersion => typeof(Sys).Assembly.GetName().Version?.ToString() ?? "";

	/// <summary>Scale of the screen's pixels to WPF units (1 at 96 dpi).</summary>
	public static double DPIScale
	{
		get
		{
			var win = System.Windows.Application.Current?.MainWindow;
			return win == null ? 1 : System.Windows.Media.VisualTreeHelper.GetDpi(win).DpiScaleX;
		}
	}

	/// <summary>The objects selected in the 3D view (null for none).</summary>
	public static object Selection { get; set; }

	/// <summary>True while a simulation runs in the 3D view.</summary>
	public static bool Simulating { get; set; }
}

/// <summary>The kernel's global settings, kept in Sys.DataDir/System/settings.curl.</summary>
public static class Settings
{
	/// <summary>Settings of file import and export.</summary>
	public class IOSettings
	{
		/// <summary>Bend angles in DXF files are interior angles.</summary>
		public bool DXFInteriorAngle { get; set; }
	}

	class Data
	{
		public ELanguage Language { get; set; } = ELanguage.ENGLISH_GB;
		public IOSettings IO { get; set; } = new();
	}

	static Data sData;
	static Data D => sData ??= KStore.Load<Data>(FileName) ?? new Data();
	static string FileName => Path.Combine(Sys.DataDir, "System", "settings.curl");

	public static ELanguage Language
	{
		get => D.Language;
		set => D.Language = value;
	}

	public static IOSettings IO => D.IO;

	public static void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(FileName));
		KStore.Save(D, FileName);
	}

	/// <summary>Reads the kernel's configuration again (settings, materials, machines).</summary>
	public static void RefreshConfig()
	{
		sData = null;
		Materials.Flush();
		BendMachine.ForgetAll();
	}
}

/// <summary>
/// A program repository that a host plug-in provides (created by reflection with the application's name): files are
/// reached by URL, and Do runs the repository's commands.
/// </summary>
public abstract class Repository
{
	/// <summary>Raised when the repository's content changes: bit 1 programs, bit 2 configuration; the text says what.</summary>
	public event Action<int, string> DbChanged;

	/// <summary>Stores the part under the URL (a null part releases the URL).</summary>
	public abstract void Checkin(string url, Part part, int flags);

	/// <summary>URLs of the files the query selects.</summary>
	public abstract IEnumerable<string> EnumFiles(string query);

	/// <summary>The file of the URL; null when the repository does not hold it.</summary>
	public abstract Stream Open(string url, FileAccess access);

	/// <summary>Runs a command: its status (0 for success) and its result.</summary>
	public abstract (int, object) Do(string command, params object[] args);
}

/// <summary>An error reported by the kernel, with its result code.</summary>
public class APIException : Exception
{
	public APIException(EResult code, string message) : base(message) => Code = code;

	public EResult Code { get; }
}
