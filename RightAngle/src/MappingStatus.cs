/*
 * Describes a 2×3 grid of input lamps taken from a fixed EIPStatus table. The cell holding None,
 * in row 1 column 2, is skipped.
 */
namespace RightAngle;

internal class MappingStatus : IStatusInfo {
	private readonly EIPStatus[,] mInputs =
		{{EIPStatus.EmergencyStop, EIPStatus.FPOpen, EIPStatus.FPClose}, {EIPStatus.Start, EIPStatus.Stop, EIPStatus.None}};
	private static MappingStatus? sIt;
	public static MappingStatus It => sIt ??= new MappingStatus();
	private MappingStatus() {
	}
	public int RowCnt => 2;
	public int ColCnt => this.mInputs.GetLength(1);
	public string GetColumnHeader(int row, int col) => row == 2 ? null! : this.mInputs[row, col].X();
	/// <summary>
	/// Row 0 gets no label and row 1 is labelled "Input".
	/// </summary>
	public string GetRowHeader(int row) => row switch {
		1 => "Input",
		2 => "Output",
		_ => null!
	};
	public bool HaveSeparater(int row) => false;
	public bool Skip(int row, int col) => this.mInputs[row, col] == EIPStatus.None;
	public bool IsActive(int row, int col) => IOStatus.Get(this.mInputs[row, col]);
}
