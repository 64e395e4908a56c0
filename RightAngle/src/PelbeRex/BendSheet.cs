/*
 * Presents a bend program as an editable grid: each column is one bend step, each row one step
 * parameter, and rows are collected into groups. The instance members answer the grid's queries
 * (columns, headers, groups, rows, values, limits, read-only state) by passing the row's E value
 * and the column's step to the static helpers GetVal, SetVal, GetLimits and GetMeasure. Flags on
 * the press brake from RUtils.Brake decide which axis rows appear: one combined row or a row per
 * side, and whether the X rows appear at all. After a write, SetData refreshes cells in the same
 * column whose value, range or lock state depends on the edited one. The unit kind of each row
 * comes from attributes on the E members, read by reflection once per row and then cached.
 */
using Flux.API;


using System;
using System.Collections.Generic;
using System.Reflection;

namespace PelbeRex
{
	/////////////////////////////////////////////

	internal class BendSheet : RARotTableData
	{
		/// <summary>
		/// Same upper bound that GetLimits gives the Repeat row.
		/// </summary>
		internal const int RepeatMax = 99;

		/// <summary>
		/// Steps of this program are the columns; mPgm[col] is the step behind a column.
		/// </summary>
		private readonly BendProgram mPgm;
		/// <summary>
		/// Read once when the sheet is built, so the row layout follows the brake flags as they
		/// were then; the static helpers read RUtils.Brake again on each call.
		/// </summary>
		private readonly PressBrake mMC = RUtils.Brake;

		public BendSheet(BendProgram pgm) => mPgm = pgm;

		/// <summary>
		/// One column per step in the program.
		/// </summary>
		public override int Cols => mPgm.Count;

		public override double ColWidth => 130;                                                   

		/// <summary>
		/// Basic, BG, RamCycle, AngleCorr and GaugeCorr are always offered; Safety is added only
		/// when Parameters.IsLaserSafeDemo is false.
		/// </summary>
		public override IList<object> Groups
		{
			get
			{
				List<object> list = new List<object>
				{
					EGrp.Basic, EGrp.BG, EGrp.RamCycle
				};
				list.AddM(EGrp.AngleCorr, EGrp.GaugeCorr);
				if(!Parameters.IsLaserSafeDemo)
					list.Add(EGrp.Safety);

				return list;
			}
		}

		/// <summary>
		/// The header is the step's own SeqNo plus one, not the column index, so a step with SeqNo
		/// 0 is headed "1".
		/// </summary>
		public override string ColName(int n)                          
		{
			return (mPgm[n].SeqNo + 1).ToString();
		}

		/// <summary>
		/// row is one of the E values handed out by Rows; col picks the step.
		/// </summary>
		public override object GetData(object row, int col) => GetVal((E) row, mPgm[col]);

		public override IList<object> Rows(object group)
		{
			// BG and GaugeCorr are built with the same three flag checks, so each gauge row has a
			// matching correction row; e.g. XTogether true, ManualZ false, RTogether false gives
			// Y, X1, X2, Z1, Z2 and Retract in BG.
			EGrp grp = (EGrp)group;

			switch(grp)
			{
			case EGrp.BG:
				List<object> list = new List<object>();
				if(mMC.XTogether)
					list.Add(E.Y);
				else
					list.AddM(E.Y1, E.Y2);

				if(!mMC.ManualZ)
					list.AddM(E.X1, E.X2);

				if(mMC.RTogether)
					list.Add(E.Z);
				else
					list.AddM(E.Z1, E.Z2);

				list.Add(E.Retract);
				return new List<object>(list);

			case EGrp.RamCycle:
				list = new List<object>();
				list.AddM(E.ZSafety, E.VPinch);
				list.Add(E.PinchCorrect);
				list.AddM(E.PinchHold, E.VBend, E.PressHold, E.DecompressMode, E.ZDecompress, E.VDecompress, E.ZOpening);

				return new List<object>(list);

			case EGrp.Safety:
				return new List<object>
				{
					E.BendGuardMode, E.BoxHeight, E.FootSwitch, 
					E.StopAtMute
				};

			case EGrp.AngleCorr:
				return new List<object> { E.Ram1Corr, E.Ram2Corr, E.CrownAdjust, E.ForceAdjust };

			case EGrp.GaugeCorr:
				list = new List<object>();
				if(mMC.XTogether)
					list.Add(E.YCorr);
				else
					list.AddM(E.Y1Corr, E.Y2Corr);

				if(!mMC.ManualZ)
					list.AddM(E.X1Corr, E.X2Corr);

				if(mMC.RTogether)
					list.Add(E.ZCorr);
				else
					list.AddM(E.Z1Corr, E.Z2Corr);

				return new List<object>(list);

			// Handles Basic, and any group value not matched above.
			default:
				return new List<object>
				{
					E.Angle, E.Length, E.Position, E.StepCount, E.Radius, E.Repeat
				};
			}
		}

