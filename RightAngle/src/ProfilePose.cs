/*
 * Builds and caches a 2D side view of a bending program: tool outlines placed in one shared frame,
 * and, for each bend, a copy of the part profile with a transform that sets it on the die. The
 * tool-shape properties and DieSideWidth are computed on first read and kept until Init clears
 * them. GetProfile rebuilds the profile so that bends of steps up to the current one keep an angle
 * while the rest stay unbent. GetFlatProfileXfm and GetFoldProfileXfm then place those profiles,
 * and the fold transform reuses the flip decision of the flat one. Init, called by the
 * constructor, must size the per-bend caches before any per-bend call, since those caches are read
 * by bend index.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using static RightAngle.BToolExtensions;

namespace RightAngle;
public class ProfilePose
{
    /// <summary>
    /// NaN marks DieSideWidth as not yet computed; the null shape lists play the same role for
    /// their properties.
    /// </summary>
    private double mSideWidth = double.NaN;
    private List<Pline> mBGShape;
    private List<Pline> mDieShape;
    private List<Pline> mPunchShape;
    private List<Pline> mPunchHolderShape;
    private List<Pline> mDieHolderShape;
    private List<Profile> mFlatProfiles;
    private List<Profile> mFoldProfiles;
    /// <summary>
    /// A null Xfm marks an entry not yet computed; Flipped is the mirror decision that
    /// GetFoldProfileXfm reuses.
    /// </summary>
    private List<(Matrix2 Xfm, bool Flipped)> mFlatXfms;
    private List<(Matrix2 Xfm, double FormDepth)> mFoldXfms;
    private readonly Profile mProfile;
    private readonly PgmDirect mPgm;
    public ProfilePose(PgmDirect pgm)
    {
        (mPgm, mProfile) = (pgm, pgm.Profile);
        Init();
    }
    public List<Pline> BGShape
    {
        get
        {
            if (mBGShape == null)
            {
                mBGShape = new List<Pline>();
                // Only the first gauge's flat surfaces are used; the view's horizontal axis is the
                // gauge's Y and its vertical axis is the gauge's Z.
                var allBG = RALib.BMC.Gauges.First().Surfaces.OfType<FlatBGSurfDef>().OrderBy(a => a.Cen.X);
                double maxY = allBG.Max(a => a.Cen.Y) + 50;
                foreach (var bg in allBG)
                {
                    // The third argument reduces to maxY, so every box ends at one common right
                    // edge; e.g. Cen.Y values 10 and 30 give maxY 80 and boxes spanning 10..80 and
                    // 30..80.
                    Bound2 box = new(bg.Cen.Y, bg.Cen.Z, bg.Cen.Y + maxY - bg.Cen.Y, bg.Cen.Z + bg.DZ);
                    mBGShape.Add(Pline.MakeRectangle(box));
                }
            }
            return mBGShape;
        }
    }
    public List<Pline> DieShape
    {
        get
        {
            if (mDieShape == null)
            {
                Matrix2 xfm = Matrix2.Identity;
                // The die holder sits at y = 0 (DieHolderShape is never lifted), so the die is
                // raised by the holder's height.
                if (mPgm.MtlSettings.IsDieHolderUsed)
                    xfm = Matrix2.Translation(0, mPgm.MtlSettings.DieHolder.Height);
                if (mPgm.MtlSettings.FlipDie)
                    xfm *= Matrix2.HMirror;

                mDieShape = mPgm.MtlSettings.Die.Shape.Select(a => a.Clone().Xform(xfm)).ToList();
            }
            return mDieShape;
        }
    }
    public List<Pline> PunchShape
    {
        get
        {
            if (mPunchShape == null)
            {
                BPunch punch = mPgm.MtlSettings.Punch;
                BDie die = mPgm.MtlSettings.Die;
                double h = 0;
                if (mPgm.MtlSettings.IsDieHolderUsed)
                    h = mPgm.MtlSettings.DieHolder.Height;
                // The punch is raised past the die stack and the sheet; e.g. die 100, thickness 2,
                // punch 120, no holder gives 222.
                Matrix2 xfm = Matrix2.Translation(0, die.Height + mPgm.Thickness + punch.Height + h);
                if (mPgm.MtlSettings.FlipPunch)
                    xfm *= Matrix2.HMirror;

                mPunchShape = punch.Shape.Select(a => a.Clone().Xform(xfm)).ToList();
            }
            return mPunchShape;
        }
    }
    public List<Pline> PunchHolderShape
    {
        get
        {
            if (mPunchHolderShape == null)
            {
                BPunch punch = mPgm.MtlSettings.Punch;
                BDie die = mPgm.MtlSettings.Die;
                BAdapter punchHolder = mPgm.MtlSettings.PunchHolder;
                double h = 0;
                if (mPgm.MtlSettings.IsDieHolderUsed)
                    h = mPgm.MtlSettings.DieHolder.Height;
                Matrix2 xfm = Matrix2.Translation(0,
                    die.Height + mPgm.Thickness + punch.Height + punchHolder.Height + h);
                if (mPgm.MtlSettings.FlipPunchHolder)
                    xfm *= Matrix2.HMirror;

                mPunchHolderShape = punchHolder.Shape.Select(a => a.Clone().Xform(xfm)).ToList();
            }

            return mPunchHolderShape;
        }
    }
    public List<Pline> DieHolderShape
    {
        get
        {
            if (mDieHolderShape == null)
            {
                // The holder stays at the base, and only its mirror is applied.
                Matrix2 xfm = mPgm.MtlSettings.FlipDieHolder ? Matrix2.HMirror : Matrix2.Identity;
                mDieHolderShape = mPgm.MtlSettings.DieHolder.Shape.Select(a => a.Clone().Xform(xfm)).ToList();
            }
            return mDieHolderShape;
        }
    }
    public double DieSideWidth
    {
        get
        {
            if (mSideWidth.IsNaN())
            {
                var lowerTools = mPgm.Steps.SelectMany(a => a.Mounts).Where(a => !a.Tool.IsUpper);
                var shapes = lowerTools.SelectMany(a => a.GetShapes());
                // Lower-tool outlines are sampled at 0.1 spacing, and only points above y = 0
                // count toward the width.
                var points = shapes.SelectMany(a => a.Discretize(0.1)).Where(a => a.Y > 0);
                Bound2 b;
                if (points.Any())
                    b = new Bound2(points);
                else
                    b = shapes.Bound();
                // The width is the distance from x = 0 to the leftmost point.
                mSideWidth = Math.Abs(b.XMin);
            }
            return mSideWidth;
        }
    }
    public void Init()
    {
        // Each cache needs mPgm.Count entries because the getters index it by bend number and
        // treat a null entry as not computed.
        mFlatProfiles = Enumerable.Empty<Profile>().ToList(mPgm.Count);
        mFoldProfiles = Enumerable.Empty<Profile>().ToList(mPgm.Count);
        mFlatXfms = Enumerable.Empty<(Matrix2, bool)>().ToList(mPgm.Count);
        mFoldXfms = Enumerable.Empty<(Matrix2, double)>().ToList(mPgm.Count);
        mBGShape = mDieShape = mPunchShape = mPunchHolderShape = mDieHolderShape = null;
        mSideWidth = double.NaN;
    }
    public Profile GetProfile(int bendNo, bool flat)
    {
        // The flat profile is the part before this bend's step, and the fold profile is the part
        // after it.
        var caches = flat ? mFlatProfiles : mFoldProfiles;
        if (caches[bendNo] != null)
            return caches[bendNo];

        // FlatUIDs is used to determine how to compute Profile Segment Ends
        var FlatUIDs = mPgm.Steps.Take(bendNo + (flat ? 0 : 1)).Select(a => a.ProfUID).ToList();
        double GetCorrection(PrSeg r)
        {
            // The angle is clamped to 0..90 degrees; e.g. 90 degrees with radius 1 and thickness 2
            // gives tan(45°) * 3 = 3, and 60 degrees gives about 1.73.
            double v = Math.Abs(r.Angle).Clamp(0, 90).D2R();
            return Math.Tan(v / 2.0) * (r.Radius + r.Owner.Thickness);
        }
        // Duplicate Profile Copy does not copy segment uid, or parent, but copies user data.
        var profile = new Profile(mProfile.MatlName, mProfile.Thickness) { KFactor = mProfile.KFactor };
        for (int i = 0; i < mProfile.Count; i++)
        {
            var old = mProfile[i];
            var step = mPgm.Steps.FirstOrDefault(a => a.ProfUID == old.UID);
            bool isFlat = FlatUIDs.Contains(old.UID);
            bool prevFlat = old.Prev != null && FlatUIDs.Contains(old.Prev.UID);
            double length = old.FlatLength;
            double sLength = length + old.BendDevelopedLength;
            if (old.Prev is null || old.Next is null)
                sLength -= old.BendDevelopedLength / 2;
            // A segment whose own bend and previous bend are both done keeps its full Length.
            if (isFlat && prevFlat)
                sLength = old.Length;
            // Half of this segment's developed bend length is added when its end bend is still
            // unbent.
            double eLength = old.Next != null ? old.BendDevelopedLength / 2 : 0.0;
            if (isFlat && old.Prev is null)
                sLength = old.Length;
            else if (prevFlat && old.Next is null)
                sLength = old.Length;
            else
            {
                // At a done bend the side gets the GetCorrection setback; at an unbent bend it
                // gets half the developed length.
                if (isFlat && !prevFlat)
                    sLength = GetCorrection(old) + length + (old.Prev == null ? 0 : old.Prev.BendDevelopedLength / 2);
                if (!isFlat && !prevFlat)
                    sLength = length + eLength + (old.Prev == null ? 0 : old.Prev.BendDevelopedLength / 2);
                if (!isFlat && prevFlat)
                    sLength = old.Prev == null ? 0 : GetCorrection(old.Prev) + length + eLength;
            }
            var similarSteps = mPgm.Steps.Where(a => a.ProfUID == old.UID).ToList();
            double ang = isFlat ? old.Angle : 0;
            // This handles a bend split over several steps, where exactly one of its steps is done
            // by this point.
            if (similarSteps.Count > 1)
            {
                if (mPgm.Steps.Take(bendNo + (flat ? 0 : 1)).Count(a => a.ProfUID == old.UID) == 1)
                {
                    // The angle is taken from the step instead; e.g. step angle 150 gives 30, or
                    // -30 for a mountain bend.
                    double a = step.IsMountain ? -(180 - step.Angle) : (180 - step.Angle);
                    if (isFlat)
                        ang = step.IsPreBend ? a : old.Angle;
                    else
                        ang = step.IsPreBend ? 0 : a;
                }
            }
            var seg = new PrSeg(profile, sLength, ang, old.Radius, old.DimStyle, old.BumpSteps, old.ChordalDeviation);
            profile.AddSeg(seg);
            // An unbent, non-last segment keeps its bend's developed length as
            // FlatDevelopedLength.
            if (!isFlat && old.Next is not null)
                seg.FlatDevelopedLength = old.BendDevelopedLength;
            if (old.UID != -1)
                seg.UID = old.UID;
        }
        // Segment ends are computed once, after every segment has been added.
        profile.ComputeSegEnds();
        caches[bendNo] = profile;
        return profile;
    }
    public (Matrix2, bool) GetFlatProfileXfm(int bendNo)
    {
        // The flat profile is placed so that the bend line's midpoint lies on the origin and the
        // line from s.Ain to s.Next.Bin lies along the X axis.
        if (mFlatXfms[bendNo].Xfm == null)
        {
            var profile = GetProfile(bendNo, true);
            var step = mPgm[bendNo];
            var s = profile.Segments.First(a => a.UID == step.ProfUID);

            var mid = Point2Extensions.Midpoint(s.Bin, s.Next.Ain);
            double ang = s.Ain.AngleTo(s.Next.Bin);
            var xfm = Matrix2.Translation(-mid.X, -mid.Y);
            xfm *= Matrix2.Rotation(Point2.Zero, -ang); 
            var b = profile.Pline.Clone().Xform(xfm).Bound;
            var sb = new Bound3(step.FlatBound);

            // The step's flat bound in Y is compared with the transformed profile's X extent; a
            // mismatch means the part lies mirrored.
            bool flipped = !FloatExtensions.EQ(sb.YMax, b.XMax, 2);

            // For a step with pre-bending enabled that is not itself the pre-bend, the side with
            // the larger gap decides the flip instead.
            if (step.IsPreBendingEnabled && !step.IsPreBend)
                flipped = (sb.YMax - b.XMax) > (sb.YMin - b.XMin);
            flipped ^= step.IsFlipped;
            if (flipped)
                xfm *= Matrix2.HMirror;
            if (step.IsMountain)
                xfm *= Matrix2.VMirror;

            double z = mPgm.MtlSettings.Die.Height;
            if (mPgm.MtlSettings.IsDieHolderUsed)
                z += mPgm.MtlSettings.DieHolder.Height;

            // The sheet's mid-plane is lifted to the top of the die stack plus half the thickness.
            mFlatXfms[bendNo] = (xfm * Matrix2.Translation(0, z + mPgm.Thickness / 2), flipped);
        }
        return mFlatXfms[bendNo];
    }
    public (Matrix2, double) GetFoldProfileXfm(int bendNo)
    {
        if (mFoldXfms[bendNo].Xfm != null)
            return mFoldXfms[bendNo];

        var profile = GetProfile(bendNo, false);
        var step = mPgm[bendNo];
        var s = profile.Segments.First(a => a.UID == step.ProfUID);
        var mid = Point2Extensions.Midpoint(s.Bin, s.Next.Ain);
        var xfm = Matrix2.Translation(-mid.X, -mid.Y);
        // Rotate it by the angular difference between its prev & current slope and bending angle 
        double d = (180 - step.Angle) / 2 - s.Slope;
        var rot = Matrix2.Rotation(Point2.Zero, d.D2R());
        var mirror = Matrix2.Identity;
        if (step.IsMountain) mirror *= Matrix2.VMirror;
        // This call also fills the flat cache, so the fold mirror matches the flat view.
        bool flipped = GetFlatProfileXfm(bendNo).Item2;
        if (flipped) mirror *= Matrix2.HMirror;
        var foldXfm = xfm * rot * mirror;
        var lp = s.Next.Ain * foldXfm;
        var lpp = s.Next.Bin * foldXfm;
        var rp = s.Bin * foldXfm;
        var rpp = s.Ain * foldXfm;

        // The legs should point at a and b, e.g. 135 and 45 degrees for a 90-degree bend; if
        // neither leg order matches, the next segment's slope is used for the rotation.
        double a = (180 + step.Angle) / 2;
        double b = (180 - step.Angle) / 2;
        double m = lp.AngleTo(lpp).R2D();
        double n = rp.AngleTo(rpp).R2D();

        if (!m.EQ(a) || !n.EQ(b))
        {
            if (!n.EQ(a) || !m.EQ(b))
            {
                d = (180 - step.Angle) / 2 - s.Next.Slope;
                rot = Matrix2.Rotation(Point2.Zero, d.D2R());
            }
        }
        foldXfm = xfm * rot * mirror;
        lp = s.Cen * foldXfm;
        rp = s.Bin * foldXfm;
        rpp = s.Next.Ain * foldXfm;
        // This point lies straight below the transformed s.Cen by Radius plus half the thickness.
        lp = lp.RadialMove(s.Radius + mPgm.Thickness / 2, -90.0.D2R());
        // h is how far the bend-line midpoint sits above that lowest point.
        double h = -lp.Y + Point2Extensions.Midpoint(rp, rpp).Y;
        var die = mPgm.MtlSettings.Die;
        double f = RA.GetFormDepth(die.VWidth, s.Radius, die.Angle, step.Angle, die.Radius, mPgm.Thickness);
        var dieStackHeight = die.Height;
        if (mPgm.MtlSettings.IsDieHolderUsed)
            dieStackHeight += mPgm.MtlSettings.DieHolder.Height;
        // The thickness and the form depth from GetFormDepth are subtracted, so the bend sinks
        // into the die opening; the form depth is returned with the transform.
        h -= mPgm.Thickness + f;
        mFoldXfms[bendNo] = (foldXfm * Matrix2.Translation(0,
            dieStackHeight + mPgm.Thickness / 2 + h), f);
        return mFoldXfms[bendNo];
    }
}
