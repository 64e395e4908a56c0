/*
 * Reuses the two-row input/output layout with both lists empty, so the grid has zero columns and
 * shows only the "Input" and "Output" row labels.
 */
namespace RightAngle;

internal class CrowningStatus : InputOutputStatus {
	private static CrowningStatus? sIt;
	public static CrowningStatus It => sIt ??= new CrowningStatus();
	private CrowningStatus() : base("Input", [], "Output", []) {
	}
}
