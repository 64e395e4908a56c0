/*
 * Finds back-gauge stop positions for one bend step and hands them out in turn. The constructor
 * places the step's flat profile with the pose's flat transform and picks the flat surface of
 * gauge 0 centred at Y = 0 as the front surface. On the first `AutoPlace`, `GatherSites` collects
 * sites from three sources: the thickness-length end face at the profile's rightmost X, vertical
 * straight segments next to a bend, and crossings of a vertical line just inside that rightmost X.
 * A site is kept only when it lies in the gauge stroke and clears the profile, tools and holders.
 * `AutoPlace` then writes one site into the step's X, R and retraction values and moves a wrapping
 * index forward.
 */
using Flux.API;

using System;
using System.Collections.Generic;
using System.Linq;

namespace RightAngle
{
    /// <summary>
    /// Get all possible stopper location in manual mode at a point on the profile.
    /// </summary>
    internal class ProfBGPlacer
    {
        readonly StepDirect mStep;
        readonly BendProgram mPgm;
        readonly ProfilePose mPose;
        readonly Pline mFlat, mFold;
        readonly FlatBGSurfDef mFrontSur;
        readonly double mThick;
        /// <summary>
        /// NaN means not yet computed; `MaxPullback` fills it on first use.
        /// </summary>
        double mMaxPullback = double.NaN;
        /// <summary>
        /// Index of the site the next `AutoPlace` applies; `GatherSites` resets it to 0.
        /// </summary>
        private int mCurrentSite;
        readonly BendMachine mMC = RALib.BMC;

        /// <summary>
        /// Built once by `PossibleSites` and never rebuilt for this placer.
        /// </summary>
        private List<BGSite> mPossibleSites;

        public ProfBGPlacer(StepDirect step, ProfilePose pose)
        {
            mStep = step;
            mPose = pose;
            mPgm = step.Pgm;
            mThick = step.Pgm.Thickness;
            mFlat = pose.GetProfile(step.StepNo, true).Pline.Clone();
            // Every site coordinate below is in the frame of this transformed flat profile.
            mFlat.Xform(pose.GetFlatProfileXfm(step.StepNo).Item1);
            mFold = pose.GetProfile(step.StepNo, false).Pline.Clone();
            mFold.Xform(pose.GetFoldProfileXfm(step.StepNo).Item1);
            // Null when gauge 0 has no flat surface centred at Y = 0; then the front-surface sites
            // from vertical segments and from the clamp-side scan are all skipped.
            mFrontSur = mMC.Gauges[0].Surfaces.OfType<FlatBGSurfDef>().FirstOrDefault(a => a.Cen.Y.EQ(0));
        }

        internal static bool IsVerticalSeg(Segment seg)
        {
            if (seg.IsCurved)
                return false;
            // The value from `GetSlopeAt` is compared as an angle: absolute π/2 means straight up
            // or down. The horizontal test below accepts 0 or π.
            return DoubleExtensions.EQ(Math.PI / 2, Math.Abs(seg.GetSlopeAt(0.5)));
        }

        internal static bool IsHorizontalSeg(Segment seg)
        {
            if (seg.IsCurved)
                return false;
            double slopeAt = Math.Abs(seg.GetSlopeAt(0.5));
            return DoubleExtensions.EQ(slopeAt, 0) || DoubleExtensions.EQ(slopeAt, Math.PI);
        }

