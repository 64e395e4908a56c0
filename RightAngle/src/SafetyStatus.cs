/*
 * Describes a single unlabelled row of safety input lamps taken from an EIPStatus list. The list
 * is built empty, so the grid has no columns.
 */
namespace RightAngle;

internal class SafetyStatus : IStatusInfo {
	private readonly EIPStatus[] mColumns;
	private static SafetyStatus? sIt;
	public static SafetyStatus It => sIt ??= new SafetyStatus();
	private SafetyStatus() {
		this.mColumns = [];
	}
	public int RowCnt => 1;
	public int ColCnt => this.mColumns.Length;

	public string GetColumnHeader(int row, int col) => this.mColumns[col].X();
	/// <summary>
	/// A null header means RStatusView draws no header column for this grid.
	/// </summary>
	public string GetRowHeader(int row) => null!;
	public bool HaveSeparater(int row) => false;
	public bool Skip(int row, int col) => false;
	public bool IsActive(int row, int col) => IOStatus.Get(this.mColumns[col]);
}
