/*
 * Shared helpers for showing measured values in the current unit system and for building styled
 * controls. Inch and UnitScale follow RALib.Unit, GetScale limits conversion to length, speed and
 * angle-sensitivity measures, and ToS applies that scale while formatting; the legend methods
 * supply the unit text shown beside a value. The Make methods create controls and text with the
 * application's styles, fonts and brushes.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Brush = System.Windows.Media.Brush;
using Pen = System.Windows.Media.Pen;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using Brushes = System.Windows.Media.Brushes;
using TextAlignment = System.Windows.TextAlignment;
using BindingFlags = System.Reflection.BindingFlags;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace RightAngle;

/// <summary>
/// UI provides common services - Inch needed so often
/// </summary>
public static class UI
{
   public static bool Inch => RALib.Unit == EUnit.Inch;

   /// <summary>
   /// The factor is 1/25.4, turning millimetres into inches: 254 mm × 0.03937… = 10 in; metric
   /// values pass through unscaled.
   /// </summary>
   public static double UnitScale => Inch ? 0.03937007874015748 : 1;

   /// <summary>
   /// Only these measures depend on the unit system; the rest use scale 1, so e.g. a Force value
   /// shows unchanged in inch mode.
   /// </summary>
   public static double GetScale(EMeasure sem) => sem is EMeasure.Length or EMeasure.Speed
      or EMeasure.AngleSensitivity ? UnitScale : 1;

   public static string ToS(object value, double scale, int decimals)
   {
      // Null and NaN doubles give an empty string so the field shows blank; points and sizes are
      // scaled per component.
      if (null == value)
         return "";
      if (value is double d) {
         if (d.IsNaN())
            return "";
         return (d*scale).ToS(decimals);
      }
      if (value is float f)
         return (f*scale).ToS(decimals);
      if (value is Flux.API.Point2 p2) {
         Flux.API.Point2 p = p2*scale;
         // Each comma in the formatted point gets a space after it.
         return p.ToS(decimals).Replace(",",", ");
      }
      if (value is Flux.API.Point3 p3) {
         var p = p3*scale;
         return p.ToS(decimals).Replace(",",", ");
      }
      if (value is Flux.API.Size2 s2) {
         var s = s2*scale;
         return s.ToS(decimals);
      }
      // Numeric strings are converted only when scale isn't 1, e.g. "25.4" at inch scale gives 1
      // with the given decimals; other strings and types fall back to ToString.
      if (value is string str && !scale.EQ(1) && double.TryParse(str, out var val))
         return (val*scale).ToS(decimals);

      return value.ToString();
   }
   /// <summary>
   /// Returns true if the measure is linear
   /// </summary>
   /// <param name="measure">The measure to test</param>
   public static bool IsLinear(EMeasure measure) => measure == EMeasure.Length;

   public static string? GetUnitLegend(MeasureAttribute? attr) => attr == null ? null : GetUnitLegend(attr.Value);

   public static BitmapSource GetUIIcon(string name)
   {
      return ResUtils.GetImage($"Icons/{name}.png");
   }

   /// <summary>
   /// Inch lengths get a bare inch mark right after the number; all else uses the full legend.
   /// </summary>
   public static string? GetUnitLengentAfterNum(EMeasure measure) =>
      measure == EMeasure.Length && Inch ? "\"" : GetUnitLegend(measure);

   /// <summary>
   /// Length, speed, tensile strength, tool tonnage and angle sensitivity follow the current unit;
   /// None maps to an empty string, unlisted measures to null.
   /// </summary>
   public static string? GetUnitLegend(EMeasure enums) => enums switch {
      EMeasure.Force => "kN",
      EMeasure.Length => RALib.Unit.ToS(),
      EMeasure.Speed => $"{(RALib.Unit == EUnit.Inch ? "in" : "mm")}/s",
      EMeasure.Time => "ms",
      EMeasure.StiffnessForce => "µm/T",
      EMeasure.Valve => "DA",
      EMeasure.Pressure => "bar",
      EMeasure.Percent => "%",
      EMeasure.Resolution => "m",
      EMeasure.Time5 => "5ms",
      EMeasure.Acceleration => "ms",
      EMeasure.Current => "mA",
      EMeasure.LengthMicron => "µm",
      EMeasure.Voltage => "V",
      EMeasure.VoltageInmV => "mV",
      EMeasure.Tonnage => "ton",
      EMeasure.TimeInS => "s",
      EMeasure.TorqueConstant => "Nm/A",
      EMeasure.RotationalSpeed => "rpm",
      EMeasure.TimeInH => "h",
      EMeasure.TimeInMin => "min",
      EMeasure.CurrentInA => "A",
      EMeasure.RotationalDisplacement => "cc/rev",
      EMeasure.VolumeInCC => "cc",
      EMeasure.MomentOfInertia => "kgm²",
      EMeasure.Torque => "Nm",
      EMeasure.BaudRate => "kbps",
      EMeasure.Angle => "°",
      EMeasure.None => "",
      EMeasure.AngularVelocity => "°/s",
      EMeasure.FieldStrength => "V/mm",
      EMeasure.RotationInCnt => "cnts",
      EMeasure.RotationalSpeedInRPS => "rps",
      EMeasure.TensileStrength => RALib.Unit == EUnit.Inch ? "kpsi" : "kg/m²",  
      EMeasure.ToolTonnage => RALib.Unit == EUnit.Inch ? "ton/ft" : "ton/m",
      EMeasure.AngleSensitivity => RALib.Unit.ToS() + "/°",
      EMeasure.LengthMM => "mm",
      _ => null
   };

   public static RadioButton MakeHomeButton(object obj)
   {
      // FindResource throws if the style key is missing; for a non-empty list the label comes from
      // its first element's type.
      var res = new RadioButton() { Style = Application.Current.FindResource("HomeBtnStyle") as Style };
      string name = obj.GetType().ToString().X();
      if (obj is IList l && l.Count >= 1)
         name = l[0].GetType().ToString().X();
      res.Content = name;
      return res;
   }
   public static Button MakeButton(string content)
   {
      var res = new Button() { Style = Application.Current.FindResource("RABtnStyle") as Style };
      res.Content = content.X();
      return res;
   }
   internal static RLabel MakeUnitLabel(EMeasure unit, RNumericEdit edit, string? tag=null)
      => MakeUnitLabel(unit, edit.Left+edit.Width, edit.Top+edit.Height/2, tag);

   internal static RLabel MakeUnitLabel(EMeasure unit, double left, double editCenter, string? tag=null)
   {
      // Placed 5 right of left and centred on editCenter, lifted 5 more for angles, else 2: an
      // edit at Left 100, Width 80, Top 40, Height 30 gives Left 185 and Top 55 − half the label
      // height − 2.
      var res = new RLabel(GetUnitLegend(unit), double.NaN, double.NaN, null, 19, TextAlignment.Left, RBrushes.UnitLabel)
         {Left= left+5, TMargin=0, Tag=tag};
      res.Top = editCenter - res.Height/2 - (unit == EMeasure.Angle ? 5 : 2);
      return res;
   }
   public static FormattedText MakeText(this string text, double size, Typeface? typeface = null, Brush? brush = null,
      TextAlignment alignment = TextAlignment.Left)
   {
      Typeface tf = typeface ?? UILib.BigFont.GetNormalTypeface();
      Brush fg = brush ?? RBrushes.Text;
      // RA.DPIScale goes in as pixels-per-dip so text sizes match scaled displays.
      var ft = new FormattedText(text, RA.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
         tf, size, fg, RA.DPIScale) { TextAlignment = alignment };
      return ft;
   }
   public static ScrollViewer MakeScrollViewer(object? content, PanningMode panningMode = PanningMode.Both,
       ScrollBarVisibility horizontal = ScrollBarVisibility.Auto,
       ScrollBarVisibility vertical = ScrollBarVisibility.Auto,
       bool focusable=true)
   {
      var res = new ScrollViewer { HorizontalScrollBarVisibility = horizontal,
                                   VerticalScrollBarVisibility = vertical,  Content = content,Focusable=focusable };
      // Handling boundary feedback keeps WPF from shifting the whole window when a touch pan hits
      // the end of the content.
      res.ManipulationBoundaryFeedback += (_, e) => e.Handled = true;
      ScrollViewer.SetPanningMode(res, panningMode);
      return res;
   }
   public static PasswordBox MakePasswordBox(double width, double height)
   {
      var res = new PasswordBox { ContextMenu = null, Width = width, Height = height, FontSize = 19, Padding = Geo.Thk(2) };
      res.DisableContextMenuCmds();
      return res;
   }
}