		/// <summary>
		/// Writes through SetVal, then refreshes dependent cells in the same column; it returns
		/// true in every case.
		/// </summary>
		public override bool SetData(object row, int col, object obj)
		{
			SetVal((E) row, mPgm[col], obj);

			switch((E) row)
			{
			// Radius is locked and shown as NaN while BumpSteps is 1 or less, so a new step count
			// can change both its value and its lock.
			case E.StepCount:
				Table.Refresh(E.Radius, col);
				break;

			// ZDecompress is locked while ZRelease is NaN, which is what Auto mode stores.
			case E.DecompressMode:
				Table.Refresh(E.ZDecompress, col);
				break;

			// BoxHeight is only editable in Tray mode.
			case E.BendGuardMode:
				Table.Refresh(E.BoxHeight, col);
				break;

			case E.StepChange:
				Table.Refresh(E.StepChangeDelay, col);
				break;

			// SetVal re-places the back gauge when length or position changes, which moves the X1
			// and X2 values.
			case E.Length:
			case E.Position:
				Table.Refresh(E.X1, col);
				Table.Refresh(E.X2, col);
				break;

			// With KeepFlangeHeight set, SetVal has just re-placed the gauge, so the Y row or the
			// Y1 and Y2 rows are redrawn and the user is told.
			case E.Angle:
				if(Parameters.KeepFlangeHeight)
				{
					if(mMC.XTogether)
						Table.Refresh(E.Y, col);
					else
					{
						Table.Refresh(E.Y1, col);
						Table.Refresh(E.Y2, col);
					}
					MsgDisplay.ShowErrorBriefly("$Position of axis {0} has been adjusted to maintain constant flange height.".X("X"));
				}
				break;
			}

			return true;
		}

		/// <summary>
		/// Rows that GetLimits has no case for get a NaN pair.
		/// </summary>
		public override (double, double) GetRange(object row, int col) => GetLimits((E) row, mPgm[col]);

		public override EMeasure GetSemantics(object row) => GetMeasure((E)row);

		public override bool IsReadOnly(object row, int col)
		{
			// Locking rules mirror GetVal and SetVal: Angle and StepCount lock when DirectY is
			// set, Radius when there is at most one bump step, ZDecompress in Auto mode, BoxHeight
			// unless the guard mode is Tray.
			BendStep s = mPgm[col];

			switch((E) row)
			{
			case E.Angle:
			case E.StepCount:
				return s.DirectY;
			case E.Radius: return s.BumpSteps <= 1;
			case E.ZDecompress: return s.ZRelease.IsNaN();
			case E.BoxHeight: return s.LSMode != ELSMode.Tray;
			}

			return false;
		}

		////////////////////////////////////////

		private static readonly Dictionary<E, EMeasure>  sRowSemantics = new Dictionary<E, EMeasure>();

		/// <summary>
		/// The attribute on a member sets the measure kind GetMeasure returns for that row; members
		/// without one get EMeasure.None. Several members, such as Ram, FlangeHeight and the swing
		/// and regrip rows, are in no group from Rows but are still handled by the static helpers.
		/// </summary>
		internal enum E 
		{                
			[Angle]            Angle,
			[Length]           Length, 
			[Length]           Radius,
			StepCount,
			[Percent]          VClosing,
			[Length]           ZSafety,
			[Percent]          VPinch,
			[Length]           PinchCorrect,
			[Time]             PinchHold,
			[Percent]          VBend,
			[Time]             PressHold,
			DecompressMode,
			[Length]           ZDecompress,
			[Percent]          VDecompress,
			[Length]           ZOpening,
			[Percent]          VOpening,
			[Length]           Retract, 

