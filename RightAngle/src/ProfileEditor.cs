/*
 * Draws an editable bent profile in a WPF control and turns clicks on the drawing into edits of
 * the underlying Profile. Each OnRender rebuilds mClickPts in screen coordinates: segment end and
 * corner points, then the angle, radius and length labels from DrawMeasurements and the arrow ends
 * from DrawDimArrows, so mouse handling always works against the last rendered frame. A short
 * click picks the nearest label and lays mTextBox over it; Enter or the next click commits through
 * TypedIn, which rewrites the profile, refits the view and fires ERAProp.Dirty. Holding the button
 * for the debounce interval starts a drag helper instead. Profile-to-screen mapping is mDisplayMat
 * (fit and Y flip) followed by mZoomAndPanMat, kept in mXfm and mInvXfm.
 */
namespace RightAngle;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Flux.API;

//..............................................................

enum EClick {
   /// <summary>
   /// Start and End mark the free ends of the profile, Angle the start of an inner segment, Corner
   /// the end of a non-last segment, and DimStart and DimEnd the arrow ends of the open length
   /// dimension; Angle, Radius and Length also tag the clickable labels.
   /// </summary>
   None, Angle, Start, End, Corner, Radius, Length, DimStart, DimEnd,
}

//..............................................................

internal struct ClickPt {
   /// <summary>
   /// Screen-space position; label entries use the label centre.
   /// </summary>
   public Point Pt;
   public EClick Kind;
   /// <summary>
   /// Segment index; Corner entries hold the index of the segment after the corner.
   /// </summary>
   public int Seg;
   /// <summary>
   /// Label text; null for geometric points, which is how GetClosestClickPt tells labels from
   /// points.
   /// </summary>
   public string? Text;
   public Rect Rect;
   public ClickPt(Point pt, EClick kind, int seg) {
      // Rect and Text get defaults so the geometric entries carry no label.
      Pt = pt; Kind = kind; Seg = seg; Rect = new(); Text = null;
   }
}

//..............................................................

class ProfileEditor : RControl, INotifyRAPropChanged {
   private readonly Profile mProfile;
   /// <summary>
   /// One numeric editor reused for every label; collapsed when no edit is open.
   /// </summary>
   private readonly RNumericEdit mTextBox = new(double.NaN, 80, EMeasure.None, null, double.NaN, -1);
   /// <summary>
   /// Set only by an accepted press, so OnMouseUp ignores a release whose press was skipped during
   /// dragging.
   /// </summary>
   private bool mMouseDown;
   /// <summary>
   /// Target of the pending edit; TypedIn reads its Kind and Seg on commit.
   /// </summary>
   private ClickPt mLastClickPt;
   private Matrix mZoomAndPanMat = Matrix.Identity;
   private Matrix mDisplayMat = Matrix.Identity;
   /// <summary>
   /// mXfm maps profile coordinates to screen pixels and mInvXfm is its inverse; UpdateTransform
   /// rebuilds both together.
   /// </summary>
   private Matrix mXfm, mInvXfm;
   /// <summary>
   /// Scratch lists filled by PrSeg.GetDimPoint and drawn as extension polylines in DrawDimArrows.
   /// </summary>
   readonly List<Point2> mPtsDimAux1 = [], mPtsDimAux2 = [];
   RAPropChangedHandler? mPropChangedHandler;
   /// <summary>
   /// Hold time in milliseconds after which a press becomes a long click.
   /// </summary>
   private const int Debounce_MS = 400;
   private const int Dist_Start_Drag = 256;
   private const int DimTextSize = 20;

   /// <summary> Cache for performance with Profle arcs </summary>
   Pen mProfArc;

   /// <summary> Cache for performance with Profle lines </summary>
   Pen mProfLine;

   Bound2 mBnd;
   /// <summary>
   /// Cleared and refilled on each render; every hit test reads this list.
   /// </summary>
   readonly List<ClickPt> mClickPts = [];
   /// <summary>
   /// Started on press and stopped on release, so its Tick fires only for a held button.
   /// </summary>
   readonly DispatcherTimer mDebouceTimer = new() {
      Interval = TimeSpan.FromMilliseconds(Debounce_MS),
   };
   /// <summary>
   /// Screen point of the last press, also used by the long-click handler.
   /// </summary>
   Point mPtDown;
   readonly Typeface mTextTf = new(UILib.SmallFont, FontStyles.Italic, FontWeights.Normal, FontStretches.Normal);
   /// <summary> Property </summary>
   public bool Dragging { get; set; }
   /// <summary> Property </summary>
   public int EditingSeg { get; set; }
   /// <summary> Property </summary>
   public Profile Prof => mProfile;
   /// <summary> Property for use in the ProfileExtender </summary>
   public RNumericEdit TinyEdit => mTextBox;   //for use in the ProfileExtender
   /// <summary>
   /// Drops both cached pens so the next render rebuilds them with the current profile thickness.
   /// </summary>
   public void InvalidatePen() { mProfArc = mProfLine = null!; InvalidateVisual(); }
   /// <summary>
   /// Notifies watchers of the change and redraws.
   /// </summary>
   public void InvalidateProfile() { PFire(ERAProp.Dirty); InvalidateVisual(); }

