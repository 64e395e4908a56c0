/*
 * Picks a file, or only a folder, with a directory tree and a list of matching files. In folder
 * mode only the tree is shown, with the title at the top. In file mode the tree sits to the left
 * of a split, and the file list, a search box and a status line showing the path are added. A
 * search swaps the search box for a stop button. A FileSearch object fills the list, and its
 * progress reports are sent to the UI thread. Changing folder, stopping the search or finishing it
 * restores the box. Done returns true only once a file is selected in file mode.
 */
using System.Windows;
using Petrel;

namespace RightAngle;

internal class FileOpenDlg : RDialog
{
  private static readonly char[] sSeperator = ['\\'];
  /// <summary>
  /// Number of file lines the tree and list are tall enough to show.
  /// </summary>
  private const int CYLines = 15;

  public const int FontTxtSize = 24;
  public const int FileTxtSize = 21;

  private readonly int mBMargin;
  private readonly int mDYLine;
  private readonly int mTMargin;
  private readonly int mXSplit;
  private readonly string mStartDir;
  private readonly string[] mSpecs;
  private readonly string mTitle;
  private readonly bool mOnlyDir;

  private RToolbar mTBar;
  private RTextBox mSearchEdit;
  private RImage mSearchImg;
  private RButton mStopSearch;
  private RDirTree mDirTree;
  private RFileList mFileList;
  private RLabel mStatus, mTitleUI;
  private FileSearch mSearch;
  private bool mStartStop;

  public FileOpenDlg(string title, string startDir, string fileSpec, bool onlyDir = false, RDialog parent = null) :
      base(parent, false, false, true, false, false, double.NaN, EAppState.FileOpen)
  {
    mXSplit = 350;
    Background = RBrushes.DlgBgrd;
    BorderThickness = RBorderThickness;
    mTitle = title;
    ERNames name = ERNames.FileOpenDialog;
    Name = name.ToString();
    mStartDir = startDir;
    mOnlyDir = onlyDir;
    // Several patterns can be given separated by ';', and empty pieces are dropped, so "*.a;;*.b"
    // gives two.
    mSpecs = fileSpec.Split(';', StringSplitOptions.RemoveEmptyEntries).ToArray();
    mXSplit = 350;

    Width = Math.Min(950, UILib.ScreenSize.Item1);
    // Top and bottom bands are tall enough for one line of the big font at size 24 plus 16 pixels.
    mTMargin = mBMargin = (int)UIExtensions.GetHeight(UILib.BigFont, FontTxtSize)  + 16;
    mDYLine = (int)UIExtensions.GetHeight(UILib.BigFont, FileTxtSize) + 6;
    // Height is 15 list lines plus both bands plus 2; with a line of 30 and bands of 50 that is
    // 552.
    Height = mDYLine * CYLines + mTMargin + mBMargin + 2;

    if (mOnlyDir)
      Width = mXSplit = 450;

    AddUI();
  }

  public string SelectedFile => mFileList.SelectedFile;

  public string SelectedFolder => mDirTree.Dir;

  public bool MultiSelect
  {
    get { return mFileList.MultiSel; }
    set { mFileList.MultiSel = value; }
  }

  public IEnumerable<string> SelectedFiles => mFileList.SelectedFiles;

  protected override void OnClosed(EventArgs e)
  {
    base.OnClosed(e);
    mTBar.PUnwatch(Action);
    // These watchers exist only in file mode.
    if (!mOnlyDir)
    {
      mDirTree.PUnwatch(DirectoryChanged);
      mSearchImg.PUnwatch(StartSearch);
      mStopSearch.PUnwatch(StopSearch);
    }
    // The search object is created only on the first search, so it may be null.
    if (mSearch != null)
    {
      mSearch.PUnwatch(UpdateFileList);
      mSearch.StopSearch();
    }
  }

  private void Action(object o, ERAProp prop)
  {
    if (prop != ERAProp.Click) return;

    bool result = mTBar.ClickedCmd == ECmd.Done;
    if (result && !mOnlyDir)
    {
      if (mFileList.SelectedFile.IsBlank()) return; // in order to ignore press enter after search
    }
    DialogResult = result;
  }