			[Length]           X1,
			[Length]           X2,
			[Length]           Y1,
			[Length]           Y2,
			[Length]           Z1,
			[Length]           Z2,
			[Length]           Y, 
			[Length]           Z,
			BendGuardMode,
			[Length]           BoxHeight,
			FootSwitch,
			StopAtMute,
			StepChange,
			[Time]             StepChangeDelay,

			[Length]           Ram1, 
			[Length]           Ram2,
			[Length]           Ram,
			[Length]           Position,
			Repeat,
			[Length]           FlangeHeight,

			[Length]           RamCorr,
			[Length]           Ram1Corr,
			[Length]           Ram2Corr,
			[Tonnage]          ForceAdjust, 
			[LengthMicron]     CrownAdjust,
			[Length]           X1Corr,
			[Length]           TotalX1Corr,
			[Length]           X2Corr,
			[Length]           TotalX2Corr,
			[Length]           YCorr,
			[Length]           Y1Corr,
			[Length]           TotalY1Corr,
			[Length]           Y2Corr,
			[Length]           TotalY2Corr,
			[Length]           ZCorr,
			[Length]           Z1Corr,
			[Length]           TotalZ1Corr,
			[Length]           Z2Corr,
			[Length]           TotalZ2Corr,
			    
			[Angle]            LeftSwing,
			[Angle]            RightSwing,
			LeftBAEnabled,
			RightBAEnabled,
			DirectY,
			DO1,
			ParallelRetract,
			[Length]           LeftRG,
			[Length]           RightRG,
			NBGSurface1,
			NBGSurface2,
			[Length]           LeftHemTable,
			[Length]           RightHemTable,

		            /// <summary>
		            /// No helper has a case for None; GetVal returns NaN for it.
		            /// </summary>
		            None
		}

		////////////////////////////////////////

		internal enum EOnOff
		{
			Off, 
			On
		}

		internal enum EYesNo
		{
			No,
			Yes
		}

		////////////////////////////////////////

		private enum ERelax
		{
			/// <summary>
			/// Auto is stored as a NaN ZRelease and Manual as a number; GetVal derives the mode
			/// from that.
			/// </summary>
			Auto, 
			Manual
		}

		////////////////////////////////////////

		private enum EDir 
		{
			X, 
			Y, 
			Z
		}

		////////////////////////////////////////

		private enum EGrp
		{
			Basic, 
			RamCycle, 
			BG, 
			Safety, 
			AngleCorr, 
			GaugeCorr
		}

		////////////////////////////////////////

		internal static object GetVal(E caption, BendStep step)
		{
			// Maps a row to the step field behind it and returns it boxed: numbers as double,
			// choices as enum values, and NaN for any row without a case.
			PressBrake mc = RUtils.Brake;

