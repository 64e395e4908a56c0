/*
 * Exposes the window background brush's colour as a Color32 value.
 */
using System.Windows.Media;
using Flux.API;
namespace RightAngle;
internal static class RColors
{
    public static Color32 Bgrd
    {
        get => (RBrushes.WinBgrd as SolidColorBrush).Color.ToColor32();
    }
}
