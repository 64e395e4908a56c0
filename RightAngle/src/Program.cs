/*
 * Entry point on an STA thread: sets invariant culture and UI culture, then runs the App.
 */
using System.Globalization;

namespace RightAngle;

class Program
{
   [STAThread]
   static void Main(string[] args)
   {
      Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
      App app = new();
      app.Run();
   }
}
