using System.Globalization;
using System.Reflection;

namespace RightAngle;

/// <summary>
/// Layout measures of the theme: gaps, margins, border widths and corner radii. Each has a default
/// here; Init overrides those named in the "Misc" section of the theme file, as RBrushes.Init does
/// with the colours.
/// </summary>
internal static class RMisc
{
  /// <summary>Gap left of a dialog's tool bar.</summary>
  public static double LeftGap { get; [Used] private set; } = 10;
  /// <summary>Gap between a dialog's right edge and its button bar.</summary>
  public static double RightGap { get; [Used] private set; } = 10;
  /// <summary>Width of a dialog's border.</summary>
  public static double BorderThickness { get; [Used] private set; } = 1;
  public static double RTextBoxBorderThickness { get; [Used] private set; } = 1;
  /// <summary>Space between the tiles of a folder view.</summary>
  public static double CellMargin { get; [Used] private set; } = 8;
  public static double Padding { get; [Used] private set; } = 4;
  public static double TileRectRadius { get; [Used] private set; } = 4;
  /// <summary>Corner radius of the selected command of a vertical tool bar.</summary>
  public static double ModalCmdRectRadius { get; [Used] private set; } = 4;

  /// <summary>
  /// Each key of the "Misc" section sets the property of the same name; keys that name no
  /// property, and values that are no number, are skipped with a log line.
  /// </summary>
  public static void Init(IniFile ini)
  {
    foreach (var kvp in ini.GetSection("Misc"))
    {
      PropertyInfo? pinfo = typeof(RMisc).GetProperty(kvp.Key.Trim());
      if (pinfo != null && double.TryParse(kvp.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
        pinfo.SetValue(null, v);
      else
        RA.OutL($"RMisc: {kvp.Key}={kvp.Value} ignored");
    }
  }
}