			switch(caption)
			{
				////////////////////////////////////////
				// Basic
			case E.Angle: return step.Angle;
			case E.Length: return step.BendLength;
			case E.DirectY: return step.DirectY;
			// Hidden radius shows as NaN under the same conditions that make IsReadOnly lock it
			// and SetVal ignore writes to it.
			case E.Radius: return (step.DirectY || step.BumpSteps <= 1) ? double.NaN : step.Radius;
			// Returned as double so the grid edits it as a number; SetVal reads it back through
			// dbl and truncates to int.
			case E.StepCount: return (double) step.BumpSteps;

			// X rows show step.Z1 and Z2 offset by mc.NCXCenter, and SetVal subtracts it again;
			// e.g. NCXCenter 1500 and Z1 -200 show 1300, and entering 1300 stores -200.
			case E.X1: return step.Z1 + mc.NCXCenter;
			case E.X2: return step.Z2 + mc.NCXCenter;
			case E.Y1: 
			// Y and Y1 both read X1; when one combined row is shown it displays the first side,
			// and SetVal writes both sides.
			case E.Y: return step.X1;
			case E.Y2: return step.X2;
			case E.Z1: 
			case E.Z: return step.R1;
			case E.Z2: return step.R2;

			// Only Retraction1's Y is shown; SetVal sets Retraction1 and Retraction2 to the same
			// vector.
			case E.Retract: return step.Retraction1.Y;
			case E.Ram1: 
			case E.Ram: return step.Y1Target;
			case E.Ram2: return step.Y2Target;
			case E.FlangeHeight: return step.FlangeHeight;
			case E.Position: return step.XPosition;
			case E.Repeat: return (double)step.Repeat;

  
				////////////////////////////////////////
				// RamCycle

			case E.VClosing: return step.ClosingSpeedPercent;
			case E.VPinch: return step.VPinchPercent;
			case E.VBend: return step.VBendPercent;
			case E.PinchCorrect: return step.PinchAdjust;
			case E.PinchHold: return step.PinchDelay;
			case E.PressHold: return step.DwellTime;
			// The mode is not stored on the step; it is inferred from whether ZRelease is NaN.
			case E.DecompressMode: return step.ZRelease.IsNaN() ? ERelax.Auto : ERelax.Manual;
			case E.ZDecompress: return step.ZRelease;
			case E.VDecompress: return step.VReleasePercent;
			case E.ZOpening: return step.ZTDC;
			case E.ZSafety: return step.ZCommutation;

			////////////////////////////////////////
			// Safety
			case E.StopAtMute: return step.LSStopAtMute ? EYesNo.Yes : EYesNo.No;
			case E.BendGuardMode: return step.LSMode;
			case E.FootSwitch: return step.LSStation;
			case E.BoxHeight: return step.LSTrayHeight;
			case E.StepChange: return step.StepChange2;
			case E.StepChangeDelay: return  step.BGStartDelay;

			////////////////////////////////////////
			// Angle Correct
			case E.RamCorr:
			case E.Ram1Corr: return step.Y1Adjust;
			case E.Ram2Corr: return step.Y2Adjust;
			case E.ForceAdjust: return step.ForceAdjust;
			case E.CrownAdjust: return step.CrownAdjust;

			////////////////////////////////////////
			// Table Move
			case E.X1Corr: return step.Z1Adjust;
			case E.X2Corr: return step.Z2Adjust;
			case E.YCorr:
			case E.Y1Corr: return step.X1Adjust; 
			case E.Y2Corr: return step.X2Adjust;
			case E.ZCorr: 
			case E.Z1Corr: return step.R1Adjust;
			case E.Z2Corr: return step.R2Adjust;

			////////////////////////////////////////
			// Additional

			case E.LeftSwing: return step.LeftBASwingAngle;
			case E.RightSwing: return step.RightBASwingAngle;
			case E.LeftBAEnabled: return step.LeftBAEnabled ? EOnOff.On : EOnOff.Off;
			case E.RightBAEnabled: return step.RightBAEnabled ? EOnOff.On : EOnOff.Off;
			case E.DO1: return step.DigitalOutput1 ? EOnOff.On : EOnOff.Off;
			case E.ParallelRetract: return step.BGParallelRetract ? EYesNo.Yes : EYesNo.No;
			case E.LeftRG: return step.LeftRegripPos; 
			case E.RightRG: return step.RightRegripPos;
			case E.NBGSurface1: return step.NBGSurface1;
			case E.NBGSurface2: return step.NBGSurface2;
			// Hem table rows read the positions of the named axes FL1 and FR1, whose ranges
			// GetLimits uses for these rows.
			case E.LeftHemTable: return step.GetPos("FL1");
			case E.RightHemTable: return step.GetPos("FR1");
			}

			return double.NaN;
		}

		/// <summary>
		/// True only for Radius and the three ram-target rows, the rows whose value or limits this
		/// code turns to NaN depending on BumpSteps or DirectY.
		/// </summary>
		internal static bool IsNanOK(E caption)
		{
			switch(caption)
			{
			case E.Radius:
			case E.Ram:
			case E.Ram1:
			case E.Ram2:
				return true;
			}

			return false;
		}

