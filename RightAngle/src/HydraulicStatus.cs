/*
 * Describes hydraulic input lamps backed by a two-dimensional EIPStatus table that is built empty
 * (0×0). As a result, no cell is ever drawn.
 */
namespace RightAngle;

internal class HydraulicStatus : IStatusInfo {
	private readonly EIPStatus[,] mStatus;
	private static HydraulicStatus? sIt;
	public static HydraulicStatus It => sIt ??= new HydraulicStatus();
	private HydraulicStatus() {
		this.mStatus = new EIPStatus[0, 0];
	}
	/// <summary>
	/// Rank is 2 for any two-dimensional array, whatever its size, so this returns 2 even though
	/// the table has no rows.
	/// </summary>
	public int RowCnt => this.mStatus.Rank;
	public int ColCnt => this.mStatus.GetLength(1);
	public string GetColumnHeader(int row, int col) => this.mStatus[row, col].X();
	/// <summary>
	/// Only row 0 is labelled, and a separator follows it.
	/// </summary>
	public string GetRowHeader(int row) => row == 0 ? "Oil" : null!;
	public bool HaveSeparater(int row) => row == 0;
	public bool Skip(int row, int col) => this.mStatus[row, col] == EIPStatus.None;
	public bool IsActive(int row, int col) => IOStatus.Get(this.mStatus[row, col]);
}