   public ProfileEditor(Profile prf) {
      mProfile = prf;
      // The canvas lets the editor be placed anywhere over the drawing through its Left and Top.
      Content = new Canvas() { Children = { mTextBox } };
      mTextBox.Visibility = Visibility.Collapsed;
      mTextBox.PreviewKeyDown += (o, e) => {
         if (e.Key == Key.Enter) CommitAndKillTinyEdit();
      };
      EditingSeg = -1;
      ClipToBounds = true;
      // The fit needs ActualWidth and ActualHeight, so it runs once the control is loaded.
      Loaded += (o, e) => { UpdateDisplayXfm(); InvalidateVisual(); };
      mDebouceTimer.Tick += (o, e) => { OnLongClick(mPtDown); };
      mTextBox.Owner = this;
      mTextBox.FontStyle = FontStyles.Italic;
      mTextBox.FontWeight = FontWeight.FromOpenTypeWeight(11);
      mTextBox.FontFamily = UILib.SmallFont; Name = ERNames.ProfileEditor.ToString();
   }//constructor

   /// <summary>
   /// The pen is frozen so WPF can reuse it without change tracking. Its width is the profile
   /// thickness in drawing units, since it is used under the pushed transform.
   /// </summary>
   private Pen PenArc { get {
         if (mProfArc == null) {
            mProfArc = new Pen(RBrushes.CtrlSelBgrd, mProfile.Thickness);
            mProfArc.Freeze();
         }
         return mProfArc;
      }
   }

   private Pen PenLine { get {
         if (mProfLine == null) {
            mProfLine = new Pen(RBrushes.ProfileBgrd, mProfile.Thickness);
            mProfLine.Freeze();
         }
         return mProfLine;
      }
   }

   protected override void OnMouseDown(MouseButtonEventArgs e) {
      base.OnMouseDown(e);
      // While a drag helper is active, the press is left to it.
      if (Dragging) return;               //Stop all this nonsense if in node dragging mode.
      // Capture keeps the release coming here even if the pointer leaves the control.
      Mouse.Capture(this);
      mPtDown = e.GetPosition(this);
      mDebouceTimer.Start();
      mMouseDown = true;
   }

   protected override void OnMouseUp(MouseButtonEventArgs e) {
      base.OnMouseUp(e);
      if (!mMouseDown) return;
      mMouseDown = false;
      mDebouceTimer.Stop();
      if (Dragging) return;
      Mouse.Capture(null);
      var c1 = GetClosestClickPt(mPtDown, false);  //c1: nearest click point on the profile
      var c2 = GetClosestClickPt(mPtDown, true);   //c2: nearest click point on a text
      // 2500 is 50 pixels squared; anything farther counts as a miss.
      double kMaxDistSq = 2500;
      double d1 = c1.Pt.DistToSq(mPtDown);
      double d2 = c2.Pt.DistToSq(mPtDown);
      bool nearLine = d1 < kMaxDistSq;
      bool nearText = d2 < kMaxDistSq;
      // Compares the two nearest candidates, so a dimension arrow wins only when it is closer than
      // every label.
      bool isOnLine = d1 < d2;
      if (nearLine && isOnLine && c1.Kind is EClick.DimStart or EClick.DimEnd) {
         var pr = mProfile[c1.Seg];
         if (EditingSeg != -1) {
            // While a length is open, clicking an arrow end calls BumpDimStyle for that end and
            // refreshes the editor with the new corrected length, skipping the label handling
            // below.
            pr.BumpDimStyle(c1.Kind == EClick.DimStart);
            UpdateTinyEdit(c1);
            InvalidateVisual();
            return;
         }
      }
      if (nearText) {
         // Clicking the length already being edited keeps the current editor.
         if (c2.Kind == EClick.Length && EditingSeg == c2.Seg) return;
         int kCount = Prof.Count;
         CommitAndKillTinyEdit();
         // Committing a length below 1e-6 removes that segment, which leaves the indices in c2
         // stale, so the new edit is abandoned.
         if (kCount != Prof.Count) { InvalidateVisual(); return; }
         // Only length edits show dimension arrows, so other labels clear EditingSeg.
         EditingSeg = c2.Kind == EClick.Length ? c2.Seg : -1;
         Show(c2);
      } else {
         CommitAndKillTinyEdit();
         EditingSeg = -1;
      }
      InvalidateVisual();
   }

