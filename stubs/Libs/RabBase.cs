// Stand-in for RabBase (outside library): Models.Axes, the named axes of the machine models.
namespace RabBase.Models;

public sealed record AxisDef(string Name);

public static class Axes
{
    public static readonly AxisDef FL1 = new("FL1");
    public static readonly AxisDef FR1 = new("FR1");
    public static readonly AxisDef S1 = new("S1");
    public static readonly AxisDef S2 = new("S2");
}
