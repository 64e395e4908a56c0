/*
 * PgmDirect is a bend program whose steps are handed in directly rather than computed. It keeps
 * its state in the owning Part's MiscData and Info dictionaries and writes them out on save. The
 * machine adjustments and quantities are plain backing fields. The profile is loaded lazily from a
 * string stored in MiscData, and tool mounts are built from the material settings by stacking each
 * die or punch on its holder.
 */
using Flux.API;
using static RightAngle.RALib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RightAngle
{
    public sealed class PgmDirect : BendProgram
    {
        private string mNextProgram;
        private int mQtyDone;
        private int mQtyNeeded;
        private Flux.API.Profile mProfile;

        /// <summary>
        /// Keys into the Part's dictionaries: Info.Dict receives strings such as the bend count,
        /// while MiscData holds objects, including this program itself.
        /// </summary>
        internal const string RAProfKey = "RAProfile";
        internal const string PgmDirectKey = "RDirectPgm";
        internal const string BendCntKey = "BendCount";
        internal const string MaterialKey = "RMaterial";
        internal const string ThicknessKey = "RThickness";

        /// <summary>
        /// Each adjustment starts as NaN and changes only through its setter below.
        /// </summary>
        private double mForceAdjust = double.NaN;
        private double mCrownAdjust = double.NaN;
        private double mY1AdjustAngle = double.NaN;
        private double mY2AdjustAngle = double.NaN;
        private double mZ1Adjust = double.NaN;
        private double mZ2Adjust = double.NaN;
        private double mX1Adjust = double.NaN;
        private double mX2Adjust = double.NaN;
        private double mR1Adjust = double.NaN;
        private double mR2Adjust = double.NaN;

        /// <summary>
        /// The BuildNo setter writes into Part.MiscData, so prt must not be null here.
        /// </summary>
        public PgmDirect(Flux.API.Part prt) : base(prt, true)
        {
            mSteps = new List<BendStep>();
            BuildNo = RA.BuildNo;
		}
		/// <summary>
		/// With a null part, the BuildNo getter falls back to 1, and the setter cannot be used
		/// until a part exists.
		/// </summary>
		private PgmDirect() : base(null, true)
        {
        }

        public override int BuildNo
        {
            // Returns 1 when there is no part or the key is missing. The cast unboxes, so the
            // stored value must be an int.
            get { return Part != null ? (int)Part.MiscData.SafeGet(RABuildNo, (object)1) : 1; }
            protected set { Part.MiscData[RABuildNo] = value; }
        }

        public override BendProgram Clone()
        {
            // The copy gets a fresh Part, and the entries are copied by se, so reference-type
            // values stay shared with the original.
            PgmDirect pgm = Flux.BA.Clone(this);
            pgm.mPart = new();
            se(Part.MiscData, pgm.mPart.MiscData);
            se(Part.Info.Dict, pgm.mPart.Info.Dict);
            // Written explicitly because the original may have reported the fallback 1 without
            // having the key.
            pgm.BuildNo = this.BuildNo;
			if (IsLocked)
				pgm.LockPgm();

			return pgm;
        }

        public void SetBends(List<BendStep> steps)
        {
            mSteps = steps;
        }

        public override void Save(string fileName)
        {
            // The base save runs first. The dictionary entries must be filled before SaveFX so
            // that it writes them with the part.
            base.Save(fileName);

            Part.MiscData[PgmDirectKey] = this;
            Part.Info.Dict[BendCntKey] = Count.ToString();
            Part.Info.Dict[MaterialKey] = MatlName;
            Part.Info.Dict[ThicknessKey] = Thickness.ToS(2);
            Part.MiscData[RABuildNo] = RA.BuildNo;

            PgmSrc.SaveFX(Part, fileName, ESaveFX.Direct);
        }

        public override void SaveFlat(string fileName)
        {
            throw new NotImplementedException();
		}

		public override bool SameAs(BendProgram other)
		{
			return base.SameAs(other);
		}

		public override void SetCurrentBend(int bendNo)
        {
            throw new NotImplementedException();
        }

        // Overrides
        public override BendMount[] Mounts
        {
            // Only the first step's mounts are reported, and null is returned when there are no
            // steps.
            get { return mSteps.Count > 0 ? mSteps[0].Mounts : null; }
        }

        public override string NextProgram
        {
            get { return mNextProgram; }
            set { mNextProgram = value; }
        }

        public override BGSurfDef[] GetBGSurfaces(int nBG)
        {
            // nBG is not range-checked here.
            return BMC.Gauges[nBG].Surfaces;
        }

        // Adjustments
        public override double ForceAdjust
        {
            get { return mForceAdjust; }
            set { mForceAdjust = value; }
        }

        public override double CrownAdjust
        {
            get { return mCrownAdjust; }
            set { mCrownAdjust = value; }
        }

        public override double Y1AdjustAngle
        {
            get { return mY1AdjustAngle; }
            set { mY1AdjustAngle = value; }
        }

        public override double Y2AdjustAngle
        {
            get { return mY2AdjustAngle; }
            set { mY2AdjustAngle = value; }
        }

        public override double Z1Adjust
        {
            get { return mZ1Adjust; }
            set { mZ1Adjust = value; }
        }

        public override double Z2Adjust
        {
            get { return mZ2Adjust; }
            set { mZ2Adjust = value; }
        }

        public override double X1Adjust
        {
            get { return mX1Adjust; }
            set { mX1Adjust = value; }
        }

        public override double X2Adjust
        {
            get { return mX2Adjust; }
            set { mX2Adjust = value; }
        }

        public override double R1Adjust
        {
            get { return mR1Adjust; }
            set { mR1Adjust = value; }
        }

        public override double R2Adjust
        {
            get { return mR2Adjust; }
            set { mR2Adjust = value; }
        }

        public override int QtyDone
        {
            get { return mQtyDone; }
            set { mQtyDone = value; }
        }

        public override int QtyNeeded
        {
            get { return mQtyNeeded; }
            set { mQtyNeeded = value; }
        }

        public Flux.API.Profile Profile
        {
            get
            {
                object bts;

				// Loads at most once, by writing the stored string to a fixed temp file and
				// loading that file. It returns null when the key is absent. Later changes to
				// MiscData are not picked up until RemoveProfile clears the cache.
				if (mProfile is null && mPart.MiscData.TryGetValue(RAProfKey, out bts))
				{
					string fn = RA.DataFile("temp2.curl");
					File.WriteAllText(fn, bts as string);

					mProfile = Flux.API.Profile.Load(fn);
				}

                return mProfile;
			}
        }

		public void RemoveProfile()
		{
			// Both the stored key and the cached profile are cleared, so the getter will not
			// reload the old profile.
			mPart.MiscData.Remove(RAProfKey);
			mProfile = null;
		}

        public BendMount[] GetMounts()
        {
            MatlSettings ms = MtlSettings;
            BPunch punch;
            BDie die;
            BAdapter dieHldr;
            BAdapter punchHldr;

            die = ms.SelectedDie;
            punch = ms.SelectedPunch;
            dieHldr = ms.DieHolder;
            punchHldr = ms.PunchHolder;

            // Every mount spans the longest bend length, or 100 when there are no steps.
            float pl = Steps.Count == 0 ? 100F : (float)Steps.Max(a => a.BendLength);
            List<BendMount> bm = new();
            BendMount dieAdapter = null, punchAdapter = null;

            // A holder is mounted only when its hint is neither ForceNone nor None and the holder
            // exists.
            if (ms.DieHolderHint != EToolHint.ForceNone && ms.DieHolderHint != EToolHint.None && dieHldr != null)
            {
                bm.Add(dieAdapter = new(dieHldr, new(), [new(pl)], ms.FlipDieHolder));
            }

            if (ms.PunchHolderHint != EToolHint.ForceNone && ms.PunchHolderHint != EToolHint.None && punchHldr != null)
            {
                bm.Add(punchAdapter = new(punchHldr, new(), [new(pl)], ms.FlipPunchHolder));
            }

            if (die != null)
            {
                // The die sits on top of its holder: with a 50-high holder it is placed at Z = 50,
                // and without a holder at 0. The punch gets the negated height, so it hangs below
                // its holder.
                bm.Add(new(die, new(0, 0, dieAdapter == null ? 0 : dieAdapter.Tool.Height), [new(pl)], ms.FlipDie));
            }

            if (punch != null)
            {
                bm.Add(new(punch, new(0, 0, punchAdapter == null ? 0 : -punchAdapter.Tool.Height), [new(pl)], ms.FlipPunch));
            }

            // The order is die holder, punch holder, die, punch, and each entry is included only
            // when present.
            return bm.ToArray();
        }
        public void MountDirty()
        {
            // Afterwards, Mounts returns null until the steps get new mounts.
            mSteps.ForEach(a => a.Mounts = null);
        }

        internal static void se<T,U>(Dictionary<T,U> src, Dictionary<T,U> dst)
        {
            // Existing keys in dst are overwritten, and keys found only in dst are kept.
            foreach (var kvp in src) dst[kvp.Key] = kvp.Value;
        }
	}
}
