/*
 * Records machine events as XML-like log lines in a bounded in-memory ring. The ring is written to
 * the event log file on a timer and on uninitialize. BUtils fans program, bend, mode and message
 * notifications out to every registered brick. BUtils.Init hands the shared status object to
 * whiteboard bricks and runs all Initialize calls on a background task. Exit runs Uninitialize on
 * the calling thread. LogEvents keeps its list, cursor and dirty flag in static fields guarded by
 * one lock, shared by the timer thread, notification tasks and Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Petrel;
using System.Threading.Tasks;

namespace RightAngle
{
    [Brick]
    internal class LogEvents : IPgmState, IInitializable, IMsgDisplaySink
    {
        private const string TimeFormat = "dd-MM-yyyy HH:mm:ss:fff";
        public void Initialize() 
        {
            MachineStatus.It.PropertyChanged += OnMachinePropChanged;
            try
            {
                if (File.Exists(FileName))
                {
                    lock (sLock)
                    {
                        foreach (var line in File.ReadLines(FileName))
                        {
                            // Skips lines without a parseable timestamp at the expected offset.
                            // Reading stops once LogCount entries are loaded.
                            var date = ToDate(line);
                            if (date == DateTime.MinValue)
                                continue;
                            sLog.Add((date, line));
                            if (sLog.Count == Parameters.LogCount)
                                break;
                        }
                        // Puts the write cursor just after the last loaded entry. If LogCount
                        // entries were loaded it wraps to 0, so the next message replaces the
                        // first line read.
                        sLogLine = sLog.Count % Parameters.LogCount;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // Only the handler is attached here. The timer starts with the first logged message.
            sTimer.Elapsed += OnTimerElapsed;
        }
        public void Uninitialize() 
        {
            MachineStatus.It.PropertyChanged -= OnMachinePropChanged;
            Save();
            sTimer.Elapsed -= OnTimerElapsed;
            sTimer.Stop();
        }
        public void ProgramStarted(string pgmName, int bendNo, int quantity) { LogControlChange(pgmName, bendNo, true, quantity); }
        public void ProgramStopped(string pgmName, int bendNo, int quantity) { LogControlChange(pgmName, bendNo, false, quantity); }
        public void BendChanged(string pgmName, int bendNo) 
        {
            if (!Parameters.LogStepChange) return;
            // bendNo is zero-based, so it is logged as bendNo + 1.
            AddMsg(ToMsg("step", "name", pgmName, "bend", (bendNo + 1).ToString())); 
        }
        public void ProgramCompleted(string pgmName, int qty = -1) 
        {
            if (!Parameters.LogPartDone) return;
            // A quantity of -1 becomes an empty string, and ToMsg skips blank values, so the
            // attribute is left out.
            AddMsg(ToMsg("part_done", "name", pgmName, "quantity", ToMsg(qty))); 
        }
        public void ProgramChanged(string pgmName, EAppState state) 
        {
            AddMsg(ToMsg("app_state", "name", pgmName, "state", state.ToString()));
        }
        /// <summary>
        /// Severity 1 is logged as a warning and 2 as an error. Any other value is ignored. The
        /// text, not textid, is stored as the code attribute.
        /// </summary>
        public void Message(int severity, string textid, string text)
        {
            switch(severity)
            {
                case 1: WarningMessage(text); break;
                case 2: ErrorMessage(text); break;
            }
        }
        #region Private
        private static readonly List<(DateTime, string)> sLog = new List<(DateTime, string)>();
        private static readonly object sLock = new object();
        private static int sLogLine = 0;
        private static bool sDirty = false;
        /// <summary>
        /// This starting interval is replaced by LogEventInterval on the first message.
        /// </summary>
        private static readonly System.Timers.Timer sTimer = new System.Timers.Timer() { Interval = 500000 };
        private static void LogControlChange(string pgmName, int bendNo, bool start, int qty = -1) 
        {
            if (start && !Parameters.LogCtrlStart || !start && !Parameters.LogCtrlStop) return;
            AddMsg(ToMsg(start ? "start" : "stop", "name", pgmName, "bend", (bendNo + 1).ToString(), "quantity", ToMsg(qty))); 
        }
        private static void Save()
        {
            lock (sLock)
            {
                if (sDirty)
                {
                    // Sorts by time so that, after the ring has wrapped, the file still lists the
                    // newest LogCount entries, oldest first.
                    var lastN = sLog.OrderByDescending(a => a.Item1).Take(Parameters.LogCount).Reverse();
                    File.WriteAllLines(FileName, lastN.Select(a => a.Item2));
                }
                sDirty = false;
            }
        }
        private static void ErrorMessage(string id)
        {
            if (!Parameters.LogErrorMsgEvents) return;
            AddMsg(ToMsg("error", "code", id));
        }
        private static void WarningMessage(string id)
        {
            if (!Parameters.LogWarningMsgEvents) return;
            AddMsg(ToMsg("warning", "code", id));
        }
        private static string FileName { get => RA.DataFile("eventlog.txt"); }
        private static void AddMsg((DateTime, string) msg) 
        { 
            if (!Parameters.LogEvents) 
                return;
            lock (sLock)
            {
                // The timer counts milliseconds and LogEventInterval is scaled by 1000. The
                // interval is reassigned only when it differs, and the timer is started on every
                // message.
                if (!sTimer.Interval.EQ(Parameters.LogEventInterval * 1000)) 
                    sTimer.Interval = Parameters.LogEventInterval * 1000;
                sTimer.Start();
                var cap = Parameters.LogCount;
                if (sLog.Count < cap)
                    sLog.Add(msg);
                else
                {
                    // Brings the cursor back into range if LogCount has shrunk since it was last
                    // set. For example, cursor 7 with a cap of 5 becomes 2.
                    sLogLine %= cap;
                    sLog[sLogLine] = msg;
                }
                // With a cap of 3, writing at index 2 wraps the cursor to 0.
                sLogLine = (sLogLine + 1) % cap;
                sDirty = true;
            }
        }
        private static void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stops the timer during the save so it is not run again while a write is still going.
            sTimer.Stop();
            Save();
            sTimer.Start();
        }
        private void OnMachinePropChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Mode")
            {
                if (!Parameters.LogModeChange)
                    return;
                AddMsg(ToMsg("mode", "mode", ((int)MachineStatus.It.Mode).ToString()));
            }
        }
        private static (DateTime, string) ToMsg(string type, params string[] attr)
        {
            var sb = new System.Text.StringBuilder();
            var d = DateTime.Now;
            // The line starts with 11 characters before the 23-character timestamp. ToDate reads
            // the time back at that offset.
            sb.Append($"<log time=\"{d.ToString(TimeFormat)}\" event=\"{type}\" ");
            // Attributes come as key, value pairs, so an odd count throws.
            if (attr.Length % 2 != 0)
                throw new System.IO.InvalidDataException("Expected key value pair");
            for(int i = 0; i < attr.Length; i+=2)
            {
                if (attr[i+1].IsBlank())
                    continue;
                sb.Append($"{attr[i]}=\"{attr[i+1]}\" ");
            }
            sb.Append("/>");
            return (d, sb.ToString());
        }
        private static string ToMsg(int quantity) { return (quantity == -1) ? "" : quantity.ToString(); }
        private static DateTime ToDate(string msg)
        {
            // Needs at least 35 characters: 11 before the timestamp, 23 for it, and one more.
            if (msg.Length < 11 + 23 + 1 || !DateTime.TryParseExact(msg.Substring(11, 23), TimeFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var res))
                return DateTime.MinValue;
            return res;
        }
        #endregion
    }
    internal class BUtils
    {
        /// <summary>
        /// Runs the actions one after another on a single background task, so callers do not wait.
        /// Call catches and prints each failure, so one throwing brick does not stop the rest.
        /// </summary>
        private static void CallAll(IEnumerable<Action> actions) 
        { 
            if (Brick.DisableBrickMechanism)
                return;
            if (!actions.Any()) 
                return; 
            Task.Run(() => actions.ForEach(Call));
        }
        private static void Call(Action action) 
        { 
            if (Brick.DisableBrickMechanism) 
                return; 
            try 
            { 
                action(); 
            } catch (Exception ex) 
            {
                RA.OutL(ex.Message);
            } 
        }
        public static void Init() 
        {
            // Whiteboards receive the same MachineStatus instance as both status and environment
            // before any Initialize runs.
            Brick.GetAll<IWhiteboard>()?.ForEach(a => 
            {
                a.MachineStatus = MachineStatus.It;
                a.Environment = MachineStatus.It;
            });
            sIntializable = Brick.GetAll<IInitializable>().ToArray();
            CallAll(sIntializable.Select(a => (Action)(() => a.Initialize())));
        }
        public static void Exit() 
        { 
            // Runs on the calling thread, in the same order as Init. Needs Init to have run first
            // so that sIntializable is set.
            sIntializable.Select(a => (Action)(() => a.Uninitialize())).ForEach(Call);
        }
        private static IInitializable[] sIntializable;
        /// <summary>
        /// Mode is set on a background task. MachineStatus raises PropertyChanged only when the
        /// converted mode differs, and LogEvents then logs it.
        /// </summary>
        public static void ModeChanged(EOpMode mode) { Task.Run( () =>  
        {
            MachineStatus.It.Mode = MachineModeConverter.Convert(mode); 
        }); }
        public static void PgmRunStateChanged(string pgmName, int bendNo, bool start, int qty = -1) { CallAll(Brick.GetAll<IPgmState>().Select(a=> (Action)(() => { if (start) a.ProgramStarted(pgmName, bendNo, qty); else a.ProgramStopped(pgmName, bendNo,  qty); }))); }
        /// <summary>
        /// Runs on the calling thread, unlike the other notifications.
        /// </summary>
        public static void ProgramLoaded(IJob job) { Call(() => Brick.GetAll<IWhiteboard>()?.ForEach(a => a.Job = job)); }
        public static void BendStepChanged(string pgmName, int bendNo) { CallAll(Brick.GetAll<IPgmState>().Select(a => (Action)(() => a.BendChanged(pgmName, bendNo)))); }
        public static void PgmCompleted(string pgmName, int qty = -1) { CallAll(Brick.GetAll<IPgmState>().Select(a => (Action)(() => a.ProgramCompleted(pgmName, qty)))); }
        public static void OnWarningMsg(string id, string msg) { Message(1, id, msg); }
        public static void OnErrorMsg(string id, string msg) { Message(2, id, msg); }
        private static void Message(int severity, string textId, string msg) { CallAll(Brick.GetAll<IMsgDisplaySink>().Select(a => (Action)(() => a.Message(severity, textId, msg)))); }
        public static void PgmChanged(string pgmName, EAppState state) { CallAll(Brick.GetAll<IPgmState>().Select(a => (Action)(() => { a.ProgramChanged(pgmName, state); }))); }
    }
}
