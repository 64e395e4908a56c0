using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace RightAngle;

/// <summary>
/// Closes pop-up windows (keyboards, small dialogs) when the user presses the mouse outside them,
/// and reads the global mouse state for windows that are dragged by polling.
/// </summary>
internal static class MouseManager
{
  /// <summary>
  /// True while the left button is down anywhere on the screen.
  /// </summary>
  public static bool IsMouseDown => (NativeMethods.GetAsyncKeyState(NativeMethods.VK_LBUTTON) & 0x8000) != 0;

  /// <summary>
  /// The cursor position on the screen, in pixels.
  /// </summary>
  public static Point GetCursorPosition()
  {
    NativeMethods.GetCursorPos(out var pt);
    return new Point(pt.X, pt.Y);
  }

  /// <summary>
  /// The window is closed by the next mouse press outside it, in a window that reports its presses
  /// through InvokeMouseDown; it is forgotten once closed.
  /// </summary>
  public static void CloseOnClickOutside(Window window)
  {
    if (sWatched.Contains(window))
      return;
    sWatched.Add(window);
    window.Closed += (_, _) => sWatched.Remove(window);
  }

  /// <summary>
  /// Restarts the grace time in which presses close nothing, so the press that opened a pop-up
  /// does not close it again at once.
  /// </summary>
  public static void ResetTimer() => sSinceReset.Restart();

  /// <summary>
  /// Called from a window's OnMouseDown: closes each watched window that was not pressed, unless
  /// it is the pressed window's parent dialog (a dialog opened from a pop-up keeps the pop-up).
  /// </summary>
  public static void InvokeMouseDown(Window sender, MouseButtonEventArgs e)
  {
    if (sSinceReset.ElapsedMilliseconds < GraceMS || sWatched.Count == 0)
      return;
    var pt = sender.PointToScreen(e.GetPosition(sender));
    foreach (var w in sWatched.ToArray())
    {
      if (w == sender || !w.IsVisible || IsParentOf(w, sender))
        continue;
      if (new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight).Contains(pt))
        continue;
      w.Close();
    }
  }

  static bool IsParentOf(Window w, Window sender)
  {
    for (var p = (sender as RDialog)?.ParentWin; p != null; p = p.ParentWin)
    {
      if (p == w)
        return true;
      // The main window is its own root; stop there.
      if (p == p.ParentWin)
        break;
    }
    return false;
  }

  const int GraceMS = 300;
  static readonly List<Window> sWatched = [];
  static readonly Stopwatch sSinceReset = Stopwatch.StartNew();
}
