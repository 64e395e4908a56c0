
/*
 * Reads optional feature switches once, in the static constructor, from the Experimental section
 * of MUtil.MiddleWareIni. Each flag and the link string then stay fixed while the program runs.
 */
namespace RightAngle
{
	public static class Experimental
	{
		public static readonly bool JFYTheme;
		public static readonly bool LORMETORTheme;
		public static readonly bool AltBendCalc;
		public static readonly bool LimitThreeAngleCorrection;
		public static readonly string PraxisLink;
		public static readonly bool WarnFlangeTooNarrow;

		static Experimental()
		{
			var sn = MUtil.MiddleWareIni.SetSection("Experimental");

			JFYTheme = sn.GetB("JFYTheme");
			LORMETORTheme = sn.GetB("LORMETORTheme");
			AltBendCalc = sn.GetB("AltBendCalc");
			LimitThreeAngleCorrection = sn.GetB("LimitThreeAngleCorrection");
			PraxisLink = sn.GetS("PraxisLink");
			WarnFlangeTooNarrow = sn.GetB("WarnFlangeTooNarrow");
		}
	}
}
