/*
 * Presents a part's 3D bend technology as a bend program, with one step per bend operation in one
 * NC setup or in all of them. The constructor makes a BendTech if the part has none and the
 * program is not locked, then builds the steps and loads the material settings and Praxis
 * quantities. Adjustments, quantities and the next program name are kept in the part's MiscData
 * through Get and Set, and Set marks the tech's code dirty unless told not to. Save writes the
 * material settings back into MiscData before the part is written. ToDirectPgm turns a
 * single-setup program with one punch and one die into a direct program by copying properties and
 * step fields by reflection.
 */
using Flux;
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BTool = Flux.API.BTool;

namespace RightAngle
{
	public sealed class Pgm3D : BendProgram
	{
		#region Constants

		/// <summary>
		/// Keys into Part.MiscData, written by Set and read by Get, so each value is saved with the
		/// part.
		/// </summary>
		const string RANextPgmKey = "RANextPgmKey";
		const string ForceAdjustKey = "RAForceAdjust";
		const string CrownAdjustKey = "RACrownAdjustKey";
		const string Y1AdjustAngleKey = "RAY1AdjustAngle";
		const string Y2AdjustAngleKey = "RAY2AdjustAngle";
		const string Z1AdjustKey = "RAZ1Adjust";
		const string Z2AdjustKey = "RAZ2Adjust";
		const string X1AdjustKey = "RAX1Adjust";
		const string X2AdjustKey = "RAX2Adjust";
		const string R1AdjustKey = "RAR1Adjust";
		const string R2AdjustKey = "RAR2Adjust";
		const string QtyDoneKey = "RAQtyDoneKey";
		const string QtyNeededKey = "RAQtyNeeded";
		internal const string Pgm3DMatl = "RPgm3DMatl";

		#endregion

		#region Fields and Constructor

        /// <summary>
        /// Stays null when the part has no BendTech and the program is locked, so every member that
        /// reads it needs a tech to exist.
        /// </summary>
        BendTech mTech;
        /// <summary>
        /// Setup whose operations become the steps; -1 means all operations.
        /// </summary>
        int mNCIndex;

		public Pgm3D(Part prt, string fileName, int ncIndex) : base(prt,false)
		{
            // A locked program never creates a tech, and the steps are only built when a tech
            // exists.
            if (prt.BendTech == null && !IsLocked)
                prt.MakeBendTech(RALib.BMC, true);
            mTech = prt.BendTech;
            if (mTech != null) {
                mTech.Settings.InfiniteBInventory = false;
                PopulateSteps(ncIndex);
            }
            var pi = prt.Info;
			FileName = fileName;
			pi.FileName = FileName;

			// Settings saved under Pgm3DMatl take priority; without them, new settings are built
			// from the part's material name and thickness.
			if (!prt.MiscData.TryGetValue(Pgm3DMatl, out var mat3d)) {
				MtlSettings = new MatlSettings(prt.Info.MatlName);
				MtlSettings.Thickness = prt.Info.Thickness;
			} else {
				mMaterialSettings = MatlSettings.Get(mat3d as Dictionary<string, string>);
			}
			// Quantities from a Praxis file are only used when they parse as integers.
			// SetQtyNeeded is passed false, and the QtyDone setter never sets the dirty flag, so
			// loading does not mark the code dirty.
			if (PX.IsPraxisFile(pi.FileName)) {
				Name = pi.Name;
				var dict = pi.Dict;
				if (dict.TryGetValue("pxQtyTotal", out string s) && int.TryParse(s, out int i))
					SetQtyNeeded(i, false);
				if (dict.TryGetValue("pxQtyDone", out s) && int.TryParse(s, out i))
					QtyDone = i;
			}
            mPart = prt;
        }

		public Pgm3D() : base(null, true) {} // used when serializing/deserializing

		#endregion

		#region Properties
	
		/// <summary>
		/// Reads as 1 when no build number has been stored.
		/// </summary>
		public override int BuildNo { get { return Get(RABuildNo, 1); } protected set { Set(RABuildNo, value); } }
		public override int TotalBendCount { get { return mTech.BendCount; } }
		public override double Thickness { get { return mPart.Info.Thickness; } }
        /// <summary>
        /// Returns -1 when there is no tech.
        /// </summary>
        public override int MachineID { get { return mTech?.Machine.Id.ToInt() ?? -1; } }
		public override string MatlName { get { return mPart.Info.MatlName; } }

