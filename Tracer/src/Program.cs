/*
 * Entry point that runs the WPF app with a MainWindow and turns unhandled exceptions, from both
 * the dispatcher and the app domain, into crash reports. ReportError writes at most one report per
 * minute. Each report holds a header with machine and process details, the exception message and a
 * frame-by-frame stack. It is saved to a timestamped text file, which is then opened in
 * notepad.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Tracer
{
  internal class Program
  {
    [STAThread]
    static void Main(params string[] args)
    {
      // The app-domain handler is attached first, so it also covers exceptions raised before the
      // dispatcher runs, such as in MainWindow's constructor.
      AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

      App app = new();

      app.DispatcherUnhandledException += OnUnhandledException;

      app.Run(new MainWindow());
    }

    static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e) => ReportError((Exception)e.ExceptionObject);
    static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      ReportError(e.Exception);
      // Marking the exception handled keeps the dispatcher running after the report is written.
      e.Handled = true; // Well, we tried ^_^
    }

    /// <summary>
    /// Starts far in the past so the first error is always reported; after that, errors within a
    /// minute of the last report are dropped.
    /// </summary>
    static DateTime LastReport = new(2000, 1, 1);
    static readonly DateTime Start = DateTime.Now;

    static void ReportError(Exception exception)
    {
      if (LastReport.AddMinutes(1) < DateTime.Now)
      {
        LastReport = DateTime.Now;
        StringBuilder text = new();
        text.AppendFormat("App=\"Tracer\" Build=\"{0}\"", 1.0).AppendLine();
        text.AppendFormat("Time=\"{0}\" Machine=\"{1}\" OS=\"{2}\"", DateTime.Now, Environment.MachineName, Environment.OSVersion).AppendLine();
        // Working set is divided down to whole megabytes, so 157,286,400 bytes gives 150; uptime
        // counts whole minutes since Start.
        text.AppendFormat("User=\"{1}\" WorkingSet=\"{0}mb\" Uptime=\"{2}min\"", Environment.WorkingSet / 1024 / 1024, Environment.UserName, (int)(DateTime.Now - Start).TotalMinutes).AppendLine();
        text.Append(exception.Message).AppendLine();
        try
        {
          StackTrace st = new(exception);
          StackFrame[] frames = st.GetFrames();
          foreach (StackFrame sf in frames)
          {
            MethodBase mi = sf.GetMethod();
            string typeName = mi.ReflectedType.FullName;
            string modName = Path.ChangeExtension(mi.Module.ScopeName, null);
            // Frames from modules whose names start with either prefix get the IL offset in hex
            // and the full parameter list; all other frames show only the type and method name.
            if (modName.StartsWith("Flux", StringComparison.InvariantCultureIgnoreCase) ||
                modName.StartsWith("PelbeRex", StringComparison.InvariantCulture))
            {
              bool begin = true;
              text.AppendFormat("  {0,4:x4} {1}.{2} (", sf.GetILOffset(), typeName, mi.Name);
              foreach (var param in mi.GetParameters())
              {
                if (!begin)
                  text.Append(", ");
                text.AppendFormat("{0} {1}", param.ParameterType.Name, param.Name);
                begin = false;
              }
              text.Append(')').Append(Environment.NewLine);
            }
            else
              text.AppendFormat("  {0}.{1} (...){2}", typeName, mi.Name, Environment.NewLine);
          }
        }
        catch (Exception ex2)
        {
          // If walking the frames throws, the exception's own stack trace text is appended
          // instead.
          text.AppendLine();
          text.Append("Error in obtaining stack trace " + ex2.ToString());
          text.Append("Original exception stack trace is");
          text.Append(exception.StackTrace);
        }
        var now = DateTime.Now;
        // The timestamp goes down to seconds, and the one-minute throttle means two reports never
        // share a file name.
        var fileName = Lib.GetDataFile($"TracerCrash-{now.ToString("yyMMdd-HHmmss")}-95.txt");
        File.WriteAllText(fileName, text.ToString());

        Process.Start("notepad.exe", fileName);
      }
    }
  }
}
