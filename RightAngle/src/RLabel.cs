/*
 * Draws one line of text as a control that sizes itself to the text plus margins, never smaller
 * than MinWidth or MinHeight. The string shown is Text or, when RTag is not None, the resource
 * string X returns for that tag. Regenerate rebuilds the formatted text and the size at once, and
 * Redraw adds a repaint. Dirty drops the cached text so that OnRender rebuilds it on the next
 * paint.
 */
using System;
using System.Windows;
using System.Windows.Media;
using static RightAngle.StringExtensions;
using static RightAngle.DoubleExtensions;
using static RightAngle.StringResources;
using System.Windows.Controls;

namespace RightAngle
{
  internal sealed class RLabel : RControl
  {
    private ERTag mTag;
    private const int TextSize = 21;
    private double   mLMargin = 5;
    private double   mTMargin = 5;

    private readonly TextAlignment mAlign;

    private string            mText;
    private FormattedText     mTextUI;
    private Brush             mBrush;

    public RLabel(string          text, 
                  double          minWidth    = double.NaN,
                  double          minHeight   = double.NaN,
                  FontFamily?     fontFamily  = null,
                  double          fontSize    = double.NaN,
                  TextAlignment   align       = TextAlignment.Right,
                  Brush?          brush       = null)
    {
      mText = text;
      if (!minWidth.IsNaN())
        MinWidth = minWidth; 
      if (!minHeight.IsNaN())
        MinHeight = minHeight;
      mAlign = align;
      FontFamily = fontFamily ?? UILib.BigFont;
      FontSize   = fontSize.IsNaN() ? TextSize : fontSize;
      mBrush     = brush ?? RBrushes.Text;

      // Runs before IsEnabledChanged is hooked, so the enabled state at construction picks the
      // brush.
      Regenerate();

      IsEnabledChanged += OnEnableChanded;
    }

    public RLabel(string text, double minWidth, TextAlignment horizAlignment) : this(text, minWidth, align: horizAlignment) { }

    public string Text    { get => mText; set { if (mText != value) { mText = value; Redraw(); } } }
    public ERTag  RTag    { get => mTag;  set { if (mTag  != value) { mTag  = value; Redraw(); } } }

    public Brush  TextBrush
    {
      set
      {
        mBrush = value;
        // Without cached text the brush is applied through Regenerate. Otherwise only the colour
        // of the existing text changes, and the control is not resized.
        if (mTextUI == null) Regenerate();
        else mTextUI.SetForegroundBrush(value);
        InvalidateVisual();
      }
    }
    public int TMargin { set { mTMargin = value; Regenerate(); } }
    public int LMargin { set { mLMargin = value; Regenerate(); } }

    public void SetMinWidth(double width)
    {
      MinWidth = width;
      Dirty();
    }

    protected override void OnRender(DrawingContext dc)
    {
      if (mTextUI == null) 
        Regenerate();
      // mTextUI carries the same alignment, so x is its anchor. With Right, the text ends at
      // Width: a text 60 wide with 5-unit margins is sized to 70 and spans 10 to 70. Left draws
      // from 0, and only Center also centres the text vertically.
      double x = 0;
      double Y = 0;
      switch (mAlign)
      {
        case TextAlignment.Right:
          x = Width;
          break;
        case TextAlignment.Center:
          x = Width/2;
          Y = Height/2 - mTextUI.Height/2;
          break;
        }
      dc.DrawText(mTextUI, new Point(x, Y));
    }
    
    protected override void UILibPropertyChanged(object sender, ERAProp prop)
    {
      // A language change can alter the tag's resource string and a font change alters the text
      // size, so the cached text is discarded.
      if (prop == ERAProp.Language || prop == ERAProp.MonospacedFont || prop == ERAProp.SmallFont || prop == ERAProp.BigFont)
        Dirty();
    }
    
    private void Dirty()
    {
      mTextUI = null;
      InvalidateVisual();
    }

    private void Redraw()
    {
      Regenerate();
      InvalidateVisual();
    }

    private void Regenerate()
    {
      Typeface    tf   = FontFamily.GetNormalTypeface();
      string      text = RTag == ERTag.None ? mText : X(RTag);
      mTextUI          = UI.MakeText(text, FontSize, tf, IsEnabled ? mBrush : RBrushes.ReadOnlyText);
      mTextUI.TextAlignment = mAlign;
      Width            = Math.Max(MinWidth,  mTextUI.Width  + 2 * mLMargin);
      Height           = Math.Max(MinHeight, mTextUI.Height + 2 * mTMargin);
    }

    private void OnEnableChanded(object sender, DependencyPropertyChangedEventArgs e)
    {
      Redraw();
    }
  }
}
