/*
 * Describes a 3×3 grid: rows 0 and 1 are option inputs from a 2×3 table, and row 2 is option
 * outputs from a flat array. No cell is skipped, so every cell must hold a real status.
 */
namespace RightAngle;

internal class OptionsStatus : IStatusInfo {
	private readonly EIPStatus[,] mInputs = {{EIPStatus.PunchClamp, EIPStatus.DieClamp, EIPStatus.Light},
		{EIPStatus.Robot, EIPStatus.EPB, EIPStatus.Cold}};
	private readonly EOPStatus[] mOutputs = {EOPStatus.PunchClamp, EOPStatus.DieClamp, EOPStatus.ForceDecompression};
	private static OptionsStatus? sIt;
	public static OptionsStatus It => sIt ??= new OptionsStatus();
	private OptionsStatus() {
	}
	public int RowCnt => 3;
	public int ColCnt => 3;
	/// <summary>
	/// Row 0 has no label, row 1 is labelled "Input" and row 2 "Output". A separator after row 1
	/// then sets the outputs apart.
	/// </summary>
	public string GetRowHeader(int row) => row switch {
		1 => "Input",
		2 => "Output",
		_ => null!
	};

	/// <summary>
	/// Row 2 reads the flat output array; rows 0 and 1 index the input table directly.
	/// </summary>
	public string GetColumnHeader(int row, int col) => row == 2 ? this.mOutputs[col].X() : this.mInputs[row, col].X();
	public bool HaveSeparater(int row) => row == 1;
	public bool Skip(int row, int col) => false;
	public bool IsActive(int row, int col) => row == 2 ? IOStatus.Get(this.mOutputs[col]) : IOStatus.Get(this.mInputs[row, col]);
}
