namespace RightAngle;

using System;
using System.Windows;
using System.Windows.Input;
using Flux.API;

//..............................................................

/// <summary>
/// Base of the drag helpers a long press in the ProfileEditor creates. Once started it owns the
/// editor's mouse: each move is taken into profile space and handed to Drag, and releasing the
/// button (or losing the capture) ends it.
/// </summary>
abstract class ProfileDragger {
   protected readonly ProfileEditor mEd;
   protected Profile Prof => mEd.Prof;

   protected ProfileDragger(ProfileEditor ed) { mEd = ed; }

   /// <summary> Called by the derived constructor once it has something to drag. </summary>
   protected void Start() {
      mEd.Dragging = true;
      Mouse.Capture(mEd);
      mEd.MouseMove += OnMouseMove;
      mEd.MouseUp += OnMouseUp;
      mEd.LostMouseCapture += OnLostCapture;
   }

   /// <summary> Follows the pointer, pt in profile space. </summary>
   protected abstract void Drag(Point2 pt);

   /// <summary> Called when the drag ends, before the view is refreshed. </summary>
   protected virtual void Done() { }

   private void OnMouseMove(object o, MouseEventArgs e) {
      Drag(mEd.FromScreen(e.GetPosition(mEd)).ToPoint2());
      mEd.InvalidateVisual();
   }

   private void OnMouseUp(object o, MouseButtonEventArgs e) => Stop();

   private void OnLostCapture(object o, MouseEventArgs e) => Stop();

   private void Stop() {
      // Unhooked first, so releasing the capture below doesn't come back here.
      mEd.MouseMove -= OnMouseMove;
      mEd.MouseUp -= OnMouseUp;
      mEd.LostMouseCapture -= OnLostCapture;
      Mouse.Capture(null);
      mEd.Dragging = false;
      Done();
      // Like a typed edit: the view refits unless the user has a zoom view active.
      if (!mEd.ZoomViewMode) mEd.ZoomExtends();
      mEd.InvalidateProfile();
   }
}

//..............................................................

/// <summary>
/// Long press near the Start or End: drags a new segment out of that open end. The bend to it is
/// taken in 5° steps (5° to 175°) and its length in display units; on release the length opens
/// in the tiny edit for typing. Released without a segment drawn out, the profile stays as it was.
/// </summary>
class ProfileExtender : ProfileDragger {
   private readonly bool mAtStart;
   private readonly PrSeg mNew, mEnd, mBend;    // new segment, old end segment, and the one holding the bend between them
   private readonly Point2 mEndPt, mOrigin;     // the open end and the profile origin as pressed
   private readonly double mSlope;              // outward direction at the open end, radians
   private readonly double mAngle0;
   private readonly int mBase;
   private readonly double mUnit = RALib.Unit == EUnit.Inch ? 2.54 : 1.0;

   public ProfileExtender(ProfileEditor ed, ClickPt c, Point pt) : base(ed) {
      var prof = ed.Prof;
      mAtStart = c.Kind == EClick.Start;
      mEnd = mAtStart ? prof[0] : prof[prof.Count - 1];
      mEndPt = mAtStart ? mEnd.Ain : mEnd.Bin;
      mSlope = mEnd.Slope.D2R() + (mAtStart ? Math.PI : 0);
      (mAngle0, mBase, mOrigin) = (mEnd.Angle, prof.Base, prof.Origin);
      mNew = new PrSeg(prof, 0, 0);
      // The bend belongs to the segment before it: the new one at the start, the old last one at
      // the end. A segment put before the others shifts the index of the base segment.
      if (mAtStart) {
         prof.Segments.Insert(0, mNew);
         prof.Base++;
      } else prof.AddSeg(mNew);
      mBend = mAtStart ? mNew : mEnd;
      Start();
      Drag(ed.FromScreen(pt).ToPoint2());
   }

   protected override void Drag(Point2 pt) {
      double delta = (mEndPt.AngleTo(pt) - mSlope).NormalizeAngle().R2D();
      double ang = Math.Clamp(Math.Abs(delta).Round(5.0), 5, 175) * (delta < 0 ? -1 : 1);
      // Turning left going outward is a right turn going along the profile from the start.
      mBend.Angle = mAtStart ? -ang : ang;
      double pb = mBend.PullbackB, dir = mSlope + ang.D2R();
      var sharp = mEndPt.RadialMove(pb, mSlope);
      double len = (pt.X - sharp.X) * Math.Cos(dir) + (pt.Y - sharp.Y) * Math.Sin(dir) - pb;
      mNew.Length = Math.Max(len.Round(mUnit), mUnit);
      if (mAtStart) {
         // The layout starts at the first segment, so the new bend's sharp is put back where it
         // was pressed: the rest of the profile swings about it.
         Prof.Origin = mOrigin;
         Prof.Origin = mOrigin + (sharp - mNew.ICP);
      }
   }

   protected override void Done() {
      int n = mAtStart ? 0 : Prof.Count - 1;
      if (mNew.Length > mUnit) {
         // Opened after the next render, which makes the new segment's length label.
         UILib.DoAfter(0, () => mEd.EditSegLength(n));
         return;
      }
      Prof.RemoveSegAt(n);
      (mEnd.Angle, Prof.Base, Prof.Origin) = (mAngle0, mBase, mOrigin);
   }
}

//..............................................................