		/// <summary>
		/// Calls base.Save first, then serializes the material settings into MiscData so the
		/// constructor can restore them, stamps the current build number and writes the part.
		/// </summary>
		public override void Save(string fileName)
		{
            base.Save(fileName);

            // FileName may be different from Part.Info.FileName
            var dict = new Dictionary<string, string>();
			mMaterialSettings.SaveTo(dict);
			Part.MiscData[Pgm3DMatl] = dict;
			var mat = mMaterialSettings.Material;
			// When FluxMaterial is null, the null-conditional gives null, null == false is false,
			// and the name is left as it is; it only changes when the alternate names are known
			// and do not include it.
			if (mat.FluxMaterial?.AltNames.Contains(Part.Info.MatlName) == false)
				Part.Info.MatlName = mat.Name; // Keep matl names in sync

			BuildNo = RA.BuildNo;
            RALib.PgmSrc.SaveFX(Part, fileName, ESaveFX.Standard);
        }

		/// <summary>
		/// Returns false when the base comparison fails or the tech is dirty, then compares each of
		/// this program's steps with the other program's Step3D at the same index.
		/// </summary>
		public override bool SameAs(BendProgram other)
		{
			var res = base.SameAs(other);
			if (!res || mTech.Dirty) return false;
            var other3d = other.Steps.OfType<Step3D>().ToList();
			for (int i = 0; i < mSteps.Count; i++) {
				if (!other3d[i].SameAs(mSteps[i])) return false;
			}
			return true;
		}

        /// <summary>
        /// A step index is not an operation number, because the steps can be a filtered subset of
        /// the ops, so the step's SeqNo is what gets sent to the tech.
        /// </summary>
        public override void SetCurrentBend(int bendNo)
        {
            mTech.CurrentBend = mSteps[bendNo].SeqNo;
        }

        /// <summary>
        /// Mounts come from the first step's setup and are an empty array when that setup is null.
        /// </summary>
        public override BendMount[] Mounts => (mSteps[0] as Step3D).Op.Setup?.Mounts ?? [];

        public Step3D this[int n] => (Step3D)mSteps[n];

		#endregion

		#region Multi-Setup
		
		public override string NextProgram { get { return Get<string>(RANextPgmKey, null); } set { Set(RANextPgmKey, value); } }

        /// <summary>
        /// For example, with NCCount 3, index 1 gives 1 &lt; 2, so a next setup exists; at index 2
        /// it does not.
        /// </summary>
        public override bool IsNextProgramAvailable =>
            base.IsNextProgramAvailable || (mTech.NCCount > 1 && mNCIndex < mTech.NCCount - 1);

        public override bool IsPrevProgramAvailable => mTech.NCCount > 1 && mNCIndex != 0;
		public override int SetupNo => mNCIndex;
		public override int SetupChangeCount => mTech.NCCount;

        public override BGSurfDef[] GetBGSurfaces(int nBG) => mTech.BGSurfaces[nBG];

        #endregion

        #region Brake Adjustments

		/// <summary>
		/// Each adjustment reads as NaN until it is set. Setting one marks the code dirty.
		/// </summary>
		public override double ForceAdjust {
			get { return Get(ForceAdjustKey, Double.NaN); }
			set { Set(ForceAdjustKey, value); }
		}
		public override double CrownAdjust {
			get { return Get(CrownAdjustKey, Double.NaN); }
			set { Set(CrownAdjustKey, value); }
		}
		public override double Y1AdjustAngle {
			get { return Get(Y1AdjustAngleKey, Double.NaN); }
			set { Set(Y1AdjustAngleKey, value); }
		}
		public override double Y2AdjustAngle {
			get { return Get(Y2AdjustAngleKey, Double.NaN); }
			set { Set(Y2AdjustAngleKey, value); }
		}
		public override double Z1Adjust { 
			get { return Get(Z1AdjustKey, Double.NaN); } 
			set { Set(Z1AdjustKey, value); }
		}
		public override double Z2Adjust { 
			get { return Get(Z2AdjustKey, Double.NaN); } 
			set { Set(Z2AdjustKey, value); }
		}
		public override double X1Adjust {
			get { return Get(X1AdjustKey, Double.NaN); } 
			set { Set(X1AdjustKey, value); }
		}
		public override double X2Adjust {
			get { return Get(X2AdjustKey, Double.NaN); } 
			set { Set(X2AdjustKey, value); }
		}
		public override double R1Adjust {
			get { return Get(R1AdjustKey, Double.NaN); } 
			set { Set(R1AdjustKey, value); }
		}
		public override double R2Adjust {
			get { return Get(R2AdjustKey, Double.NaN); } 
			set { Set(R2AdjustKey, value); }
		}
		#endregion

