/*
 * Describes a two-row grid with four columns. Row 0 holds input lamps from mInputs and row 1 holds
 * output lamps from mOutputs. Cells set to None are skipped, which leaves one empty input cell and
 * three empty output cells.
 */
namespace RightAngle;

internal class MiscStatus : IStatusInfo {
	private readonly EIPStatus[,] mInputs = {
		{
			EIPStatus.BatteryMode, EIPStatus.BatteryAlarm, EIPStatus.ControllerLock, EIPStatus.None
		}
	};
	private readonly EOPStatus[,] mOutputs = {
		{
			EOPStatus.AllAxisHomed, EOPStatus.None, EOPStatus.None, EOPStatus.None
		}
	};
	private static MiscStatus? sIt;
	public static MiscStatus It => sIt ??= new MiscStatus();
	private MiscStatus() {
	}
	public int RowCnt => 2;
	/// <summary>
	/// This is fixed at 4 and must equal the second dimension of both tables.
	/// </summary>
	public int ColCnt => 4;

	/// <summary>
	/// For row 1, the output table is read at row - 1, that is at its only row, index 0.
	/// </summary>
	public string GetColumnHeader(int row, int col) => (row > 0 ? this.mOutputs[row - 1, col].X() : this.mInputs[row, col].X())!;
	public string GetRowHeader(int row) => row switch {
		0 => "Input",
		1 => "Output",
		_ => null!
	};
	/// <summary>
	/// A separator is drawn between the input row and the output row.
	/// </summary>
	public bool HaveSeparater(int row) => row == 0;
	public bool Skip(int row, int col) => row > 0 ? this.mOutputs[row - 1, col] == EOPStatus.None : this.mInputs[row, col] == EIPStatus.None;
	public bool IsActive(int row, int col) => row > 0 ? IOStatus.Get(this.mOutputs[row - 1, col]) : IOStatus.Get(this.mInputs[row, col]);
}
