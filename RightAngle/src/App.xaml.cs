/*
 * Sets up the WPF application: the constructor hooks assembly resolution and both
 * unhandled-exception paths and fixes culture and regex timeout, OnStartup shows the home window,
 * and OnExit saves persisted state. LibResolve serves one library from a compressed embedded
 * resource and caches it. Every unhandled error goes to ReportError, which writes a crash text
 * file at most once a minute and opens it in Notepad. The remaining handlers make text boxes
 * select their text on focus, clear the selection on focus loss and drop their adorners when
 * hidden.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using static System.Globalization.CultureInfo;
using static System.Threading.Thread;
using static System.AppDomain;
using Microsoft.Win32;
using System.IO.Compression;
using System.Text;

namespace RightAngle;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
   public App()
   {
      InitializeComponent();
      // Hooked in the constructor so that, when the embedded library isn't found on disk, the
      // runtime asks LibResolve for it.
      CurrentDomain.AssemblyResolve += LibResolve;
      // Covers exceptions on any thread; the dispatcher handler below covers UI-thread exceptions
      // and marks them handled so the app keeps running.
      CurrentDomain.UnhandledException += OnDomainUnhandledException;
      DispatcherUnhandledException += OnUnhandledException;

      // Closing windows, even the last one, doesn't end the process; it runs until Shutdown is
      // called.
      ShutdownMode = ShutdownMode.OnExplicitShutdown;

      // Invariant culture for this thread and as the default for threads created later, so
      // formatting and parsing of numbers don't depend on regional settings.
      CurrentThread.CurrentCulture = InvariantCulture;
      DefaultThreadCurrentCulture = InvariantCulture;


      // Sets the default regex match timeout to 2 seconds; Data Binding uses regular
      // expressions significantly, especially in Validation.
      AppDomain.CurrentDomain.SetData("REGEX_DEFAULT_MATCH_TIMEOUT", TimeSpan.FromSeconds(2));

   }

   protected override void OnExit(ExitEventArgs e)
   {
      base.OnExit(e);
      // Runs after base.OnExit and writes to a file in the folder given by RA.DataFile.
      PStaticAttribute.Save(RA.DataFile("pstatic.curl"));
   }
   protected override void OnStartup(StartupEventArgs e)
   {
        try {
           // If building or showing the home window throws, the error is reported and the process
           // exits with code -1.
           HomePage home = new(this);
           home.Show();
        } catch (Exception x) {
           ReportError(x);
           Environment.Exit(-1);
        }
    }
    
   /// <summary>
   /// Cache keyed by resource name, so each embedded library is loaded from bytes once and later
   /// resolves get the same Assembly object.
   /// </summary>
   static readonly Dictionary<string, Assembly?> sAssy = [];
   static Assembly? LibResolve(object sender, ResolveEventArgs args)
   {
      // The trailing comma in the prefix requires the simple name to be exactly enterprisera in
      // any case: "EnterpriseRA, Version=..." matches, "EnterpriseRAExt, ..." doesn't, and
      // unmatched names return null so normal resolution carries on.
      string name = args.Name.ToLower();
      string? resource = null;
      if (name.StartsWith("enterprisera,")) resource = "ERA";
      if (resource is not null) {
         if (sAssy.ContainsKey(resource))
            return sAssy[resource];
         // Resource layout: a 4-byte Int32 with the uncompressed length, then Deflate data; the
         // length sizes the buffer FullRead fills before Assembly.Load.
         using var stream = typeof(HomePage).Assembly.GetManifestResourceStream("RightAngle.Res." + resource);
         var reader = new BinaryReader(stream!);
         int len = reader.ReadInt32();
         var bytes = new byte[len];
         var defStream = new DeflateStream(stream!, CompressionMode.Decompress);

         defStream.FullRead(bytes);
         var res = Assembly.Load(bytes);
         sAssy[resource] = res;
         return res;
      }
      return null;
   }

   void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e) => ReportError((Exception)e.ExceptionObject);
   void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
   {
        ReportError(e.Exception);
      e.Handled = true;
   }
   /// <summary>
   /// Starts far in the past so the first error gets reported; later ones are dropped silently
   /// until a minute has passed since the previous report.
   /// </summary>
   DateTime LastReport = new(2000, 1, 1);
   readonly DateTime Start = DateTime.Now;
   void ReportError(Exception exception)
   {
      StringBuilder b = new();
      try {
         if (LastReport.AddMinutes(1) < DateTime.Now) {
            LastReport = DateTime.Now;
            b.AppendFormat("App=\"RightAngle\" Build=\"{0}\"", RA.Version).AppendLine();
            b.AppendFormat("Time=\"{0}\" Machine=\"{1}\" OS=\"{2}\"", DateTime.Now, Environment.MachineName,Environment.OSVersion).AppendLine();
            // WorkingSet>>20 turns bytes into whole megabytes, e.g. 157286400 → 150; the format
            // slots are reordered, {1} being the user name.
            b.AppendFormat("User=\"{1}\" WorkingSet=\"{0}mb\" Uptime=\"{2}min\"",
               Environment.WorkingSet>>20, Environment.UserName,$"{(int)((DateTime.Now-Start).TotalMinutes)}").AppendLine();
            b.Append(exception.Message).AppendLine();

            try {
               var s = new StackTrace(exception);
               var frames = s.GetFrames();
               foreach (var frame in frames) {
                  var meth = frame.GetMethod()!;
                  string type = meth.ReflectedType!.FullName!;
                  string mod = Path.ChangeExtension(meth.Module.ScopeName, (string?)null);
                  // Frames from modules named Flux* (any case) or RightAngle* (exact case) get the
                  // IL offset as four hex digits and the full parameter list; others get only type
                  // and method name.
                  if (mod.StartsWith("Flux", StringComparison.InvariantCultureIgnoreCase) ||
                     mod.StartsWith("RightAngle", StringComparison.InvariantCulture)) {
                     bool first = true;
                     b.AppendFormat("  {0,4:x4} {1}.{2} (", frame.GetILOffset(), type, meth.Name);
                     foreach (var param in meth.GetParameters()) {
                        if (!first) b.Append(", ");
                        b.AppendFormat("{0} {1}", param.ParameterType.Name, param.Name);
                        first = false;
                     }
                     b.Append(')').Append(Environment.NewLine);
                  } else
                     b.AppendFormat("  {0}.{1} (...){2}", type, meth!.Name, Environment.NewLine);
               }
            } catch (Exception x) {
               // If walking frames fails, the partial text is kept and the exception's own
               // StackTrace string is appended.
               b.AppendLine();
               b.Append("Error in obtaining stack trace "+x.ToString());
               b.Append("Original exception stack trace is");
               b.Append(exception.StackTrace);
            }
            DateTime L = DateTime.Now;
            string filename = RA.DataFile($"RACrash-{L.ToString("yyMMdd-HHmmss")}-{RA.Version}.txt");
            File.WriteAllText(filename, b.ToString());
            Process.Start("notepad.exe", filename);
         }
      } catch (Exception y) {
         // Failures while building or writing the report go to the console with whatever text was
         // gathered, so ReportError doesn't throw.
         Console.WriteLine($"Crash while logging error message\r\n{y.Message}\r\n{y.StackTrace}\r\n{b}");
      }
   }
   void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
   {
      if (e.Source is TextBox) {
         // Queued on the dispatcher so the selection happens after the current focus event has
         // finished.
         Dispatcher.BeginInvoke(DispatcherPriority.Normal, new FocusHandler(OnFocus), sender as TextBox);
      }
   }
   void OnLostKeyBoardFocus(object sender, KeyboardFocusChangedEventArgs e)
   {
      if (e.Source is TextBox) {
         var txt = e.Source as TextBox;
         txt!.SelectionLength = 0;
      }
   }
   delegate void FocusHandler(TextBox txtBox);
   void OnFocus(TextBox tBox)
   {
      tBox.CaretIndex = tBox.Text.Length;
      tBox.SelectAll();
   }
   void OnLoaded(object sender, RoutedEventArgs e)
   {
      var box = sender as TextBox;
      // Attached on Loaded and removed on Unloaded, so the handler is subscribed only while the
      // text box is in the tree.
      box!.IsVisibleChanged += OnTextBoxVisibleChanged;
   }
   void OnUnloaded(object sender, RoutedEventArgs e)
   {
      var box = sender as TextBox;
      box!.IsVisibleChanged -= OnTextBoxVisibleChanged;
   }
   void OnTextBoxVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
   {
      TextBox box = (sender as TextBox)!;
      // Adorners are removed only when the box becomes hidden; a missing layer or adorner list
      // ends early, and errors during removal are ignored.
      if (!box.IsVisible) {
         var layer = AdornerLayer.GetAdornerLayer(box);
         if (layer == null) return;

         var adorners = layer.GetAdorners(box);
         if (adorners is null) return;

         try {
            foreach (var ad in adorners)
               layer.Remove(ad);
         } catch { }
      }
   }
}