		/// <summary>
		/// Only the two NBGSurface rows have choices; every other row gets an empty array.
		/// </summary>
		internal static (string descr, object val)[] GetChoices(E caption, BendStep step)
		{
			(string, object)[] GetSurfaces(int nBG)
			{
				// Builds one choice per back-gauge surface of side nBG whose computed gauge
				// position falls between that side's limits; the choice value is the surface
				// index, and SetVal reads it back as an int.
				List<(string, object)> list = new List<(string, object)>();

				BGSurfDef[] curvs = step.Pgm.GetBGSurfaces(nBG);
				// Counters start at 1 per surface type and are bumped before the range test, so
				// labels keep their numbering even when some surfaces are left out; surfaces
				// Concave, Convex, Concave are numbered 1, 1 and 2.
				Dictionary<EBGSurface, int> surfCount = 
					new Dictionary<EBGSurface, int>(2)
			        { { EBGSurface.Concave, 1 }, { EBGSurface.Convex, 1} };
				// Defaults are for side 0 (NBGSurface1 and the Y1 limits); side 1 switches to
				// NBGSurface2 and the Y2 limits.
				int n = step.NBGSurface1;
				var limit = GetLimits(E.Y1, step);
				double min = limit.Item1;
				double max = limit.Item2;

				if(nBG == 1)
				{
					n = step.NBGSurface2;
					limit = GetLimits(E.Y2, step);
					min = limit.Item1;
					max = limit.Item2;
				}

				for(int i = 0; i < curvs.Length; i++)
				{
					EBGSurface surface = curvs[i].ToSurface();
					int n2 = surfCount[surface]++;
					// The position is computed with the side's current surface selection n; only
					// Item2 of the result is tested against the limits.
					double x1 = step.CalculateBGPos(nBG, i, n).Item2;

					if(x1.Between(min, max))
						list.Add(($"{surface.X()} {n2}", i));
				}

				return list.ToArray();
			}

			switch(caption)
			{
			case E.NBGSurface1: return GetSurfaces(0);
			case E.NBGSurface2: return GetSurfaces(1);
			}

			return Array.Empty<(string, object)>();
		}