   protected override void OnMouseWheel(MouseWheelEventArgs e) {
      // Each wheel event zooms by 10 percent in or out about the pointer, whatever the size of
      // Delta.
      double scale = e.Delta > 0 ? 1.1 : 0.9;
      Point pt = e.GetPosition(this);
      Zoom(pt, scale);
   }

   protected override void OnRender(DrawingContext dc) {
      mClickPts.Clear();
      // Geometry is drawn in profile units under mXfm, while click points are stored after
      // conversion to screen pixels.
      dc.PushTransform(new MatrixTransform(mXfm));
      // Dividing by Scale keeps the grey notch lines about half a pixel wide at any zoom.
      var pGrey = RPens.GetThinGrey(0.5 / Scale);
      for (int i = 0; i < mProfile.Count; ++i) {
         var tSeg = mProfile[i];
         var ain = tSeg.Ain.ToPoint();
         var bin = tSeg.Bin.ToPoint();
         // Each segment adds its start and end point; the end of a non-last segment is stored as a
         // Corner carrying the next segment's index.
         mClickPts.Add(new(ToScreen(ain), i == 0 ? EClick.Start : EClick.Angle, i));
         if (i == mProfile.Count - 1) {
            mClickPts.Add(new(ToScreen(bin), EClick.End, i));
         } else mClickPts.Add(new(ToScreen(bin), EClick.Corner, i + 1));
         dc.DrawLine(PenLine, ain, bin);
         if (i != mProfile.Count - 1) {
            // Corner arc from this segment's end to the next one's start about Cen; the sign of
            // Angle chooses the sweep direction.
            dc.DrawArc(PenArc, tSeg.Bin, tSeg.Cen, tSeg.Next.Ain, tSeg.Angle > 0);
            if (tSeg.BumpSteps > 1) {  //draw the bump for a radii rounded profille..
               var br = RBrushes.Color108;
               var initAng = tSeg.Cen.AngleTo(tSeg.Bin).R2D();
               var bumpAngle = initAng - tSeg.Cen.AngleTo(tSeg.Next.Ain).R2D();
               var rr = 1.5 / Scale;
               // Forces the sign of the sweep to match the sign of Angle, so the dots follow the
               // drawn arc.
               if (tSeg.Angle < 0 && bumpAngle > 0) bumpAngle += -360;
               if (tSeg.Angle > 0 && bumpAngle < 0) bumpAngle += 360;
               // The sweep is split into BumpSteps-1 equal steps, and only the inner points get
               // dots; with BumpSteps 4 and a 90 degree sweep, dots land 30 and 60 degrees from
               // the start.
               for (int j = 1; j < tSeg.BumpSteps - 1; ++j) {
                  double angle = (initAng - j * bumpAngle / (tSeg.BumpSteps - 1)).D2R();
                  // Dots sit half a thickness outside the radius.
                  var tPt = tSeg.Cen.RadialMove(tSeg.Radius + mProfile.Thickness / 2, angle);
                  dc.DrawEllipse(br, null, Geo.Pt(tPt.X, tPt.Y), rr, rr);
               }
            }
         }
         //Create Notch marks..
         double slope = tSeg.Slope.D2R() + Math.PI / 2.0;
         // Notch marks cross each segment end perpendicular to its slope and are one thickness
         // long.
         double del = mProfile.Thickness / 2.0;
         dc.DrawLine(pGrey, tSeg.Ain.RadialMove(-del, slope).ToPoint(), tSeg.Ain.RadialMove(del, slope).ToPoint());
         dc.DrawLine(pGrey, tSeg.Bin.RadialMove(-del, slope).ToPoint(), tSeg.Bin.RadialMove(del, slope).ToPoint());
      }
      // Labels and arrows below are drawn in screen pixels, so the transform is removed first.
      dc.Pop();
      DrawMeasurements(dc);
      // Must follow DrawMeasurements, because it looks up the Length click point that the
      // measurements just added.
      DrawDimArrows(dc);
   }//overide OnRender

