/*
 * Describes a 2×3 grid of laser safety beam states. Every cell asks the safety link from DataComm
 * whether the beam for that row and column is set. Unlike the other grids, this class also has a
 * public constructor alongside the lazy It singleton.
 */
namespace RightAngle;

internal class LaserSafeStatus : IStatusInfo {
	private static LaserSafeStatus? sIt;
	public static LaserSafeStatus It => sIt ??= new LaserSafeStatus();
	/// <summary>
	/// Captions for both the top row and the row headers come from X() applied to fixed numbers.
	/// </summary>
	private readonly string[] mTopRow = [178.X(), 179.X(), 180.X()];
	private readonly string[] mRowHeaders = [181.X(), 182.X(), 183.X()];
	/// <summary>
	/// The safety link is read from DataComm once, when this object is constructed.
	/// </summary>
	private readonly ISafetyComm mLSComm = DataComm.It.SafetyComm!;

	public LaserSafeStatus() {
	}
	public int RowCnt => 2;
	public int ColCnt => 3;
	public string GetColumnHeader(int row, int col) => row == 0 ? this.mTopRow[col] : null!;
	public string GetRowHeader(int row) => this.mRowHeaders[row];
	public bool HaveSeparater(int row) => false;
	public bool Skip(int row, int col) => false;
	public bool IsActive(int row, int col) {
		// The column is turned into a single-bit EBeam flag: column 0 becomes 1, column 1 becomes
		// 2, and column 2 becomes 4.
		return this.mLSComm.LaserBeamState(row, (EBeam) (1 << col));
	}
}
