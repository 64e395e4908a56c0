// Stand-in for the Flux CAD/bend-technology kernel (outside library): raster images (thumbnails, bend figures).
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Flux.API;

/// <summary>A raster image made by the kernel (thumbnail of a drawing or model, image of a bend on the machine).</summary>
public class Figure
{
	Figure(BitmapSource bitmap) => Bitmap = bitmap;

	public BitmapSource Bitmap { get; }

	/// <summary>The image encoded in the given format ("png", "jpg", "bmp").</summary>
	public byte[] ToBytes(string format)
	{
		BitmapEncoder enc = format.ToLowerInvariant() switch
		{
			"jpg" or "jpeg" => new JpegBitmapEncoder(),
			"bmp" => new BmpBitmapEncoder(),
			_ => new PngBitmapEncoder(),
		};
		enc.Frames.Add(BitmapFrame.Create(Bitmap));
		using var ms = new MemoryStream();
		enc.Save(ms);
		return ms.ToArray();
	}

	/// <summary>Draws the plines, scaled to fit with a margin and Y pointing up, on the background colour.</summary>
	public static Figure Render(IEnumerable<Pline> plines, int w, int h, Color32 bgrd) => new(Draw(plines, w, h, bgrd));

	static BitmapSource Draw(IEnumerable<Pline> plines, int w, int h, Color32 bgrd)
	{
		w = Math.Max(w, 1);
		h = Math.Max(h, 1);
		var list = plines.Where(a => a != null && a.Count > 0).ToList();
		var dv = new DrawingVisual();
		using (var dc = dv.RenderOpen())
		{
			var back = bgrd.IsNil ? Colors.White : Color.FromArgb(bgrd.A, bgrd.R, bgrd.G, bgrd.B);
			dc.DrawRectangle(new SolidColorBrush(back), null, new Rect(0, 0, w, h));
			var bnd = new Bound2(list.Select(a => a.Bound));
			if (!bnd.IsEmpty)
			{
				double scale = 0.9 * Math.Min(w / Math.Max(bnd.Width, 1e-6), h / Math.Max(bnd.Height, 1e-6));
				double cx = (bnd.XMin + bnd.XMax) / 2, cy = (bnd.YMin + bnd.YMax) / 2;
				Point P(Point2 p) => new(w / 2.0 + (p.X - cx) * scale, h / 2.0 - (p.Y - cy) * scale);
				var pen = new Pen(Brushes.Black, 1);
				foreach (var pl in list)
				{
					var pts = pl.Discretize(0.5 / scale);
					for (int i = 1; i < pts.Count; i++)
						dc.DrawLine(pen, P(pts[i - 1]), P(pts[i]));
					if (pl.IsClosed && pts.Count > 1)
						dc.DrawLine(pen, P(pts[^1]), P(pts[0]));
				}
			}
		}
		var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
		bmp.Render(dv);
		bmp.Freeze();
		return bmp;
	}
}
