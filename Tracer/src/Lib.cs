/*
 * Resolves relative file names to absolute paths, either beside the entry executable or under a
 * folder in the machine-wide application data directory, and holds the wheel zoom step.
 */
using System;
using System.IO;
using System.Reflection;

namespace Tracer
{
  internal static class Lib
  {
    public static string GetLocalFile(string file)
    {
      Assembly exeAssembly = Assembly.GetEntryAssembly();
      string dirName = Path.GetDirectoryName(exeAssembly.Location);
      return Path.GetFullPath(Path.Combine(dirName, file));
    }
    public static string GetDataFile(string file)
    {
      string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lanmetec\RA\RData\");
      return Path.GetFullPath(Path.Combine(dataDir, file));
    }
    public static double ZoomFactor = 1.1;
  }
}