		internal static (double min, double max) GetLimits(E caption, BendStep step)
		{
			////////////////////////////////////////
			// Range checking

			PressBrake mc = RUtils.Brake;
			// NaN on both ends is returned for any row without a case below.
			double min = double.NaN;
			double max = double.NaN;


			switch(caption)
			{
			////////////////////////////////////////
			// Basic

			case E.Angle:
				min = 0;
				max = 180;
				break;

			case E.Length:
				// Length limits come from mc.ExtrutionLimit.
				var limit = mc.ExtrutionLimit;
				min = limit.Item1;
				max = limit.Item2;
				break;

			case E.Radius:
				min = 0.1;
				max = 5000;
				break;

			case E.Retract:
				min = 0;
				max = 1000;
				break;

			// X1 must stay at least mc.MinZSpacing below X2; e.g. NCXCenter 1500, step.Z2 300 and
			// MinZSpacing 100 give a maximum of 1700. X2 mirrors this from below.
			case E.X1:
				min = mc.Z1.MinPos;
				max = step.Z2 + mc.NCXCenter - mc.MinZSpacing;
				break;

			case E.X2:
				min = step.Z1 + mc.NCXCenter + mc.MinZSpacing;
				max = mc.Z2.MaxPos;
				break;

			case E.Y1: 
			case E.Y:
				min = mc.X1.MinPos;
				max = mc.X1.MaxPos;
				break;

			// With XTogether only the combined Y row is shown, so Y2 has no limits.
			case E.Y2:
				if(mc.XTogether)
					min = max = double.NaN;
				else
				{
					min = mc.X2.MinPos;
					max = mc.X2.MaxPos;
				}
				break;

			case E.Z1:
			case E.Z:
				min = mc.R1.MinPos;
				max = mc.R1.MaxPos;
				break;

			case E.Z2:
				if(mc.RTogether)
					min = max = double.NaN;
				else
				{
					min = mc.R2.MinPos;
					max = mc.R2.MaxPos;
				}
				break;

			// Ram targets have no limits unless DirectY is set; then each side must stay within
			// Parameters.MaxY1Y2Diff of the other side's target, e.g. Ram2 100 and a difference of
			// 2 give 98 to 102. If the other target is NaN, the axis range is used.
			case E.Ram1:
			case E.Ram:
				if(!step.DirectY)
					min = max = double.NaN;

				else
				{
					object val = GetVal(E.Ram2, step);

					if(val is double prev && !prev.IsNaN())
					{
						min = prev - Parameters.MaxY1Y2Diff;
						max = prev + Parameters.MaxY1Y2Diff;
					}

					else
					{
						min = mc.Y1.MinPos;
						max = mc.Y1.MaxPos;
					}																															   
				}
				break;

			case E.Ram2:
				if(!step.DirectY)
					min = max = double.NaN;

				else
				{
					object val = GetVal(E.Ram1, step);

					if(val is double prev && !prev.IsNaN())
					{
						min = prev - Parameters.MaxY1Y2Diff;
						max = prev + Parameters.MaxY1Y2Diff;
					}

					else
					{
						min = mc.Y2.MinPos;
						max = mc.Y2.MaxPos;
					}
				}
				break;

			case E.StepCount:
				min = 1;
				max = 999;
				break;

			// Shifts the Y1 limits by the current gap between flange height and X1; e.g. Y1 range
			// 0 to 500, FlangeHeight 120 and X1 100 give 20 to 520.
			case E.FlangeHeight:
				(double min2, double max2) = GetLimits(E.Y1, step);
				double offset = step.FlangeHeight - step.X1;

				min = min2 + offset;
				max = max2 + offset;
				break;

			// Keeps the whole bend on the table around its centre; length 1000 and TableWidth 3000
			// give 500 to 2500.
			case E.Position:
				double len = (double) GetVal(E.Length, step);

				min = len / 2;
				max = mc.TableWidth - len / 2;
				break;

			case E.Repeat:
				// A single-step program must repeat at least once; with more steps 0 is allowed.
				min = step.Pgm.Count == 1 ? 1 : 0;
			max = 99;
				break;

			////////////////////////////////////////
			// Table Move

			case E.X1Corr:
			case E.TotalX1Corr: 
				double corr = (caption == E.X1Corr) ? step.Pgm.Z1Adjust.ToValidNumber() : 0;

				min = mc.Z1.MinPos - step.Z1 - mc.NCXCenter - corr;
				// The X1 correction is also capped so X1 stays MinZSpacing below X2, including
				// X2's own step adjust.
				max = step.Z2 + step.Z2Adjust.ToValidNumber() - mc.MinZSpacing - step.Z1 - corr;
				break;

			case E.X2Corr: 
			case E.TotalX2Corr:
				corr = (caption == E.X2Corr) ? step.Pgm.Z2Adjust.ToValidNumber() : 0;

				min = step.Z1 + step.Z1Adjust.ToValidNumber() + mc.MinZSpacing - step.Z2 - corr;
				max = mc.Z2.MaxPos - step.Z2 - mc.NCXCenter - corr;
				break;

			case E.YCorr:
			case E.Y1Corr:
			case E.TotalY1Corr: 
				corr = (caption == E.YCorr || caption == E.Y1Corr) ? step.Pgm.X1Adjust.ToValidNumber() : 0;

				min = mc.X1.MinPos - step.X1 - corr;
				max = mc.X1.MaxPos - step.X1 - corr;
				break;

			case E.Y2Corr: 
			case E.TotalY2Corr:
				corr = (caption == E.Y2Corr) ? step.Pgm.X2Adjust.ToValidNumber() : 0;

				min = mc.X2.MinPos - step.X2 - corr;
				max = mc.X2.MaxPos - step.X2 - corr;
				break;

			case E.ZCorr:
			case E.Z1Corr:
			case E.TotalZ1Corr:
				corr = (caption == E.Z1Corr || caption == E.ZCorr) ? step.Pgm.R1Adjust.ToValidNumber() : 0;

				min = mc.R1.MinPos - step.R1 - corr;
				max = mc.R1.MaxPos - step.R1 - corr;
				break;

			case E.Z2Corr: 
			case E.TotalZ2Corr:
				corr = (caption == E.Z2Corr) ? step.Pgm.R2Adjust.ToValidNumber() : 0;

				min = mc.R2.MinPos - step.R2 - corr;
				max = mc.R2.MaxPos - step.R2 - corr;
				break;

			case E.RamCorr:
			case E.Ram1Corr:
			case E.Ram2Corr:
			case E.ForceAdjust:
			case E.CrownAdjust:

			// Angle and force corrections share one wide fixed band.
			min = -9999;
				max = 9999;
				break;

			////////////////////////////////////////
			// Safety

			case E.BoxHeight:
				// BoxHeight uses the same wide band.
				min = -9999;
				max = 9999;
				break;

			////////////////////////////////////////
			// Additional Axes
			
			case E.LeftRG:
			// Regrip and hem table rows of one side share that side's axis range.
			case E.LeftHemTable:
				min = mc.FL1.MinPos;
				max = mc.FL1.MaxPos;
				break;

			case E.RightRG:
			case E.RightHemTable:
				min = mc.FR1.MinPos;
				max = mc.FR1.MaxPos;
				break;
			}

			return (min, max);
		}

