/*
 * Implements a folder tree that lists either the drives or one base folder, then the chain of
 * folders down to the current Dir, then the subfolders of Dir, each indented by level. Setting Dir
 * rebuilds the flat list mDirInfos in GatherDirInfo, repaints, and fires a Selection change to
 * watchers. Rows have the fixed height mDYHeight. mNTopDir is the first visible row and mNSelDir
 * is the highlighted one. Clicking a row sets Dir to that row's path. Clicking in the right 40 px
 * on the first or last row pages up or down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Flux.API;
using static Flux.API.Global;

namespace RightAngle
{
  internal class RDirTree : RControl
  {
    /// <summary>
    /// One row of the tree: the full path, the text shown and the indent level.
    /// </summary>
    private struct DirInf
    {
      public string Dir;
      public string Name;
      public int Level;

      public DirInf(string path, int level)
      {
        Dir = path;
        Name = Path.GetFileName(path);
        // A root such as "c:\" has an empty file name, so the whole path is shown instead.
        if (string.IsNullOrEmpty(Name))
          Name = Dir;
        Level = level;
      }

      public override string ToString()
      {
        return Dir;
      }
    }

    private Brush mBgrdBrush = RBrushes.DirTreebgrd;
    private Brush mTextBrush = RBrushes.Text;
    private Brush mSelectionBrush = RBrushes.DirTreeSelection;
    private const int TextSize = 21;
    private readonly Typeface mTF = UIExtensions.GetNormalTypeface(UILib.BigFont);
    private readonly List<DirInf> mDirInfos = new();
    private readonly double mDYHeight = 30;
    private string mDir;
    private RAPropChangedHandler mPropChangedHandler;
    private int mNSelDir;
    private int mNTopDir;
    /// <summary>
    /// Number of whole rows that fit, fixed at construction; for example, height 300 with 30 px
    /// rows gives 10.
    /// </summary>
    private readonly int mTotalCell;

    public Brush BgrdBrush
    {
      get => mBgrdBrush;
      set => mBgrdBrush = value;
    }
    public Brush TextBrush
    {
      get => mTextBrush;
      set => mTextBrush = value;
    }
    public Brush SelectionBrush
    {
      get => mSelectionBrush;
      set => mSelectionBrush = value;
    }
    public string BaseDir { get; set; }

    public string Dir
    {
      get => mDir;
      set
      {
        var dr = value;
        //The drive ends with :, you should add the last \ to keep getdirectorynames() happy.
        if (dr.EndsWith(":"))
          dr += "\\";
        mDir = dr;
        // A missing folder falls back to the program folder, and the tree is still rebuilt and the
        // event still fires.
        if (!Directory.Exists(dr))
          mDir = RALib.ProgramFolder;
        GatherDirInfo();
        InvalidateVisual();
        PFire(ERAProp.Selection);
      }
    }
    public RDirTree(double width, double height, double dyHeight = double.NaN)
    {
      Background = Brushes.Transparent;
      if (!double.IsNaN(dyHeight))
        mDYHeight = dyHeight;
      mTotalCell = (int)(height / mDYHeight);
      Width = width;
      Height = height;
      ClipToBounds = true;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      var pt = e.GetPosition(this);
      var nCell = (int)(pt.Y / mDYHeight);
      if (pt.X > Width - 40)
      {
        if (CanScrollDown() && nCell == mTotalCell - 1)
        {
          // Paging moves one row less than a screen so the old bottom row becomes the top one,
          // clamped so the last page is full; with 50 rows and 10 cells, top 0 goes to 9, and top
          // 36 goes to min(45, 40) = 40.
          mNTopDir = Math.Min(mNTopDir + mTotalCell - 1, mDirInfos.Count - mTotalCell);
          InvalidateVisual();
        }
        if (CanScrollUp() && nCell == 0)
        {
          // Pages upward by the same step without going below row 0.
          mNTopDir = Math.Max(0, mNTopDir - (mTotalCell - 1));
          InvalidateVisual();
        }
        return;
      }

      // Turns the visible row into an index into mDirInfos.
      nCell = mNTopDir + nCell;
      if (nCell >= 0 && nCell < mDirInfos.Count)
        Dir = mDirInfos[nCell].Dir;
    }

    protected override void OnRender(DrawingContext dc)
    {
      dc.DrawRectangle(BgrdBrush, null, new(0, 0, Width, Height));
      for (var i = 0; i < mTotalCell; i++)
      {
        var id = mNTopDir + i;
        if (id < 0 || id >= mDirInfos.Count)
          break;
        if (mNSelDir == id)
          dc.DrawRectangle(SelectionBrush, null, new(0, i * mDYHeight, Width, mDYHeight));
        // Each level indents 25 px after an 8 px margin.
        dc.DrawText(mDirInfos[id].Name, mTF, TextSize, TextBrush, mDirInfos[id].Level * 25 + 8, i * mDYHeight, TextAlignment.Left);
      }

      if (CanScrollUp())
        dc.DrawText(RUtils.Up, new(Width - 10, 0));
      if (CanScrollDown())
        dc.DrawText(RUtils.Down, new(Width - 10, (mTotalCell - 1) * mDYHeight));
    }

    private void GatherDirInfo()
    {
      mDirInfos.Clear();
      // Splits the path into non-empty parts; for example, "c:\a\b" gives ["c:", "a", "b"].
      var parts = Dir.Split('\\').Where(a => a != "").ToArray();
      string[] seedParts;
      string[] resultDirs;
      if (BaseDir == null)
      {
        // Without BaseDir the top rows are all drives with the trailing backslash cut and
        // lowercased, so "C:\" becomes "c:". seedParts holds only Dir's drive.
        resultDirs = Environment.GetLogicalDrives().Select(a => a[..^1].ToLower()).ToArray();
        seedParts = [parts[0]];
      }
      else
      {
        // With BaseDir there is a single top row, and its depth within Dir's parts is
        // seedParts.Length - 1.
        seedParts = BaseDir.Split('\\');
        resultDirs = [seedParts.Last()];
      }

      for (var i = 0; i < resultDirs.Length; i++)
      {
        var dr = resultDirs[i];
        if (BaseDir != null)
          dr = BaseDir;
        mDirInfos.Add(new(dr, 0));
        // Only the top row matching Dir's part at the base depth is expanded, compared
        // case-insensitively. Other top rows stay single rows.
        if (resultDirs[i].ToLower() != parts[seedParts.Length - 1].ToLower())
          continue;

        //Record the base folder level
        var capacity = seedParts.Length - 1;
        //Absolute level
        for (var j = capacity; j < parts.Length; j++)
        {
          // Builds the path from the first j+1 parts. The base row was added above, so j ==
          // capacity adds nothing. With capacity 0 and parts ["c:", "a", "b"], this adds "c:\a" at
          // level 1 and "c:\a\b" at level 2.
          var path = string.Join("\\", parts.Take(j + 1).ToArray());
          if (j != capacity)
            mDirInfos.Add(new(path, j - capacity));
          if (j == parts.Length - 1)
          {
            // Dir's own row becomes the selection, and its subfolders follow one level deeper.
            mNSelDir = mDirInfos.Count - 1;
            var subDirs = Array.Empty<string>();
            // Any failure reading subfolders leaves Dir shown with no children instead of
            // throwing.
            try
            {
              subDirs = Directory.GetDirectories(Dir);
            }
            catch
            {
            }
            foreach (var subDir in subDirs)
            {
              var info = new DirInf(subDir, j + 1 - capacity);
              mDirInfos.Add(info);
            }
          }
        }
      }
      RA.ClampMin(ref mNTopDir, 0, mDirInfos.Count - mTotalCell);
    }

    private bool CanScrollUp()
    {
      return mNTopDir > 0;
    }

    private bool CanScrollDown()
    {
      return mNTopDir < (mDirInfos.Count - mTotalCell);
    }

    public void PWatch(RAPropChangedHandler handler, [CallerFilePath]string file = "", [CallerLineNumber]int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);

    public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);

    //This is fired in at most two cases: drive/directory selection
    private void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
  }
}