   public void EditSegLength(int n) {
      // Uses the click points of the last render; with no match, FirstOrDefault yields Kind None
      // and nothing happens.
      var c1 = mClickPts.FirstOrDefault(a => a.Kind == EClick.Length && a.Seg == n);
      if (c1.Kind == EClick.Length) {
         EditingSeg = n;
         Show(c1);
         InvalidateVisual();
      }
   }

   public void CommitAndKillTinyEdit() {
      // Returns when no edit is open, so repeated calls commit only once.
      if (mTextBox.Visibility == Visibility.Collapsed) return;
      Keyboard.ClearFocus();
      mTextBox.Visibility = Visibility.Collapsed;
      // Commits before the reset, because TypedIn needs the kind and segment of the edited label.
      TypedIn(mLastClickPt, mTextBox.Value);
      mLastClickPt = new();
      mTextBox.OKToDefocus();
   }

   private void UpdateTinyEdit(ClickPt pt) {
      // Unit factor from UI.GetScale that the length bounds below are multiplied by.
      double scale = UI.GetScale(EMeasure.Length);
      switch (pt.Kind) {
      case EClick.Angle:
         mTextBox.Min = 0;
         mTextBox.Max = 179;
         // Angle labels end in the degree sign appended in DrawMeasurements.
         mTextBox.Text = pt.Text![..^1];      //Gets rid of degree symbol '°'.
         break;
      case EClick.Length:
         // The base segment, or the only segment, has a minimum of 5 before scaling; others may
         // reach 0, which deletes the segment on commit.
         mTextBox.Min = ((pt.Seg == Prof.Base || Prof.Count == 1) ? 5 : 0) * scale;
         mTextBox.Max = 10000 * scale;
         mTextBox.Value = pt.Text.ToDouble(0.0);
         break;
      case EClick.DimStart:
      case EClick.DimEnd:
         var seg = Prof[pt.Seg];
         // Shows the length plus the style correction, matching the length label.
         mTextBox.Text = (seg.Length + seg.DimStyleCorrection).ToSWithoutUnit(-1, EMeasure.Length);
         mTextBox.Min = ((pt.Seg == Prof.Base || Prof.Count == 1) ? 5 : 0) * scale;
         mTextBox.Max = 10000 * scale;
         break;
      case EClick.Corner:
         mTextBox.Text = Math.Abs(Prof[pt.Seg].Angle).ToS();
         break;
      }//switch
      mTextBox.Focus();
      mTextBox.SelectAll();
      // Stored last, so CommitAndKillTinyEdit knows what to apply.
      mLastClickPt = pt;
   }//UpdateTinyEdit

   private void Show(ClickPt pt) {
      // Radius labels open a modal editor for the whole corner instead of the inline box.
      if (pt.Kind == EClick.Radius) {     //Experimental 'Bump' numeric text box for the entire corner.
         new BumpBendEditor(this, pt.Seg).ShowDialog();
         return;
      }
      var seg = Prof[pt.Seg];
      // Angle labels on hemmed segments open a modal editor.
      if (seg.Hem && pt.Kind == EClick.Angle) {    //Experimental hem editing box..
         new HemBendEditor(this, pt.Seg).ShowDialog();
      } else {
         UpdateTextPos(pt);
         mTextBox.Visibility = Visibility.Visible;
         UpdateTinyEdit(pt);
      }
   }

   /// <summary>
   /// Position the tiny edit control in the same spot as the text item clicked on.
   /// </summary>
   private void UpdateTextPos(ClickPt pt) {
      // Only labels carry a Rect, so geometric points leave the editor where it was.
      if (pt.Text != null) {
         var p = pt.Rect.TopLeft;
         double w = pt.Rect.Width;
         double h = pt.Rect.Height;
         mTextBox.Left = p.X;
         mTextBox.Top = p.Y;
         // A minimum width of 80 keeps short labels editable, and 2 extra pixels stop clipping.
         mTextBox.Width = Math.Max(80, w + 2);
         mTextBox.Height = h + 1;
      }
   }

   private static void ChangeAngle(PrSeg seg, double value) {
      // 180 would mean a zero turn and would also lose the sign, so such input is ignored.
      if (value.EQ(180)) return;
      // The shown value is 180 minus the turn; typing 90 for an Angle of -45 gives -90, which
      // keeps the turn direction.
      double val = 180.0 - value;
      if (seg.Angle < 0) val = -val;
      seg.Angle = val;
   }

