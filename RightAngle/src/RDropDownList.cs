/*
 * Serves as the base of a combo-box style control. It holds the choice strings and the selected
 * index, and paints the background, the selected item via DrawSelectedItem, and a down arrow
 * positioned by mXfm. Setting Choices calls the subclass's Regenerate to build per-choice visuals
 * and place mXfm. The nested RDropDownChoice is a topmost transparent window that shows a
 * scrollable window of choices, slides down when opened, writes the pressed row back to Selection
 * on mouse up, and closes when deactivated. Selection changes reach watchers through PFire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Flux.API;

namespace RightAngle
{
  internal abstract class RDropDownList : RControl, INotifyRAPropChanged
  {
    protected List<string> mChoices;
    private int mSelection;
    private double mMaxHeight;
    protected double mLMargin;
    protected double mTMargin;
    private RAPropChangedHandler mPropChangedHandler;
    private readonly Brush mBackBrush;

    //Drive mXfm by coding and No Trigger by design.
    protected Transform mXfm;

    protected RDropDownList(double minWidth, double minHeight, Brush backBrush = null)
    {
      // NaN means the popup's height is not capped.
      MaxChoiceDisplayHeight = double.NaN;
      Width = MinWidth = minWidth;
      Height = MinHeight = minHeight;
      mLMargin = 10;
      mTMargin = 10;
      mBackBrush = backBrush ?? RBrushes.DropDownListBgrd;
    }

    public IEnumerable<string> Choices
    {
      get => mChoices;
      set
      {
        // Takes a list copy of the sequence, then lets the subclass rebuild its visuals.
        mChoices = value.ToList();
        Regenerate();
      }
    }

    /// <summary>
    /// Returns -1 when no list was ever set, which differs from an empty list's 0.
    /// </summary>
    public int ChoiceCount => mChoices?.Count ?? -1;

    public int Selection
    {
      get => mSelection;
      set
      {
        // Assigning the current index does nothing, with no repaint and no event.
        if (mSelection != value)
        {
          mSelection = value;
          InvalidateVisual();
          PFire(ERAProp.Selection);
        }
      }
    }

    public double MaxChoiceDisplayHeight
    {
      get => mMaxHeight;
      set => mMaxHeight = value;
    }

    public string SelectedChoice
    {
      get
      {
        // An index at or past the end of the list yields null.
        if (mSelection >= mChoices.Count)
          return null;
        return mChoices[mSelection];
      }
    }

    public double LMargin
    {
      set => mLMargin = value;
    }

    public double TMargin
    {
      set => mTMargin = value;
    }

    protected override void OnRender(DrawingContext dc)
    {
      // Disabled wins over focused, and focused wins over the normal background.
      var bkgrd = IsFocused ? RBrushes.FocusBgrd : mBackBrush;
      if (!IsEnabled)
        bkgrd = RBrushes.UIReadOnlyBgrd;

      dc.DrawRectangle(bkgrd, null, new(0, 0, Width, Height));
      DrawSelectedItem(dc);
      dc.PushTransform(mXfm);
      // The triangle spans x -10 to 10 with its tip at y 5 around the mXfm origin, so mXfm sets
      // the arrow's centre.
      dc.DrawGeometry(RBrushes.ToolbarText, null, new Pline("M-10,-5 L0,5 L10,-5Z").ToGeometry());
      dc.Pop();
    }

    protected override void UILibPropertyChanged(object sender, ERAProp prop)
    {
      //The amount of Large Font is pre-determined, so no need to recalculate it.
      if (prop == ERAProp.BigFont || prop == ERAProp.Language)
        InvalidateVisual();
    }

    protected override void OnGotFocus(RoutedEventArgs e)
    {
      InvalidateVisual();
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
      InvalidateVisual();
    }

    public void PWatch(RAPropChangedHandler handler, [CallerFilePath]string file = "", [CallerLineNumber]int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);

    public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);

    public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);

    protected abstract void DrawSelectedItem(DrawingContext dc);

    protected abstract void Regenerate();

    //The drop-down list window of the combobox
    internal class RDropDownChoice : RDialog
    {
      /// <summary>
      /// Visible row pressed, which OnMouseUp turns into a choice index by adding mTop.
      /// </summary>
      private int mDwnSelection;
      /// <summary>
      /// Set only once a press lands on a choice; a press on a scroll arrow returns early without
      /// setting it.
      /// </summary>
      private bool mCanClose;
      //Kept as a field: creating the animation in local variables each time
      //makes the memory consumption keep going up.
      private DoubleAnimation mAnimation;
      protected int mTotalCnt = 2; //Default to min values, or inf loop
      /// <summary>
      /// Index of the first visible choice.
      /// </summary>
      protected int mTop;
      private readonly RDropDownList mDropDwn;
      private Transform mXfm = new TranslateTransform(0, 0);

      public RDropDownChoice(RDropDownList choiceList, double x, double y)
        : base(null)
      {
        WindowStartupLocation = WindowStartupLocation.Manual;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Top = y;
        Left = x;
        Topmost = true;
        mDropDwn = choiceList;
        Width = mDropDwn.Width;

        // Takes the full list height, caps it, and rounds it down to whole rows. For example, 8
        // choices of 30 px make 240, and a cap of 100 leaves 3 rows, so the window is 90 px tall.
        var height = mDropDwn.ChoiceCount * mDropDwn.Height;
        if (!double.IsNaN(mDropDwn.MaxChoiceDisplayHeight) &&
            height > mDropDwn.MaxChoiceDisplayHeight)
          height = mDropDwn.MaxChoiceDisplayHeight;

        mTotalCnt = (int)(height / mDropDwn.Height);
        Height = mTotalCnt * mDropDwn.Height;

        //Keep the currently selected choice at the bottom
        while (mDropDwn.Selection > mTop + mTotalCnt - 1 &&
               mTotalCnt > 1 &&
               CanScrollDown())
          ScrollDown();

        // The animation is created before Animate uses it, after mTop has been scrolled to show
        // the selection.
        InitAnimation();
        Animate();
      }

      protected virtual void RenderEachItem(DrawingContext dc, int id)
      {
      }

      protected override void OnMouseDown(MouseButtonEventArgs e)
      {
        var pt = e.GetPosition(this);
        var nCell = (int)(pt.Y / mDropDwn.Height);
        // The right 42 px is the arrow strip, but only its first and last rows scroll; other
        // presses there select normally.
        if (pt.X > Width - 42)
        {
          if (CanScrollDown() && nCell == mTotalCnt - 1)
          {
            ScrollDown();
            return;
          }
          if (CanScrollUp() && nCell == 0)
          {
            ScrollUp();
            return;
          }
        }

        mDwnSelection = nCell;
        mCanClose = true;
      }

      protected override void OnMouseUp(MouseButtonEventArgs e)
      {
        if (!mCanClose)
          return;
        mDropDwn.Selection = mTop + mDwnSelection;
        Close();
      }

      protected override void OnDeactivated(EventArgs e)
      {
        base.OnDeactivated(e);
        // Close is passed to UILib.DoAfter with a zero delay rather than called inside the
        // deactivation handler.
        UILib.DoAfter(0, Close);
      }

      protected override void OnRender(DrawingContext dc)
      {
        // Rows and arrows sit under the animated transform so they slide in together.
        dc.PushTransform(mXfm);
        for (var i = 0; i < mTotalCnt; i++)
        {
          var id = i + mTop;
          var bkgrd = id == mDropDwn.Selection ?
                      RBrushes.DropDownChoiceSelection :
                      RBrushes.DropDownChoiceBgrd;
          dc.DrawRectangle(bkgrd, null,
                           new(0, i * mDropDwn.Height,
                               mDropDwn.Width, mDropDwn.Height));
          // Receives the visible row, not the choice index, so subclasses must add mTop.
          RenderEachItem(dc, i);
          dc.DrawLine(RPens.GrayDot, new(0, i * mDropDwn.Height),
                      new(Width, i * mDropDwn.Height));
        }


        // Scroll triangles are centred 21 px from the right edge, 28 px wide and 14 px tall.
        var up = Width - 21;
        if (CanScrollUp())
        {
          var dY = mDropDwn.Height / 2;
          var p0 = new Point2(up - 14, dY + 7);
          var p1 = new Point2(up, dY - 7);
          var p2 = new Point2(up + 14, dY + 7);
          var pline = new Pline { IsClosed = true }.Add(p0).Add(p1).Add(p2);
          dc.DrawGeometry(RBrushes.Color192, null, pline.ToGeometry());
        }

        if (CanScrollDown())
        {
          var dY = mDropDwn.Height / 2 + (mTotalCnt - 1) * mDropDwn.Height;
          var p0 = new Point2(up - 14, dY - 7);
          var p1 = new Point2(up, dY + 7);
          var p2 = new Point2(up + 14, dY - 7);
          var pline = new Pline { IsClosed = true }.Add(p0).Add(p1).Add(p2);
          dc.DrawGeometry(RBrushes.Color192, null, pline.ToGeometry());
        }

        dc.Pop();
      }

      private void InitAnimation()
      {
        mXfm = new TranslateTransform();
        mAnimation = new DoubleAnimation
        {
          Duration = TimeSpan.FromSeconds(0.2)
        };
      }

      private void Animate()
      {
        // The start offset is the whole list's height, not the visible window's, so the popup
        // slides in from that far above.
        mAnimation.From = -(mDropDwn.Height * mDropDwn.mChoices.Count);
        mAnimation.To = 0;
        mXfm.BeginAnimation(TranslateTransform.YProperty, mAnimation);
        InvalidateVisual();
      }

      private bool CanScrollDown()
      {
        return mTop + mTotalCnt < mDropDwn.ChoiceCount;
      }

      private bool CanScrollUp()
      {
        return mTop > 0;
      }

      private void ScrollDown()
      {
        // Pages by one row less than the window and clamps so the last page is full. With 10
        // choices and 4 rows, top 0 goes to 3, then min(6, 6) = 6.
        mTop = Math.Min(mTop + mTotalCnt - 1, mDropDwn.ChoiceCount - mTotalCnt);
        InvalidateVisual();
      }

      private void ScrollUp()
      {
        mTop = Math.Max(mTop - (mTotalCnt - 1), 0);
        InvalidateVisual();
      }
    }
  }
}
