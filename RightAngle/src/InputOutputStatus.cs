/*
 * Provides a reusable two-row grid: inputs go in row 0 and outputs in row 1, each row under its
 * own header. The grid is as wide as the longer list, and the cells that pad the shorter row out
 * are skipped. Subclasses pass in the headers and lists through the primary constructor.
 */
namespace RightAngle;

internal class InputOutputStatus(string ipheader, EIPStatus[] inputs, string opheader, EOPStatus[] outputs) : IStatusInfo {
	private readonly EIPStatus[] mInputs = inputs;
	private readonly EOPStatus[] mOutputs = outputs;
	private readonly string mInputHeader = ipheader;
	private readonly string mOutputHeader = opheader;
	public int RowCnt => 2;
	/// <summary>
	/// For example, 3 inputs and 5 outputs give 5 columns; in row 0, columns 3 and 4 have a null
	/// caption and are skipped.
	/// </summary>
	public int ColCnt => Math.Max(this.mInputs.Length, this.mOutputs.Length);
	public string GetColumnHeader(int row, int col) => (row switch {
		0 => col < this.mInputs.Length ? this.mInputs[col].X() : null,
		1 => col < this.mOutputs.Length ? this.mOutputs[col].X() : null,
		_ => null
	})!;
	public string GetRowHeader(int row) => row == 0 ? this.mInputHeader : this.mOutputHeader;
	public bool HaveSeparater(int row) => row == 0;
	/// <summary>
	/// A column past the end of its list, or a cell holding None, is skipped. RStatusView therefore
	/// never calls IsActive for those cells, which would otherwise index out of range.
	/// </summary>
	public bool Skip(int row, int col) => row switch {
		0 => col >= this.mInputs.Length || this.mInputs[col] == EIPStatus.None,
		1 => col >= this.mOutputs.Length || this.mOutputs[col] == EOPStatus.None,
		_ => false
	};
	/// <summary>
	/// Any row other than 0 is treated as the output row.
	/// </summary>
	public bool IsActive(int row, int col) => row == 0 ? IOStatus.Get(this.mInputs[col]) : IOStatus.Get(this.mOutputs[col]);
}