   private void TypedIn(ClickPt c, double value) {
      // Inch input is multiplied by 25.4 before it is stored.
      double scale = RALib.Unit == EUnit.Inch ? 25.4 : 1.0;
      switch (c.Kind) {
      case EClick.Length:
      case EClick.DimStart:
      case EClick.DimEnd:
         // The style correction was added for display, so it is taken off again: 2 inches with a
         // correction of 1.5 stores 50.8 - 1.5 = 49.3.
         double len = value * scale - Prof[c.Seg].DimStyleCorrection;
         if (len < 1e-6) Prof.RemoveSegAt(c.Seg);
         else Prof[c.Seg].Length = len;
         EditingSeg = -1;
         break;
      case EClick.Angle:
         ChangeAngle(Prof[c.Seg], value);
         break;
      case EClick.Corner:
         // Corner click points carry the index after the corner, so the bend belongs to the
         // previous segment.
         ChangeAngle(Prof[c.Seg - 1], value);
         break;
      case EClick.Radius:
         Prof[c.Seg].Radius = value * scale;
         break;
      }
      // Unless the user is in zoom view mode, the view refits to the changed profile.
      if (!ZoomViewMode) ZoomExtends();
      InvalidateProfile();
   }

   /// <summary>
   /// M11 is the uniform pixels-per-unit factor, because the matrices only scale, flip Y and
   /// translate.
   /// </summary>
   public double Scale => mXfm.M11;
   public bool ZoomViewMode { get; set; }

   /// <summary>
   /// Converts a screen position to the real space
   /// position in the drawing.
   /// </summary>
   public System.Windows.Point FromScreen(Point p) => mInvXfm.Transform(p);

   public void Pan(double offsetX, double offsetY) {
      // Offsets are in screen pixels, because the translation is appended after the existing zoom
      // and pan.
      var pm = new Matrix(1, 0, 0, 1, offsetX, offsetY);
      ZoomAndPanMat = mZoomAndPanMat * pm;
      InvalidateVisual();
   }

   /// <summary>
   /// Converts a real space position to a screen
   /// space position.
   /// </summary>
   public Point ToScreen(Point p) => mXfm.Transform(p);

   /// <summary>
   /// Call this on Load and on size change of the parent window.
   /// </summary>
   public void UpdateDisplayXfm() {
      mBnd = mProfile.Pline.Bound;
      // Y is negated to match the flip applied below, and the box is grown 1.2 times to leave a
      // margin.
      mBnd = new Bound2(mBnd.XMin, -mBnd.YMax, mBnd.XMax, -mBnd.YMin).InflatedF(1.2);
      var mat = new Matrix();
      var pt = mBnd.MidPoint();
      mat.Translate(ActualWidth / 2 - pt.X, ActualHeight / 2 - pt.Y);
      double scalX = ActualWidth / mBnd.Width;
      double scalY = ActualHeight / mBnd.Height;
      // The smaller ratio fits both directions; a 120 by 60 box in 800 by 600 pixels gives
      // min(6.67, 10) = 6.67.
      double scal = Math.Min(scalX, scalY);      //fit it in the selected view area.
      mat.ScaleAt(scal, scal, ActualWidth / 2, ActualHeight / 2);
      // WPF multiplies row vectors, so the Y flip applies first, then the centring translation and
      // the scale.
      DisplayMat = new Matrix(1, 0, 0, -1, 0, 0) * mat;
   }

   /// <summary>
   /// Zooms in/out the drawing by a certain scale
   /// at a specified point on the screen.
   /// </summary>
   public void Zoom(Point pt, double scale) {
      double newScale = Scale * scale;
      // Zooms that would take Scale outside 0.01 to 100 are ignored.
      if (newScale < 0.01 || newScale > 100) return;
      var mat = Matrix.Identity;
      mat.ScaleAt(scale, scale, pt.X, pt.Y);
      ZoomAndPanMat = mZoomAndPanMat * mat;
      InvalidateVisual();
   }

   public void ZoomExtends() {
      // The profile is moved to the origin before its bounds are measured, and any zoom and pan
      // are then dropped.
      mProfile.Origin = Point2.Zero;
      UpdateDisplayXfm();
      ZoomAndPanMat = Matrix.Identity;
      InvalidateVisual();
   }

   private void UpdateTransform() {
      // Display fit first, then the user's zoom and pan.
      mXfm = mDisplayMat * mZoomAndPanMat;
      mInvXfm = new Matrix(mXfm.M11, mXfm.M12, mXfm.M21,
         mXfm.M22, mXfm.OffsetX, mXfm.OffsetY);
      // The copy is inverted in place, so mXfm stays unchanged.
      mInvXfm.Invert();
   }

