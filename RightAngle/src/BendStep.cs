/*
 * Models one step of a bend program as an abstract base. Subclasses supply the machine data
 * through abstract members: angle, axis targets, backgauge, speeds, safety settings and tool
 * mounts. This class derives bend-kind flags, flange height, bend deduction, mute-relative
 * heights, tool lists and checks for changed values from that data. Each step keeps a reference to
 * its owning BendProgram and reads the step index, material deduction, thickness, backgauge
 * surfaces and program-level corrections from it. Cloning restores that reference on the copy and
 * then runs RAPostLoad to map legacy step-change settings.
 */
using Flux;
using Flux.API;
using System;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace RightAngle
{
	public abstract class BendStep
	{
		/// <summary>
		/// Owning program, set by the constructor and by Clone. StepNo, BendDeduction, the
		/// mute-relative heights, GetDeltaFromSurface and HasCorrections all dereference it, and
		/// only RAPostLoad checks it for null.
		/// </summary>
		protected BendProgram mPgm;
		/// <summary>
		/// Minimal value of speed setter in % of max speeds
		/// </summary>
		public const double MinSpeedPercent = 0.05;

		protected const double DefInterTDC = 10;

		protected BendStep(BendProgram pgm)
		{
			mPgm = pgm;
		}

		public abstract double Angle { get; set; }
		public abstract EBendKind BendType { get; }

		public abstract double BendLength { get; set; }
		public abstract int BumpSteps { get; set; }
		public abstract EHandlingFlip PartFlip { get; }
		public abstract double BendingForce { get; }
		public abstract double Radius { get; set; }
		public abstract double Radius2 { get; set; }
		public abstract int SeqNo { get; }
		public abstract double FlatWidth { get; }
		public abstract double ActualRadius { get; set; }

		public abstract double Y1Target { get; set; }
		public abstract double Y2Target { get; set; }

		public abstract bool DirectY { get; set; }
		[Obsolete("Flange height is entered as value rather than X + Deduction / 2")]
		public abstract bool DirectX { get; set; }
		public abstract double PunchHeight { get; }
		public abstract double DieHeight { get; }
		public abstract double MaxDieHeight { get; }
		public abstract int Repeat { get; set; }
		public abstract EBStatus State { get; }

		public abstract double Z1 { get; set; }
		public abstract double Z2 { get; set; }

		public abstract double X1 { get; set; }
		public abstract double X2 { get; set; }
		public abstract double R1 { get; set; }
		public abstract double R2 { get; set; }

		public abstract Vector3 Retraction1 { get; set; }
		public abstract Vector3 Retraction2 { get; set; }

		public abstract double XPosition { get; set; }

		public abstract bool BGParallelRetract { get; set; }
		public abstract bool BGCollidePathOK { get; set; }
		public abstract bool AutoPlaceBG();

		public abstract bool IsFlipped { get; set; }
		public abstract int NBGSurface1 { get; set; }
		public abstract int NBGSurface2 { get; set; }
		public abstract void AutoPlaceBGInXR(int prevSurf1, int prevSurf2);
		public abstract (double Z, double X, double R) CalculateBGPos(int nBG, int targetSurf, int currentSurf);

		public abstract double ForceAdjust { get; set; }
		public abstract double CrownAdjust { get; set; }
		public abstract double Y1Adjust { get; set; }
		public abstract double Y2Adjust { get; set; }

		public abstract double Z1Adjust { get; set; }
		public abstract double Z2Adjust { get; set; }

		public abstract double X1Adjust { get; set; }
		public abstract double X2Adjust { get; set; }
		public abstract double R1Adjust { get; set; }
		public abstract double R2Adjust { get; set; }

		public abstract bool DepthCollisionOK { get; set; }

		public abstract double Z1ParkPos { get; set; }
		public abstract double Z2ParkPos { get; set; }
		public abstract double X1ParkPos { get; set; }
		public abstract double X2ParkPos { get; set; }
		public abstract double R1ParkPos { get; set; }
		public abstract double R2ParkPos { get; set; }

		public abstract double ClosingSpeedPercent { get; set; }
		public abstract double VPinchPercent { get; set; }
		public abstract double VBendPercent { get; set; }
		public abstract double VReleasePercent { get; set; }

		public abstract double ZCommutation { get; set; }
		public abstract double PinchAdjust { get; set; }
		public abstract double PinchDelay { get; set; }
		public abstract double BendingPoint { get; }
		public abstract double DwellTime { get; set; }

		[Obsolete("Deprecated, use ZRelease instead")]
		public abstract double ZReleasePercent { get; set; }
		public abstract double ZRelease { get; set; }
		public abstract double ZTDC { get; set; }
		public abstract double ZInterTDC { get; set; }

		public abstract double Springback { get; }

		[Obsolete("Deprecated. Use BendStep.StepChange instead.")]
		public abstract EBGTransition BGTransition { get; set; }
		[Obsolete("Deprecated. Use BendStep.StepChange2 instead.")]
		public abstract EStepChange StepChange { get; set; }
		public abstract Flux.API.EBGTransition StepChange2 { get; set; }
		public abstract double BGStartDelay { get; set; }

		public abstract ELSMode LSMode { get; set; }
		public abstract ELSStation LSStation { get; set; }
		public abstract bool LSStopAtMute { get; set; }
		public abstract double LSTrayHeight { get; set; }

		public abstract BendMount[] Mounts { get; internal set; }

		public abstract bool IsFastHemActive { get; set; }
		public abstract double FastHemDist { get; set; }
		public abstract double FastHemSpeedPercent { get; set; }

		public abstract double LeftBASwingAngle { get; set; }
		public abstract double RightBASwingAngle { get; set; }
		public abstract bool LeftBAEnabled { get; set; }
		public abstract bool RightBAEnabled { get; set; }
		public abstract double LeftSwingAdjust { get; set; }
		public abstract double RightSwingAdjust { get; set; }

		/// <summary>
		/// True only for the standard air bend and the four flanging kinds. Every other kind, hems
		/// included, counts as a force bend in IsForceBend.
		/// </summary>
		public bool IsAngleBend
		{
			get
			{
				switch (BendType)
				{
					case EBendKind.StdAirBend:
					case EBendKind.FlangingManual:
					case EBendKind.FlangingSpecial1:
					case EBendKind.FlangingRollerSyncro:
					case EBendKind.FlangingRollerDeform:
						return true;
					default:
						return false;
				}
			}
		}
		public bool IsFlatBend
		{
			get
			{
				// A step whose angle equals 180 degrees counts as flat.
				return Angle.EQ(180);
			}
		}
		public bool IsHem
		{
			get
			{
				return BendType == EBendKind.FlatHemDown || BendType == EBendKind.FlatHemUp;
			}
		}
		public bool IsFastHem
		{
			get
			{
				// A fast hem needs all three: a hem bend kind, the per-step flag, and the machine
				// parameter that makes the feature available.
				return IsHem && IsFastHemActive && Parameters.IsFastHemAvailable;
			}
		}
		public bool IsForceBend
		{
			get
			{
				// For example, an air bend at 180 is flat and so a force bend, while a flanging
				// step at 90 is neither flat nor non-angle and returns false.
				return IsFlatBend || !IsAngleBend;
			}
		}

		/// <summary>
		/// The hemming type comes only from the special flavor of the first die. A step with no die
		/// reports no hemming.
		/// </summary>
		public EHemType HemmingType
		{
			get
			{
				if (Die?.SplFlavor == BTool.ESplFlavor.HemFixedElement)
				{
					return EHemType.PunchHemming;
				}
				if (Die?.SplFlavor == BTool.ESplFlavor.HemSpringElement)
				{
					return EHemType.DieSpringLoaded;
				}
				return EHemType.NoHemming;
			}
		}
		public virtual int StepNo
		{
			get
			{
				// Recomputed on every read by searching the program's step list, so the number
				// follows any reordering of the steps.
				return mPgm.Steps.IndexOf(this);
			}
		}
		public virtual double FlangeHeight
		{
			get
			{
				// The getter reads only X1, while the setter writes the same value to both X1 and
				// X2. A NaN value is ignored. For example, with a deduction of 2, setting 50 gives
				// X1 = X2 = 49.
				return X1 + BendDeduction / 2;
			}
			set
			{
				if (!value.IsNaN())
					X1 = X2 = value - BendDeduction / 2;
			}
		}
		public double BendDeduction
		{
			get
			{
				// Uses 90 degrees (pi/2) when DirectY is set or the angle is zero, and otherwise
				// converts the step angle from degrees to radians. For example, 120 degrees gives
				// about 2.094 rad.
				return mPgm.MtlSettings.GetDeduction(DirectY || Angle.IsZero() ? Math.PI / 2 : Angle.D2R());
			}
		}
		public BendProgram Pgm
		{
			get
			{
				return mPgm;
			}
		}
		public bool HasCorrections
		{
			get
			{
				// Checks run in order and return true at the first hit. If nothing at step level
				// differs, the program-level HasCorrections decides.
				if (BendProgram.AnyNumbers(Z1Adjust, Z2Adjust, X1Adjust, X2Adjust, R1Adjust, R2Adjust))
					return true;
				// A retraction Y counts only when it is both nonzero and not NaN.
				if (!Retraction1.Y.IsZero() && !Retraction1.Y.IsNaN() || !Retraction2.Y.IsZero() && !Retraction2.Y.IsNaN())
					return true;
				if (BendProgram.AnyNumbers(Y1Adjust, Y2Adjust, ForceAdjust, CrownAdjust))
					return true;
				// The safety settings count as a correction whenever they differ from the machine
				// safety mode, station 1, or no stop at mute.
				if (LSMode != Parameters.SafetyMode || LSStation != ELSStation.Station1 || LSStopAtMute)
					return true;
				if (Parameters.SheetSupport)
				{
					// Swing adjustments are looked at only on machines with sheet support, and
					// only for a side that is enabled.
					if ((LeftBAEnabled && LeftSwingAdjust.IsValidNumber()) || (RightBAEnabled && RightSwingAdjust.IsValidNumber()))
						return true;
				}
				if (BGParallelRetract)
					return true;
				if (Parameters.RGStations || Parameters.HemSupportTable)
				{
					// FL1 and FR1 corrections matter only when the machine has regrip stations or
					// a hem support table.
					if (BendProgram.AnyNumbers(FL1Adjust, FR1Adjust)) return true;
				}
				return mPgm.HasCorrections;
			}
		}
		public bool HasCycleAdjustments
		{
			get
			{
				// Each cycle value is compared against its machine parameter default. For the
				// pinch delay the neutral value is zero, and for ZRelease it is NaN.
				if (!PinchAdjust.EQ(Parameters.PinchAdjust))
					return true;
				if (!PinchDelay.IsZero())
					return true;
				if (!VBendPercent.EQ(Parameters.BDCSpeedPercent) || !VReleasePercent.EQ(Parameters.ReleaseSpeedPercent))
					return true;
				if (!ClosingSpeedPercent.EQ(Parameters.SlowDownSpeedPercent))
					return true;
				if (!ZTDC.EQ(Parameters.TDCFromPinchPoint) || !ZCommutation.EQ(Parameters.SlowDownFromPinchPoint))
					return true;
				if (!DwellTime.EQ(Parameters.DwellTime))
					return true;
				if (!ZRelease.IsNaN())
					return true;
				if (IsFastHem)
					return true;
				// A step change other than TDC, or any nonzero start delay, also counts as an
				// adjustment.
				return StepChange2 != Flux.API.EBGTransition.TDC || !BGStartDelay.EQ(0.0);
			}
		}
		public double ExteriorAngle
		{
			get
			{
				// For example, 90 gives 90, 135 gives 45, and a flat 180 gives 0.
				return 180.0 - Angle;
			}
		}


		public (double x, double y, double z) GetDeltaFromSurface(int nBG, int surfaceNo)
		{
			double x = 0, y = 0, z = 0;
			// A surface number of -1 means no surface, so the offset is zero.
			if (surfaceNo == -1) return (x, y, z);

			var surface = mPgm.GetBGSurfaces(nBG)[surfaceNo];
			// Only flat surfaces contribute an offset, which is the negated Y and Z of their
			// centre. X always stays zero.
			if (surface is FlatBGSurfDef FBG)
			{
				y = -FBG.Cen.Y;
				z = -FBG.Cen.Z;
			}
			return (x, y, z);
		}

		public double TDCFromMute
		{
			get
			{
				// The mute point lies ZCommutation plus sheet thickness along the same axis as
				// ZTDC. For example, ZTDC 30, ZCommutation 5 and thickness 2 give 23. The setter
				// applies the inverse using the current ZCommutation, so when both change, set
				// ZCommutation first.
				return ZTDC - (ZCommutation + Pgm.Thickness);
			}
			set
			{
				ZTDC = value + (ZCommutation + Pgm.Thickness);
			}
		}

		public double InterTDCFromMute
		{
			get
			{
				// Same conversion as TDCFromMute, applied to the intermediate TDC.
				return ZInterTDC - (ZCommutation + Pgm.Thickness);
			}
			set
			{
				ZInterTDC = value + (ZCommutation + Pgm.Thickness);
			}
		}

		/// <summary>
		/// Gets the first punch tool of the step.
		/// </summary>
		public BPunch Punch
		{
			get
			{
				// Returns null when the step has no punch mounted.
				return Punches.FirstOrDefault();
			}
		}

		/// <summary>
		/// Gets the first die tool of the step.
		/// </summary>
		public BDie Die
		{
			get
			{
				// Returns null when the step has no die mounted. HemmingType depends on this.
				return Dies.FirstOrDefault();
			}
		}

		/// <summary>
		/// All the punche tools of the step.
		/// </summary>
		public BPunch[] Punches
		{
			get
			{
				// A new array is built from Mounts in mount order on every read, so Punch and Die
				// also rescan the mounts each time.
				return Mounts.Select(a => a.Tool).OfType<BPunch>().ToArray();
			}
		}

		/// <summary>
		/// All the die tools of the step.
		/// </summary>
		public BDie[] Dies
		{
			get
			{
				return Mounts.Select(a => a.Tool).OfType<BDie>().ToArray();
			}
		}

		/// <summary>
		/// All the tool holders (dies only) of the step.
		/// </summary>
		public BAdapter[] DieHolders
		{
			get
			{
				// Holders are split by their IsUpper flag: lower holders carry dies, upper holders
				// carry punches.
				return Mounts.Select(a => a.Tool).OfType<BAdapter>().Where(a => !a.IsUpper).ToArray();
			}
		}

		/// <summary>
		/// All the tool holders (punches only) of the step.
		/// </summary>
		public BAdapter[] PunchHolders
		{
			get
			{
				return Mounts.Select(a => a.Tool).OfType<BAdapter>().Where(a => a.IsUpper).ToArray();
			}
		}

		public double LeftRegripPos
		{
			// The regrip positions are stored through the generic axis accessors under the axis
			// names FL1 and FR1.
			get { return GetPos("FL1"); }
			set { SetPos("FL1", value); }
		}
		public double RightRegripPos
		{
			get { return GetPos("FR1"); }
			set { SetPos("FR1", value); }
		}
		public double FL1Adjust
		{
			get { return GetPosCorrection("FL1"); }
			set { SetPosCorrection("FL1", value); }
		}
		public double FR1Adjust
		{
			get { return GetPosCorrection("FR1"); }
			set { SetPosCorrection("FR1", value); }
		}

		public abstract double GetPos(string axisName);
		public abstract void SetPos(string axisName, double pos);
		public abstract double GetPosCorrection(string axisName);
		public abstract void SetPosCorrection(string axisName, double adjust);
		public double GetAim(string axisName)
		{
			// The aim is the commanded position plus the axis correction. For example, position
			// 100 with correction 0.5 gives 100.5.
			return GetPos(axisName) + GetPosCorrection(axisName).ToValidNumber();
		}

		public abstract bool DigitalOutput1 { get; set; }
		public abstract int ProfUID { get; set; }
		public abstract bool IsMountain { get; set; }
		public abstract bool IsPreBend { get; set; }
		public abstract string FlatBound { get; set; }
		public abstract bool IsPreBendingEnabled { get; set; }

		public abstract string GetDisplayString();

		public abstract Figure GetImage(int cx, int cy, double lie, Color32 bgrd, int xRot, int zRot, BendTech.EView mask);

		public virtual void RAPostLoad()
		{
			if (mPgm == null)
				return;
			// Only programs with a build number below 100 are converted. Their legacy BGTransition
			// value is mapped onto StepChange. TDC becomes Auto without a start delay and Delayed
			// with one, TDCStop becomes Auto, and DownButton stays DownButton. Any other value
			// leaves StepChange unchanged.
			if (mPgm.BuildNo < 100)
			{
				switch (BGTransition)
				{
					case EBGTransition.TDC:
						StepChange = DoubleExtensions.IsZero(BGStartDelay) ? EStepChange.Auto : EStepChange.Delayed;
						break;
					case EBGTransition.TDCStop:
						StepChange = EStepChange.Auto;
						break;
					case EBGTransition.DownButton:
						StepChange = EStepChange.DownButton;
						break;
				}
			}
		}

		public BendStep Clone()
		{
			var  clone = BA.Clone(this);
			// The program reference is assigned before RAPostLoad runs, because RAPostLoad does
			// nothing when the program is null and reads BuildNo from it.
			clone.mPgm = this.mPgm;
			clone.RAPostLoad();
			return clone;
		}
	}
}
