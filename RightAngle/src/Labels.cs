namespace RightAngle;

/// <summary>
/// Field labels of the program settings screen, each looked up in the language tables by its
/// member name.
/// </summary>
static class Labels
{
  public static string HeightTooling => UILib.XLate(nameof(HeightTooling));
  public static string Deduction => UILib.XLate(nameof(Deduction));
  public static string DegAngle => UILib.XLate(nameof(DegAngle));
}