   private Matrix ZoomAndPanMat {
      get => mZoomAndPanMat;
      set {
         mZoomAndPanMat = value;
         UpdateTransform();
      }
   }
   private Matrix DisplayMat {
      get => mDisplayMat;
      set {
         mDisplayMat = value;
         UpdateTransform();
      }
   }

   private void DrawArrowHead(DrawingContext dc, Point pt, double fAng, Brush br) {
      // The head is 10 pixels long and 6 pixels wide at any zoom, with its tip at pt and its base
      // back along fAng.
      double dArrLen = 10.0 / Scale;
      var pl = new Pline() { IsClosed = true };
      var tPtEx = pt.RadialMove(dArrLen, fAng);
      pl.Add(ToScreen(pt).ToPoint2());
      pl.Add(ToScreen(tPtEx.RadialMove(dArrLen * 0.3, fAng + Math.PI / 2)).ToPoint2());
      pl.Add(ToScreen(tPtEx.RadialMove(dArrLen * 0.3, fAng - Math.PI / 2)).ToPoint2());
      dc.DrawGeometry(br, null, pl.ToGeometry());
   }
   private void DrawDimArrows(DrawingContext dc) {
      // Arrows are drawn only for a valid segment whose length label was registered in this
      // render.
      if (EditingSeg < 0 || EditingSeg >= Prof.Count) return;
      var seg = Prof[EditingSeg];
      var ptCen = mClickPts.FirstOrDefault(a => a.Seg == EditingSeg && a.Kind == EClick.Length);
      if (ptCen.Kind != EClick.Length) return;
      double gap = 8 / Scale;
      double fSlopeAng = seg.Slope.D2R();
      double fSin = Math.Sin(-fSlopeAng);
      double fCos = Math.Cos(-fSlopeAng);
      var ptStart = seg.GetDimPoint(true, mPtsDimAux1).ToPoint();
      var ptEnd = seg.GetDimPoint(false, mPtsDimAux2).ToPoint();
      // Rotating by minus the slope makes the segment horizontal, so the dimension line is a
      // horizontal line at the height of the length label.
      var hp1 = ptStart.Rotate(fSin, fCos);
      var hp2 = ptEnd.Rotate(fSin, fCos);
      var hpBend = FromScreen(ptCen.Pt).Rotate(fSin, fCos);
      var hpDimLineL = new Point(hp1.X, hpBend.Y);//left end point
      var hpDimLineR = new Point(hp2.X, hpBend.Y);//right end point
      // Extension lines run an 8-pixel gap past the dimension line, away from the segment point;
      // when the two heights coincide the sign is zero and there is no overshoot.
      var ptCrossL = new Point(hp1.X, hpDimLineL.Y + gap * Math.Sign(hpDimLineL.Y - hp1.Y));
      var ptCrossR = new Point(hp2.X, hpDimLineR.Y + gap * Math.Sign(hpDimLineR.Y - hp2.Y));
      // Sine and cosine of plus the slope rotate the points back into profile space.
      fSin = Math.Sin(fSlopeAng);
      fCos = Math.Cos(fSlopeAng);

      dc.DrawLine(RPens.DimArrow, ToScreen(ptStart), ToScreen(ptCrossL.Rotate(fSin, fCos)));
      dc.DrawLine(RPens.DimArrow, ToScreen(ptEnd), ToScreen(ptCrossR.Rotate(fSin, fCos)));
      var ptA = hpDimLineL.Rotate(fSin, fCos);
      var ptB = hpDimLineR.Rotate(fSin, fCos);
      var tScrA = ToScreen(ptA);
      var tScrB = ToScreen(ptB);

      dc.DrawLine(RPens.DimArrow, tScrA, tScrB);

      //Draw arrow heads on the line segment.
      DrawArrowHead(dc, ptA, fSlopeAng, RBrushes.DimBrush);
      DrawArrowHead(dc, ptB, fSlopeAng + Math.PI, RBrushes.DimBrush);

      // Arrow ends become click targets without text, so OnMouseUp finds them among the geometric
      // points.
      mClickPts.Add(new(tScrA, EClick.DimStart, EditingSeg));
      mClickPts.Add(new(tScrB, EClick.DimEnd, EditingSeg));
      // Auxiliary points from GetDimPoint are drawn as extra extension polylines.
      for (int i = 1; i < mPtsDimAux1.Count; ++i) dc.DrawLine(RPens.DimArrow,
         ToScreen(mPtsDimAux1[i - 1].ToPoint()), ToScreen(mPtsDimAux1[i].ToPoint()));
      for (int i = 1; i < mPtsDimAux2.Count; ++i) dc.DrawLine(RPens.DimArrow,
         ToScreen(mPtsDimAux2[i - 1].ToPoint()), ToScreen(mPtsDimAux2[i].ToPoint()));
   }

