/*
 * Describes a grid of axis status lamps for the shared status view, with one row per EAxisStatus
 * value and one column per active axis. The axis list is captured once, when the It singleton is
 * first built.
 */
namespace RightAngle;

using System.Collections.Immutable;

internal class AxisStatus : IStatusInfo {
	/// <summary>
	/// Row headers follow the order of Enum.GetValues, which is sorted by the enum's values.
	/// </summary>
	private readonly string[] mRowHeaders = Enum.GetValues<EAxisStatus>().Select(a => a.X()).ToArray();
	private readonly ImmutableArray<Axis> mAxes;
	private static AxisStatus? sIt;
	public static AxisStatus It => sIt ??= new AxisStatus();
	private AxisStatus() {
		this.mAxes = RUtils.Brake.ActiveAxes;
	}
	public int ColCnt => this.mAxes.Length;
	public int RowCnt => this.mRowHeaders.Length;
	public string GetRowHeader(int row) => this.mRowHeaders[row];
	/// <summary>
	/// Only the top row carries the axis names; every other cell has no caption.
	/// </summary>
	public string GetColumnHeader(int row, int col) => row == 0 ? this.mAxes[col].DisplayName : null!;
	public bool HaveSeparater(int row) => false;
	public bool Skip(int row, int col) => false;
	/// <summary>
	/// The row index is cast back to EAxisStatus, so a lamp matches its header only while the
	/// enum's values run 0, 1, 2… in order.
	/// </summary>
	public bool IsActive(int row, int col) => IOStatus.Get((int) this.mAxes[col].ID, (EAxisStatus) row);
}
