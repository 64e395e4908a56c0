/*
 * Shows a drawing's contours and bendlines on a canvas and maps points between drawing and screen
 * coordinates through one combined transform. That transform is the fit-to-window matrix followed
 * by the zoom/pan matrix, and it is rebuilt whenever either matrix is assigned. The fit can only
 * be computed after the control is loaded and sized. When editing is allowed, a click near a
 * bendline opens BendEditor for it. A click near a straight, open single-segment line offers to
 * turn that line into a bendline. RDWGViewChanger maps pan and zoom buttons onto the same Zoom,
 * Pan and ZoomExtends calls that the mouse wheel uses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Flux.API;
using System.Linq;
using System.Collections.Generic;

namespace RightAngle
{
	internal class DwgEditor : RControl
	{
		private Matrix2 mZoomAndPanMat = Matrix2.Identity;
		private Matrix2 mDisplayMat = Matrix2.Identity;
		/// <summary>
		/// Drawing-to-screen transform. mInvXfm is its inverse, which turns mouse positions back
		/// into drawing coordinates.
		/// </summary>
		private Matrix2 mXfm = Matrix2.Identity;
		private Matrix2 mInvXfm = Matrix2.Identity;

		private Pline[] mContours;
		private E2Bendline[] mBendlines;

		/// <summary>
		/// Bendlines accepted through BendEditor; AddGeometry gives their midpoint markers a
		/// different fill.
		/// </summary>
		private readonly HashSet<E2Bendline> mEditedBendlines = new();
		readonly RCanvas mCanvas = new ();
		private Bound2 mBound;
		private bool mDontAllowZoomOut;
		readonly bool mEditable;
		readonly Drawing2 mDwg;
		private bool mDragging;
		/// <summary>
		/// The scale right after the first fit, used as the zoom-out floor when DontAllowZoomOut is
		/// set.
		/// </summary>
		double mZoomExtendsScale = 1.0;
		/// <summary>
		/// Extra plines with colours, drawn only in Raw mode.
		/// </summary>
		readonly List<Tuple<Pline, Color32>> mExtras = new ();
		EDrawMode mDrawMode;

		public E2Bendline[] Bendlines => mBendlines;
		public Pline[] Contours => mContours;
		public Bound2 Bound => mBound;

		public event Action<Point2>? OnMouseDown2;
		public event Action<Point2>? OnMouseMove2;

		public DwgEditor(Drawing2 dwg, bool canEdit, EDrawMode drawMode = EDrawMode.Part)
		{
			mDwg = dwg;
			mDrawMode = drawMode;
			// The transforms stay identity until OnLoaded, because the fit needs the control's
			// actual size.
			PopulateContour();
			ClipToBounds=true;
			Loaded+=OnLoaded;
			Content = mCanvas;
			mEditable = canEdit;
		}

		public bool DontAllowZoomOut { get => mDontAllowZoomOut; set => mDontAllowZoomOut = value; }
		public bool IsEdited(E2Bendline bendline) => mEditedBendlines.Contains(bendline);
		public void AddExtra(Pline pline, Color32 color) => mExtras.Add(Tuple.Create(pline, color));
		public void ClearExtra() => mExtras.Clear();

		internal void Redraw() => AddGeometry();

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			var pt = e.GetPosition(this);
			var ptD = FromScreen(pt).ToPoint2();
			OnMouseDown2?.Invoke(ptD);
			// Capturing the mouse keeps move and up events coming while dragging outside the
			// control; mDragging limits OnMouseMove2 to that span.
			Mouse.Capture(this);
			mDragging=true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if(mDragging)
			{
				var pt = e.GetPosition(this);
				var ptD = FromScreen(pt).ToPoint2();
				OnMouseMove2?.Invoke(ptD);
			}
		}
		
		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			Mouse.Capture(null);
			mDragging=false;

			if(!mEditable) return;
			var pt = e.GetPosition(this);
			var ptD = FromScreen(pt).ToPoint2();

			// The 25-pixel pick tolerance is divided by Scale to get drawing units; at Scale 2
			// that is 12.5. Each bendline is measured as the segment from its first to its last
			// point, and the nearest one within tolerance wins.
			var picked = (from a in mBendlines
						  select new { Bend = a, Dist = ptD.DistToLineSeg(a.Pts.First(), a.Pts.Last()) } into a
						  where a.Dist < 25.0/Scale
						  orderby a.Dist
						  select a).FirstOrDefault();

			if(picked!= null)
			{
				var dlg = new BendEditor(picked.Bend);
				if(dlg.ShowDialog()==true)
				{
					// Only an accepted dialog marks the bendline edited and redraws.
					mEditedBendlines.Add(picked.Bend);
					Redraw();
					return;
				}
			}
			else
			{
				// In Part mode mContours holds only closed plines, so candidates appear only in
				// the other modes.
				var lines = from a in mContours where a.Count == 1 &&! a.IsClosed && !a[0].IsCurved select a;
				if(lines.Any())
				{
					var pData = (from a in lines select new { Line = a, Dist = ptD.DistToLineSeg(a.P1, a.P2) } into a
							 where a.Dist < 25.0/Scale
							 select a).MinBy(a=>a.Dist);
					if(pData?.Line != null && PromptBox.AskYesNo(RA.MainWin, 3008.X()))
					{
						// Finds the drawing entity whose pline has the same endpoints as the
						// picked contour line, so that entity can be converted.
						var p = mDwg.Entities.OfType<E2Pline>().FirstOrDefault(x => x.Pline.P1.EQ(pData.Line.P1) && x.Pline.P2.EQ(pData.Line.P2));
						var entity = mDwg.ToBendLine(p, 0);
						if(entity!=null)
						{
							// The entity lists changed, so contours and bendlines are reloaded
							// before drawing.
							PopulateContour();
							Redraw();
						}
					}
				}
			}
		}
		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			// Each wheel notch scales by 10% about the cursor, inward for positive delta.
			double scale = e.Delta > 0 ? 1.1 : 0.9;
			var pt = e.GetPosition(this);
			Zoom(pt, scale);
		}

		/// <summary>
		/// Rebuilds the whole canvas in screen coordinates. Bendline points are taken in pairs as
		/// segments, each with a 10-pixel marker centred on its midpoint. The line pen follows the
		/// sign of the interior angle.
		/// </summary>
		private void AddGeometry()
		{
			mCanvas.Children.Clear();
			for(int i = 0; i < mBendlines.Length; ++i)
			{
				var pts = mBendlines[i].Pts;
				for(int ii = 0; ii < pts.Length; ii += 2)
				{
					var a = pts[ii] * mXfm;
					var b = pts[ii + 1] * mXfm;
					Point2 center = a.Midpoint(b);
					mCanvas.Children.Add(new RLine (a.X, a.Y, b.X, b.Y, mBendlines[i].InteriorAngle < 0 ? RPens.BendlineMountain : RPens.BendlineValley));
					var circle = new Ellipse
					{
						Width = 10,
						Height = 10,
						Fill = IsEdited(mBendlines[i]) ? RBrushes.BendlineEdited : RBrushes.DlgTitleText,
						StrokeThickness = 2,
						Stroke = Brushes.Black,
					};
					mCanvas.Children.Add(circle);
					Canvas.SetLeft(circle, center.X - 5);
					Canvas.SetTop(circle, center.Y - 5);
				}
			}

			if(mDrawMode == EDrawMode.Raw)
			{
				// Raw mode draws every pline in its layer colour plus the extras; the other modes
				// draw the contours as one path.
				var all = (from a in mDwg.Entities.OfType<E2Pline>()
						  select Tuple.Create(a.Pline, a.Layer.Color)).Concat(mExtras);
				foreach(var a in all)
				{
					var geo = a.Item1.Clone().Xform(mXfm).ToGeometry();
					var color = a.Item2;
					var brush = new SolidColorBrush(color.ToColor());
					brush.Freeze();
					mCanvas.Children.Add(new System.Windows.Shapes.Path
					{
						Data = geo,
						Stroke = brush,
						StrokeThickness = 1
					});
				}
			}
			else
			{
				var geo = mContours.Select(a=>a.Clone().Xform(mXfm)).ToList().ToGeometry();
				mCanvas.Children.Add(new System.Windows.Shapes.Path
				{
					Data = geo,
					Stroke = RBrushes.DlgTitleText,
					StrokeThickness = 2
				});
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Runs once, when layout has given the control its actual size.
			Loaded-=OnLoaded;
			UpdateDisplayXfm();
			Redraw();
			mZoomExtendsScale = Scale;
		}

		private void PopulateContour()
		{
			if (mDrawMode == EDrawMode.Part)
				mContours = [.. from a in mDwg.Entities.OfType<E2Pline>() select a.Pline into p where p.IsClosed select p];
			else
				mContours = [.. from a in mDwg.Entities.OfType<E2Pline>() select a.Pline];
			mBound = mContours.Bound();
			mBendlines = [.. mDwg.Entities.OfType<E2Bendline>()];
		}

		/// <summary>
		/// Only scaling and translation go into the transforms here, so M11 is the
		/// drawing-to-screen factor.
		/// </summary>
		public double Scale => mXfm.M11;

		public Point FromScreen(Point p) => (p.ToPoint2() * mInvXfm).ToPoint();

		public void Pan(double offsetX, double offsetY)
		{
			Matrix2 pan = new (1, 0, 0, 1, offsetX, offsetY);
			// Post-multiplying applies the offset after the display transform, so offsets are in
			// screen pixels.
			ZoomAndPanMat *= pan;
			Redraw();
		}
		

		public Point ToScreen(Point p) => (p.ToPoint2() * mXfm).ToPoint();

		public void UpdateDisplayXfm()
		{
			const double frac = 0.9;

			// Fits the contours into 90% of the control's width and height, centred on its middle.
			PlineScaler scaler = new (mContours, ActualWidth / 2, ActualHeight / 2, frac*ActualWidth, frac*ActualHeight, true, false);

			// The negative Y scale flips the drawing so its Y axis points up on screen, where Y
			// grows downward.
			var xb2d = Matrix2.Scaling(Point2.Zero, scaler.Scale, -scaler.Scale);

			xb2d *= Matrix2.Translation(scaler.ShiftFromOrgin.X, scaler.ShiftFromOrgin.Y);

			DisplayMat = xb2d;
		}

		public void Zoom(Point pt, double scale)
		{
			var xScale = Scale * scale;
			// The resulting scale must stay within 0.01–100; for example, Scale 95 zoomed by 1.1
			// gives 104.5, so the call is ignored.
			if (xScale < 0.01 || xScale > 100.0)
				return;
			if (mDontAllowZoomOut && xScale < mZoomExtendsScale)
				return;

			// Scaling about pt keeps the screen point under pt fixed.
			var zoom = Matrix2.Scaling(pt.ToPoint2(), scale, scale);
			ZoomAndPanMat *= zoom;
			Redraw();
		}

		public void ZoomExtends()
		{
			// Drops all zoom and pan, then refits to the control's current size.
			ZoomAndPanMat = Matrix2.Identity;
			UpdateDisplayXfm();
			Redraw();
		}

		/// <summary>
		/// Called from both matrix setters, so mXfm and mInvXfm always match the latest matrices.
		/// </summary>
		void UpdateTransform()
		{
			mXfm = DisplayMat * ZoomAndPanMat;
			mInvXfm = mXfm.GetInverse();
		}

		Matrix2 ZoomAndPanMat
		{
			get { return mZoomAndPanMat; }
			set { mZoomAndPanMat = value; UpdateTransform(); }
		}

		Matrix2 DisplayMat
		{
			get { return mDisplayMat; }
			set { mDisplayMat = value; UpdateTransform(); }
		}

		public Matrix2 Xfm => mXfm;
	}

	internal class RDWGViewChanger : RPanAndZoom
	{
		const double PanOffset = 50;
		readonly DwgEditor mDWGEditor;
		/// <summary>
		/// The zoom centre is half the screen size, used as a point in the editor's own
		/// coordinates.
		/// </summary>
		private Point mScreenCenter = new (UILib.ScreenSize.Item1 / 2, UILib.ScreenSize.Item2 / 2);

		public RDWGViewChanger(DwgEditor dwgEdit, bool iVertical) : base(iVertical)
		{
			mDWGEditor = dwgEdit;
		}

		protected override void DoPanAndZoom(RPanAndZoom.EOption option)
		{
			switch (option)
			{
				case EOption.ZoomIn: mDWGEditor.Zoom(mScreenCenter, 1.1); break;
				case EOption.ZoomOut: mDWGEditor.Zoom(mScreenCenter, 0.9); break;
				case EOption.ZoomExtents: mDWGEditor.ZoomExtends(); break;
				// Each button press pans by PanOffset screen pixels.
				case EOption.MoveUp: mDWGEditor.Pan(0, -PanOffset); break;
				case EOption.MoveDown: mDWGEditor.Pan(0, PanOffset); break;
				case EOption.MoveLeft: mDWGEditor.Pan(-PanOffset,0); break;
				case EOption.MoveRight: mDWGEditor.Pan(PanOffset,0); break;
				default: break;
			}
		}
	}
}
