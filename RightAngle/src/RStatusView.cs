/*
 * Draws any IStatusInfo as a grid of on/off lamps, with optional right-aligned row headers and
 * centered captions above the cells. At construction the control reads every header once, builds
 * the formatted texts, and works out its fixed width and height from them. OnRender then lays out
 * the cells with the same measurements. Status is read live from IsActive on each render, but the
 * captions and sizes never change after construction.
 */
namespace RightAngle;

using System.Windows;
using System.Windows.Media;

internal class RStatusView : RControl {
	private const int Gap = 5;
	private const int LEDWidth = 45;
	private const int LineWidth = 1;
	private const int LEDHeight = 15;
	private readonly FormattedText[] mRowTexts;
	private readonly FormattedText[,] mColTexts;
	/// <summary>
	/// Index 0 is the width of the row header column; index c + 1 is the width of data column c.
	/// </summary>
	private readonly double[] mColWidth;
	private readonly double[] mRowHeight;
	private readonly IStatusInfo mInfo;
	private readonly Typeface mTF;
	private readonly double mTxtHeight;

	public RStatusView(IStatusInfo info) {
		this.mInfo = info;
		this.FontFamily = UILib.BigFont;
		this.FontSize = 13;
		this.mTF = UIExtensions.GetNormalTypeface(this.FontFamily);
		this.mTxtHeight = UIExtensions.GetHeight(this.FontFamily, this.FontSize);
		this.mRowTexts = new FormattedText[this.mInfo.RowCnt]!;
		this.mColTexts = new FormattedText[this.mInfo.RowCnt, this.mInfo.ColCnt];
		this.mColWidth = new double[this.mInfo.ColCnt + 1];
		this.mRowHeight = new double[this.mInfo.RowCnt];
		this.PopulateText();
		this.SetWidhthAndHeight();
	}
	protected override void OnRender(DrawingContext dc) {
		base.OnRender(dc);
		// The first pass draws the row headers. Each one's right edge sits Gap left of the header
		// column's edge, and its baseline sits near the row's bottom. Every separator adds one
		// pixel to y.
		dc.DrawRectangle(RBrushes.WinBgrd, null, new Rect(0, 0, this.Width, this.Height));
		double y = 0;
		for (int row = 0; row < this.mInfo.RowCnt; row++) {
			y += this.mRowHeight[row];
			var text = this.mRowTexts[row];
			if (text != null) {
				dc.DrawText(text, new Point(this.mColWidth[0] - Gap, y - Gap - this.mTxtHeight));
			}
			if (this.mInfo.HaveSeparater(row)) {
				dc.DrawLine(RPens.GrayDot, 0, y, this.Width, y);
				y++;
			}
		}
		y = 0;
		// The second pass draws the lamps, captions and vertical dotted lines. The first data
		// column starts one line width past the header column, but only when a header column
		// exists.
		for (int row = 0; row < this.mInfo.RowCnt; row++) {
			double x = this.mColWidth[0] + (this.HasRowHeader ? LineWidth : 0);
			for (int col = 0; col < this.mInfo.ColCnt; col++) {
				if (!this.mInfo.Skip(row, col)) {
					// The lamp is centered in its column and sits Gap plus half a text height
					// above the row's bottom. Half the lamp size uses integer division, which
					// gives 22 and 7.
					dc.DrawOnOff(x + this.mColWidth[col + 1] / 2 - LEDWidth / 2, y + this.mRowHeight[row] - Gap - this.mTxtHeight / 2 - LEDHeight / 2, LEDWidth,
										 LEDHeight, this.mInfo.IsActive(row, col));
				}
				var text = this.mColTexts[row, col];
				if (text != null) {
					dc.DrawText(text, new Point(x + this.mColWidth[col + 1] / 2, y + Gap));
				}
				// The first column gets no left line when there is no header column, so the grid
				// has no stray border at x = 0.
				if ((col != 0 || this.HasRowHeader)) {
					dc.DrawLine(RPens.GrayDot, x, 0, x, this.Height);
				}
				x += this.mColWidth[col + 1] + LineWidth;
			}
			y += this.mRowHeight[row];
			if (this.mInfo.HaveSeparater(row)) {
				y++;
			}
		}
	}
	/// <summary>
	/// A header for which IsBlank is true leaves its slot null, and both the sizing and the
	/// rendering skip null slots.
	/// </summary>
	private void PopulateText() {
		for (int i = 0; i < this.mInfo.RowCnt; i++) {
			var txt = this.mInfo.GetRowHeader(i);
			if (!txt!.IsBlank()) {
				this.mRowTexts[i] = UI.MakeText(txt, this.FontSize, this.mTF, null, TextAlignment.Right);
			}
		}
		for (int i = 0; i < this.mInfo.RowCnt; i++) {
			for (int j = 0; j < this.mInfo.ColCnt; j++) {
				var txt = this.mInfo.GetColumnHeader(i, j);
				if (!txt!.IsBlank()) {
					this.mColTexts[i, j] = UI.MakeText(txt, this.FontSize, this.mTF, null, TextAlignment.Center);
				}
			}
		}
	}
	private void SetWidhthAndHeight() {
		for (int i = 0; i < this.mInfo.RowCnt; i++) {
			// The base row height is the text height plus two gaps, plus another text height and
			// gap if any cell in the row has a caption. For example, a text height of 17 gives 27,
			// or 49 with captions.
			var h = this.mTxtHeight + Gap + Gap;
			if (this.ColsAtRow(i).Any()) {
				h += this.mTxtHeight + Gap;
			}
			this.mRowHeight[i] = h;
		}
		// The header column is as wide as the widest row header plus two gaps, or 0 when no row
		// has a header.
		this.mColWidth[0] = this.mRowTexts.NonNull().MaxOrDefault(a => a.Width);
		if (this.HasRowHeader) {
			this.mColWidth[0] += Gap * 2;
		}
		for (int i = 0; i < this.mInfo.ColCnt; i++) {
			// Each column is as wide as the larger of the lamp width and its widest caption, plus
			// 10. For example, a 30-wide caption gives 55 and a 60-wide caption gives 70.
			this.mColWidth[i + 1] = Math.Max(LEDWidth, this.RowsAtCol(i).MaxOrDefault(a => a.Width)) + 10;
		}
		// The width adds one pixel for each line between columns, plus one more when there is no
		// row header. The height adds one pixel per separator, matching the y increments in
		// OnRender.
		this.Width = this.mColWidth.Sum() + (this.mInfo.ColCnt - 1) + (this.HasRowHeader ? 0 : LineWidth);
		this.Height = this.mRowHeight.Sum() + Enumerable.Range(0, this.mInfo.RowCnt).Select(i => this.mInfo.HaveSeparater(i) ? 1 : 0).Sum();
	}

	private bool HasRowHeader => !(this.mColWidth[0]).IsZero();
	private IEnumerable<FormattedText> ColsAtRow(int row) => Enumerable.Range(0, this.mInfo.ColCnt).Select(j => this.mColTexts[row, j]).NonNull();
	private IEnumerable<FormattedText> RowsAtCol(int col) => Enumerable.Range(0, this.mInfo.RowCnt).Select(i => this.mColTexts[i, col]).NonNull();
}
