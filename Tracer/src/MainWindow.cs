/*
 * Main window that loads a trace file into a TracerElem drawing area and shows per-channel
 * readings in a five-column status bar. The constructor builds the menu, the status bar and the
 * bordered drawing area. It then loads the data-folder trace file or a local fallback, and finally
 * builds and fills the status columns. SetFile must run before CreateUI because the columns are
 * sized from mTrace. Key presses and RefreshStatus rewrite the readings after the tracer's
 * positions change, while the File menu commands reload, copy or export the loaded trace.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Tracer
{
  internal class MainWindow : Window
  {
    /// <summary>
    /// Set by the constructor and returned by It, so It gives the most recently constructed window.
    /// </summary>
    static MainWindow sIt;

    readonly DockPanel mPanel;
    readonly StatusBar mStatus;
    /// <summary>
    /// These label arrays are reallocated by CreateUI, with one entry per channel, and filled by
    /// UpdateStatus; their lengths must match the current trace's channel count.
    /// </summary>
    TextBlock[] mLine1;
    TextBlock[] mLine2;
    TextBlock[] mTime;
    TextBlock[] mMax;
    TextBlock[] mTitle;
    readonly Menu mMenu;
    readonly TracerElem mTracer;
    Trace mTrace;
    readonly CmdRouter mRouter;
    readonly DwgWidget mWidget;

    public MainWindow()
    {
      Content = mPanel = new DockPanel();
      mStatus = new StatusBar();
      mMenu = new Menu();
      mRouter = new CmdRouter();
      sIt = this;

      mPanel.Children.Add(mMenu);
      DockPanel.SetDock(mMenu, Dock.Top);
      AddMenuItem();

      var statusBrush = new SolidColorBrush(Color.FromRgb(96, 96, 96));
      statusBrush.Freeze();

      mPanel.Children.Add(mStatus);
      mStatus.Background = statusBrush;
      DockPanel.SetDock(mStatus, Dock.Bottom);

      Border borderPanel = new()
      {
        Background = statusBrush,
        ClipToBounds = true,
      };
      borderPanel.ClipToBounds = true;

      borderPanel.Child = mTracer = new TracerElem();
      mPanel.Children.Add(borderPanel);

      // The file in the data folder is used when it exists; otherwise the local path is used.
      string fileName;
      if (File.Exists(fileName = Lib.GetDataFile(Trace.TraceFileName)))
        SetFile(fileName);
      else
        SetFile(Lib.GetLocalFile(Trace.TraceFileName));
      WindowState = System.Windows.WindowState.Maximized;

      mRouter.SetMainWindow(this);

      // The widget gets both the border and the tracer element, and is detached again in OnClosed.
      mWidget = new DwgWidget(borderPanel, mTracer);
      mWidget.Attach();

      CreateUI();

      UpdateStatus();
    }

    public static MainWindow It => sIt;

    protected override void OnClosed(System.EventArgs e)
    {
      base.OnClosed(e);
      mWidget.Detach();
    }


    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);

      // Keys do nothing until a trace is loaded. N toggles SelectionIdx between 0 and 1, which
      // chooses whether the arrow keys change PosX or Pos2X.
      if (mTrace == null)
        return;
      if (e.Key == Key.N)
        mTracer.SelectionIdx = (mTracer.SelectionIdx + 1) % 2;

      // Left subtracts one and Right adds one to the selected position; for example, SelectionIdx
      // 1 with Right turns a Pos2X of 40 into 41. The element is then redrawn and the readings
      // refreshed.
      if (e.Key == Key.Left || e.Key == Key.Right)
      {
        int x = e.Key == Key.Left ? -1 : 1;
        if (mTracer.SelectionIdx == 0)
          mTracer.PosX += x;
        else
          mTracer.Pos2X += x;
        mTracer.InvalidateVisual();
        RefreshStatus();
      }
    }

    public void RefreshStatus()
    {
      // Builds the status columns on first use when the status bar is empty, then rewrites their
      // values.
      if (mTrace == null)
        return;
      if (!mStatus.HasItems)
        CreateUI();
      UpdateStatus();
    }

    [CmdSink("cmd:FileExit")]
    void CmdExit() => Close();
    [CmdSink("cmd:FileOpen")]
    void CmdOpen()
    {
      // Cancelling the dialog leaves the current file and the status bar untouched.
      OpenFileDialog save = new();
      save.DefaultExt = ".dat";
      if (save.ShowDialog() != true)
        return;
      SetFile(save.FileName);
      // The status columns are rebuilt so the text block arrays match the channels of the new file.
      mStatus.Items.Clear();
      CreateUI();
      UpdateStatus();
    }

    [CmdSink("cmd:FileSave")]
    void CmdSave()
    {
      SaveFileDialog save = new();
      save.DefaultExt = ".dat";
      save.Filter = "Trace file|*.dat";
      if (save.ShowDialog() != true)
        return;

      // Save writes a byte copy of the loaded trace file, overwriting any file already at the
      // chosen path.
      File.Copy(mTracer.FileName, save.FileName, true);
    }

    [CmdSink("cmd:FileSaveAs")]
    void CmdSaveAs()
    {
      SaveFileDialog save = new();
      save.DefaultExt = ".csv";
      save.Filter = "CSV UTF-8 (Comma delimited)|*.csv";
      if (save.ShowDialog() != true)
        return;

      // Save As exports the in-memory trace as comma-separated text rather than copying the file.
      File.WriteAllText(save.FileName, mTrace.ToCSV());
    }

    void AddMenuItem()
    {
      // Each Tag string equals the CmdSink name on one handler in this class; for example, Open
      // carries cmd:FileOpen, as CmdOpen does.
      var head = new MenuItem { Header = "_File" };
      mMenu.Items.Add(head);
      var items = head.Items;
      items.Add(new MenuItem { Header = "_Open", InputGestureText = "Ctrl+O", Tag = "cmd:FileOpen" });
      items.Add(new MenuItem { Header = "_Save", InputGestureText = "Ctrl+S", Tag = "cmd:FileSave" });
      items.Add(new MenuItem { Header = "Save _As...", Tag = "cmd:FileSaveAs" });
      head.Items.Add(new Separator());
      items.Add(new MenuItem { Header = "E_xit", Tag = "cmd:FileExit" });
    }

    void CreateUI()
    {
      var trace = mTrace;
      // Arrays are sized from the current trace, so labels from an earlier build that remain in
      // the status bar are no longer written; CmdOpen clears the items first for that reason.
      mTitle = new TextBlock[trace.Names.Count];
      var ptsCount = trace.Positions.Count;
      mLine1 = new TextBlock[ptsCount];
      mLine2 = new TextBlock[ptsCount];
      mTime = new TextBlock[ptsCount];
      mMax = new TextBlock[ptsCount];

      StackPanel stack = new StackPanel { Orientation = Orientation.Vertical };
      var style = new Style(typeof(TextBlock));
      style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
      // The style is registered with itself as key, so it applies only where a TextBlock sets
      // Style explicitly, as every label here does.
      stack.Resources.Add(style, style);

      var sep = new Style(typeof(Separator));
      var sepBrush = new SolidColorBrush(Color.FromRgb(160,160,160));
      sepBrush.Freeze(); // Freeze it to safe system resource
      sep.Setters.Add(new Setter(BackgroundProperty, sepBrush));

      stack.Add(new TextBlock { Text = "Name", HorizontalAlignment = HorizontalAlignment.Center, Style = style });
      for (int i = 0; i < trace.Names.Count; ++i)
      {
        // Each name takes its channel's stored colour; a table-only channel, stored transparent, is white.
        var brush = new SolidColorBrush(trace.Colors[i].A == 0 ? Colors.White : trace.Colors[i]);
        brush.Freeze(); // Freeze it to safe system resource
        stack.Add(mTitle[i] = new TextBlock { Style = style, Text = trace.Names[i], Foreground = brush });
      }
      mStatus.Items.Add(stack);
      mStatus.Items.Add(new Separator { Style = sep });

      stack = new StackPanel { Orientation = Orientation.Vertical };
      stack.Add(new TextBlock { Text = "Line 1", Style = style, HorizontalAlignment = HorizontalAlignment.Center });
      var pts = trace.Positions;
      for (int i = 0; i < pts.Count; ++i)
        stack.Add(mLine1[i] = new TextBlock { Style = style, Text = pts[i].Y.ToS(3) });

      mStatus.Items.Add(stack);
      mStatus.Items.Add(new Separator { Style = sep });

      stack = new StackPanel { Orientation = Orientation.Vertical };
      stack.Add(new TextBlock { Text = "Line 2", Style = style, HorizontalAlignment = HorizontalAlignment.Center });
      pts = trace.Positions2;
      for (int i = 0; i < pts.Count; ++i)
        stack.Add(mLine2[i] = new TextBlock { Style = style, Text = pts[i].Y.ToS(3) });

      mStatus.Items.Add(stack);
      mStatus.Items.Add(new Separator { Style = sep });

      stack = new StackPanel { Orientation = Orientation.Vertical };
      stack.Add(new TextBlock { Text = "Time", HorizontalAlignment = HorizontalAlignment.Center, Style = style });
      pts = trace.Positions;
      for (int i = 0; i < pts.Count; ++i)
        stack.Add(mTime[i] = new TextBlock { Style = style, Text = pts[i].X.ToS(3) });

      mStatus.Items.Add(stack);
      mStatus.Items.Add(new Separator { Style = sep });

      stack = new StackPanel { Orientation = Orientation.Vertical };
      stack.Add(new TextBlock { Text = "Max", HorizontalAlignment = HorizontalAlignment.Center, Style = style });
      pts = trace.Positions;
      for (int i = 0; i < pts.Count; ++i)
        stack.Add(mMax[i] = new TextBlock { Style = style });
      mStatus.Items.Add(stack);

      InvalidateMeasure();
    }

    void SetFile(string fileName)
    {
      mTracer.SetFile(fileName);
      mTrace = mTracer.Trace;
      // The title shows the loaded file's name without its folder or extension.
      Title = "Tracer - " + Path.GetFileNameWithoutExtension(mTracer.FileName);
    }

    void UpdateStatus()
    {
      // Assumes CreateUI already sized the label arrays for this trace; row i shows channel i's
      // values at the two cursor indexes.
      Trace trace = mTrace;

      for (int i = 0; i < trace.Names.Count; ++i)
        mTitle[i].Text = trace.Names[i];

      var ptsCount = trace.Positions.Count;
      var pts1 = trace.Positions;
      var pts2 = trace.Positions2;

      for (int i = 0; i < ptsCount; ++i)
      {
        var val1 = pts1[i].Y;
        var val2 = pts2[i].Y;
        var mxV = trace.DataPts[i].MaxBy(a => a.Y).Y;
        // For a reversed channel, the readings show magnitudes and the maximum becomes the negated
        // minimum; for example, points -3, -1 and -7 show a max of 7 instead of -1.
        if (trace.IsReversed(i))
        {
          val1 = Math.Abs(val1);
          val2 = Math.Abs(val2);
          mxV = -trace.DataPts[i].MinBy(a => a.Y).Y;
        }
        mLine1[i].Text = val1.ToS(3);
        mLine2[i].Text = val2.ToS(3);

        // Every row gets the same time: the absolute gap between the two cursor times. For
        // example, cursor times of 12.5 and 20 give 7.5 ms.
        mTime[i].Text = Math.Abs(trace.TimePos2 - trace.TimePos).ToS(3) + " ms";
        mMax[i].Text = mxV.ToS(3);
      }
    }
  }
}
