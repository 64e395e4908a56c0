/*
 * Provides a shared base control and several controls that paint themselves in OnRender. Connector
 * draws a dotted tree of lines from one start point, through a vertical trunk, to several end
 * points. RControl gives its subclasses canvas positioning, a hit-testable background, disabled
 * stylus gestures, and a hook for UILib property changes that is active only while the control is
 * loaded. RTab and RButton turn their text into FormattedText, size themselves from it, and report
 * clicks by firing ERAProp.Click through their own property-changed handler.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Flux.API;
using static RightAngle.UIExtensions;
using Point = System.Windows.Point;

namespace RightAngle;

/// <summary>
/// Draws dotted lines: a horizontal stem from the start point to a trunk at middlePosition, a
/// vertical trunk, and one horizontal branch per end point.
/// </summary>
class Connector : UserControl
{
  /// <summary>
  /// Sets many connection location points for drawing a graph using polylines.
  /// </summary>
  /// <param name="startPt">1st location point for drawing a polyline</param>
  /// <param name="endPts">Unknown # of location points for drawing a polyline</param>
  /// <param name="middlePosition">Middle point for drawing a polyline</param>
  /// <param name="iDrawLastLine">True if it should draw a last line if # of connection locations is bigger than or same with 2</param>
  public void Update(System.Windows.Point startPt, System.Windows.Point[] endPts, double middlePosition, bool iDrawLastLine = true)
  {
    // Update only stores the points for the next render. The start moves right by LeftMargin, and
    // each end point gets a branch from the trunk X at its own Y that stops RightMargin short of
    // it.
    middlePosition = middlePosition.Round(4);
    mStartPoint = new System.Windows.Point((startPt.X + LeftMargin).Round(4), startPt.Y.Round(4));
    mMidPoint = new System.Windows.Point(middlePosition, mStartPoint.Y);
    mConnectionPts = new Tuple<System.Windows.Point, System.Windows.Point>[endPts.Length];
    miDrawLastLine = iDrawLastLine;
    for (int ii = 0; ii < endPts.Length; ii++)
    {
      var pt = endPts[ii];
      pt = new System.Windows.Point(pt.X.Round(4), pt.Y.Round(4));
      mConnectionPts[ii] = Tuple.Create(new System.Windows.Point(middlePosition, pt.Y),
        new System.Windows.Point(pt.X - RightMargin, pt.Y));
    }
  }

  protected override void OnRender(DrawingContext dc)
  {
    if (mConnectionPts.Length == 0)
      return;
    dc.DrawLine(RPens.ThickDot, mStartPoint, mMidPoint);
    for (int ii = 0; ii < mConnectionPts.Length; ii++)
    {
      // When iDrawLastLine is false, the trunk still reaches the last end point's Y, but that
      // point's branch is left out.
      if (miDrawLastLine || ii != mConnectionPts.Length - 1)
        dc.DrawLine(RPens.ThickDot, mConnectionPts[ii].Item1, mConnectionPts[ii].Item2);
    }
    var first = mConnectionPts[0];
    var last = mConnectionPts.LastOrDefault();
    // The trunk runs from the first branch to the last one. With a single end point it runs to the
    // stem's end instead, joining the two heights. Example: start Y 10 and one end at Y 40 give a
    // trunk from (mid, 40) to (mid, 10).
    dc.DrawLine(RPens.ThickDot, first.Item1, mConnectionPts.Length == 1 ? mMidPoint : last.Item1);
  }

  public const double LeftMargin = 12;
  public const double RightMargin = 12;
  public const double RoundVal = 4;
  private Tuple<System.Windows.Point, System.Windows.Point>[] mConnectionPts = Array.Empty<Tuple<System.Windows.Point, System.Windows.Point>>();
  private System.Windows.Point mStartPoint;
  private System.Windows.Point mMidPoint;
  private bool miDrawLastLine;
}  // Connector

/// <summary>
/// Base class for the custom controls; the shared WPF setup is in its constructor.
/// </summary>
public abstract class RControl : UserControl
{
  /// <summary>
  /// If it allows to show animated icon.
  /// </summary>
  public bool CanAnimate { get; private set; }
  public double Left { get => mLeft; 
    set
    {
      // This writes to the Canvas attached property only when the value changes, so repeated sets
      // with the same position leave the property alone.
      if (!mLeft.EQ(value))
      {
        mLeft = value;
        Canvas.SetLeft(this, value);
      }
    }
  }

  public double Top { get => mTop;
    set
    {
      if (!mTop.EQ(value))
      {
        mTop = value;
        Canvas.SetTop(this, value);
      }
    }
  }

  public double Right
  {
    get => mRight;
    set
    {
      if (!mRight.EQ(value))
      {
        mRight = value;
        Canvas.SetRight(this, value);
      }
    }
  }

  public Window? Owner { get => mOwner; set => mOwner = value; }
  protected RControl()
  {
    // The registration lasts only while the control is loaded, so UILibPropertyChanged is called
    // only for controls in the visual tree. Unloaded removes it and a later Loaded adds it again.
    Loaded += (_, _) => { UILib.PWatch(UILibPropertyChanged); };
    Unloaded += (_, _) => { UILib.PUnwatch(UILibPropertyChanged); };
    // A transparent background, unlike a null one, makes empty areas hit-testable, so clicks
    // anywhere inside the bounds reach the mouse overrides.
    Background = Brushes.Transparent;
    CanAnimate = UILib.ShowAnimation;
    SnapsToDevicePixels = true;

    // Turning off press-and-hold, flicks and tap and touch feedback lets pen and touch input
    // arrive as plain presses, without system gestures or visuals.
    Stylus.SetIsPressAndHoldEnabled(this, false);
    Stylus.SetIsFlicksEnabled(this, false);
    Stylus.SetIsTapFeedbackEnabled(this, false);
    Stylus.SetIsTouchFeedbackEnabled(this, false);
  }

  /// <summary>
  /// Subclasses override this to react to UILib setting changes; the base does nothing with them.
  /// </summary>
  protected virtual void UILibPropertyChanged(object? sender, ERAProp prop)
  {
  }

  private Window? mOwner;
  private double mLeft = DoubleExtensions.Nan;
  private double mTop = DoubleExtensions.Nan;
  private double mRight = DoubleExtensions.Nan;
}  // RControl

/// <summary>
/// A row of text tabs with a pill-shaped highlight behind the selected one; changing Selection
/// fires ERAProp.Click.
/// </summary>
sealed class RTab : RControl
{
  #region Construction
  public RTab(string[] tabNames, double width)
  {
    SnapsToDevicePixels = true;
    mNames = tabNames;
    Width = width;
    Regenerate();
  }
  #endregion

  #region Public properties
  public int Selection { get => mSelection; set
    {
      // Setting the index that is already selected does nothing, so a click on the selected tab
      // fires no event.
      if (mSelection != value)
      {
        mSelection = value;
        PFire(ERAProp.Click);
        InvalidateVisual();
      }
    }
  }
  #endregion

  #region Public functions.
  #region WPF Framework
  public void Regenerate()
  {
    mFNames = new FormattedText[mNames.Length];
    var tf = new Typeface(UILib.BigFont, FontStyles.Normal, FontWeights.Thin, FontStretches.Normal);
    double maxHeight = 0;
    for (int ii = 0; ii < mNames.Length; ii++)
    {
      mFNames[ii] = UI.MakeText(mNames[ii], TextSize, tf);
      mFNames[ii].TextAlignment = TextAlignment.Center;
      maxHeight = Math.Max(maxHeight, mFNames[ii].Height);
    }

    // The height is the tallest name plus ExtraHeight (30). OnRender takes the pill height from it
    // as Height - BotMargin.
    Height = maxHeight + ExtraHeight;
    InvalidateVisual();
  }

  protected override void OnMouseUp(MouseButtonEventArgs e)
  {
    Point pt = e.GetPosition(this);
    // The hit test steps through slots from LeftGap, each max(MinTextWidth, text width) + TextGap
    // wide. Example: texts 60 and 100 wide give slots 12–130 and 130–268. A point exactly on a
    // boundary selects nothing.
    double x = LeftGap;
    for (int ii = 0; ii < mFNames.Length; ii++)
    {
      double width = GetWidth(ii) + TextGap;
      if (pt.X > x && pt.X < x + width)
      {
        Selection = ii;
        break;
      }
      x += width;
    }
  }

  protected override void OnRender(DrawingContext dc)
  {
    // Gray line under tabs
    dc.DrawLine(RPens.DarkDot, new Point(LeftGap, 10), new Point(Width - LeftGap, 10));

    double x = 22;
    for (int ii = 0; ii < mFNames.Length; ii++)
    {
      double w = GetWidth(ii);
      double height = Height - BotMargin;
      double halfHeight = height / 2;
      // The pill starts 19 left of the text slot and spans w + TextGap - 5. Circles of half the
      // pill height cap both ends, and a rectangle fills the space between them.
      double pillLeft = x - 19;
      double pillRight = pillLeft + w + TextGap - 5;
      double pillTop = 10;
      if (Selection == ii) // Selected
      {
        dc.DrawEllipse(RBrushes.ShapesBgrd, null, new Point(pillLeft + halfHeight, pillTop + halfHeight), halfHeight,
          halfHeight);
        dc.DrawEllipse(RBrushes.ShapesBgrd, null, new Point(pillRight - halfHeight, pillTop + halfHeight), halfHeight,
          halfHeight);
        dc.DrawRectangle(RBrushes.ShapesBgrd, null,
          new Rect(pillLeft + halfHeight, pillTop, pillRight - pillLeft - height, height));
        // This rectangle over the top half squares off the pill's upper corners, so the pill joins
        // the gray line at y = 10.
        dc.DrawRectangle(RBrushes.ShapesBgrd, null, new Rect(pillLeft, pillTop, pillRight - pillLeft, halfHeight));
      }

      // The names use centred alignment, so the x passed here is the text's centre, not its left
      // edge.
      dc.DrawText(mFNames[ii], new Point(x + w / 2, mFNames[ii].Height / 2));
      x += w + TextGap;
    }
  }
  #endregion WPF Framework
  #region RAPropChanged
  private RAPropChangedHandler? mPropChangedHandler;

  public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
    RA.PWatch(ref mPropChangedHandler, handler, file, line);
  public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);
  public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
  #endregion RAPropChanged
  #endregion Public functions

  #region Private data and functions.
  private double GetWidth(int textIndex) => Math.Max(MinTextWidth, mFNames[textIndex].Width);
  #endregion Private data and functions.

  private const double ExtraHeight = 30;
  private const double LeftGap = 12;
  private const double LeftTextMargin = 10;
  private const double TextGap = 38;
  private const double TextSize = 21;
  private const double BotMargin = 20;
  private const double TopMargin = 10;
  private const double MinTextWidth = 80;
  private int mSelection;
  private FormattedText[] mFNames;
  private readonly string[] mNames;
}  // RTab

/// <summary>
/// A button that paints its own background and text and takes its size from the text or from fixed
/// minimums. A press followed by a release on it fires ERAProp.Click.
/// </summary>
sealed class RButton : RControl
{
  #region Construction
  public RButton(ERTag tag, double minWidth = double.NaN, double minHeight = double.NaN, System.Windows.Media.FontFamily? fontFamily = null,
    double fontSize = double.NaN, bool iDark = false, TextAlignment align = TextAlignment.Center, double topMargin = double.NaN)
  {
    // A NaN argument keeps the default for that setting.
    if (!minWidth.IsNaN())
      MinWidth = minWidth;
    if (!minHeight.IsNaN())
      MinHeight = minHeight;
    mTag = tag;
    FontFamily = fontFamily ?? UILib.MonospacedFont;
    FontSize = (fontSize.IsNaN() ? DefaultFontSize : fontSize);
    mDark = iDark;
    mAlign = align;
    if (!(topMargin.IsNaN()))
    {
      // A given topMargin sets both the top and the left text margins.
      TMargin = LMargin = topMargin;
    }
    // This sizes the button from its text at once, so Width and Height are known before the first
    // render.
    Regenerate();
    ClipToBounds = true;
    IsEnabledChanged += OnEnableChanded;
  }
  #endregion

  #region Public properties
  public bool IsDisabled
  {
    get => mIsDisabled;
    set
    {
      if (mIsDisabled != value)
      {
        // IsDisabled is separate from WPF's IsEnabled: it greys the text and blocks clicks, while
        // IsEnabled false also switches to the read-only background.
        mIsDisabled = value;
        Dirty();
      }
    }
  }
  public ERTag RTag { get => mTag; set
    {
      if (mTag != value)
      {
        mTag = value;
        Dirty();
      }
    }
  }
  public string Text
  {
    get => mText;
    set
    {
      if (mText != value)
      {
        mText = value;
        Dirty();
      }
    }
  }
  public bool GrowBasedOnSize { get; set; }
  public Brush TextBrush { set
    {
      if (mTextBrush != value)
      {
        mTextBrush = value;
        Dirty();
      }
    }
  }
  #endregion

  #region Public functions
  public void SetMinWidth(double width)
  {
    MinWidth = width;
    Dirty();
  }
  #endregion

  #region WPF Framework
  protected override void OnMouseDown(MouseButtonEventArgs e)
  {
    base.OnMouseDown(e);
    // A click needs the press to start on this button; the release checks this flag and clears it.
    mIsMouseDown = true;
  }
  protected override void OnMouseUp(MouseButtonEventArgs e)
  {
    if (IsDisabled)
      return;
    if (mIsMouseDown)
    {
      mIsMouseDown = false;
      PFire(ERAProp.Click);
    }
    base.OnMouseUp(e);
  }
  protected override void OnRender(DrawingContext dc)
  {
    // Dirty clears the text, so this render rebuilds it and works out the size again.
    if (mTextUI == null)
      Regenerate();
    var bgColor = mDark ? RBrushes.CtrlBgrd : RBrushes.DropDownListBgrd;
    if (!IsEnabled)
      bgColor = RBrushes.UIReadOnlyBgrd;
    if (mDark)
      dc.DrawRoundedRectangle(bgColor, null, new Rect(0, 0, Width, Height), 6, 6);
    else
      dc.DrawRectangle(bgColor, null, new Rect(0, 0, Width, Height));

    // With centred alignment, x is the text's centre and y centres the text vertically. Left
    // alignment instead places the text LMargin from the left edge and TMargin above the bottom
    // edge.
    Point pos = new Point(Width / 2, Height / 2 - mTextUI.Height / 2);
    if (mAlign == TextAlignment.Left)
    {
      pos = new Point(LMargin, Height - mTextUI.Height - TMargin);
    }
    // The text is greyed when IsEnabled is false or IsDisabled is set.
    mTextUI.SetForegroundBrush(IsEnabled && !IsDisabled ? mTextBrush : RBrushes.ReadOnlyText);
    dc.DrawText(mTextUI, pos);
    mTextUI.TextAlignment = mAlign;
  }

  protected override void UILibPropertyChanged(object? sender, ERAProp prop)
  {
    // Language and font changes alter the text or its metrics, so the button measures itself again
    // on the next render.
    if (prop == ERAProp.Language || prop == ERAProp.MonospacedFont || prop == ERAProp.BigFont || prop == ERAProp.SmallFont)
      Dirty();
  }
  #endregion WPF Framework

  #region RAPropChanged
  RAPropChangedHandler? mPropChangedHandler;
  public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
    RA.PWatch(ref mPropChangedHandler, handler, file, line);
  public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);
  public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
  #endregion

  #region Private functions
  private void Dirty()
  {
    // This marks the text as stale; Regenerate runs lazily in OnRender, so several property
    // changes cost only one rebuild.
    mTextUI = null;
    InvalidateVisual();
  }

  private void Regenerate()
  {
    var tf = FontFamily.GetNormalTypeface();
    // A nonzero tag supplies the text through X(); Text is used only when the tag is zero.
    string text = (int)mTag != 0 ? mTag.X() : Text;
    mTextUI = UI.MakeText(text, FontSize, tf, IsDisabled ? RBrushes.ReadOnlyText : mTextBrush, TextAlignment.Left);
    mTextUI.TextAlignment = mAlign;
    // With GrowBasedOnSize, the button fits its text plus a margin on each side but never shrinks
    // below MinWidth and MinHeight. Otherwise, a valid MinWidth or MinHeight fixes that dimension.
    // Example: text 60 by 25 with margins of 5 grows the button to 70 by 35.
    if (GrowBasedOnSize)
    {
      Width = Math.Max(MinWidth, mTextUI.Width + 2 * LMargin);
      Height = Math.Max(MinHeight, mTextUI.Height + 2 * TMargin);
    }
    else
    {// Keep the size of the button if it was initialized with set value.
      if (MinWidth.IsValidNumber())
        Width = MinWidth;
      else
        Width = mTextUI.Width + 2 * LMargin;
      if (MinHeight.IsValidNumber())
        Height = MinHeight;
      else
        Height = mTextUI.Height + 2 * TMargin;
    }
  }

  private void OnEnableChanded(object sender, DependencyPropertyChangedEventArgs e)
  {
    Dirty();
  }
  #endregion

  #region Private data
  private bool mIsDisabled;
  private ERTag mTag;
  private string mText = "";
  private Brush mTextBrush = RBrushes.Text;
  private bool mIsMouseDown;
  readonly bool mDark;
  FormattedText mTextUI;
  const double DefaultFontSize = 21;
  readonly double TMargin = 5, LMargin = 5;
  readonly TextAlignment mAlign;
  #endregion
}  // RButton
