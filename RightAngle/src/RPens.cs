using System.Windows.Media;

namespace RightAngle;

/// <summary>
/// Pens of the screens. Most are drawn with a theme brush of RBrushes and are rebuilt when that
/// brush changes (RBrushes.Init with another theme); the others use fixed shades, named like
/// RBrushes' grey levels (Dot48 is RGB 48, 48, 48). All are frozen.
/// </summary>
internal static class RPens
{
  public static Pen Border => Get(ref sBorder, RBrushes.TextBoxBorder, 1);
  public static Pen SelectionBorder => Get(ref sSelectionBorder, RBrushes.StatusSelectionBorder, 1);
  public static Pen Separator => Get(ref sSeparator, RBrushes.Separator, 1);
  public static Pen SeparatorDot => Get(ref sSeparatorDot, RBrushes.Separator, 1, true);
  public static Pen ThinSeparatorDot => Get(ref sThinSeparatorDot, RBrushes.Separator, 0.5, true);
  public static Pen GrayDot => Get(ref sGrayDot, RBrushes.DotBrush, 1, true);
  public static Pen HighLightGrayDot => Get(ref sHighLightGrayDot, RBrushes.HighlightText, 1, true);
  public static Pen DarkDot => Get(ref sDarkDot, RBrushes.DimBrush, 1, true);
  public static Pen ThickDot => Get(ref sThickDot, RBrushes.DotBrush, 2, true);
  public static Pen HighlightText => Get(ref sHighlightText, RBrushes.HighlightText, 1.5);
  public static Pen ThickHighlightText => Get(ref sThickHighlightText, RBrushes.HighlightText, 3);
  public static Pen DimArrow => Get(ref sDimArrow, RBrushes.Text, 1);
  public static Pen JogRam => Get(ref sJogRam, RBrushes.Contrast, 2);
  public static Pen BendCycleLine => Get(ref sBendCycleLine, RBrushes.BendCycleDot, 1);
  public static Pen BendCycleThickLine => Get(ref sBendCycleThickLine, RBrushes.BendCycleDot, 3);
  public static Pen BendlineMountain => Get(ref sBendlineMountain, RBrushes.BendlineMountain, 1);
  public static Pen BendlineValley => Get(ref sBendlineValley, RBrushes.BendlineValley, 1);
  public static Pen GreenTick => Get(ref sGreenTick, RBrushes.SeqGreeen, 3);
  public static Pen LEDPanelOff => Get(ref sLEDPanelOff, RBrushes.LEDPanelPenBgrd, 1);
  /// <summary>Outline of a lamp or dot that is off; On is the one that is lit.</summary>
  public static Pen Off => Get(ref sOff, RBrushes.DimBrush, 1);
  public static Pen On => Get(ref sOn, RBrushes.HighlightText, 1);

  public static Pen DarkGreen => Get(ref sDarkGreen, Brushes.DarkGreen, 1);
  public static Pen ThickBlack => Get(ref sThickBlack, Brushes.Black, 2);
  public static Pen BlackDot => Get(ref sBlackDot, Brushes.Black, 1, true);
  public static Pen WhiteDot => Get(ref sWhiteDot, Brushes.White, 1, true);
  public static Pen WhiteThick => Get(ref sWhiteThick, Brushes.White, 2);
  public static Pen Line48 => Get(ref sLine48, Grey(48), 1);
  public static Pen Dot48 => Get(ref sDot48, Grey(48), 1, true);
  public static Pen ThickDot32 => Get(ref sThickDot32, Grey(32), 2, true);
  public static Pen ThickVeryDarkDot => Get(ref sThickVeryDarkDot, Grey(64), 2, true);

  /// <summary>
  /// A new thin grey pen of the given width, for drawings scaled by a view (0.5 / Scale).
  /// </summary>
  public static Pen GetThinGrey(double thickness)
  {
    var pen = new Pen(RBrushes.Color160, thickness);
    pen.Freeze();
    return pen;
  }

  /// <summary>
  /// The cached pen, made again when it is missing or its brush is no longer the given one.
  /// </summary>
  static Pen Get(ref Pen? cache, Brush brush, double thickness, bool dotted = false)
  {
    if (cache == null || cache.Brush != brush)
    {
      var pen = new Pen(brush, thickness);
      if (dotted)
        pen.DashStyle = DashStyles.Dot;
      pen.Freeze();
      cache = pen;
    }
    return cache;
  }

  /// <summary>
  /// A frozen grey brush of the given level for all three channels, made once per level.
  /// </summary>
  static Brush Grey(byte level)
  {
    if (!sGreys.TryGetValue(level, out var brush))
    {
      brush = new SolidColorBrush(Color.FromRgb(level, level, level));
      brush.Freeze();
      sGreys[level] = brush;
    }
    return brush;
  }

  static readonly Dictionary<byte, Brush> sGreys = [];
  static Pen? sBorder, sSelectionBorder, sSeparator, sSeparatorDot, sThinSeparatorDot, sGrayDot, sHighLightGrayDot,
    sDarkDot, sThickDot, sHighlightText, sThickHighlightText, sDimArrow, sJogRam, sBendCycleLine, sBendCycleThickLine,
    sBendlineMountain, sBendlineValley, sGreenTick, sLEDPanelOff, sOff, sOn, sDarkGreen, sThickBlack, sBlackDot,
    sWhiteDot, sWhiteThick, sLine48, sDot48, sThickDot32, sThickVeryDarkDot;
}
