/*
 * Shows up to 15 file names at a time, each with its last write time at the right, and pages
 * through them with arrow areas at the right edge. Entries come either from matching each pattern
 * in mSpecs against Dir or from a list given through Files. Both paths sort the entries by name
 * without extension. Clicks select one entry or, with MultiSel, toggle several, and SelectedFile
 * and SelectedFiles read the result back.
 */
namespace RightAngle;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

internal class RFileList : RControl
{
    private string mDir;
    private List<FileInf> mFileInfos = [];
    /// <summary>
    /// Number of visible lines, which also sets the paging step.
    /// </summary>
    private const int CYLines = 15;
    private int mSelectedIdx = -1;
    private const int FileTxtSize = 21;
    private const int ArrowRightMargin = 10;
    private int mTopFile;
    /// <summary>
    /// Line height: the big font's height at FileTxtSize plus 6.
    /// </summary>
    private readonly int mDYLine;
    private readonly string[] mSpecs;
    private readonly Typeface mTf = UIExtensions.GetNormalTypeface(UILib.BigFont);

    public RFileList(string[] spec, double width, double height)
    {
        Width = width;
        Height = height;
        mSpecs = spec;
        mDYLine = (int)UILib.BigFont.GetHeight(FileTxtSize) + 6;
    }

    public string Dir
    {
        get => mDir;
        set
        {
            // Changing the folder clears the selection and returns to the top. A folder that does
            // not exist leaves the previous entries in place.
            mDir = value;
            mSelectedIdx = -1;
            mTopFile = 0;
            if (Directory.Exists(mDir))
            {
                GatherFileInfo();
                InvalidateVisual();
            }
        }
    }

    public List<string> Files
    {
        // Write-only: replaces the entries with the given paths instead of reading a folder.
        set
        {
            PopulateInfo(value);
            InvalidateVisual();
        }
    }

    public bool MultiSel { get; set; }

    /// <summary>
    /// Returns an empty string when no valid line is selected.
    /// </summary>
    public string SelectedFile => mSelectedIdx.Between(0, mFileInfos.Count - 1) ? mFileInfos[mSelectedIdx].FullName : "";
    public IEnumerable<string> SelectedFiles => mFileInfos.Where(a => a.Selected).Select(a => a.FullName);

    public void SelectFirst()
    {
        mSelectedIdx = 0;
        mTopFile = 0;
        InvalidateVisual();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        var selectedIdx = (int)(p.Y / mDYLine);
        // Clicks within 40 units of the right edge hit the arrow area: the last line pages down
        // and the first line pages up, each by 14 lines so one line stays in view. With 40 files,
        // paging down from 0 goes to min(14, 25) = 14, then to min(28, 25) = 25, so the last page
        // stays full.
        if (p.X > Width - 40)
        {
            if (CanScrollDown() && selectedIdx == 14)
            {
                mTopFile = Math.Min(mTopFile + CYLines - 1, mFileInfos.Count - CYLines);
                InvalidateVisual();
            }

            if (CanScrollUp() && selectedIdx == 0)
            {
                mTopFile = Math.Max(0, mTopFile - (CYLines - 1));
                InvalidateVisual();
            }

            return;
        }

        // The clicked line becomes an index into all entries. MultiSel toggles that entry's flag,
        // while single mode moves the flag from the previous entry; in both cases it becomes
        // mSelectedIdx.
        selectedIdx += mTopFile;
        if (selectedIdx >= 0 && selectedIdx < mFileInfos.Count)
        {
            if (MultiSel)
                mFileInfos[selectedIdx].Selected = !mFileInfos[selectedIdx].Selected;
            else
            {
                if (mSelectedIdx.Between(0, mFileInfos.Count - 1))
                    mFileInfos[mSelectedIdx].Selected = false;
                mFileInfos[selectedIdx].Selected = true;
            }

            mSelectedIdx = selectedIdx;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Drawing stops early when the entries run out.
        for (var i = 0; i < CYLines; i++)
        {
            var iIdx = i + mTopFile;
            if (!iIdx.Between(0, mFileInfos.Count - 1))
                break;
            var y = i * mDYLine + 3;
            var selected = mSelectedIdx == iIdx;
            // MultiSel highlights by each entry's flag, while single mode highlights by
            // mSelectedIdx.
            if (MultiSel)
                selected = mFileInfos[iIdx].Selected;
            if (selected)
                dc.DrawRectangle(RBrushes.CellSelection, null, new Rect(1, y - 2, Width - 2 * RMisc.BorderThickness, mDYLine));

            var time = mFileInfos[iIdx].Time;
            var t = UI.MakeText(time.ToString("yyyy-MM-dd  HH:mm"), FileTxtSize, mTf, null, TextAlignment.Right);
            var wid = RUtils.Up.Width + 20;
            dc.DrawText(t, new Point(Width - wid, y));
            // Long names are clipped to the space left of the time text, with a 5-unit gap.
            dc.PushClip(new RectangleGeometry(new Rect(1, y - 2, Width - wid - t.Width - 5, mDYLine)));
            dc.DrawText(mFileInfos[iIdx].Name, mTf, FileTxtSize, RBrushes.Text, ArrowRightMargin, y, TextAlignment.Left);
            dc.Pop();
        }

        // Arrows appear only when scrolling that way is possible, on the first and last lines,
        // matching the click areas.
        if (CanScrollUp())
            dc.DrawText(RUtils.Up, new Point(Width - ArrowRightMargin, 0));
        if (CanScrollDown())
            dc.DrawText(RUtils.Down, new Point(Width - ArrowRightMargin, (CYLines - 1) * mDYLine));
    }

    /// <summary>
    /// Each pattern is matched separately and a pattern that throws is skipped, so a file matching
    /// two patterns appears twice.
    /// </summary>
    private void GatherFileInfo()
    {
        var lstFiles = new List<string>();
        foreach (var s in mSpecs)
            try
            {
                lstFiles.AddRange(Directory.GetFiles(mDir, s));
            }
            catch
            {
            }

        PopulateInfo(lstFiles);
    }

    private void PopulateInfo(List<string> files)
    {
        mFileInfos.Clear();
        for (var i = 0; i < files.Count; i++)
            mFileInfos.Add(new FileInf(files[i]));

        // Sorting happens on every population, so the order of the given list is not kept.
        mFileInfos = mFileInfos.OrderBy(a => Path.GetFileNameWithoutExtension(a.Name), CybeleticOrder.It).ToList();
    }

    private bool CanScrollUp() => mTopFile > 0;

    /// <summary>
    /// True while entries remain past the last visible line.
    /// </summary>
    private bool CanScrollDown() => mTopFile < mFileInfos.Count - CYLines;

    /// <summary>
    /// Snapshot of one file's name, last write time and size, taken when the entry is made;
    /// Selected is the only field that changes.
    /// </summary>
    private class FileInf
    {
        public readonly string Name;
        public readonly DateTime Time;
        public readonly string FullName;
        public readonly int Length;
        public bool Selected;

        public FileInf(string file)
        {
            var fi = new System.IO.FileInfo(FullName = file);
            Name = Path.GetFileName(file);
            Time = fi.LastWriteTime;
            Length = (int)fi.Length;
        }
    }
}