        /// <summary>
        /// Works only on a closed profile whose segment at `segNo` is straight and vertical with a
        /// curved neighbour. Indexes wrap, so segNo 0 in an 8-segment profile has neighbour 7 and
        /// two-back 6. The first result is true when the curved side matches the direction of
        /// travel (`A.Y &lt; B.Y`). The extra point comes from the straight segment beyond the
        /// bend, and only counts when that segment is horizontal; when both neighbours are curved,
        /// the next side's result overwrites the previous side's. The last result is true when both
        /// neighbours are curved.
        /// </summary>
        internal static (bool isFront, bool isVertical, bool isBent, Point2 extra, bool extraBent) AnalyzeVertical(Pline pline, int segNo)
        {
            var current = pline[segNo];
            var prev = pline[(segNo - 1 + pline.Count) % pline.Count];
            var next = pline[(segNo + 1) % pline.Count];
            if (!(pline.IsClosed && IsVerticalSeg(current) && (prev.IsCurved || next.IsCurved)))
                return (false, false, false, Point2.Nil, false);
            var isPull = current.A.Y < current.B.Y;
            var extraBent = false;
            var extraPoint = Point2.Nil;
            if (prev.IsCurved)
            {
                var tmp = IntersectVertical(current, pline[(segNo - 2 + pline.Count) % pline.Count]);
                extraBent = tmp.Item1;
                extraPoint = tmp.Item2;
            }
            if (next.IsCurved)
            {
                var tmp = IntersectVertical(current, pline[(segNo + 2) % pline.Count]);
                extraBent = tmp.Item1;
                extraPoint = tmp.Item2;
            }
            return (prev.IsCurved == isPull, true, extraBent, extraPoint, prev.IsCurved && next.IsCurved);
        }

        internal static (bool, Point2) IntersectVertical(Segment vertical, Segment horizontal)
        {
            if (!IsHorizontalSeg(horizontal))
                return (false, Point2.Nil);
            var extraBent = Geo.LineXLine(vertical.A, vertical.B, horizontal.A, horizontal.B, out var p);
            return (extraBent, p);
        }

