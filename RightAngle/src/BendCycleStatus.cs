/*
 * Describes the bend cycle output lamps as a fixed 5×4 table of EOPStatus values. Each cell's
 * caption comes from X(), each lamp comes from IOStatus, and cells holding None are left empty.
 */
namespace RightAngle;

internal class BendCycleStatus : IStatusInfo {
	/// <summary>
	/// The table's first dimension has 5 entries and must match RowCnt. The None cells pad the last
	/// row out to four columns.
	/// </summary>
	private readonly EOPStatus[,] mStatus =
		{
			{EOPStatus.InActive, EOPStatus.FastClosing, EOPStatus.Mute, EOPStatus.Mute2},
			{EOPStatus.SlowClosing, EOPStatus.Pinch, EOPStatus.RetractWait, EOPStatus.RetractNoWait},
			{EOPStatus.Pressing, EOPStatus.LDP, EOPStatus.Decompression, EOPStatus.StartDecompression},
			{EOPStatus.EndDecompression, EOPStatus.Opening, EOPStatus.UDP, EOPStatus.TDC},
			{EOPStatus.FastSolenoid, EOPStatus.None, EOPStatus.None, EOPStatus.None}
		};
	private static BendCycleStatus? sIt;
	public static BendCycleStatus It => sIt ??= new BendCycleStatus();
	private BendCycleStatus() {
	}
	/// <summary>
	/// This count is fixed at 5 rather than read from the table, so adding a row to mStatus also
	/// requires changing this value.
	/// </summary>
	public int RowCnt => 5;
	public int ColCnt => this.mStatus.GetLength(1);
	public string GetColumnHeader(int row, int col) => this.mStatus[row, col].X();
	/// <summary>
	/// Only the last two rows are labelled; rows 0 to 2 have no header text.
	/// </summary>
	public string GetRowHeader(int row) => row switch {
		3 => "Phase",
		4 => "Solenoid",
		_ => null!
	};
	/// <summary>
	/// A dotted separator follows row 3, which sets the solenoid row apart.
	/// </summary>
	public bool HaveSeparater(int row) => row == 3;
	public bool Skip(int row, int col) => this.mStatus[row, col] == EOPStatus.None;
	public bool IsActive(int row, int col) => IOStatus.Get(this.mStatus[row, col]);
}
