/*
 * Draws a horizontal strip of fixed-width cells, one per bend from an IBendInfo, with optional
 * previous and next navigation cells at the two ends, and lets the user pick a bend or scroll by
 * clicking. The visible window starts at absolute cell index mFirst. GetBendNo turns cell indices
 * into bend numbers through mBendOffset, so the previous cell maps to bend -1 and the next cell to
 * bend mBendCnt. While the strip is scrolled, its first and last visible cells become scroll
 * arrows. UpdateCurrentBendStatus re-reads the bend data and scrolls the current bend into view. A
 * click either scrolls, raises NavClicked, or sets the current bend and raises BendChanged.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Flux.API;
using Point = System.Windows.Point;

namespace RightAngle;

class BendStatus : RControl
{
  #region Construction
  public BendStatus(IBendInfo bendInfo, double width = double.NaN, bool navigatePrev = false, bool navigateNext = false)
  {
    mBendInfo = bendInfo;
    Width = width.IsNaN() ? DefaultWidth : width;
    Height = DefaultHeight;
    // This is the number of whole 50-pixel cells that fit; the default width of 440 gives 8, and
    // the remaining 40 pixels are dropped.
    mMaxCell = (int)(Width / CXCell);
    mBendCnt = mBendInfo.BendCnt;
    // Aliased edges keep the one-pixel dotted separators sharp.
    RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
    mIsPrevAvailable = navigatePrev;
    mIsNextAvailable = navigateNext;
    // With a previous cell, absolute cell 0 holds that navigation cell, so every bend moves one
    // cell right and GetBendNo subtracts one.
    mBendOffset = mIsPrevAvailable ? -1 : 0;
    Name = ERNames.BendNavigator.ToString();
  }
  #endregion

  #region Events
  public event Action<int>? BendChanged;
  public event Action<EDir>? NavClicked;
  #endregion

  #region Status updating/navigation
  public void UpdateCurrentBendStatus()
  {
    mCurrentBend = mBendInfo.CurrentBend;
    mBendCnt = mBendInfo.BendCnt;
    // This drops the cached cell count, so CellCnt is rebuilt from the new bend count before the
    // scrolling below uses it.
    mCellCnt = -1;
    // The order matters: first the window is moved onto the current bend, then FitCells pulls it
    // back if it runs past the last cell or if all cells now fit.
    MakeCurrentBendVisible();
    FitCells();
    InvalidateVisual();
  }
  #endregion

  #region Framework overrides
  protected override void OnMouseDown(MouseButtonEventArgs e)
  {
    Point mousePt = e.GetPosition(this);
    int cell = (int)(mousePt.X / CXCell);
    // Arrow cells come first: cell 0 scrolls left only while scrolled, and the last visible cell
    // scrolls right only while more cells follow. Otherwise the ends act as navigation cells.
    if (cell == 0 && CanScrollLeft())
      Scroll(true);
    else if (cell == mMaxCell - 1 && CanScrollRight())
      Scroll(false);
    else if (cell == 0 && mFirst == 0 && mIsPrevAvailable)
      NavClicked?.Invoke(EDir.Left);
    else if (mFirst + cell == CellCnt - 1 && mIsNextAvailable)
      NavClicked?.Invoke(EDir.Right);
    else
    {
      int newCur = GetBendNo(cell);
      // A click past the last bend gives a number at or above mBendCnt and is ignored, as is a
      // click on the current bend.
      if (newCur < mBendCnt && mCurrentBend != newCur)
      {
        mBendInfo.CurrentBend = newCur;
        mCurrentBend = newCur;
        BendChanged?.Invoke(newCur);
        InvalidateVisual();
      }
    }
  }

  protected override void OnRender(DrawingContext dc)
  {
    // The loop runs one pass past the last content cell; that extra pass only draws the closing
    // separator, and only when no right arrow is shown.
    int lastCell = Math.Min(mMaxCell, CellCnt);
    for (int cell = 0; cell <= lastCell; cell++)
    {
      int bendNo = GetBendNo(cell);
      int xFirstCellPos = cell * CXCell;
      if (CanScrollLeft() && cell == 0)  // First cell left-arrow
        dc.DrawGeometry(RBrushes.ToolbarText, null, RUtils.GetLRArrow(new Point(18 + xFirstCellPos, 12), true, 3));
      else if (cell != lastCell || !CanScrollRight())
      {
        // Geometry
        dc.DrawLine(RPens.GrayDot, new Point(xFirstCellPos + 1, 0), new Point(xFirstCellPos + 1, CYCell));

        // Cell area only
        if (cell != lastCell)
        {
          Point center = new(xFirstCellPos + 1 + CXCell / 2d - 0.5, 12);
          if (bendNo == -1 && mIsPrevAvailable)  // First cell prev arrow.
            dc.DrawImage(ResUtils.GetImage("PrevPgm.png"), new Rect(center.X - 14, center.Y - 14, 28, 28));
          else if (bendNo == mBendCnt && mIsNextAvailable)  // Last used cell next arrow
            dc.DrawImage(ResUtils.GetImage("Cycle.png"), new Rect(center.X - 14, center.Y - 14, 28, 28));
          else if (CanScrollRight() && cell == lastCell - 1)  // Last cell is right-arrow
            dc.DrawGeometry(RBrushes.ToolbarText, null, RUtils.GetLRArrow(new Point(xFirstCellPos + CXCell - 16, 12), false, 3));
          else
          {
            // Background only
            Brush? background = null;
            bool isCurrent = bendNo == mCurrentBend;
            if (isCurrent)
              background = mBrushSel;
            string errorMessage = mBendInfo.GetErrorMessage(bendNo);
            // Info messages and skipped bends keep the plain or selection background. Only
            // warnings and errors colour the cell, with a stronger colour on the current bend.
            if (!string.IsNullOrWhiteSpace(errorMessage) && !mBendInfo.IsInfo(bendNo) &&
                !mBendInfo.IsBendSkipped(bendNo))
            {
              if (mBendInfo.IsWarning(bendNo))
                background = isCurrent ? RBrushes.StatusWarning : RBrushes.WarningSelection;
              else
                background = isCurrent ? mBrushErr : RBrushes.ErrorSelection;
            }

            if (background is not null)
              dc.DrawRectangle(background, null, new Rect(xFirstCellPos + 1, 0, 49, 24));
            // Foreground only
            FormattedText dispText = UI.MakeText(mBendInfo.GetDisplayNo(bendNo), 15, bendNo == mCurrentBend ? mSelTF : mTF, RBrushes.ToolbarText, TextAlignment.Left);
            if (bendNo == mCurrentBend)  // dispText is BendId
              mBendInfo.DrawDisplayNo(dc, bendNo, mTF, 10, RBrushes.ToolbarText, (int)dispText.Width + xFirstCellPos + 10, -1);

            // Line pane
            dc.DrawLine(bendNo == mCurrentBend ? RPens.HighLightGrayDot : RPens.ThinSeparatorDot,
              new Point(xFirstCellPos, CYCell), new Point(xFirstCellPos + CXCell + 1, CYCell));
            // Foreground
            dc.DrawText(dispText, new Point(UILib.IsLORMETORTheme ? xFirstCellPos + 24 : xFirstCellPos + 5, 0));

            // A skipped bend gets a small cross in the cell's bottom-right corner.
            if (mBendInfo.IsBendSkipped(bendNo))
            {
              dc.DrawLine(RPens.HighlightText, xFirstCellPos + CXCell - 2, 22, xFirstCellPos + CXCell - 7, 17);
              dc.DrawLine(RPens.HighlightText, xFirstCellPos + CXCell - 7, 22, xFirstCellPos + CXCell - 2, 17);
            }

            // Draw error.
            if (!string.IsNullOrWhiteSpace(errorMessage) && bendNo == mCurrentBend)
            {
              dispText = UI.MakeText(errorMessage, 15, mTF, RBrushes.HighlightText, TextAlignment.Left);
              double width = dispText.Width;
              // This centres the message under the current bend's cell, below the strip, and then
              // clamps it inside the control. Max runs last, so text wider than the control starts
              // at x = 1. Example: bend 3, mFirst 0, text 120 wide gives 3.5 * 50 - 60 = 115.
              double left = (mCurrentBend - mFirst + 0.5) * CXCell - width / 2;
              left = Math.Min(left, Width - width - 1);
              left = Math.Max(left, 1);
              dc.DrawText(dispText, new Point(left, CYCell));
            }
          }
        }  // Not end cell
      }
    }  // for Cell
  }  // OnRender
  #endregion

  #region Private functions
  private int CellCnt
  {
    get
    {
      // The value -1 marks the cache as stale. The count is the bends plus one for each navigation
      // cell; for example, 10 bends with both navigation cells gives 12.
      if (mCellCnt == -1)
        mCellCnt = mBendCnt + (mIsPrevAvailable ? 1 : 0) + (mIsNextAvailable ? 1 : 0);
      return mCellCnt;
    }
  }

  private int GetBendNo(int cellNo) => mFirst + cellNo + mBendOffset;

  private bool CanScrollLeft() => mFirst > 0;
  private bool CanScrollRight() => mFirst + mMaxCell < CellCnt;

  private void FitCells()
  {
    // If every cell fits but the window is scrolled, it goes back to 0. If the window reaches past
    // the last bend, Scroll(false) clamps mFirst to CellCnt - mMaxCell, which can move the window
    // left.
    if (mFirst > 0 && mMaxCell == CellCnt)
      Scroll(true);
    if (EndBend >= mBendCnt)
      Scroll(false);
  }

  private void MakeCurrentBendVisible()
  {
    while (mCurrentBend < StartBend)
      Scroll(true);
    while (mCurrentBend > EndBend)
      Scroll(false);
  }

  /// <summary>
  /// The window moves by mMaxCell - 2 cells, which is the visible width minus the two arrow cells,
  /// and stays within 0 to CellCnt - mMaxCell. Example: with 20 cells and 8 visible, scrolling
  /// right goes 0, 6, 12 and scrolling left goes 12, 6, 0.
  /// </summary>
  private void Scroll(bool iLeft)
  {
    if (iLeft)
      mFirst -= mMaxCell - 2;
    else
      mFirst = Math.Min(mFirst + mMaxCell - 2, CellCnt - mMaxCell);
    mFirst = Math.Max(0, mFirst);
    InvalidateVisual();
  }

  private int StartBend
  {
    get
    {
      // This gives the first bend number shown. Cell 0 is skipped while it is a left arrow, and
      // with a previous cell the one-cell offset is taken off once scrolled.
      int start = mFirst;
      if (CanScrollLeft())
        start++;
      if (mFirst != 0 && mIsPrevAvailable)
        start--;
      return start;
    }
  }

  private int EndBend
  {
    get
    {
      // This gives the last bend number the window can show: the last visible cell index, minus
      // the right-arrow cell, the visible next cell and the previous-cell offset. It can exceed
      // mBendCnt - 1 when the window is wider than the bends, which FitCells reacts to.
      int end = mFirst + mMaxCell - 1;
      if (CanScrollRight())
        end--;
      if (IsNextVisible)
        end--;
      if (mIsPrevAvailable)
        end--;
      return end;
    }
  }

  /// <summary>
  /// This is true only when the next cell exists and the window ends exactly on it.
  /// </summary>
  private bool IsNextVisible =>
    mIsNextAvailable && mFirst + mMaxCell == CellCnt;
  #endregion

  #region Private data
  private int mCellCnt = -1;
  private const int CXCell = 50;
  private const int CYCell = 25;
  private const double DefaultWidth = 440;
  private const double DefaultHeight = 48;
  private readonly Brush mBrushErr = RBrushes.StatusError;
  private readonly Brush mBrushSel = RBrushes.StatusSelectionBgrd;
  private readonly Typeface mSelTF = new(UILib.BigFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
  private readonly Typeface mTF = UIExtensions.GetNormalTypeface(UILib.BigFont);
  private readonly IBendInfo mBendInfo;
  private int mBendCnt;
  private int mCurrentBend;
  private int mFirst;
  private readonly int mMaxCell = 11;
  private readonly int mBendOffset;
  private readonly bool mIsPrevAvailable;
  private readonly bool mIsNextAvailable;
  #endregion
}  // BendStatus