        private List<BGSite> GatherSites()
        {
            mCurrentSite = 0;
            var sites = new List<BGSite>();
            double xMax = mFlat.Bound.XMax;
            // True when the profile's right end lies inside the die side width; this changes the Z
            // chosen for bottom-surface sites.
            bool bl = xMax < mPose.DieSideWidth;

            // Bottom Sites
            var segs = mFlat.Segs.Where(a => !a.IsCurved && (a.A.X.EQ(xMax, 0.001) || a.B.X.EQ(xMax, 0.001)));
            var surfaces = mMC.Gauges[0].Surfaces;
            List<Tuple<Point2, int>> intersects;

            // Needs a straight, non-horizontal segment of thickness length touching xMax within
            // 0.001; only the first such segment is used.
            if (segs.Any(a => a.Length.EQ(mThick)) &&
                segs.First(a => a.Length.EQ(mThick)) is var seg1 &&
                !IsHorizontalSeg(seg1))
            {
                foreach (FlatBGSurfDef surface in surfaces.OfType<FlatBGSurfDef>())
                {
                    bool isBottom = DoubleExtensions.EQ(surface.Cen.Y, 0.0);
                    double xPos = xMax;
                    double zPos;
                    if (IsVerticalSeg(seg1))
                    {
                        zPos = seg1.GetPointAt(0.5).Y;
                        // A vertical end face is met at its midpoint by default. For `bl` or a
                        // non-bottom surface, its lower endpoint is used instead.
                        if (bl || !isBottom)
                        {
                            zPos = seg1.B.Y > seg1.A.Y ? seg1.A.Y : seg1.B.Y;
                        }
                    }
                    else
                    {
                        if (!isBottom)
                            continue;
                        // A slanted end face only gets a bottom-surface site, taken at the
                        // endpoint lying on xMax.
                        zPos = DoubleExtensions.EQ(seg1.A.X, xMax) ? seg1.A.Y : seg1.B.Y;
                    }
                    if (isBottom && !bl)
                    {
                        // Lowers the site by half the surface height, so the bottom surface
                        // centres on the contact Z.
                        zPos -= surface.DZ / 2;
                    }
                    if(bl && isBottom)
                    {
                        zPos += 0.1;
                    }
                    // Turns the contact point into a gauge position by removing the surface centre
                    // offset. The surface's Y offset applies along profile X, so xMax 150 with
                    // Cen.Y 20 gives X 130.
                    xPos -= surface.Cen.Y;
                    zPos -= surface.Cen.Z;
                    int index = surfaces.IndexOf(surface);
                    AddSite(new BGSite { Surface = surface, X = xPos, R = zPos, Retraction = 0, SurfaceId = index });
                }
            }
            for (int segNo = 0; segNo < mFlat.Count; segNo++)
            {
                var seg = mFlat[segNo];
                if (seg.IsCurved || !IsVerticalSeg(seg))
                    continue;
                var (frontOrBack, isPullOrInsert, extrabent, extraPoint, isUpBentDown) = AnalyzeVertical(mFlat, segNo);
                if (!isPullOrInsert)
                    continue;

                var xPos = seg.A.X;
                double zPos = 0;
                // Clearance needed to pull back, rounded up and never negative. MaxPullback 80.3
                // at xPos 50 gives ceil(40.3) = 41; at xPos 100 it gives 0.
                var keyOptionRetraction = Math.Max(0.0, Math.Ceiling(MaxPullback - xPos + 10));
                // Front-facing and double-bend faces start from the lower endpoint.
                if (frontOrBack || isUpBentDown)
                    zPos = seg.A.Y < seg.B.Y ? seg.A.Y : seg.B.Y;

                if (mFrontSur != null && isUpBentDown)
                    AddSite(new BGSite { Surface = mFrontSur, X = xPos, R = zPos, Retraction = keyOptionRetraction, SurfaceId = 0 });
                if (mFrontSur != null && (!frontOrBack || isUpBentDown))
                {
                    // Upper endpoint lowered by the full surface height, so the surface's top sits
                    // at the face's top.
                    zPos = seg.A.Y < seg.B.Y ? seg.B.Y : seg.A.Y;
                    zPos -= mFrontSur.DZ;
                }
                if (mFrontSur != null)
                    AddSite(new BGSite { Surface = mFrontSur, X = xPos, R = zPos, Retraction = keyOptionRetraction, SurfaceId = 0 });

                // Only front-facing faces whose bend meets a horizontal flange get extra sites,
                // one per off-centre flat surface.
                if (!(frontOrBack && extrabent))
                    continue;

                xPos = extraPoint.X;
                zPos = extraPoint.Y;
                for (int i = 0; i < surfaces.Length; i++)
                {
                    BGSurfDef surface = surfaces[i];
                    if (!(surface is FlatBGSurfDef surface2) ||
                        surface2.Cen.Y.EQ(0))
                        continue;

                    double siteX = xPos - surface2.Cen.Y;
                    double siteZ = zPos - surface2.Cen.Z;

                    AddSite(new BGSite { Surface = surface, X = siteX, R = siteZ, Retraction = keyOptionRetraction, SurfaceId = i });
                }
            }

            // ClampSide
            intersects = mFlat.GetIntersections(new Point2(xMax - 0.000001, 0),
                new Point2(xMax - 0.000001, 0.1), true);
            foreach (var item in intersects)
            {
                var seg = mFlat[item.Item2];
                var lie = seg.GetLie(item.Item1);
                // Crossings within 1% of either end of a segment are skipped, so corners produce
                // no site.
                if (mFrontSur == null || DoubleExtensions.EQ(lie, 0, 0.01) || DoubleExtensions.EQ(lie, 1, 0.01))
                    continue;

                // The front surface is centred vertically on the crossing point.
                AddSite(new BGSite { Surface = mFrontSur, X = item.Item1.X, R = item.Item1.Y - mFrontSur.DZ / 2, Retraction = 0, SurfaceId = 0 });
            }

            return sites;

            void AddSite(BGSite site)
            {
                // Every candidate passes the stroke and collision checks before it is kept.
                if (IsCollidingOrOutofBounds(site))
                    return;
                sites.Add(site);
            }
        }