  private void AddUI()
  {
    Children.Add(new RLine(0, mTMargin, Width, mTMargin,RPens.GrayDot));
    Children.Add(new RLine(0, Height - mBMargin - 1, Width, Height - mBMargin - 1, RPens.GrayDot));
    // In folder mode the title sits at the top; in file mode it sits in the bottom band, because
    // the status uses the top.
    Children.Add(mTitleUI = new RLabel(mTitle, double.NaN, double.NaN, null, 24) { Left = 12, Top = mOnlyDir ? 6 : Height - mBMargin + 8 });
    Children.Add(mTBar = new RToolbar(160, 53, 80, false) { Spread = false, Top = Height - 53, Left = Width - 140 });
    mTBar.SetButtons(ECmd.Cancel, ECmd.Done);
    mTBar.PWatch(Action);

    if (!mOnlyDir)
    {
      Children.Add(new RLine(mXSplit, mTMargin, mXSplit, Height - mBMargin, RPens.GrayDot));
      Children.Add(mSearchEdit = new RTextBox(190) {Height = 30,Left=Width-240,Top=6,Margin = Geo.Thk(2), Padding = Geo.Thk(2), Name=ERNames.SearchBox.ToString()});
      Children.Add(mSearchImg = new RImage { Left = Width - 40, Top = 10, Source = ResUtils.GetImage("Search.png") });
      mSearchImg.PWatch(StartSearch);

      // The stop button is created but not added; StartSearch puts it in the search box's place.
      mStopSearch = new RButton(ERTag.StopSearch, 230, 30, null, double.NaN, true) { Left = mSearchEdit.Left, Top = mSearchEdit.Top + 2, TextBrush = RBrushes.HighlightText};
      mStopSearch.PWatch(StopSearch);
    }

    // In folder mode the tree fills the width minus padding; otherwise it stops 1 short of the
    // split line.
    Children.Add(mDirTree = new RDirTree(mOnlyDir ? mXSplit - RPadding : (mXSplit - 1), mDYLine * CYLines, mDYLine) { Top = mTMargin });
    mDirTree.BgrdBrush = RBrushes.DlgBgrd;
    mDirTree.TextBrush = RBrushes.ToolbarText;
    mDirTree.SelectionBrush = RBrushes.CellSelection;
    mDirTree.Dir = mStartDir;
    if (!mOnlyDir)
    {
      mDirTree.PWatch(DirectoryChanged);
      mFileList = new RFileList(mSpecs, Width - mXSplit, Height - mTMargin - mBMargin) { Left = mXSplit, Top = mTMargin };
      mFileList.Dir = mDirTree.Dir;
      Children.Add(mFileList);
      Children.Add(mStatus = new RLabel(StatusInfo, double.NaN, double.NaN, null, 24, TextAlignment.Right, RBrushes.ToolbarText) { Left = 12, Top = 8 });
    }
  }

  private void DirectoryChanged(object o, ERAProp prop)
  {
    // Cancels a running search so the list goes back to the new folder's contents, and resets the
    // title, status and search text.
    StopSearch(null, ERAProp.SearchCompleted);
    mFileList.Dir = mDirTree.Dir;
    UpdateStatus(StatusInfo);
    mTitleUI.Text = mTitle;
    mSearchEdit.Text = string.Empty;
  }

  private void StartSearch(object o, ERAProp prop)
  {
    // The FileSearch is created and watched once and then reused for later searches.
    if (mSearch == null)
    {
      mSearch = new FileSearch(mSpecs);
      mSearch.PWatch(UpdateFileList);
    }
    // The box and icon are swapped for the stop button only when StartSearch reports that a search
    // began.
    if (mSearch.StartSearch(mDirTree.Dir, mSearchEdit.Text))
    {
      mStartStop = true;
      Children.Remove(mSearchEdit);
      Children.Remove(mSearchImg);
      Children.Add(mStopSearch);
    }
    // A blank search text restores the plain folder listing.
    if (mSearchEdit.Text.IsBlank())
      DirectoryChanged(null, ERAProp.Dirty); // Reset back to dir content
  }

  private void StopSearch(object o, ERAProp prop)
  {
    // Runs only while a search is active, so repeated calls from completion or a folder change do
    // nothing more.
    if (!mStartStop) return;
    mStartStop = false;
    mSearch.StopSearch();
    Children.Remove(mStopSearch);
    Children.Add(mSearchEdit);
    mSearchEdit.Focus();
    // After the box returns, the first file in the list is selected, so Done can accept it at
    // once.
    mFileList.SelectFirst();
    Children.Add(mSearchImg);
  }

  private void UpdateFileList(object o, ERAProp prop)
  {
    // Search progress can be reported off the UI thread, so the list and labels are updated
    // through UIExec. One from a search thread that arrives after the search was stopped is stale.
    bool onUI = Environment.CurrentManagedThreadId == RA.UIThreadID;
    UILib.UIExec(() =>
    {
      if (!onUI && !mStartStop) return;
      var files = mSearch.Files;
      mFileList.Files = files;
      // While running, the title shows the counts of folders searched and files found so far.
      string msg = string.Format(485.X(), mSearch.SearchedDirCount, files.Count);
      string status = 486.X();
      if (prop == ERAProp.SearchCompleted)
      {
        // On completion the message depends on the count: none, one, or many with the number.
        int nFiles = files.Count;
        if (nFiles == 0)
          msg = 487.X();
        else
          msg = string.Format((nFiles == 1 ? 488 : 489).X(), nFiles);
        status = 490.X();
      }
      mTitleUI.Text = msg;
      mStatus.Text = status;
      // Completion also restores the search box through StopSearch.
      if (prop == ERAProp.SearchCompleted) StopSearch(null, ERAProp.SearchCompleted);
    });
  }

  private void UpdateStatus(string text) => mStatus.Text = text;

  /// <summary>
  /// Shows the folder path as its parts joined by bullets, so "C:\Data\Prof" becomes "C:  •  Data
  /// •  Prof".
  /// </summary>
  private string StatusInfo => string.Join("  •  ", mDirTree.Dir.Split(sSeperator, StringSplitOptions.RemoveEmptyEntries));
}
