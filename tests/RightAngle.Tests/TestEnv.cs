using System.Reflection;
using System.Runtime.CompilerServices;
using RightAngle;
using Xunit;

// The program keeps its state in statics (data folder, settings, brake): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RightAngle.Tests;

/// <summary>
/// What every RightAngle test starts from: RA.Testing, a data folder of its own under the temp
/// folder (the kernel's data folder inside it), and the resource pack read through the program's own ZipResource (ResUtils also holds
/// WPF images, so it can't be loaded here).
/// </summary>
static class TestEnv
{
    public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "RightAngle.Tests", Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
    public static readonly ZipResource Pack = new(Path.Combine(AppContext.BaseDirectory, "RightAngle.wad"));

    /// <summary>Runs when the test assembly loads, before any test reads a program path.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataFolder);
        typeof(RALib).GetField("sDataFolder", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DataFolder);
        Flux.API.Sys.DataDir = Path.Combine(DataFolder, "Flux");
        RA.Testing = true;
    }

    /// <summary>Copies an entry of the pack (a path under Res/) to a file, as start-up does.</summary>
    public static string CopyRes(string entry, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var src = Pack.Open(Path.Combine("Res", entry));
        using var dst = File.Create(file);
        src.CopyTo(dst);
        return file;
    }
}