        private bool IsCollidingOrOutofBounds(BGSite site)
        {
            var gaugeShape = mMC.GetBGStroke(0);
            // Outside the gauge stroke in either X (`YSpan`) or R (`ZSpan`) counts as a reject.
            if (!gaugeShape.YSpan.Contains(site.X) ||
                !gaugeShape.ZSpan.Contains(site.R))
                return true;
            var checkP = new Point2(site.X + 0.01, site.R);
            // Rejects the site when the profile crosses a 1000-long segment starting 0.01 past the
            // site.
            if (mFlat.GetIntersections(checkP, checkP.RadialMove(1000, 0), false).Any())
                return true;

            // The gauge shape is moved slightly above and right of the site and tested against die
            // and punch.
            var mtlBelow = Matrix2.Translation(site.X + 0.01, site.R + 0.01);
            var bgshape = mPose.BGShape.Select(a => a.Clone().Xform(mtlBelow)).ToList();
            var plines = new List<List<Pline>>();
            plines.AddM(bgshape, mPose.DieShape, mPose.PunchShape);

            if (PlineIntersecter.GetCollisions(plines).Any())
                return true;

            plines.Clear();
            if (mPgm.MtlSettings.IsPunchHolderUsed)
            {
                plines.Add(mPose.PunchHolderShape);
            }
            if (mPgm.MtlSettings.IsDieHolderUsed)
            {
                plines.Add(mPose.DieHolderShape);
            }

            if (plines.Any())
            {
                plines.Add(bgshape);
                if (PlineIntersecter.GetCollisions(plines).Any())
                    return true;
            }

            if (PlineIntersecter.GetCollisions(plines).Any())
                return true;

            plines.Clear();
            // The gauge shape is moved slightly below the site and tested against the flat profile
            // itself.
            var mtlPrev = Matrix2.Translation(site.X + 0.01, site.R - 0.01);
            bgshape = mPose.BGShape.Select(a => a.Clone().Xform(mtlPrev)).ToList();

            plines.AddM(bgshape);
            plines.Add(new List<Pline> { mFlat });
            if (PlineIntersecter.GetCollisions(plines).Any())
                return true;
            return false;
        }

        private double MaxPullback
        {
            get
            {
                if (double.IsNaN(mMaxPullback))
                {
                    double maxValue = 0;
                    // Largest distance from (0, DieHeight) to any vertex with X ≥ 0 at or below
                    // die height, plus thickness. A vertex at (30, -40) with DieHeight 0 and
                    // thickness 2 gives 50 + 2 = 52.
                    foreach (var p1 in mFlat.Segs.Select(a => a.A).Concat(mFlat.Segs.Select(a => a.B)))
                    {
                        double dx = p1.X;
                        if (dx < 0)
                            continue;
                        double dy = p1.Y - mStep.DieHeight;
                        if (dy > 0)
                            continue;
                        maxValue = Math.Max(maxValue, dx * dx + dy * dy);
                    }
                    mMaxPullback = Math.Sqrt(maxValue) + mThick;
                }
                return mMaxPullback;
            }
        }

        private List<BGSite> PossibleSites => mPossibleSites ??= GatherSites();

        public (bool, int) AutoPlace()
        {
            // No sites gives (false, -1) and leaves the step untouched.
            if (PossibleSites.Count == 0)
                return (false, -1);
            var result = PossibleSites[mCurrentSite].SurfaceId;
            Apply(PossibleSites[mCurrentSite]);
            ++mCurrentSite;
            // Cycles the sites: with three sites, successive calls apply 0, 1, 2, 0.
            mCurrentSite %= PossibleSites.Count;
            return (true, result);
        }

        void Apply(BGSite site)
        {
            mStep.X1 = mStep.X2 = site.X;
            mStep.R1 = mStep.R2 = site.R;
            // Both sides get the same values; the retraction sits in the vector's Y component.
            mStep.Retraction1 = mStep.Retraction2 = new Vector3(0, site.Retraction, 0);
        }

        /// <summary>
        /// X and R are gauge positions in the flat profile frame; SurfaceId is the surface's index
        /// in gauge 0's surface list.
        /// </summary>
        private record BGSite()
        {
            internal BGSurfDef Surface { get; init; }
            internal double X { get; init; }
            internal double R { get; init; }
            internal double Retraction { get; init; }
            internal int SurfaceId { get; init; }
        }
    }
}