		#region Batches

		public override int QtyDone {
			get { return Get(QtyDoneKey, 0); }
			set { Set(QtyDoneKey, value, false); }
		}

		/// <summary>
		/// Setting this through the property marks the code dirty; the constructor bypasses that
		/// with SetQtyNeeded(i, false).
		/// </summary>
		public override int QtyNeeded {
			get { return Get(QtyNeededKey, 0); }
			set { SetQtyNeeded(value, true); }
		}

		void SetQtyNeeded(int value, bool setDirty) => Set(QtyNeededKey, value, setDirty);

		#endregion

		/// <summary>
		/// Builds a new program from the file named by FileName at the same setup index and takes
		/// the first element of the returned tuple.
		/// </summary>
		public override BendProgram Clone() => GetFromFile(FileName, mNCIndex).Item1;

		public override void SaveFlat(string fileName)
		{
			if (mPart.Dwg == null) // Flux will not recalc flats unless dirty
				mPart.UnfoldTo2D(false);
			mPart.Dwg.SaveDXF(fileName);
		}

        /// <summary>
        /// The range bounds are inclusive. For example, the range (3, 6) gives Range(3, 4), which
        /// is ops 3 to 6, and only those that CanProcess are kept. With no setup index or no
        /// ranges, every op becomes a step, unfiltered.
        /// </summary>
        public void PopulateSteps(int ncIndex,  bool createTech = false)
        {
            mNCIndex = ncIndex;
            if (createTech)
                mTech = mPart.BendTech;
            // Sets the tech's NC index to -1 before the setup ranges are read.
            mTech.SetNCIndex(-1, true);
            var ncRanges = SelectSetup.GetOptions(mTech);
            if (mNCIndex != -1 && ncRanges.Count > 0) {
                var r = ncRanges[mNCIndex];
                mSteps = Enumerable.Range(r.Item1, r.Item2 - r.Item1 + 1)
                               .Select(i => mTech.Ops[i])
                               .Where(a => a.CanProcess)
                               .Select(a => new Step3D(this, a))
                               .Cast<BendStep>().ToList();
            } else
                mSteps = mTech.Ops.Select(a => new Step3D(this, a))
                               .Cast<BendStep>().ToList();

            // Step numbers are renumbered from 0 in list order, so they match indexes into mSteps.
            var stepNo = 0;
            mSteps.OfType<Step3D>().ForEach(a => a._StepNo = stepNo++);
            mSteps.ForEach(a => a.LSTrayHeight = a.LSTrayHeight);
        }

        #region Direct

