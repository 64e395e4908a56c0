/*
 * Draws a press-brake bending simulation for one program: die, punch, optional holders, backgauge
 * blocks and the sheet profile at the chosen bend, either flat or folded. A single matrix chain (X
 * mirror, fit-to-view, then user zoom and pan) maps model coordinates to the control, and the
 * profile and upper tools get their own transforms per bend from ProfilePose. Setting BendNo or
 * IsFlat, or calling Refresh, rebuilds those transforms and redraws. Between SeqStarted and
 * SeqFinished the control instead shows the fully bent profile with a numbered marker per bend,
 * and clicks on the markers build a new bend order that SeqFinished applies to the program.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Flux.API;

using static System.Math;

using WpfPoint = System.Windows.Point;

namespace RightAngle;

internal class ProfileSim : RControl
{
    private int mBendNo;

    private Geometry mDieGeom;
    private Geometry mDieHolderGeom;
    private Geometry mPunchGeom;
    private Geometry mPunchHolderGeom;
    private MatrixTransform mProfileMatXfm;
    private MatrixTransform mUpperToolMatXfm;

    private Matrix mProfileXfm = Matrix.Identity;
    private Matrix mUpperToolXfm = Matrix.Identity;

    private Profile mDisplayPrf;

    private int mBeforeSeqBendNo;
    private bool mBeforeSeqFlat;
    private bool mEditingSeq;
    private List<int> mNewSeq;
    private int mEditingSeqNo;
    /// <summary>
    /// Step numbers already placed in the new sequence; a marker in this set is drawn green.
    /// </summary>
    private readonly HashSet<int> mClickedBendNo = [];

    private Pen mProfArc;
    private Pen mProfLine;
    private Brush mBendMount;
    private Bound2 mFullBnd = Bound2.Empty;
    private Pen mBlackOutline;
    private Matrix mDisplayMat = Matrix.Identity;
    private Matrix mZoomAndPanMat = Matrix.Identity;
    private Matrix mXfm;
    private MatrixTransform mMatXfm;

    /// <summary>
    /// Mirrors X. It is the first factor of mXfm, which is why Scale negates M11.
    /// </summary>
    private readonly Matrix mXInverse = new(-1, 0, 0, 1, 0, 0);
    private readonly MatrixTransform mYInverseXfm = new(new Matrix(1, 0, 0, -1, 0, 0));
    private readonly PgmDirect mPgm;
    private BendStep mStep;
    private readonly Typeface mTF = UILib.MonospacedFont.GetNormalTypeface();
    /// <summary>
    /// Screen positions of the sequence markers, cleared and refilled on each render, so clicks are
    /// tested against what was last drawn.
    /// </summary>
    private readonly List<ClickPt> mClickPts = [];
    private readonly Profile mProfile;
    private readonly ProfilePose mPose;

    private bool mIsFlat = true;

    public ProfileSim(PgmDirect pgm)
    {
        mPgm = pgm;

        mProfile = pgm.Profile;
        mStep = mPgm.Steps[0];
        mPose = new ProfilePose(pgm);
        // ActualWidth and ActualHeight are only known once the control is laid out, so the
        // fit-to-view matrix is computed here rather than in the constructor.
        Loaded += new((_, _) =>
        {
            UpdateDisplayXfm();
            InvalidateVisual();
        });
        ClipToBounds = true;
        // Fills mDisplayPrf and the profile and tool transforms, which OnRender needs.
        UpdateProfileXfm();
    }

    public int BendNo
    {
        set
        {
            mBendNo = value;
            mStep = mPgm.Steps[mBendNo];
            Refresh();
        }
    }

    public bool IsFlat
    {
        set
        {   
            mIsFlat = value;
            Refresh();
        }
        get => mIsFlat;
    }

    public void Pan(double offsetX, double offsetY)
    {
        Matrix translation = new(1, 0, 0, 1, offsetX, offsetY);

        // The zoom and pan matrix is applied last in mXfm, so this offset is in control pixels.
        ZoomAndPanMat *= translation;

        InvalidateVisual();
    }

    public void Zoom(WpfPoint pt, double scale)
    {
        double newScale = Scale * scale;

        // Scale factors are multiplied onto the current one. For example, at a current scale of
        // 95, a factor of 1.1 would give 104.5, so that wheel step is ignored.
        if (newScale < 0.01 || newScale > 100)
            return;

        Matrix matrix = Matrix.Identity;
        matrix.ScaleAt(scale, scale, pt.X, pt.Y);

        ZoomAndPanMat *= matrix;

        InvalidateVisual();
    }

    public void ZoomExtends()
    {
        UpdateDisplayXfm();
        // Resets user zoom and pan so the view falls back to the fitted bounds alone.
        ZoomAndPanMat = Matrix.Identity;
        InvalidateVisual();
    }

    public void Refresh()
    {
        UpdateDisplayXfm();
        UpdateProfileXfm();
        InvalidateVisual();
    }

    public void ClearCache()
    {
        mPose.Init();
        // Nulling the geometries makes the lazy getters rebuild them from the reinitialised pose
        // on the next render.
        mDieGeom = mDieHolderGeom = mPunchGeom = mPunchHolderGeom = null;
    }

    public void SeqChanged(int bendNo = -1, bool clearCache = true)
    {
        if (clearCache)
            ClearCache();

        Refresh();

        // A bendNo of -1 re-places the backgauge for every StepDirect step; otherwise only the
        // given step is re-placed.
        if (bendNo == -1)
        {
            mPgm.Steps.OfType<StepDirect>().ForEach(a => a.AutoPlaceBGInX(mPose));
        }
        else
        {
            StepDirect step = mPgm.Steps[bendNo] as StepDirect;
            step.AutoPlaceBGInX(mPose);
        }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        double delta = (e.Delta > 0) ? 1.1 : 0.9;
        WpfPoint center = e.GetPosition(this);

        Zoom(center, delta);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        mClickPts.Clear();

        // Everything below is drawn in model coordinates.
        dc.PushTransform(mMatXfm);
        if (mEditingSeq)
        {
            DrawProfile(dc);
            DrawSeqNo(dc);
        }
        else
        {
            // The profile transform is pushed only here, so in sequence mode the profile is drawn
            // untransformed, in the same coordinates DrawSeqNo uses for its markers.
            DrawToolsAndBG(dc);

            dc.PushTransform(mProfileMatXfm);
            DrawProfile(dc);
            dc.Pop();
        }
        dc.Pop();
    }

    private void DrawToolsAndBG(DrawingContext dc)
    {
        BDie die = mPgm.MtlSettings.Die;
        BPunch punch = mPgm.MtlSettings.Punch;

        Brush brush = BendMount;
        Pen outline = BlackOutline;
        dc.DrawGeometry(brush, outline, DieGeometry);

        if (mPgm.MtlSettings.IsDieHolderUsed)
        {
            dc.DrawGeometry(brush, outline, DieHolderGeometry);
        }

        // In the folded state this transform drops the punch and its holder by the pose offset
        // plus the sheet thickness.
        dc.PushTransform(mUpperToolMatXfm);
        dc.DrawGeometry(brush, outline, PunchGeometry);

        if (mPgm.MtlSettings.IsPunchHolderUsed)
        {
            dc.DrawGeometry(brush, outline, PunchHolderGeometry);
        }

        dc.Pop();

        // Flat backgauge surfaces of the first gauge, sorted by X. The query is lazy and is
        // enumerated again by Max and by the loop below.
        var surfs = RALib.BMC.Gauges.First().Surfaces.OfType<FlatBGSurfDef>().OrderBy(a => a.Cen.X);

        double at = mStep.X1;
        // When folded, the backgauge is drawn moved by the step's first retraction.
        if (!mIsFlat)
        {
            at += mStep.Retraction1.Y;
        }

        // Each rectangle runs from its own surface to a common edge 50 beyond the furthest one.
        // For example, surfaces at Y 0 and 20 give maxBgY 70, widths 70 and 50, and both end at at
        // + 70.
        double maxBgY = surfs.Max(a => a.Cen.Y) + 50;

        //+ show BG
        foreach (var surf in surfs)
        {
            Rect rect = new(at + surf.Cen.Y, mStep.R1 + surf.Cen.Z, maxBgY - surf.Cen.Y, surf.DZ);

            dc.DrawRectangle(RBrushes.Color160, null, rect);
        }
    }

    private void DrawProfile(DrawingContext dc)
    {
        // Dividing by Scale keeps the tick lines about half a pixel wide at any zoom.
        Pen thinGrayPen = RPens.GetThinGrey(0.5 / Scale);

        for (int i = 0; i < mDisplayPrf.Count; i++)
        {
            PrSeg seg = mDisplayPrf[i];

            BendStep step = mPgm.Steps.FirstOrDefault(a => a.ProfUID == seg.UID);

            System.Windows.Point pt1 = seg.Ain.ToPoint();
            System.Windows.Point pt2 = seg.Bin.ToPoint();

            dc.DrawLine(PenLine, pt1, pt2);

            // Compares against mProfile's count to skip the segment treated as last, which has no
            // Next to join to.
            if (i != mProfile.Count - 1)
            {
                // A zero bend angle joins to the next segment with a straight line. Otherwise the
                // arc's sweep direction follows the sign of the angle.
                if (seg.Angle.IsZero())
                {
                    dc.DrawLine(PenArc, pt2, seg.Next.Ain.ToPoint());
                }
                else
                {
                    dc.DrawArc(PenArc, seg.Bin, seg.Cen, seg.Next.Ain, seg.Angle > 0);
                }
            }

            // The slope is in degrees. Adding 90 degrees gives the normal, so each end gets a tick
            // one sheet thickness long, centred on the line.
            double angle = seg.Slope.D2R() + PI / 2;
            double half = mPgm.Thickness / 2;

            dc.DrawLine(thinGrayPen, seg.Ain.RadialMove(-half, angle).ToPoint(), seg.Ain.RadialMove(half, angle).ToPoint());
            dc.DrawLine(thinGrayPen, seg.Bin.RadialMove(-half, angle).ToPoint(), seg.Bin.RadialMove(half, angle).ToPoint());
        }
    }

    private void DrawSeqNo(DrawingContext dc)
    {
        // One marker per joint between consecutive segments, at the midpoint between this
        // segment's end and the next one's start.
        for (int i = 0; i < mDisplayPrf.Count - 1; i++)
        {
            PrSeg seg = mDisplayPrf[i];

            BendStep step = mPgm.Steps.FirstOrDefault(a => a.ProfUID == seg.UID);

            int stepNo = step.StepNo;
            Brush brush = mClickedBendNo.Contains(stepNo) ? RBrushes.SeqGreeen : RBrushes.Color160;
            // Radius and font size are divided by Scale so markers stay about 10 pixels wide and
            // 20 pixels tall on screen.
            double r = 10 / this.Scale;

            dc.DrawEllipse(brush, null, seg.Bin.Midpoint(seg.Next.Ain).ToPoint(), r, r);

            // The label is the bend's 1-based position in the sequence being edited.
            FormattedText text = UI.MakeText((mNewSeq.IndexOf(stepNo) + 1).ToString(), 20 / Scale, mTF, RBrushes.DlgBgrd, TextAlignment.Left);
            System.Windows.Point textOrg = seg.Bin.Midpoint(seg.Next.Ain).ToPoint();
            WpfPoint center = new(textOrg.X + text.Width / 2, textOrg.Y + text.Height / 2);

            Matrix matrix = Matrix.Identity;
            // Mirroring about the text centre cancels the X mirror and Y flip in mXfm so the
            // digits read upright. Text drawn from center and then mirrored spans textOrg minus
            // half its size to textOrg plus half, which centres it on the marker.
            matrix.ScaleAt(-1, -1, center.X, center.Y);

            MatrixTransform xfm = new(matrix);
            xfm.Freeze();

            dc.PushTransform(xfm);

            dc.DrawText(text, center);

            dc.Pop();

            // Stores the marker in control coordinates via mXfm so mouse positions can be compared
            // directly.
            mClickPts.Add(new ClickPt { BendNo = step.StepNo, Pt = textOrg * mXfm });
        }
    }

    /// <summary>
    /// Geometries are built on first use and kept until ClearCache nulls them.
    /// </summary>
    private Geometry DieGeometry => mDieGeom ??= mPose.DieShape.ToGeometry();
    private Geometry DieHolderGeometry => mDieHolderGeom ??= mPose.DieHolderShape.ToGeometry();
    private Geometry PunchGeometry => mPunchGeom ??= mPose.PunchShape.ToGeometry();
    private Geometry PunchHolderGeometry => mPunchHolderGeom ??= mPose.PunchHolderShape.ToGeometry();

    private void UpdateProfileXfm()
    {
        mDisplayPrf = mPose.GetProfile(mBendNo, mIsFlat);

        Matrix2 mat;

        // A flat profile leaves the upper tools in place. A folded one moves them down by the
        // offset from GetFoldProfileXfm plus the thickness.
        if (mIsFlat)
        {
            (mat, _ ) = mPose.GetFlatProfileXfm(mBendNo);

            mUpperToolXfm = Matrix.Identity;
        }
        else
        {
            (mat, double offset) = mPose.GetFoldProfileXfm(mBendNo);

            mUpperToolXfm = Matrix2.Translation(0, -offset - mPgm.Thickness).ToMatrix();
        }

        mProfileXfm = mat.ToMatrix();
        mProfileMatXfm = new(mProfileXfm);
        mProfileMatXfm.Freeze();

        mUpperToolMatXfm = new(mUpperToolXfm);
        mUpperToolMatXfm.Freeze();
    }

    public void SeqStarted()
    {
        mBeforeSeqBendNo = mBendNo;
        mBeforeSeqFlat = mIsFlat;
        // Saving the bend and flat state first lets SeqFinished restore the view after editing.
        EditSequence = true;
    }

    public void SeqFinished()
    {
        if (!mEditingSeq)
            return;

        // If no marker was clicked, the program's order is left as it was.
        if (mEditingSeqNo != 0)
        {
            mPgm.SetBends(mNewSeq.Select(a => mPgm.Steps[a]).ToList());

            // Clears cached geometry and re-places the backgauge of every StepDirect step for the
            // new order.
            SeqChanged();
        }

        // mIsFlat is set directly, before BendNo, so the refresh triggered by the BendNo setter
        // already uses the restored flag.
        mIsFlat = mBeforeSeqFlat;
        BendNo = mBeforeSeqBendNo;

        EditSequence = false;
    }

    bool EditSequence
    {
        set
        {
            mEditingSeq = value;
            mClickedBendNo.Clear();
            mEditingSeqNo = 0;
            // Each change of mode discards clicks and restarts the new sequence from
            // LinqExtensions.Generate(mPgm.Count).
            mNewSeq = [.. LinqExtensions.Generate(mPgm.Count)];

            if (value)
            {
                // Entering edit mode shows the last bend, folded, so the whole bent profile and
                // all its joints are visible.
                mBendNo = mPgm.Count - 1;
                mStep = mPgm[mPgm.Count - 1];
                mIsFlat = false;
            }

            Refresh();
            mPose.Init();
        }
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);

        if (!mEditingSeq)
            return;

        // Only markers within 10 pixels count; otherwise BendNo is -1 and the click is ignored.
        ClickPt closest = GetClosestClickPt(e.GetPosition(this), 10);

        if (closest.BendNo == -1)
            return;

        // A first click puts the bend at the next free slot. A second click removes it, steps the
        // counter back and moves the bend to that slot. For example, [0,1,2], clicking 2 gives
        // [2,0,1] with counter 1; clicking 0 leaves [2,0,1] with counter 2; clicking 2 again sets
        // counter 1 and gives [0,2,1].
        if (mClickedBendNo.Add(closest.BendNo))
        {
            SetBendToPos(mNewSeq, closest.BendNo, mEditingSeqNo);

            mEditingSeqNo++;
        }
        else
        {
            mClickedBendNo.Remove(closest.BendNo);

            mEditingSeqNo--;
            SetBendToPos(mNewSeq, closest.BendNo, mEditingSeqNo);
        }

        InvalidateVisual();

        return;

        void SetBendToPos(List<int> seq, int bendNo, int position)
        {
            int oldIndex = seq.IndexOf(bendNo);

            if (oldIndex == -1)
                return;

            seq.RemoveAt(oldIndex);
            seq.Insert(position, bendNo);
        }
    }

    private ClickPt GetClosestClickPt(WpfPoint pt, double dist = 0)
    {
        double minDistSq = int.MaxValue;
        ClickPt closestClickPt = new() { Pt = pt, BendNo = -1 };

        foreach (ClickPt item in mClickPts)
        {
            double distance = item.Pt.DistToSq(pt);

            // Both tests use squared distances. With the default dist of 0 nothing matches, and
            // the sentinel with BendNo -1 is returned.
            if (distance < minDistSq && distance < (dist * dist))
            {
                minDistSq = distance;
                closestClickPt = item;
            }
        }

        return closestClickPt;
    }

    private Bound2 FullBnd
    {
        get
        {
            // Built once from die, punch and any holders in use, then reused while non-empty.
            if (mFullBnd.IsEmpty)
            {
                List<Bound2> boundsList =
                [
                    .. from p in mPose.DieShape select p.Bound,
                ];

                if (mPgm.MtlSettings.IsDieHolderUsed)
                {
                    boundsList.AddRange(from p in mPose.DieHolderShape select p.Bound);
                }

                boundsList.AddRange(from p in mPose.PunchShape select p.Bound);

                if (mPgm.MtlSettings.IsPunchHolderUsed)
                {
                    boundsList.AddRange(from p in mPose.PunchHolderShape select p.Bound);
                }

                mFullBnd = new Bound2(boundsList);
            }

            return mFullBnd;
        }
    }

    private Pen PenArc
    {
        get
        {
            if (mProfArc == null)
            {
                // Pen width equals the sheet thickness, so profile lines show the real material
                // thickness in model units.
                mProfArc = new(RBrushes.CtrlSelBgrd, mPgm.Thickness);
                mProfArc.Freeze();
            }
            return mProfArc;
        }
    }

    private Pen PenLine
    {
        get
        {
            if (mProfLine == null)
            {
                mProfLine = new(RBrushes.CtrlBgrd, mPgm.Thickness);
                mProfLine.Freeze();
            }
            return mProfLine;
        }
    }

    private Brush BendMount
    {
        get
        {
            if (mBendMount == null)
            {
                mBendMount = "#FFFFBE20".ToBrush();
                mBendMount.Freeze();
            }
            return mBendMount;
        }
    }

    public Pen BlackOutline
    {
        get
        {
            if (mBlackOutline == null)
            {
                mBlackOutline = new(Brushes.Black, 0.1);
                mBlackOutline.Freeze();
            }
            return mBlackOutline;
        }
    }

    /// <summary>
    /// M11 is negative because of the X mirror, so it is negated. For example, an M11 of -2 gives a
    /// Scale of 2.
    /// </summary>
    private double Scale => -mXfm.M11;

    private Matrix DisplayMat
    {
        get => mDisplayMat;
        set
        {
            mDisplayMat = value;
            UpdateTransform();
        }
    }

    private Matrix ZoomAndPanMat
    {
        get => mZoomAndPanMat;
        set
        {
            mZoomAndPanMat = value;
            UpdateTransform();
        }
    }

    private record ClickPt
    {
        internal WpfPoint Pt { get; init; }
        internal int BendNo { get; init; }
    }

    private void UpdateTransform()
    {
        // WPF matrices apply left to right: mirror X, then fit to view, then user zoom and pan.
        mXfm = mXInverse * mDisplayMat * mZoomAndPanMat;
        mMatXfm = new(mXfm);
        mMatXfm.Freeze();

        // Rebuilding the profile transform here too keeps it current whenever the view matrix
        // changes.
        mProfileMatXfm = new(mProfileXfm);
        mProfileMatXfm.Freeze();
    }

    private void UpdateDisplayXfm()
    {
        // This 500 by 500 box is used only if ActualHeight is not a valid number. A zero size
        // falls back to 100 pixels so the scale never divides by zero.
        Bound2 bnd = new(0, 0, 500, 500);

        double w = ActualWidth.IsZero() ? 100 : ActualWidth;
        double h = ActualHeight.IsZero() ? 100 : ActualHeight;

        if (ActualHeight.IsValidNumber())
        {
            bnd = FullBnd;
        }

        if (mEditingSeq)
        {
            // In sequence mode the view fits the profile's polyline instead of the tools.
            bnd = mProfile.Pline.Bound.InflatedF(1.1);
        }

        // Negates the bounds to match the X mirror and Y flip applied to model points, then adds a
        // 20% margin.
        bnd = new Bound2(-bnd.XMin, -bnd.YMax, -bnd.XMax, -bnd.YMin).InflatedF(1.2);

        Matrix trans = new();
        Point2 mid = bnd.MidPoint();
        trans.Translate((w / 2) - mid.X, (h / 2) - mid.Y);

        // The smaller ratio fits both directions. For example, a 400 by 300 control showing bounds
        // 200 wide and 50 high gives min(2, 6) = 2.
        double scale = Min(w / bnd.Width, h / bnd.Height);
        trans.ScaleAt(scale, scale, w / 2, h / 2);

        // The Y flip comes first so that model Y points up on screen.
        DisplayMat = new Matrix(1, 0, 0, -1, 0, 0) * trans;
    }
}
