/*
 * Shows a scrolling grid of file tiles, each filled by a CellDetail subclass T built from a file
 * name. File names come from an IProgramSrc, which either enumerates by extension or searches, and
 * then sorts them into mFiles. UpdateRowAndColumnNumber fits the grid to the available size and
 * stretches the tiles. mTopRow picks the first visible row, and AddCells rebuilds every visible
 * cell from these values whenever the view changes. Selection is either the single mSelectedFile
 * or, in multiple mode, the mSelectedFiles set; clicks update it and fire ERAProp.Selection to
 * watchers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RightAngle;

/// <summary>
/// CellSize must be set before any sizing call, since UpdateRowAndColumnNumber deconstructs it.
/// </summary>
internal class FolderView<T> : RControl, INotifyRAPropChanged where T : CellDetail, new()
{
    private bool mAllowMultipleSelection;

    private List<string> mFiles = new();
    private string mSearchString;
    private string mSelectedFile;
    private readonly HashSet<string> mSelectedFiles = new();

    private readonly Canvas mCanvas = new();
    /// <summary>
    /// Gap between tiles in both directions; it is also part of the stride used for placing cells
    /// and hit-testing clicks.
    /// </summary>
    private readonly double mCellMargin;
    private int mColumn;
    private readonly string mExtn;
    private int mRow;
    /// <summary>
    /// Tile size after stretching to fill the view; it starts from CellSize.
    /// </summary>
    private double mTileLength;
    private double mTileHeight;
    /// <summary>
    /// Index of the first visible row, so the first visible file is mTopRow * mColumn.
    /// </summary>
    private int mTopRow;
    private readonly IProgramSrc mPgmSrc;
    /// <summary>
    /// Init is called on the source before the first load. Here the grid has no rows or columns yet
    /// and Width is still unset, so the load only fills and sorts mFiles. Cells appear after a
    /// later sizing call.
    /// </summary>
    public FolderView(IProgramSrc src, string fileExtn, int cellMargin, ESortBy option)
    {
        mPgmSrc = src;
        Content = mCanvas;
        mExtn = fileExtn;
        mCellMargin = cellMargin;
        Background = RBrushes.FolderViewBgrd;
        Padding = new Thickness(RMisc.Padding);
        mPgmSrc.Init();
        ReloadFiles(option);
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Fant);
        Name = $"{ERNames.FolderView}";           
    }

    public bool AllowMultipleSelection
    {
        get => mAllowMultipleSelection;
        set
        {
            if (mAllowMultipleSelection == value)
                return;

            mAllowMultipleSelection = value;
            // Turning multiple mode on carries the current single selection into the set. Turning
            // it off keeps the first file of the set, or else the first file in the list, as the
            // single selection and empties the set.
            if (value)
            {
                if (mSelectedFile != null)
                    mSelectedFiles.Add(mSelectedFile);
            }
            else
            {
                mSelectedFile = mSelectedFiles.FirstOrDefault();
                mSelectedFile ??= mFiles.FirstOrDefault();
                mSelectedFiles.Clear();
            }

            ReloadCells();
        }
    }

    public Tuple<int, int> CellSize { get; set; }
    public string DontDeselect { get; set; }
    public List<string> Files => mFiles;
    /// <summary>
    /// -1 means there is no limit on how many files can be selected in multiple mode.
    /// </summary>
    public int MaxSelectionCnt { get; set; } = -1;

    public string SearchString
    {
        get => mSearchString;
        set => mSearchString = value;
    }

    public string SelectedFile
    {
        get => mSelectedFile;
        set
        {
            // A new value is kept only if ScrollTo finds it in Files; a null or unknown name
            // clears the selection. The grid is then rebuilt.
            if (mSelectedFile == value)
                return;

            mSelectedFile = value;
            if (!ScrollTo(value))
                mSelectedFile = null;
            ReloadCells();
        }
    }

    public ICollection<string> SelectedFiles => mSelectedFiles;
    /// <summary>
    /// Looks only at cells currently on the canvas, so this is null when the selected file is
    /// scrolled out of view.
    /// </summary>
    public CellDetail SelectedCellDetail => mCanvas.Children.OfType<FolderViewCell>().FirstOrDefault(a => a.IsSelected)?.Details;

    public bool CanScrollUp() => mTopRow > 0;

    /// <summary>
    /// True while files remain past the last visible row. For example, with 4 columns, 3 rows and
    /// mTopRow 1, 4 + 12 = 16 &lt; 20 files, so it can scroll.
    /// </summary>
    public bool CanScrollDown() => (mTopRow * mColumn) + (mRow * mColumn) < Files.Count;

    /// <summary>
    /// Deletes through the source and drops the name from the list; null or unknown names are
    /// ignored. In single mode the selection moves to the file that took its place, or to the
    /// previous one when the last was removed: with 3 files, deleting index 2 leaves 2 files and
    /// selects Files[1].
    /// </summary>
    public void DeleteProgram(string fileName)
    {
        if (fileName == null)
            return;

        var idx = Files.IndexOf(fileName);
        if (idx == -1)
            return;

        mPgmSrc.Delete(fileName);
        Files.RemoveAt(idx);

        if (AllowMultipleSelection)
            return;

        if (Files.Count == 0)
            SelectedFile = null;
        else
            SelectedFile = Files[idx == Files.Count ? idx - 1 : idx];
    }

    public void DeletePrograms()
    {
        mSelectedFiles.ForEach(a => DeleteProgram(a));
    }

    public void ReloadSelected()
    {
        mCanvas.Children.OfType<FolderViewCell>().FirstOrDefault(a => a.IsSelected)?.ReloadDetails();
    }

    /// <summary>
    /// Swaps the selected name in place, keeping its position, then selects the new name. Nothing
    /// happens when nothing is selected.
    /// </summary>
    public void ChangeSelectedDetails(string fileName)
    {
        if (SelectedFile != null)
        {
            var idx = Files.IndexOf(SelectedFile);
            if (idx != -1)
                Files[idx] = fileName;
            SelectedFile = fileName;
        }
    }

    /// <summary>
    /// Falls back to the first file when the name is null or not in the list.
    /// </summary>
    public void Select(string fileName)
    {
        SelectedFile = fileName;
        if (SelectedFile == null)
            SelectFirstValid();
    }

    public void SelectAll()
    {
        // Only fills the set; the highlights show the next time the cells are rebuilt.
        mSelectedFiles.AddRange(Files);
    }

    /// <summary>
    /// Refits the grid to the current Width and Height and returns to the top. It then scrolls so
    /// the selection is visible before rebuilding.
    /// </summary>
    public void RefreshCells()
    {
        UpdateRowAndColumnNumber(Width, Height);
        ResetToTop();
        ScrollTo(SelectedFile);
        ReloadCells();
    }

    public void ReloadFiles(ESortBy option)
    {
        // A blank search string lists every file with the extension; otherwise the search results
        // are shown.
        var files = mSearchString.IsBlank()
            ? mPgmSrc.Enumerate(mExtn)
            : mPgmSrc.Search(mSearchString);
        LoadFiles(files, option);
    }

    public void ReArrangeFiles(ESortBy option)
    {
        // Sorting replaces mFiles with a new list, so a list obtained earlier from Files is not
        // reordered.
        mFiles = mPgmSrc.Sort(mFiles, option).ToList();
        ScrollTo(SelectedFile);
        ReloadCells();
    }

    public void LoadFiles(IEnumerable<string> files, ESortBy option)
    {
        mFiles.Clear();
        mFiles.AddRange(files);
        ReArrangeFiles(option);
    }

    /// <summary>
    /// A positive direction moves up one row and a negative one moves down one row, each only when
    /// there is room. Zero just rebuilds.
    /// </summary>
    public void Scroll(int nDir)
    {
        if (nDir > 0 && CanScrollUp())
            mTopRow--;
        if (nDir < 0 && CanScrollDown())
            mTopRow++;
        ReloadCells();
    }

    public void SelectFirstValid()
    {
        if (SelectedFile == null || !mFiles.Contains(SelectedFile))
            SelectedFile = mFiles.FirstOrDefault();
    }

    /// <summary>
    /// If the size is unchanged, the cells are just rebuilt and true is returned. Otherwise the
    /// grid is refitted, which also returns to the top row, a selection is ensured, and the cells
    /// are rebuilt. The result is false when not even one tile fits; Width and Height then keep
    /// their old values.
    /// </summary>
    public bool UpdateSizeAndLoadCells(double width, double height)
    {
        if (width.EQ(Width) && height.EQ(Height))
        {
            ReloadCells();
            return true;
        }

        var result = UpdateRowAndColumnNumber(width, height);
        if (SelectedFile == null)
            SelectFirstValid();
        AddCells();

        return result;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // Compares the click position relative to the main window with the reported cursor
        // position. The click is ignored when their squared distance exceeds 100000, which is
        // about 316 units apart.
        var p = e.GetPosition(this);
        var rPos = e.GetPosition(RA.MainWin);
        var cPos = MouseManager.GetCursorPosition();
        if (rPos.DistToSq(cPos) > 100000)
        {
            Console.WriteLine($"Suspicious with {rPos.DistToSq(cPos)}");
            return;
        }

        // Maps the point to a grid cell by tile stride. With tiles 100 wide and a margin of 10, X
        // 250 gives column 2. With a row stride of 160, Y 170 gives row 1, so in a 4-column grid
        // the child index is 1*4+2 = 6, matching the order in which AddCells adds children.
        var yIdx = (int)(p.Y / (mTileHeight + mCellMargin));
        var xIdx = (int)(p.X / (mTileLength + mCellMargin));
        if (yIdx < 0 || yIdx >= mRow || xIdx < 0 || xIdx >= mColumn)
            return;

        var idx = (yIdx * mColumn) + xIdx;
        if (idx < 0 || idx > mCanvas.Children.Count - 1)
            return;
        if (mCanvas.Children[idx] is not FolderViewCell c || c.IsEmpty)
            return;
        // In single mode, clicking the already selected tile does nothing.
        if (!mAllowMultipleSelection && c.IsSelected)
            return;
        if (mAllowMultipleSelection)
        {
            // The DontDeselect file cannot be unselected by clicking it.
            if (c.FileName == DontDeselect && c.IsSelected)
                return;

            // At the limit, clicking a new tile first evicts one selected file: the last one the
            // set enumerates, or the first other one if that file is DontDeselect. The eviction
            // only happens when that file has a cell on the canvas.
            if (MaxSelectionCnt != -1 && mSelectedFiles.Count >= MaxSelectionCnt &&!c.IsSelected)
            {
                var toRemove = mSelectedFiles.Last();
                if (toRemove == DontDeselect)
                    toRemove = mSelectedFiles.FirstOrDefault(a => a != DontDeselect);
                var x = mCanvas.Children.OfType<FolderViewCell>().FirstOrDefault(a => a.FileName == toRemove);
                if (x != null)
                {
                    mSelectedFiles.Remove(x.FileName);
                    x.IsSelected = false;
                }
            }

            if (c.IsSelected)
                mSelectedFiles.Remove(c.FileName);
            else
                mSelectedFiles.Add(c.FileName);
            c.IsSelected = !c.IsSelected;
        }
        else
        {
            // Only the field is set here, not SelectedFile, so no scroll or rebuild happens; the
            // highlight just moves between the existing cells.
            mSelectedFile = c.FileName;
            var prev = mCanvas.Children.OfType<FolderViewCell>().FirstOrDefault(a => a.IsSelected);
            if (prev != null)
                prev.IsSelected = false;
            c.IsSelected = true;            
        }

        // Watchers hear of every accepted click, and then the clicked cell repaints.
        PFire(ERAProp.Selection);
        c.InvalidateVisual();
    }

    private void AddCell(FolderViewCell fvc, int row, int column)
    {            
        // Cells sit on a stride of tile size plus margin, so the margin forms the gap to the right
        // of and below each tile.
        fvc.Left = column * (mTileLength + mCellMargin);
        fvc.Top = row * (mTileHeight + mCellMargin);
        // A cell is highlighted when its file is in the set in multiple mode, or equals
        // mSelectedFile in single mode. An empty cell is never highlighted.
        var bSelected = mAllowMultipleSelection && mSelectedFiles.Contains(fvc.FileName);
        bSelected |= !mAllowMultipleSelection && fvc.FileName == mSelectedFile;
        bSelected &= !fvc.IsEmpty;
        fvc.IsSelected = bSelected;
        mCanvas.Children.Add(fvc);
    }

    private void AddCells()
    {
        // Does nothing until the view has been given a size.
        if (Width.IsNaN() || Height.IsNaN())
            return;

        mCanvas.Children.Clear();
        for (var row = 0; row < mRow; row++)
            for (var column = 0; column < mColumn; column++)
            {
                // Row-major index offset by the hidden rows: with 4 columns and mTopRow 2, row 1
                // column 3 shows file 4 + 3 + 8 = 15. Positions past the end of Files get empty
                // cells, so every grid slot has a child.
                var fileNo = (row * mColumn) + column + (mTopRow * mColumn);
                var i = fileNo;
                var fvc = GetCell(i, $"{ERNames.FolderViewCell}_{row}_{column}");
                AddCell(fvc, row, column);
            }
    }

    private FolderViewCell GetCell(int fileNo, string name = "")
    {
        string fileName = null;
        if (fileNo < Files.Count)
            fileName = Files[fileNo];

        // A null name makes an empty cell with no details.
        return new FolderViewCell(mTileLength, mTileHeight, fileName) { Name = name };
    }

    private void ReloadCells()
    {
        AddCells();
    }

    private void ResetToTop()
    {
        mTopRow = 0;
    }
    /// <summary>
    /// Returns false for null or unknown names and true otherwise. When the grid has no size yet,
    /// mTopRow is left alone. Otherwise mTopRow moves one row at a time until the file is inside
    /// the visible block: with 4 columns, 3 rows and mTopRow 0, file 13 moves mTopRow to 1, which
    /// shows files 4 to 15.
    /// </summary>
    private bool ScrollTo(string fileName)
    {
        if (fileName == null)
            return false;

        var idx = Files.IndexOf(fileName);
        var tFirst = mTopRow * mColumn;
        var tFinal = mRow * mColumn;
        if (idx == -1)
            return false;
        if (idx >= tFirst && idx < (tFirst + tFinal))
            return true;
        if (tFinal == 0)
            return true;

        while (idx < (mTopRow * mColumn))
            mTopRow--;

        while (idx >= (mTopRow * mColumn) + tFinal)
            mTopRow++;

        return true;
    }

    /// <summary>
    /// Counts whole tiles that fit, including the margin, then spreads the leftover space over the
    /// tiles. With CellSize (200, 150), a margin of 10 and an 850 by 500 area, this gives 4 columns
    /// and 3 rows. Without the theme term, the 50 spare width adds 12.5 to each tile and the 50
    /// spare height adds about 16.7.
    /// </summary>
    private bool UpdateRowAndColumnNumber(double width, double height)
    {
        var (tileLength, tileHeight) = CellSize;
        var column = (int)(width / (tileLength + mCellMargin));
        var row = (int)(height / (tileHeight + mCellMargin));

        if (column <= 0 || row <= 0)
            return false;

        Width = width;
        Height = height;

        // Under the JFY theme each tile counts as two margins larger when the spare space is
        // computed, so the added stretch is smaller and can go negative.
        var jdiff = UILib.IsJFYTheme ? (int)mCellMargin : 0;
        var pw = Width - ((tileLength + (2 * jdiff))*column);
        var pt = pw / column;
        pw = Height - ((tileHeight + (2 * jdiff))*row);
        var pt1 = pw / row;

        mTileLength = tileLength + pt;
        mTileHeight = tileHeight + pt1;
        mRow = row;
        mColumn = column;
        // Refitting always returns to the top row.
        mTopRow = 0;
        return true;
    }

    /// <summary>
    /// Watchers are kept in mPropChangedHandler and notified through PFire.
    /// </summary>
    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);

    public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);

    public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);

    private RAPropChangedHandler mPropChangedHandler;

    /// <summary>
    /// One tile: it owns a CellDetail for its file and paints it over a rounded background.
    /// </summary>
    private class FolderViewCell : RControl
    {
        private readonly bool miEmpty;
        private bool mIsSelected;
        private string mFileName;
        private readonly RectangleGeometry mClipBoundry;

        private Rect mRect;
        private CellDetail mDetails;

        /// <summary>
        /// The clip rectangle is frozen because it never changes after construction. A null file
        /// name marks the cell as empty.
        /// </summary>
        public FolderViewCell(double width, double height, string fileName)
        {
            mClipBoundry = new RectangleGeometry(mRect = new Rect(0, 0, width, height));
            mClipBoundry.Freeze();
            FileName = fileName;
            miEmpty = FileName == null;
            Width = mRect.Width;
            Height = mRect.Height;
        }

        public bool IsEmpty => miEmpty;

        /// <summary>
        /// Keeps the details' IsSelected in step with the cell, so the details can draw differently
        /// when selected.
        /// </summary>
        public bool IsSelected
        {
            get => mIsSelected;
            set
            {
                if (mIsSelected != value)
                {
                    mIsSelected = value;
                    if (mDetails != null)
                        mDetails.IsSelected = value;
                    InvalidateVisual();
                }
            }
        }

        public string FileName
        {
            get => mFileName;
            set
            {
                // Each non-null assignment builds a fresh T, whose own FileName setter loads and
                // regenerates the details.
                mFileName = value;
                if (mFileName != null)
                    mDetails = new T { FileName = mFileName };
            }
        }

        public CellDetail Details => mDetails;

        /// <summary>
        /// Reassigning the same name makes the details load again from the file and regenerate.
        /// </summary>
        public void ReloadDetails()
        {
            mDetails.FileName = mFileName;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The clip keeps the details inside the tile. The background uses the selection brush
            // when the cell is selected.
            dc.PushClip(mClipBoundry);
            dc.DrawRoundedRectangle(IsSelected ? RBrushes.CtrlSelBgrd : RBrushes.TileBgrd, null, mRect, RMisc.TileRectRadius, RMisc.TileRectRadius);
            if (miEmpty)
                return;
            mDetails?.Draw(dc, mRect);
            dc.Pop();
        }

        protected override void UILibPropertyChanged(object sender, ERAProp prop)
        {
            // Language and font changes regenerate the details for the new setting and repaint.
            if (prop is ERAProp.Language or ERAProp.BigFont or ERAProp.SmallFont)
                Regenerate();
        }

        private void Regenerate()
        {
            mDetails?.Regenerate();
            InvalidateVisual();
        }
    }
}