   /// <summary>
   /// For drawing the dimensions around the profile
   /// outline.
   /// </summary>
   private void DrawMeasurements(DrawingContext dc) {
      // Loops over bends only, since the last segment has none.
      int iLim = mProfile.Count - 1;
      for (int i = 0; i < iLim; ++i) {
         var seg = mProfile[i];
         double angleR = seg.IntAngle.D2R();
         // Radius labels appear only for non-standard radii on bends that are not hems.
         if (seg.NonStdRadius && !seg.Hem) {
            double startAngle = seg.Cen.AngleTo(seg.B);
            double endAngle = seg.Cen.AngleTo(seg.Next.A);
            // Normalises the end angle so the midpoint lies on the drawn arc: for negative turns
            // the end is not below the start, otherwise it is not above it.
            if (seg.Angle < 0) {
               if (endAngle < startAngle) endAngle += PMath.TwoPI;
            } else if (endAngle > startAngle) endAngle -= PMath.TwoPI;
            var ttext = "R" + seg.Radius.ToSWithoutUnit(-1, EMeasure.Length);
            var text = UI.MakeText(ttext, DimTextSize, mTextTf, null);
            double fAng = (startAngle + endAngle) / 2.0;     //Outside bend.
            var ptCen = seg.Cen.RadialMove(seg.Radius, fAng);
            double fDist = Math.Max(30, Math.Max(text.Width, text.Height)) / Scale;
            // For standard-angle bends the radius leader is turned to the opposite side;
            // non-standard ones push it out by another thickness.
            if (!seg.NonStdAngle) fAng += Math.PI;
            else fDist += Prof.Thickness;
            var ptEnd = ptCen.RadialMove(fDist, fAng);      //The exterior endpoint of the leader line.
            var tA = ptEnd.ToPoint();
            var tB = ptCen.ToPoint();
            dc.DrawLine(RPens.Dot48, ToScreen(tA), ToScreen(tB));
            DrawArrowHead(dc, tB, fAng, RBrushes.CtrlBgrd);
            DrawText(dc, tA, text, EClick.Radius, i);
         }
         // Angle labels are laid out in screen pixels from the intersection point of the two
         // segments.
         var tScrPt = ToScreen(seg.ICP.ToPoint()).ToPoint2();
         string sAngle = (180 - Math.Abs(seg.Angle)).ToS(2) + '°';
         // The label distance is half the shorter neighbouring segment, capped at 35 pixels, but
         // at least the pullback, or the ICP-to-end distance for internal angles under 5.
         double dist = Math.Min(Math.Min(seg.Length, seg.Next.Length) / 2.0, 35 / Scale);
         dist = Math.Max(dist, seg.IntAngle < 5 ? seg.ICP.DistTo(seg.Bin) : seg.PullbackB);
         // Angles are negated because screen Y points down.
         double ang1 = -(seg.Slope.D2R() + Math.PI);
         double ang2 = -ang1 - angleR / 2;
         // From here on the distance is in pixels; ptText converts it back by dividing by Scale.
         dist *= Scale;
         //We want an implied leader line that indicats what angle is being measured.
         if (seg.NonStdAngle) dc.DrawArc(RPens.Dot48, tScrPt.RadialMove(dist, ang1),
            tScrPt, tScrPt.RadialMove(dist, ang1 + angleR), seg.Angle > 0);
         var ptText = seg.ICP.RadialMove(dist / Scale, ang2);
         var fText = UI.MakeText(sAngle, DimTextSize, mTextTf, null);
         // Standard angles are hidden but still registered, so clicking the empty spot at the bend
         // still opens an angle edit.
         DrawText(dc, ptText.ToPoint(), fText, EClick.Angle, i, !seg.NonStdAngle);
      }//for each segment

      for (int i = 0; i <= iLim; ++i) {
         var seg = mProfile[i];
         var text = seg.Length + seg.DimStyleCorrection;
         string sLen = text.ToSWithoutUnit(-1, EMeasure.Length);
         var fText = UI.MakeText(sLen, DimTextSize, mTextTf, null);
         double slopeAng = seg.Slope.D2R();
         //find the biggest dimension of the text
         double rad = fText.Width;
         // Within 45 degrees of horizontal the offset runs mostly vertically, so the text height
         // is used; otherwise the width.
         if (Math.Abs(Math.Cos(slopeAng)) > 0.707) rad = fText.Height;
         //measure out from midpoint of segment along Cut path normal vector by half that dimension.
         rad = rad / Scale + mProfile.Thickness;
         rad /= 2;
         rad += 1;       //provide a small gap
         //pick the side of the segment that is clear of the neighbouring bends
         bool posSide = true, negSide = true;
         // A neighbouring bend with positive Angle blocks the positive side, otherwise the
         // negative side; the first and last segments have only one neighbour.
         if (i > 0) {
            if (seg.Prev.Angle > 0) posSide = false;
            else negSide = false;
         }
         if (i < iLim) {
            if (seg.Angle > 0) posSide = false;
            else negSide = false;
         }
         // On a tie, only non-standard neighbouring bends may block a side.
         if (posSide == negSide) {
            posSide = negSide = true;
            if (i > 0) {
               var prev = seg.Prev;
               if (prev.NonStdAngle || prev.NonStdRadius) {
                  if (prev.Angle > 0) posSide = false;
                  else negSide = false;
               }
            }
            if (i < iLim && (seg.NonStdAngle || seg.NonStdRadius)) {
               if (seg.Angle > 0) posSide = false;
               else negSide = false;
            }
         }
         // If it is still tied, the label goes on the negative side.
         if (posSide == negSide) posSide = false;
         var normAngle = slopeAng + (Math.PI / 2.0) * (posSide ? 1 : -1);
         var pt = seg.Ain.Midpoint(seg.Bin).RadialMove(rad, normAngle);
         // The length being edited is hidden, because the inline editor shows it in place.
         DrawText(dc, pt.ToPoint(), fText, EClick.Length, i,
            EditingSeg == i); //'true' hides text as tiny text edit will actually draw it.
      }
   }//Draw Measurements

