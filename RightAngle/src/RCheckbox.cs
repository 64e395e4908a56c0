/*
 * Draws a checkbox by hand: a square of side Height on the left that holds a tick image when
 * checked, with the label text placed against the right edge. A mouse press flips Checked, and its
 * setter redraws the control and fires a Click notification to handlers added through PWatch. Tick
 * images are loaded once into static fields and shared by all instances. WhiteTick and IsEnabled
 * choose which image is drawn.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using static RightAngle.DoubleExtensions;

namespace RightAngle
{
  internal sealed class RCheckbox : RControl, INotifyRAPropChanged
  {
    private bool mChecked;
    private bool mWhiteTick;
    private Brush mBackBrush          = RBrushes.WinBgrd;
    private RAPropChangedHandler? mPropChangedHandler;

    private static ImageSource? sDimTick;
    private static ImageSource? sDimWhiteTick;
    private static ImageSource? sTick;
    private static ImageSource? sWhiteTickImg;

    /// <summary>
    /// Built once in the constructor; nothing here changes the label text afterwards.
    /// </summary>
    private readonly FormattedText  mTextUI;
    private readonly double mTextSize       = 21;

    public RCheckbox(string text, FontFamily? font = null, double fontSize = double.NaN, double height = 33)
    {
      font ??= UILib.BigFont;
      var  tf  = font.GetNormalTypeface();
      mTextSize       = fontSize.IsNaN() ? 21 : fontSize;
      mTextUI         = UI.MakeText(text, mTextSize, tf);
      Height          = height.IsNaN() ? font.GetHeight(mTextSize) : height;
      // A label 80 wide with height 33 gives 80 + 41.25 = 121.25. OnRender draws the text at x =
      // Width - text width, so a quarter of Height is left as a gap between the box and the text.
      Width           = mTextUI.Width + 1.25 * Height;
    }

    public bool Checked
    {
      get => mChecked;
      set
      {
        // Only a real change redraws and fires Click, so assigning the current value notifies no
        // one.
        if (mChecked != value)
        {
          mChecked = value;
          InvalidateVisual();
          PFire(ERAProp.Click);
        }
      }
    }

    public bool WhiteTick
    {
      get => mWhiteTick;
      set
      {
        mWhiteTick = value;
        // The background switches to the text box brush whichever value is assigned.
        mBackBrush = RBrushes.TextBoxBgrd;
      }
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      Checked = !Checked;
    }

    protected override void OnRender(DrawingContext dc)
    {
      var tickRect = new Rect(0, 0, Height, Height);
      dc.DrawRoundedRectangle(IsEnabled ? mBackBrush : RBrushes.UIReadOnlyBgrd, RPens.Border, tickRect, 1, 1);
      var tick = WhiteTick ? WhiteTickImg : Tick;
      if (!IsEnabled)
        tick = WhiteTick ? DimWhiteTick : DimTick;
      if (Checked)
      {
        dc.DrawRoundedRectangle(RBrushes.CheckboxSelection, RPens.SelectionBorder, tickRect, 1, 1);
        dc.DrawImage(tick, tickRect);
      }
      mTextUI.SetForegroundBrush(RBrushes.Text);
      dc.DrawText(mTextUI, new Point(Width - mTextUI.Width, Height / 2 - mTextUI.Height / 2));
    }

    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = default!, [CallerLineNumber] int line = default!)
    {
      RA.PWatch(ref mPropChangedHandler, handler, file, line);
    }
    public void PUnwatch(RAPropChangedHandler handler)
    {
      RA.PUnwatch(ref mPropChangedHandler, handler);
    }
    public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);

    /// <summary>
    /// Each ??= loads the image on first use and keeps it for every instance, so the theme is read
    /// only at that first load. The dimmed variants add a "Dim." prefix to the same file name.
    /// </summary>
    private static ImageSource DimTick => sDimTick ??= ResUtils.GetImage("Dim." + DarkTick);
    private static ImageSource DimWhiteTick => sDimWhiteTick ??= ResUtils.GetImage("Dim." + LightTick);
    public static ImageSource Tick => sTick ??= ResUtils.GetImage(DarkTick);
    public static ImageSource WhiteTickImg => sWhiteTickImg ??= ResUtils.GetImage(LightTick);

    private static string LightTick => UILib.IsLightTheme ? "Tick.png" : "TickWhite.png";
    private static string DarkTick => UILib.IsLightTheme ? "TickWhite.png" : "Tick.png";
  }
}
