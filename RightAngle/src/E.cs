namespace RightAngle;

/// <summary>
/// Texts of the direct program editor and the program list cells, each looked up in the language
/// tables by its member name. AdjustmentsCnt, BendStrC1 and BendStrC2 are format texts whose {0}
/// is a count.
/// </summary>
static class E
{
  public static string SaveProgram => UILib.XLate(nameof(SaveProgram));
  public static string ErrorInProgramSave => UILib.XLate(nameof(ErrorInProgramSave));
  public static string TooSmallFlatwidth => UILib.XLate(nameof(TooSmallFlatwidth));
  public static string ProfileChangeWarning => UILib.XLate(nameof(ProfileChangeWarning));
  public static string Material => UILib.XLate(nameof(Material));
  public static string Punch => UILib.XLate(nameof(Punch));
  public static string Die => UILib.XLate(nameof(Die));
  public static string Tonnage => UILib.XLate(nameof(Tonnage));
  public static string VWidth => UILib.XLate(nameof(VWidth));
  public static string Radius => UILib.XLate(nameof(Radius));
  public static string NewSingleBendProgram => UILib.XLate(nameof(NewSingleBendProgram));
  public static string EditSingleBendProgram => UILib.XLate(nameof(EditSingleBendProgram));
  public static string Epa5pro => UILib.XLate(nameof(Epa5pro));
  public static string NoBend => UILib.XLate(nameof(NoBend));
  public static string ClickPlus => UILib.XLate(nameof(ClickPlus));
  public static string BumpAngle => UILib.XLate(nameof(BumpAngle));
  public static string BendLength => UILib.XLate(nameof(BendLength));
  public static string NoAdjustments => UILib.XLate(nameof(NoAdjustments));
  public static string AdjustmentsCnt => UILib.XLate(nameof(AdjustmentsCnt));
  public static string ErrorWhileLoading => UILib.XLate(nameof(ErrorWhileLoading));
  public static string BendStrC1 => UILib.XLate(nameof(BendStrC1));
  public static string BendStrC2 => UILib.XLate(nameof(BendStrC2));
}
