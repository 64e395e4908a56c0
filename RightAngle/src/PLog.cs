/*
 * Buffers log lines per category in memory and appends them to per-category text files inside a
 * folder named after the current UTC date; trace data is written as separate binary files. Init
 * binds each ELog value to its Log method, and optionally a SaveLog method, by reflection. Public
 * Out and OutL calls are filtered through CanLog and then passed to LogImp, which runs the bound
 * method on a thread-pool task. Each category has its own list and lock and flushes itself once it
 * grows past MAXCOUNT. Buffers are also flushed by SaveAll, called from the timer that Reset
 * configures and starts, or from FlushAndStop.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace RightAngle;

internal class PLog
{
    private static readonly object sSaveAllLock = new();
    private static readonly List<string> sLogCycleData = new();
    private static readonly object sCycleLock = new();
    private static readonly StringBuilder sCommSB = new();
    private static readonly List<string> sLogComm = new();
    private static readonly object sCommLock = new();
    private static readonly object sTraceLock = new();
    private static readonly List<string> sLogError = new();
    private static readonly object sErrorLock = new();
    private static readonly List<string> sLogInfo = new();
    private static readonly object sInfoLock = new();
    private static readonly List<string> sLogWait = new();
    private static readonly object sWaitLock = new();
    private static readonly List<string> sLogWarning = new();
    private static readonly object sWarningLock = new();
    private static readonly List<string> sLogComplete = new();
    private static readonly object sCompleteLock = new();

    /// <summary>
    /// Filled by Init through reflection: every ELog name but none and Debug needs a private static
    /// Log&lt;name&gt; method, or Init throws.
    /// </summary>
    private static readonly List<KeyValuePair<ELog, MethodInfo>> sLogMethods = new();
    /// <summary>
    /// Only categories that have a SaveLog method are listed here, so SaveAll flushes just those;
    /// trace data never passes through a buffer.
    /// </summary>
    private static readonly List<KeyValuePair<ELog, MethodInfo>> sSaveMethods = new();

    /// <summary>
    /// Reset replaces this interval with Parameters.LogInterval seconds, and the timer does not
    /// start until Reset runs.
    /// </summary>
    private static readonly System.Timers.Timer sTimer = new() { Interval = 500000 };
    /// <summary>
    /// Makes a tick that arrives while the previous one is still saving return at once.
    /// </summary>
    private static bool mInTimer;

    internal const string TraceFolderName = "Trace";

    /// <summary>
    /// CreateLogDirectory sets this to the current UTC date folder, so it moves to a new day only
    /// when Init or Reset runs again.
    /// </summary>
    internal static string LogLocation = null!;
    /// <summary>
    /// A category buffer is written to disk when it holds more than this many lines at the time of
    /// the next add.
    /// </summary>
    private const int MAXCOUNT = 500;
    /// <summary>
    /// Communication text is collected into one line until it exceeds this many characters.
    /// </summary>
    private const int MAXLEN = 100;

    #region Initialization

    /// <summary>
    /// Must run before any logging, because LogImp looks up methods in sLogMethods and the lookup
    /// throws inside the task when the list is empty.
    /// </summary>
    public static void Init()
    {
        var et = typeof(ELog);
        var ct = typeof(PLog);
        foreach (string name in et.GetEnumNames())
        {
            // none is never logged and Debug shares Info's value, so neither has a method of its own.
            if (name is nameof(ELog.none) or nameof(ELog.Debug)) continue;
            var mi = ct.GetMethod("Log" + name, BindingFlags.Static | BindingFlags.NonPublic);
            if (mi is null)
                throw new NotImplementedException("Log method is not created for type " + name);

            var val = (ELog)Enum.Parse(et, name);
            sLogMethods.Add(new(val, mi));

            mi = ct.GetMethod("SaveLog" + name, BindingFlags.Static | BindingFlags.NonPublic);
            if (mi is not null)
                sSaveMethods.Add(new(val, mi));
        }

        CreateLogDirectory();
        // Pruning runs on the thread pool so Init does not wait on directory scans.
        ThreadPool.QueueUserWorkItem(DeleteOtherData);
        sTimer.Elapsed += OnTimerElapsed;
    }

    private static void OnTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        if (mInTimer) return;
        mInTimer = true;
        try
        {
            // The timer is stopped while saving so a long flush does not overlap the next
            // interval.
            sTimer.Stop();
            SaveAll();
            sTimer.Start();
        }
        finally
        {
            mInTimer = false;
        }
    }

    /// <summary>
    /// Keeps only the LogMaxDays newest date-named folders. Each folder's age in days comes from
    /// its name, and names that don't parse get -1 and are never deleted. Example: ages 0,1,2,3,4
    /// with keepDays 3 give first 0 and target vals[3] = 3, so the folders aged 3 and 4 are
    /// deleted.
    /// </summary>
    private static void DeleteOtherData(object? other)
    {
        // If day wise folders count is greater than KeepDays, then delete old log files

        var dirs = Directory.GetDirectories(Parameters.LogDirectory);
        var keepDays = Parameters.LogMaxDays;
        // This count includes non-date folders, so pruning is considered only when the whole
        // directory list exceeds the limit.
        if (dirs.Length <= keepDays)
            return;

        var now = DateTime.UtcNow;
        var keys = new double[dirs.Length];
        var vals = new double[dirs.Length];
        for (int i = 0; i < dirs.Length; i++)
        {
            var val = -1d;
            var dirname = Path.GetFileName(dirs[i])!;
            if (DateTime.TryParse(dirname, out var date) ||
                DateTime.TryParseExact(dirname, "yyyy-MM-dd",
                    null, DateTimeStyles.None, out date))
            {
                val = (now - date).TotalDays;
            }
            vals[i] = keys[i] = val;
        }

        Array.Sort(vals);
        // Non-date folders (-1) sort first and are not counted among the kept day folders.
        var first = Array.LastIndexOf(vals, -1d) + 1;
        // With no more than keepDays date folders there is nothing to delete.
        if (first + keepDays >= vals.Length)
            return;
        var target = vals[first + keepDays];
        for (int i = 0; i < dirs.Length; i++)
        {
            if (keys[i] < target) continue;
            if (keys[i] == -1) continue;
            try
            {
                // A failure is only printed to the console, so one folder that cannot be deleted
                // does not stop the others.
                Directory.Delete(dirs[i], true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }

    public static void SaveAll()
    {
        // Serialises concurrent SaveAll callers; each SaveLog method still takes its own category
        // lock.
        lock (sSaveAllLock)
            sSaveMethods.ForEach(a => a.Value.Invoke(null, null));
    }

    #endregion

    public static void FlushAndStop()
    {
        // Flushed before the timer is detached so buffered lines reach disk.
        SaveAll();
        sTimer.Elapsed -= OnTimerElapsed;
        sTimer.Stop();
    }

    #region Log methods
    /// <summary>
    /// It Log CycleData. It is used to log the data for the current cycle
    /// </summary>
    /// <param name="message"></param>
    [Used]
    private static void LogCycleData(string message)
    {
        lock (sCycleLock)
        {
            // The flush runs inside the same lock, which the same thread can re-enter, so no line
            // can be added between the write and the Clear.
            if (sLogCycleData.Count > MAXCOUNT)
                SaveLogCycleData();

            sLogCycleData.Add($"{DateTime.Now.ToLongTimeString()} {message}");
        }
    }
    /// <summary>
    /// It saves the CycleData log to the file
    /// </summary>
    private static void SaveLogCycleData()
    {
        lock (sCycleLock)
        {
            if (sLogCycleData.Count is 0) return;

            var filePath = Path.Combine(LogLocation, "logcycledata.txt");
            File.AppendAllLines(filePath, sLogCycleData);
            sLogCycleData.Clear();
        }
    }
    /// <summary>
    /// It Log PLC Comunnication Data
    /// </summary>
    /// <param name="message"></param>
    [Used]
    private static void LogComm(string message)
    {
        lock (sCommLock)
        {
            if (sLogComm.Count > MAXCOUNT)
                SaveLogComm();

            // Messages are concatenated without separators. Once the text passes 100 characters it
            // becomes one list entry, and the builder restarts with the current time on its own
            // line. Example: three 40-character messages reach 120 characters after the third and
            // are stored together.
            sCommSB.Append(message);
            if (sCommSB.Length > MAXLEN)
            {
                sLogComm.Add(sCommSB.ToString());
                sCommSB.Clear();
                sCommSB.AppendLine(DateTime.Now.ToLongTimeString());
            }
        }
    }

    private static void SaveLogComm()
    {
        lock (sCommLock)
        {
            if (sLogComm.Count is 0) return;

            var filePath = Path.Combine(LogLocation, "logcommdata.txt");
            File.AppendAllLines(filePath, sLogComm);
            // Both buffers are cleared, so text still in the builder at this point is not written.
            sCommSB.Clear();
            sLogComm.Clear();
        }
    }

    [Used]
    private static void LogTrace(byte[] data)
    {
        lock (sTraceLock)
        {
            try
            {
                var path = Path.Combine(LogLocation, TraceFolderName);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                var dirInfo = new System.IO.DirectoryInfo(path);
                var files = dirInfo.GetFiles();
                // Keeps at most TraceNoOfBends files. With 10 allowed and 12 present, the 3 oldest
                // by creation time are removed, leaving 9 before the new file makes 10.
                if (files.Length > Parameters.TraceNoOfBends - 1)
                {
                    files
                        .OrderBy(a => a.CreationTimeUtc)
                        .Take(files.Length - Parameters.TraceNoOfBends + 1)
                        .ForEach(a => a.Delete());
                }
                // The file name has one-second resolution, so a second trace within the same
                // second overwrites the first.
                File.WriteAllBytes(Path.Combine(path, $"{DateTime.Now:HH-mm-ss}.dat"), data);
            }
            catch (Exception ex)
            {
                // Trace failures go only to the console and are not rethrown.
                Console.WriteLine(ex.Message);
            }
        }
    }
    [Used]
    private static void LogError(string message)
    {
        lock (sErrorLock)
        {
            if (sLogError.Count > MAXCOUNT)
                SaveLogError();

            sLogError.Add(DateTime.Now.ToLongTimeString() + " " + message);
        }
    }

    private static void SaveLogError()
    {
        lock (sErrorLock)
        {
            if (sLogError.Count is 0) return;

            var filePath = Path.Combine(LogLocation, "logerrordata.txt");
            File.AppendAllLines(filePath, sLogError);
            sLogError.Clear();
        }
    }
    [Used]
    private static void LogInfo(string message)
    {
        lock (sInfoLock)
        {
            if (sLogInfo.Count > MAXCOUNT)
                SaveLogInfo();

            sLogInfo.Add(DateTime.Now.ToLongTimeString() + " " + message);
        }
    }
    private static void SaveLogInfo()
    {
        lock (sInfoLock)
        {
            if (sLogInfo.Count is 0) return;

            var filePath = Path.Combine(LogLocation, "loginfodata.txt");
            File.AppendAllLines(filePath, sLogInfo);
            sLogInfo.Clear();
        }
    }
    [Used]
    private static void LogWait(string message)
    {
        lock (sWaitLock)
        {
            if (sLogWait.Count > MAXCOUNT)
                SaveLogWait();

            sLogWait.Add(DateTime.Now.ToLongTimeString() + " " + message);
        }
    }

    private static void SaveLogWait()
    {
        lock (sWaitLock)
        {
            if (sLogWait.Count is 0) return;

            var filePath = Path.Combine(LogLocation, "logwaitdata.txt");
            File.AppendAllLines(filePath, sLogWait);
            sLogWait.Clear();
        }
    }
    [Used]
    private static void LogWarning(string message)
    {
        lock (sWarningLock)
        {
            if (sLogWarning.Count > MAXCOUNT)
                SaveLogWarning();

            sLogWarning.Add(DateTime.Now.ToLongTimeString() + " " + message);
        }
    }

    private static void SaveLogWarning()
    {
        lock (sWarningLock)
        {
            if (sLogWarning.Count is 0) return;

            var filePath = Path.Combine(LogLocation, "logwarningdata.txt");
            File.AppendAllLines(filePath, sLogWarning);
            sLogWarning.Clear();
        }
    }

    [Used]
    private static void LogComplete(string message)
    {
        lock (sCompleteLock)
        {
            if (sLogComplete.Count > MAXCOUNT)
                SaveLogComplete();

            // Completion lines carry no timestamp, unlike the other buffered categories.
            sLogComplete.Add(message);
        }
    }

    private static void SaveLogComplete()
    {
        lock (sCompleteLock)
        {
            if (sLogComplete.Count is 0) return;

            var filePath = Path.Combine(LogLocation, "logcompletedata.txt");

            File.AppendAllLines(filePath, sLogComplete);
            sLogComplete.Clear();
        }
    }

    #endregion

    public static void OutL(ELog mess, string format, params object[] args)
    {
        // A rejected level skips formatting and console output as well as the file.
        if (!CanLog(mess)) return;
        // args are applied with string.Format, so literal braces in format must be doubled.
        var message = string.Format(format, args);
        Log(mess, message);
        // The file write is queued before the console write, but it actually runs later on a task.
        RA.OutL(message);
    }
    
    public static void Out(ELog mess, string format, params object[] args)
    {
        if (!CanLog(mess)) return;
        var message = string.Format(format, args);
        Log(mess, message);
        RA.Out(message);
    }

    public static void Out(ELog mess, ConsoleColor color, string format, params object[] args)
    {
        if (!CanLog(mess)) return;
        var message = string.Format(format, args);
        Log(mess, message);
        RA.Out(color, message);
    }

    /// <summary>
    /// Wait and CycleData share the LogBendData switch. Levels not checked below, such as Comm,
    /// Trace and Complete, always pass.
    /// </summary>
    public static bool CanLog(ELog mess)
    {
        if (mess == ELog.none) return false;
        if (!Parameters.LogBendData && mess == ELog.Wait) return false;
        if (!Parameters.LogBendData && mess == ELog.CycleData) return false;
        if (!Parameters.LogError && mess == ELog.Error) return false;
        if (!Parameters.LogWarning && mess == ELog.Warning) return false;
        if (!Parameters.LogInfo && mess == ELog.Info) return false;

        return true;
    }

    private static void Log(ELog mess, string message) { LogImp(mess, message); }

    /// <summary>
    /// Trace data bypasses CanLog and is gated only by Parameters.LogEnabled in LogImp.
    /// </summary>
    public static void SaveTrace(byte[] data) { LogImp(ELog.Trace, data); }

    public static void Reset()
    {
        CreateLogDirectory();
        // The parameter is in seconds and the timer interval in milliseconds; the interval is
        // reassigned only when the value has changed.
        if (!((double)(Parameters.LogInterval * 1000)).EQ(sTimer.Interval))
            sTimer.Interval = Parameters.LogInterval * 1000;
        sTimer.Start();
    }

    private static void LogImp(ELog mess, object value)
    {
        if (!Parameters.LogEnabled) return;
        // Each entry runs on its own task, so lines logged in order by one thread can reach the
        // buffers in a different order, and any exception stays inside the task.
        Task.Run(() => { sLogMethods.First(a => a.Key == mess).Value.Invoke(null, [value]); });
    }

    private static void CreateLogDirectory()
    {
        var now = DateTime.UtcNow;
        // Folder names use UTC yyyy-MM-dd, a format that DeleteOtherData parses back into an age.
        LogLocation = Path.Combine(Parameters.LogDirectory, now.ToString("yyyy-MM-dd"));
        if (!Directory.Exists(LogLocation))
        {
            try
            {
                Directory.CreateDirectory(LogLocation);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                // This means current directory is not valid
                if (e is FileNotFoundException or UnauthorizedAccessException or AccessViolationException)
                {
                    MLib.General.Log.LogDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RightAngle");
                    MLib.SaveSettings(MLib.Settings);
                }
            }
        }
    }
}