		internal static void SetVal(E caption, BendStep step, object obj)
		{
			PressBrake mc = RUtils.Brake;
			// dbl and n stay 0 unless obj is a double or int; choice rows cast obj directly to
			// their enum type instead.
			double dbl = 0;
	
			if(obj is double d)
				dbl = d;

			int n = 0;

			if(obj is int i)
				n = i;

			switch(caption)
			{
			case E.Angle:
				step.Angle = dbl;
				// A new angle also sets both swing angles to half the exterior angle; with
				// KeepFlangeHeight set the gauge is re-placed, and SetData then refreshes the Y
				// rows.
				step.LeftBASwingAngle = step.RightBASwingAngle = step.ExteriorAngle / 2;

				if(Parameters.KeepFlangeHeight)
					step.AutoPlaceBGInXR(step.NBGSurface1, step.NBGSurface2);
				break;

			case E.DirectY:
				step.DirectY = (bool) obj;
				break;

			case E.Length:
				// The gauge is re-placed only when the length really changes by EQ, so writing the
				// same value again leaves it where it is.
				double curr = step.BendLength;

				step.BendLength = dbl;
				if(!curr.EQ(dbl))
					step.AutoPlaceBG();
				break;

			case E.StepCount:
				// Truncates the double from the grid.
				step.BumpSteps = (int) dbl;
				break;

			case E.Radius:
				// Writes are dropped while the row is locked, matching IsReadOnly.
				if(!step.DirectY && step.BumpSteps > 1)
					step.Radius = dbl;
				break;

			case E.X1:
				// Inverse of the NCXCenter offset added in GetVal.
				step.Z1 = dbl - mc.NCXCenter;
				break;

			case E.X2:
				step.Z2 = dbl - mc.NCXCenter;
				break;

			case E.Y1:
				step.X1 = dbl;
				break;

			case E.Y2:
				step.X2 = dbl;
				break;

			case E.Y:
				// The combined row writes both sides.
				step.X1 = step.X2 = dbl;
				break;

			case E.Z1:
				step.R1 = dbl;
				break;

			case E.Z2:
				step.R2 = dbl;
				break;

			case E.Z:
				step.R1 = step.R2 = dbl;
				break;

			case E.Retract:
				// Both retraction vectors get the same Y component, which is the only part GetVal
				// shows.
				step.Retraction1 = step.Retraction2 = Geo.V3(0, dbl, 0);
				break;

			case E.Ram1:
			case E.Ram:
				step.Y1Target = dbl;
				break;

			case E.Ram2:
				step.Y2Target = dbl;
				break;

			case E.FlangeHeight:
				step.FlangeHeight = dbl;
					// Unlike an angle change, a flange height change always re-places the gauge.
					step.AutoPlaceBGInXR(step.NBGSurface1, step.NBGSurface2);
				break;

			case E.Position:
				curr = step.XPosition;
				step.XPosition = dbl;
				if(!curr.EQ(dbl))
					step.AutoPlaceBG();
				break;

			case E.Repeat:
				step.Repeat = (int) dbl;
				break;

			case E.VClosing:
				step.ClosingSpeedPercent = dbl;
				break;

			case E.VPinch:
				step.VPinchPercent = dbl;
					break;

			case E.PinchCorrect:
				step.PinchAdjust = dbl;
				break;

			case E.VBend:
				step.VBendPercent = dbl;
				break;

			case E.ZSafety:
				step.ZCommutation = dbl;
				break;

			case E.PinchHold:
				step.PinchDelay = dbl;
				break;

			case E.PressHold:
				step.DwellTime = dbl;
				break;

			case E.ZDecompress:
				step.ZRelease = dbl;
				break;

			case E.VDecompress:
				step.VReleasePercent = dbl;
				break;

			case E.ZOpening:
				step.ZTDC = dbl;
				break;

			case E.BoxHeight:
				step.LSTrayHeight = dbl;
				break;

			case E.StepChangeDelay:
				step.BGStartDelay = dbl;
				break;

			case E.DecompressMode:
				// obj here is an ERelax, not a double, so dbl is still 0 and Manual sets ZRelease
				// to 0; SetData then refreshes ZDecompress, which is now unlocked.
				switch((ERelax) obj)
				{
				case ERelax.Auto:
					step.ZRelease = double.NaN;
					break;

				case ERelax.Manual:
					step.ZRelease = dbl;
					break;
				}
				break;

			case E.FootSwitch:
				step.LSStation = (ELSStation) obj;
				break;

			case E.StopAtMute:
				step.LSStopAtMute = (EYesNo) obj == EYesNo.Yes;
				break;

			case E.BendGuardMode:
				step.LSMode = (ELSMode) obj;
				break;

			case E.StepChange:
				step.StepChange2 = (Flux.API.EBGTransition) obj;
				break;

			case E.RamCorr:
			case E.Ram1Corr:
				step.Y1Adjust = dbl;
				break;

			case E.Ram2Corr:
				step.Y2Adjust = dbl;
				break;

			case E.ForceAdjust:
				step.ForceAdjust = dbl;
				break;

			case E.CrownAdjust:
				step.CrownAdjust = dbl;
				break;

			case E.X1Corr:
				step.Z1Adjust = dbl;
				break;

			case E.X2Corr:
				step.Z2Adjust = dbl;
				break;

			case E.YCorr:
			case E.Y1Corr:
				step.X1Adjust = dbl;
				break;

			case E.Y2Corr:
				step.X2Adjust = dbl;
				break;

			case E.ZCorr:
			case E.Z1Corr: 
				step.R1Adjust = dbl;
				break;

			case E.Z2Corr:
				step.R2Adjust = dbl;
				break;

			case E.LeftSwing: 
				step.LeftBASwingAngle = dbl;
				break;

			case E.RightSwing: 
				step.RightBASwingAngle = dbl;
				break;

			case E.LeftBAEnabled:
				step.LeftBAEnabled = (EOnOff) obj == EOnOff.On;
				break;

			case E.RightBAEnabled:
				step.RightBAEnabled = (EOnOff) obj == EOnOff.On;
				break;

			case E.DO1:
				step.DigitalOutput1 = (EOnOff) obj == EOnOff.On;
				break;

			case E.ParallelRetract:
				step.BGParallelRetract = (EYesNo) obj == EYesNo.Yes;
				break;

			case E.LeftRG:
				step.LeftRegripPos = dbl;
				break;

			case E.RightRG:
				step.RightRegripPos = dbl;
				break;

			case E.LeftHemTable:
				step.SetPos("FL1", dbl);
				break;

			case E.RightHemTable:
				step.SetPos("FR1", dbl);
				break;

			// The old index is captured before the overwrite and passed with the other side's
			// current index to AutoPlaceBGInXR; n comes from the int index chosen through
			// GetChoices.
			case E.NBGSurface1:
				int h = step.NBGSurface1;
				step.NBGSurface1 = n;
				step.AutoPlaceBGInXR(h, step.NBGSurface2);
				break;

			case E.NBGSurface2:
				h = step.NBGSurface2;
				step.NBGSurface2 = n;
				step.AutoPlaceBGInXR(step.NBGSurface1, h);						
				break;
			}
		}

		internal static EMeasure GetMeasure(E caption)
		{
			// Reads the MeasureAttribute of the enum member by reflection on the first request for
			// a row and caches the result; a member without the attribute maps to EMeasure.None.
			if(!sRowSemantics.TryGetValue(caption, out EMeasure sem))
			{
				var info = typeof(E).GetMember(caption.ToString());
				MeasureAttribute attr = info[0].GetCustomAttribute<MeasureAttribute>();

				sem = (attr == null) ? EMeasure.None : attr.Value;
				sRowSemantics[caption] = sem;
			}

			return sem;
		}
	}
}
