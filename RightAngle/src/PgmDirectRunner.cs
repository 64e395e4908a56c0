/*
 * Runs a direct bend program and shows one of two views, chosen once on first access to BendInfo.
 * In Lite mode, a PgmDirect with a profile gets a ProfileSim with a pan-and-zoom control. Any
 * other program gets a scrollable bend table (DirectBendInfo) above an RBGSurfView of the current
 * bend. SetCurrentBend and the panel switches act on whichever view was built, which
 * mIsProfileMode records. DirectBendInfo draws 30 px rows under a header row and pages through the
 * bends with arrow hotspots.
 */
using Flux.API;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using static RightAngle.RA;
using static RightAngle.RBrushes;
using static RightAngle.RPens;
using static RightAngle.UIExtensions;
using static RightAngle.StringResources;

namespace RightAngle {
  class PgmDirectRunner : PgmRunner {
    RCanvas mBendInfo;
    DirectBendInfo mDirectBendInfo;
    RBGSurfView mBGSurfView;
    ProfileSim mProfileSim;
    bool mIsProfileMode = false;
    RPanAndZoom mPanAndZoom;

    internal PgmDirectRunner(BendProgram pgm) : base(pgm) {
      PgmSettings.SetLastRunProgram(pgm, null);
    }
    protected override void Action(ECmd cmd) {
      base.Action(cmd);
      // Corrections and cycle edits change the dot the table draws beside adjusted steps, so the
      // view is redrawn.
      if(cmd == ECmd.EditCycle || cmd == ECmd.Corrections) BendInfo.InvalidateVisual();
    }
    protected override void ConnectNumericEdit() {
      base.ConnectNumericEdit();
      BendInfo.Visibility = Visibility.Hidden;
      // mPanAndZoom exists only in profile mode, hence the guard.
      if(mIsProfileMode) mPanAndZoom.Visibility = Visibility.Hidden;
    }
    protected override void ConnectPgmInfoPanel() {
      base.ConnectPgmInfoPanel();
      BendInfo.Visibility = Visibility.Visible;
      BendInfo.InvalidateVisual();
      if(mIsProfileMode) mPanAndZoom.Visibility = Visibility.Visible;
    }

    protected override void SetCurrentBend(int bendNo) {
      // Reading BendInfo forces the lazy build, so mProfileSim or mDirectBendInfo and mBGSurfView
      // exist before use.
      var bi = BendInfo;
      if(mIsProfileMode) {
        mProfileSim.BendNo = bendNo;
      } else {
        mDirectBendInfo.CurrentBend = bendNo;
        mBGSurfView.SetBend(mPgm[bendNo]);
      }
    }

    /// <summary>
    /// Built on first access and added to Children once; later reads return the same canvas.
    /// </summary>
    public RCanvas BendInfo {
      get {
        if(mBendInfo == null) {
          if(RA.Lite && mPgm is PgmDirect d && d.Profile != null) {
            mProfileSim = new ProfileSim(d) {
              Width = ContentWidth, Height = ContentHeight, Left = ContentLeft, Top = ContentTop
            };
            mBendInfo = new RCanvas().Add(mProfileSim);
            mIsProfileMode = true;
            //If finding pan-and-zoom gets complicated, then each ProfileSim should have its own pan-and-zoom automatically
            mPanAndZoom = new RProfileSimViewChanger(mProfileSim, false) {
              Left = ContentLeft + 5, Top = UILib.ScreenSize.Item2 - 50
            };
            Children.Add(mPanAndZoom);
          } else {
            mBendInfo = new RCanvas();
            // wMax is the gap between the info panel's right edge and the button bar, and the
            // table is centred in it. With mInfoRight 400 and button bar Left 1500, wMax is 1100
            // and Left is 410 + 550 - 317.5 = 642.5.
            double wMax = mButtonBar.Left - mInfoRight;
            double left = mInfoRight + 10;
            // The table height is the screen height minus 220, starting 70 px from the top.
            mDirectBendInfo = new DirectBendInfo(mPgm, UILib.ScreenSize.Item2 - 100 - 70 - 50) {
              Top = 70
            };
            mDirectBendInfo.Left = left + wMax / 2 - mDirectBendInfo.Width / 2;
            // The surface view sits directly under the table, with the same width and a height of
            // 100.
            mBGSurfView = new RBGSurfView(mPgm[CurrentBend], mDirectBendInfo.Width, 100) {
              Left = mDirectBendInfo.Left, Top = mDirectBendInfo.Top + mDirectBendInfo.Height
            };
            mBendInfo.Add(mDirectBendInfo).Add(mBGSurfView);
          }
          Children.Add(mBendInfo);
        }
        return mBendInfo;
      }
    }
  }