        /// <summary>
        /// Returns null when there is more than one setup, any bend is CurvedLocked, either adapter
        /// kind uses more than one distinct tool, or the punches or dies do not use exactly one
        /// distinct tool. The direct program shares this program's MtlSettings object, so the tool
        /// choices below are written into that shared object.
        /// </summary>
        public PgmDirect ToDirectPgm()
        {
            if (mTech.Setups.Length != 1)
                return null;
            if (mSteps.Any(a => a.BendType == EBendKind.CurvedLocked))
                return null;    // Direct doesn't support locking

            var dirPgm = new PgmDirect(new Part());
            if (mPart.MiscData.TryGetValue("RAProfile", out var profile))
                dirPgm.Part.MiscData.Add("RAProfile", profile);
			dirPgm.MtlSettings =MtlSettings;
			var mtl = dirPgm.MtlSettings;
            var adapters = Mounts.Where(a => a.Tool.Kind == BTool.EKind.PunchAdapter).ToArray();
            if (adapters.Select(a => a.Tool.Guid).Distinct().Count() > 1)
                return null;
            // With no adapter of this kind, the holder hint is set to None; otherwise the first
            // adapter and its flip are used, since all of them share one tool.
            if (adapters.Length == 0)
                mtl.PunchHolderHint = EToolHint.None;
            else {
                mtl.SetPunchHolderWithHint(adapters[0].Tool as BAdapter);
                mtl.FlipPunchHolder = adapters[0].IsFlipped;
            }

            adapters = Mounts.Where(a => a.Tool.Kind == BTool.EKind.DieAdapter).ToArray();
            if (adapters.Select(a => a.Tool.Guid).Distinct().Count() > 1)
                return null;
            if (adapters.Length == 0)
                mtl.DieHolderHint = EToolHint.None;
            else {
                mtl.SetDieHolderWithHint(adapters[0].Tool as BAdapter);
                mtl.FlipDieHolder = adapters[0].IsFlipped;
            }

            var mounts = Mounts.Where(a => a.Tool.Kind == BTool.EKind.Punch).ToArray();
            if (mounts.Select(a => a.Tool.Guid).Distinct().Count() != 1)
                return null;
            mtl.PunchHint = EToolHint.Use;
            mtl.Punch = mounts[0].Tool as BPunch;
            mtl.FlipPunch = mounts[0].IsFlipped;

            mounts = Mounts.Where(a => a.Tool.Kind == BTool.EKind.Die).ToArray();
            if (mounts.Select(a => a.Tool.Guid).Distinct().Count() != 1)
                return null;
            mtl.DieHint = EToolHint.Use;
            mtl.Die = mounts[0].Tool as BDie;
            mtl.FlipDie = mounts[0].IsFlipped;

            // Copies only writable BendProgram properties marked with CopyToDirectAttribute.
            foreach (var pi in typeof(BendProgram).GetProperties()) {
                if (pi.CanWrite && pi.GetCustomAttribute<CopyToDirectAttribute>() != null)
                    pi.SetValue(dirPgm, pi.GetValue(this));
            }

            var direct3dFields = AuType.Get(typeof(StepDirect)).AllFields;
            foreach (var step in mSteps)
            {
                var step3d = new StepDirect(dirPgm);
                foreach (var fi in direct3dFields)
                {
                    // Fields are matched by AltName between the step types. Hidden fields, Radius2
                    // and fields without an AltName are skipped, and of the conditional fields
                    // only Retraction1 and Retraction2 are copied.
                    if (fi.Tag == EFieldTag.Hidden || fi.AltName == "Radius2" || fi.AltName == null)
                        continue;
                    if (fi.Tag == EFieldTag.Conditional && fi.AltName != "Retraction1" && fi.AltName != "Retraction2")
                        continue;
                    var srcProp = typeof(Step3D).GetProperty(fi.AltName);
                    var val = srcProp.GetValue(step);

                    // Destination fields may no longer be writeable
                    var destProp = typeof(StepDirect).GetProperty(fi.AltName);
                    if (destProp.CanWrite)
                        destProp.SetValue(step3d, val);
                }
                // Angle fields are flange angles but knives run off of knife angle which is off by GetDeltaFromSurface
                step3d.FlangeHeight = step.FlangeHeight - step.GetDeltaFromSurface(0, step.NBGSurface1).Item2;
                step3d.NBGSurface1 = step.NBGSurface1;
                step3d.NBGSurface2 = step.NBGSurface2;
                dirPgm.Steps.Add(step3d);
            }
            return dirPgm;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Changes the shared tech's NC index as a side effect, so later reads of Tech see this
        /// setup.
        /// </summary>
        public BendSetup GetBendSetup(int setupNo)
		{
			var tech = Tech;
			tech.SetNCIndex(setupNo, false);
			return tech.Setup;
		}

        /// <summary>
        /// Returns defVal when MiscData is null or the key is absent. The cast unboxes, so a value
        /// stored under another type, such as an int read as double, throws InvalidCastException.
        /// </summary>
        T Get<T>(string key, T defVal)
        {
            var physical = mPart.MiscData;
            return physical != null && physical.TryGetValue(key, out var o) ? (T)o : defVal;
        }
        /// <summary>
        /// Overwrites any existing value for the key; only the tech's CodeDirty flag is set, never
        /// cleared.
        /// </summary>
        void Set<T>(string key, T value, bool setDirty = true) {
            mPart.MiscData[key] = value;
			if (setDirty)
                mTech.CodeDirty = true;
        }

        #endregion
        
        internal BendTech Tech => mTech;
    }
}