   private void DrawText(DrawingContext dc, Point ptCen, FormattedText text,
      EClick kind, int clickSeg, bool iHidden = false) {
      var ptScrCen = ToScreen(ptCen);
      var ptTopLeft = ptScrCen;
      ptTopLeft.X -= text.Width / 2.0;
      ptTopLeft.Y -= text.Height / 2.0;
      if (!iHidden) dc.DrawText(text, ptTopLeft);
      // EClick.None text is only drawn; any other kind registers its centre and bounding rect,
      // even when hidden.
      if (kind != EClick.None) {
         var bnd = new Rect(ptTopLeft, new Size(text.Width, text.Height));
         mClickPts.Add(new(ptScrCen, kind, clickSeg) { Rect = bnd, Text = text.Text });
      }
   }//DrawText

   /// <summary>
   /// Returns the nearest label when iText is true, otherwise the nearest geometric point; with no
   /// candidates it returns the query point with EClick.None.
   /// </summary>
   private ClickPt GetClosestClickPt(Point pt, bool iText) {
      double minDist = int.MaxValue;
      var ret = new ClickPt(pt, EClick.None, 0);
      foreach (var c in mClickPts) {
         // Entries with text are labels, so the flag selects one group.
         if (iText && c.Text == null || !iText && c.Text != null) continue;
         double dist = c.Pt.DistToSq(pt);
         if (dist < minDist) {
            minDist = dist; ret = c;
         }
      }
      return ret;
   }

   //Long Clicks create drag...
   private void OnLongClick(Point pt) {
      // Stopped so that a held button produces one long click.
      mDebouceTimer.Stop();
      CommitAndKillTinyEdit();
      EditingSeg = -1;
      var c1 = GetClosestClickPt(pt, false);       //c1: nearest click point on the profile
      // Profile ends start extending whatever their distance.
      if (c1.Kind == EClick.Start || c1.Kind == EClick.End) {
         new ProfileExtender(this, c1, pt);
      } else if (c1.Pt.DistToSq(mPtDown) < 625) {
         new ProfileNodeDragger(this, c1);
      } else if (c1.Kind == EClick.Corner) {
         new ProfileRadiusSetter(this, c1);
      }
   }

   /// <summary>
   /// Caller file and line are passed on to RA.PWatch along with the handler.
   /// </summary>
   public void PWatch(RAPropChangedHandler handler,
      [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      => RA.PWatch(ref mPropChangedHandler, handler, file, line);

   public void PUnwatch(RAPropChangedHandler handler)
      => RA.PUnwatch(ref mPropChangedHandler, handler);

   /// <summary>
   /// Raises prop to the handlers registered through PWatch.
   /// </summary>
   public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);

}