  /// <summary>
  /// mFirst is the index of the first visible bend and mTotalCell the number of visible rows; row j
  /// of the table shows bend mFirst + j.
  /// </summary>
  class DirectBendInfo : RControl {
    int mFirst, mTotalCell = 21, mCurrentBend = 0, mBendCnt = 24;
    const double RoundVal = 2; //no less than 2
    public DirectBendInfo(BendProgram pgm, double height) {
      Height = height;
      mPgm = pgm;
      mBendCnt = pgm.Count;
      Width = 635;
      // One 30 px slot is kept for the header; a height of 860 gives 28 - 1 = 27 rows.
      mTotalCell = (int)(height / 30) - 1;
      mScrollUp = new Point(Width - 15, 33);
      mScrollDown = new Point(Width - 15, 30 * (mTotalCell + 1) - 7);
      RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
    }
    public int CurrentBend {
      get { return mCurrentBend; }
      set {
        // Setting the bend scrolls until it is on screen, and redraws only while the control is
        // visible.
        mCurrentBend = value;
        MakeCurrentBendVisible();
        if(Visibility == Visibility.Visible) InvalidateVisual();
      }
    }
    /// <summary>
    /// The first column shows the bend number, so its header is empty.
    /// </summary>
    static readonly string[] mTitles = new string[] { "", X(44/*Angle*/), X(91/*Type*/), X(107/*Length*/), X(382) };

    protected override void OnMouseDown(MouseButtonEventArgs e) {
      Point pos = e.GetPosition(this);
      if(CanScrollUp()) {
        // A click hits an arrow when it lies within 15 px (225 squared) of the arrow point moved
        // 10 px at the given angle.
        if(mScrollUp.RadialMove(10, Math.PI / 2).DistToSq(pos) < 225) {
          Scroll(true);
          return;
        }
      }
      // The extra test matches the condition OnRender uses to draw the down arrow.
      if(CanScrollDown() && mFirst + mTotalCell <= mBendCnt - 1) {
        if(mScrollDown.RadialMove(10, -Math.PI / 2).DistToSq(pos) < 225) {
          Scroll(false);
          return;
        }
      }
    }

    protected override void OnRender(DrawingContext dc) {
      // last is the number of rows actually filled; the vertical grid lines stop at (last + 1) *
      // 30.
      int last = Math.Min(mBendCnt - mFirst, mTotalCell);
      for(int i = 0; i < mTitles.Length; ++i) {
        // Columns are 125 px apart and centred at 60, 185, 310 and so on; dividers sit 5 px right
        // of each centre.
        double x = i * 125 + 60, y = 0;
        dc.DrawText(mTitles[i], mTypeFace, 18, RBrushes.HighlightText, x, y, TextAlignment.Center);
        if(i < mTitles.Length - 1) {
          x = (x + 5).Round(RoundVal);
          dc.DrawLine(GrayDot, new Point(x, y.Round(RoundVal)), new Point(x, ((last + 1) * 30d).Round(RoundVal)));
        }
      }
      for(int j = 0; j < mTotalCell; ++j) {
        int k = j + mFirst;
        if(k >= mBendCnt) break;
        // Row j's text sits at (j + 1) * 30, and its separator and highlight start 2 px higher.
        double ybase = ((j + 1) * 30) - 2;
        if(k == mCurrentBend) dc.DrawRectangle(CellSelection, null, new Rect(30, ybase, Width - 95, 29));
        BendStep step = mPgm[k];
        for(int i = 0; i < mTitles.Length; ++i) {
          string s = null;
          switch(i) {
          case 0: s = (k + 1).ToString(); break;
          case 1: s = step.Angle.ToS(2); break;
          case 2: s = PgmRunner.GetBendTypeName(step).X(); break;
          case 3: s = step.BendLength.ToSWithUnit(); break;
          case 4: s = step.X1.ToSWithUnit(); break;
          }
          dc.DrawText(s, mTypeFace, 18, Text, i * 125 + 60, (j + 1) * 30, TextAlignment.Center);
        }
        // A dot left of the row marks a step that has corrections or cycle adjustments.
        if(step.HasCorrections || step.HasCycleAdjustments) dc.DrawEllipse(RBrushes.HighlightText, null, new Point(21, (j + 1) * 30 + 11), 3, 3);
        dc.DrawLine(GrayDot, new Point(30, ybase), new Point(Width - 65, ybase));
      }
      if(mFirst > 0) dc.DrawArrow(ToolbarText, mScrollUp.X, mScrollUp.Y, false, 4);
      if(mFirst + mTotalCell <= mBendCnt - 1) dc.DrawArrow(ToolbarText, mScrollDown.X, mScrollDown.Y, true, 4);
    }

    bool CanScrollUp() { return mFirst > 0; }
    bool CanScrollDown() { return mFirst + mTotalCell < mBendCnt; }
    void MakeCurrentBendVisible() {
      while(mCurrentBend < mFirst) Scroll(true);
      while(mCurrentBend > mFirst + mTotalCell - 1) Scroll(false);
    }
    void Scroll(bool iUp) {
      // Scrolling moves by one row less than a page. With 27 rows, going up from 40 reaches 13.
      // Going down from 0 with 50 bends gives min(26, 23) = 23.
      if(iUp) mFirst = Math.Max(mFirst - (mTotalCell - 1), 0);
      else mFirst = Math.Min(EndBend, mBendCnt - mTotalCell);
      if(Visibility == Visibility.Visible) InvalidateVisual();
    }
    /// <summary>
    /// Index of the last visible row's bend; scrolling down makes it the new first row.
    /// </summary>
    int EndBend { get { return mFirst + mTotalCell - 1; } }
    readonly Typeface mTypeFace = UIExtensions.GetNormalTypeface(UILib.BigFont);
    readonly Point mScrollUp, mScrollDown;
    readonly BendProgram mPgm;
  }
}
