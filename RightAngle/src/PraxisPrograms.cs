/*
 * Program source backed by a repository object loaded at run time from PMonitor.dll in the folder
 * named by Experimental.PraxisLink. Commands go through Repo.Do, whose result pairs a status code
 * (0 means success) with a value; Exec reads the code, Query the value. Opening falls back to a
 * local program-folder source, and saves go there for names without the px: prefix. PX loads the
 * repository lazily on first use of Repo and forwards its change notifications.
 */
using Flux.API;
using static System.IO.FileAccess;

namespace RightAngle
{
    public class PraxisPrograms : IProgramSrc
    {
       public bool Checkout(string pathOrUrl, ECheckoutReason reason) => Exec("DoCheckout", pathOrUrl, reason.ToString());
        public void Checkin(string pathOrUrl) => PX.Repo.Checkin(pathOrUrl, null, 0);
        public void Delete(string pathOrUrl) => PX.Repo.Checkin(pathOrUrl, null, 0);
        public IEnumerable<string> Enumerate(string extension)
        {
            UILib.CreateInvisibleLuxPanel();
            return PX.Repo.EnumFiles($"BendPrograms?MC={RALib.MachineID}");
        }
        public string? GetPartName(string pathOrUrl) => Query<string>("GetNameFromUrl", pathOrUrl);
        public void Init() { }
        public Stream? Open(string pathOrUrl)
        {
            Stream? res = PX.Repo.Open(pathOrUrl, Read);
            // When the repository gives no stream, the path is tried as a local file.
            return res ?? mFS.Open(pathOrUrl);
        }
        public void SaveFX(Part prt, string pathOrUrl, ESaveFX flag)
        {
            // Only names passing IsPraxisFile (PraxisLink set and a "px:" prefix) go to the
            // repository; e.g. "px:42" is checked in, a local path is saved by mFS.
            if (!pathOrUrl.IsPraxisFile()) {
                mFS.SaveFX(prt, pathOrUrl, flag);
                return;
            }
            PX.Repo.Checkin(pathOrUrl, prt, 0);
        }
        public IEnumerable<string> Search(string searchString) => PX.Repo.EnumFiles($"BendPrograms?MC={RALib.MachineID}&term={searchString}");
        public IEnumerable<string> Sort(IEnumerable<string> pathsorUrls, ESortBy sort) => pathsorUrls;
        public void ReportProgress(string pathOrUrl, int done, int damaged) => Exec("ReportProgress", pathOrUrl, done, damaged);
        public void SyncConfig() => Exec("SyncFluxConfig");

        public void OptimizeSetups(bool yes,  IEnumerable<string> urls) => Exec("OptimizeSetups", yes, urls);

        public IEnumerable<string> EnumerateSetups() => PX.Repo.EnumFiles("OptimizedSetups");

        public void SetCurrentSetup(string setup) => Exec("SetCurrentSetup", setup);

        static T? Query<T>(string query, params object[] args) => (T?)PX.Repo.Do(query, args).Item2;
        static bool Exec(string cmd, params object[] args) {
            // Any exception, including one from a null Repo, is logged and becomes false.
            try { return PX.Repo.Do(cmd, args).Item1 == 0; }
            catch (Exception x) {
                PLog.OutL(ELog.Error, $"Exec failed: {x.Message}");
                RA.OutL(x.Message);
                RA.OutL(x.StackTrace);
                return false;
            }
        }
        readonly FileSystemSrc mFS = new(FileSystemSrc.EPgmType.Program);
    }

    static class PX
    {
       static bool sInitialized = false;
       static Repository? sRepo;
       public static Repository? Repo { get { Init();return sRepo; } }
       public static bool IsPraxisFile(this string? filename) => RALib.PraxisLink && (filename?.StartsWith("px:") ?? false);
        public static void Init()
        {
            if (sInitialized) return;
            // Set before the attempt, so a failed load isn't retried and Repo stays null.
            sInitialized = true;
            try {
                string hub = Experimental.PraxisLink ?? "";
                if (hub.IsBlank()) return;
                string pmonitor = Path.Combine(hub, "PMonitor.dll");
                if (!pmonitor.IsFile()) return;
                var assy = System.Reflection.Assembly.LoadFile(pmonitor);
                var types = assy.ExportedTypes;
                foreach (var type in types) {
                    // The first exported Repository type constructible with a single string is
                    // used; if construction throws, the catch leaves Repo null.
                    if (typeof(Repository).IsAssignableFrom(type)) {
                        if (Activator.CreateInstance(type, "RA") is Repository r) {
                            sRepo = r;
                            r.Do("SetFluxDir", Sys.DataDir);
                            r.DbChanged += OnRepoChanged;
                            break;
                        }
                    }
                }
            } catch { sRepo = null; } // Assume fail if anything goes wrong
        }
        static void OnRepoChanged(int e, string? args)
        {
            // e is a bit mask: 1 means programs changed, handled on the UI thread; 2 means config
            // must be refreshed; 3 does both.
            if ((e & 1) > 0) {
                UILib.UIExec(RA.MainWin.ProgramsModified);
            }
            if ((e & 2) > 0) {
                RA.RefreshConfig();
            }
        }
    }
}