/// <summary>
/// Long press on a bend node: drags the bend's sharp (where the mid-lines of its two flanges
/// meet) to the pointer. The sharps next to it stay, so the two flanges change length and
/// direction and the rest of the profile keeps its shape. The first flange, with no sharp before
/// it, keeps its length and direction and moves with the node.
/// </summary>
class ProfileNodeDragger : ProfileDragger {
   private readonly int mBend;                  // Prof[mBend] holds the bend dragged
   private readonly Point2 mPrev, mNext;        // the sharps (or the end) before and after it
   private readonly Point2 mStart, mOrigin;
   private readonly double[] mLen, mAng, mDir, mPB;   // as pressed: lengths, angles, slopes (radians), pullbacks

   public ProfileNodeDragger(ProfileEditor ed, ClickPt c) : base(ed) {
      var prof = ed.Prof;
      int n = prof.Count;
      mBend = c.Seg - 1;
      // Only the bend points are nodes; a hem at or beside the node has no sharp to drag.
      if (c.Kind is not (EClick.Angle or EClick.Corner) || mBend < 0 || mBend > n - 2) return;
      for (int i = Math.Max(mBend - 1, 0); i <= Math.Min(mBend + 1, n - 2); i++)
         if (prof[i].Hem) return;
      mLen = new double[n]; mAng = new double[n]; mDir = new double[n]; mPB = new double[n];
      for (int i = 0; i < n; i++) {
         var s = prof[i];
         (mLen[i], mAng[i], mDir[i], mPB[i]) = (s.Length, s.Angle, s.Slope.D2R(), i < n - 1 ? s.PullbackB : 0);
      }
      mPrev = mBend > 0 ? prof[mBend - 1].ICP : Point2.Zero;
      mNext = mBend + 1 < n - 1 ? prof[mBend + 1].ICP : prof[n - 1].Bin;
      (mStart, mOrigin) = (prof[0].Ain, prof.Origin);
      Start();
   }

   protected override void Drag(Point2 pt) {
      var prof = Prof;
      int b = mBend, n = prof.Count, lo = Math.Max(b - 1, 0), hi = Math.Min(b + 2, n - 1);
      var (len, ang) = (new double[n], new double[n]);
      for (int i = lo; i <= hi; i++) (len[i], ang[i]) = (prof[i].Length, prof[i].Angle);
      double dirB = b == 0 ? mDir[0] : mPrev.AngleTo(pt), dirB1 = pt.AngleTo(mNext);
      if (b > 0) prof[b - 1].Angle = (dirB - mDir[b - 1]).NormalizeAngle().R2D();
      prof[b].Angle = (dirB1 - dirB).NormalizeAngle().R2D();
      if (b + 1 < n - 1) prof[b + 1].Angle = (mDir[b + 2] - dirB1).NormalizeAngle().R2D();
      // A flange runs between two sharps: its straight length is that less the pullbacks.
      double PB(int i) => i >= 0 && i < n - 1 ? prof[i].PullbackB : 0;
      if (b > 0) {
         prof[b - 1].Length = mLen[b - 1] + mPB[b - 1] - PB(b - 1);
         prof[b].Length = mPrev.DistTo(pt) - PB(b - 1) - PB(b);
      }
      prof[b + 1].Length = pt.DistTo(mNext) - PB(b) - PB(b + 1);
      if (b + 1 < n - 1) prof[b + 2].Length = mLen[b + 2] + mPB[b + 1] - PB(b + 1);
      bool ok = true;
      for (int i = lo; i <= hi; i++) ok &= prof[i].Length >= 0 && (i == n - 1 || !prof[i].Hem);
      if (!ok) {
         // No room for the bends there: the last good shape stays.
         for (int i = lo; i <= hi; i++) (prof[i].Length, prof[i].Angle) = (len[i], ang[i]);
         return;
      }
      if (b == 0) prof.Origin = mOrigin + (pt.RadialMove(-(mLen[0] + PB(0)), mDir[0]) - mStart);
   }
}

//..............................................................

/// <summary>
/// Long press near a Corner: the drag sets the bend radius of Prof[c.Seg - 1], so that the middle
/// of the bend's arc follows the pointer (in 0.1 steps, at most the radius the legs leave room
/// for, except in a hem).
/// </summary>
class ProfileRadiusSetter : ProfileDragger {
   private readonly PrSeg mSeg;

   public ProfileRadiusSetter(ProfileEditor ed, ClickPt c) : base(ed) {
      mSeg = ed.Prof[c.Seg - 1];
      if (mSeg.Angle.IsZero()) return;     // a flat bend has no arc
      Start();
   }

   protected override void Drag(Point2 pt) {
      // With mid-line radius r the centre lies r along the normal n from the bend's start Bin,
      // and the arc's middle half the bend round from there: Bin + r * (n + rot(-n, angle / 2)).
      double dir = mSeg.Slope.D2R(), th = mSeg.Angle.D2R(), side = Math.Sign(th);
      double nx = -side * Math.Sin(dir), ny = side * Math.Cos(dir);
      double cos = Math.Cos(th / 2), sin = Math.Sin(th / 2);
      double wx = nx - nx * cos + ny * sin, wy = ny - nx * sin - ny * cos;
      var bin = mSeg.Bin;
      double r = ((pt.X - bin.X) * wx + (pt.Y - bin.Y) * wy) / (wx * wx + wy * wy);
      double max = mSeg.Hem ? double.MaxValue : mSeg.MaxRadius;
      mSeg.Radius = Math.Clamp((r - Prof.Thickness / 2).Round(0.1), 0, max);
   }
}
