/*
 * Builds the PLC cycle records for one bend step of a press brake program: backgauge moves, park
 * moves, backgauge retraction, a backgauge delay and radius gauge station moves. It also checks
 * tool and tonnage settings for that step. Every cycle goes through ConstructCycleData, which
 * attaches the step's crown aim, safety mode and optional digital output. A subclass implements
 * CreateCycleData and assembles these pieces; the factory always returns ValdanoCDC. The
 * constructor captures the step, its program, the shared PressBrake instance and the neighbouring
 * steps for the operating mode. The target builders and checks append to mErrors, which the
 * constructor does not assign, so a subclass must set it before calling them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Point2 = Flux.API.Point2;
using Pline = Flux.API.Pline;
using Flux.API;

namespace RightAngle {
    public abstract class CycleDataCreator {
        /// <summary>
        /// Keys under which GetSafetyDistance stores the step's die safety distances in each
        /// cycle's extra values.
        /// </summary>
        public const string DieSafetyXId = "DieSafetyX";
        public const string DieSafetyRId = "DieSafetyR";
        public const string BGTransitionID = "BGTransitionKey";
        public const int SheetSupportPark = 0;
        protected MBendStep mStep;
        protected MBendStep mPrevStep;
        protected MBendStep mNextStep;
        protected MBendPgm mPgm;
        protected PressBrake mBrake;
        protected EOpMode mMode;
        
        /// <summary>
        /// Every creator comes back as a ValdanoCDC, whatever the step or mode.
        /// </summary>
        public static CycleDataCreator GenerateCycleDataCreator(MBendStep step, EOpMode mode) {
            return new ValdanoCDC(step, mode);
        }

        /// <summary>
        /// This function makes all cycles required to run a program.
        ///   Note: You must first check errors.
        /// </summary>
        /// <returns>List of cycles</returns>
        public abstract (List<CycleData> cycleData, string startAxesString) CreateCycleData(out Tuple<ELog, string>[] errors);

        /// <summary>
        /// How this step's backgauge move starts is taken from the previous step's transition
        /// setting, not from the current step.
        /// </summary>
        protected Flux.API.EBGTransition StartAxes {
            get { return mPrevStep.StepChange2; }
        }

        /// <summary>
        /// Reads the current step's transition, which governs the start of the following step's
        /// backgauge move.
        /// </summary>
        protected Flux.API.EBGTransition NextStartAxes {
            get { return mStep.StepChange2; }
        }

        /// <summary>
        /// Used as the dwell of the cycle built by GetBGDelay.
        /// </summary>
        protected double StartDelay {
            get { return mPrevStep.BGStartDelay; }
        }

        /// <summary>
        /// A non-null `more` is written into and reused, not copied; existing keys of the same name
        /// are overwritten. With the dictionary from GetSafetyDistance it ends with three entries,
        /// or four when digital outputs are configured and the step sets DigitalOutput1.
        /// </summary>
        public static CycleData ConstructCycleData(MBendStep step, EState state,
            List<AxisData> axes, double dwell = 0.0, ECycleStartHint hint = ECycleStartHint.None,
            Dictionary<string, double> more = null) {
            more = more ?? new Dictionary<string, double>();
            if (Parameters.DOConfigured && step.DigitalOutput1) {
                more["DigitalOutput1"] = 1.0;  // 1.0 = true due to PLC vars are always numeric
            }
            // The enum is stored as its integer value, because the extra values are numeric.
            more["SafetyModeForPLC"] = (int)step.LSMode;
            return new PLCCycleData(state, axes, dwell, step.CrownAim, hint, more);
        }

        /// <summary>
        /// The step's BGParallelRetract flag selects the parallel or material retract state;
        /// targets come from GetBGRetractTarget.
        /// </summary>
        protected CycleData GetBGRetraction() {
            return ConstructCycleData(mStep, mStep.BGParallelRetract ? EState.MoveParallelRetract : EState.MoveMaterialRetract, 
                GetBGRetractTarget(), 0.0, ECycleStartHint.None, GetSafetyDistance(mStep));
        }

        protected CycleData GetBGCycleData() {
            // Force maps to Trigger and BDC to TriggerExternal; any other transition leaves the
            // cycle with no start hint.
            var start = ECycleStartHint.None;
            switch (StartAxes) {
                case Flux.API.EBGTransition.Force:
                    start = ECycleStartHint.Trigger;
                    break;
                case Flux.API.EBGTransition.BDC:
                    start = ECycleStartHint.TriggerExternal;
                    break;
            }
            
            // An empty prefix and forNextBend false mean the hem support axes are included when
            // that option is on.
            return ConstructCycleData(mStep, EState.GaugeTargetMovement, 
                GetBGTarget(mStep, "", false), 0.0,
                start, GetSafetyDistance(mStep));
        }

        protected CycleData GetParkBGCycleData() {
            // Park moves always wait for an external trigger, unlike GetBGCycleData, whose hint
            // depends on the previous step.
            return ConstructCycleData(mStep, EState.GaugeTargetMovement,
                GetParkBGTarget(mStep), 0.0,
                ECycleStartHint.TriggerExternal, GetSafetyDistance(mStep));
        }

        protected CycleData GetBGDelay() {
            // The cycle carries a single X1 entry with a NaN target; the waiting time comes from
            // the dwell argument, StartDelay.
            var delayDie = new PLCAxisData(mBrake.X1, EAxisCommand.Move, Double.NaN, Double.NaN, 0.0, null, EAxisStart.Start, 0);
            return ConstructCycleData(mStep, EState.GaugeDelay, new List<AxisData>{ delayDie }, StartDelay);
        }

        // For Radius Gauges automations.
        protected CycleData GetRGStationMove(double leftPos, double rightPos) {
            // Both radius gauge stations get their positions in one cycle, with no dwell, started
            // by an external trigger.
            var left = new PLCAxisData(mBrake.FL1, EAxisCommand.Move, leftPos, Double.NaN, 0.0, null, EAxisStart.Start, 0);
            var right = new PLCAxisData(mBrake.FR1, EAxisCommand.Move, rightPos, Double.NaN, 0.0, null, EAxisStart.Start, 0);
            return ConstructCycleData(mStep, EState.RGStationMove, new List<AxisData>{ left, right },
                0.0, ECycleStartHint.TriggerExternal);
        }

        /// <summary>
        /// A fresh dictionary is built on each call, so keys that ConstructCycleData adds never
        /// carry over into another cycle.
        /// </summary>
        internal static Dictionary<string,double> GetSafetyDistance(MBendStep step) {
            return new Dictionary<string, double> { { DieSafetyXId, step.SafetyX }, { DieSafetyRId, step.SafetyR } };
        }

        protected List<AxisData> GetBGTarget(MBendStep step, string prependErr = "", bool forNextBend = false) {
            // Six backgauge axes move at the shared backgauge speed percentage. With XTogether or
            // RTogether set, X2 or R2 takes side 1's value so both sides stay paired.
            var speedPct = MBendStep.BGSpeedPercent;
            var targets = new List<AxisData>() {
                new PLCAxisData(mBrake.Z1, EAxisCommand.Move, step.Z1, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct },
                new PLCAxisData(mBrake.Z2, EAxisCommand.Move, step.Z2, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct },
                new PLCAxisData(mBrake.X1, EAxisCommand.Move, step.X1, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct},
                new PLCAxisData(mBrake.R1, EAxisCommand.Move, step.R1, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct},
                new PLCAxisData(mBrake.X2, EAxisCommand.Move, mBrake.XTogether ? step.X1 : step.X2, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct},
                new PLCAxisData(mBrake.R2, EAxisCommand.Move, mBrake.RTogether ? step.R1 : step.R2, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct},
            };

			// The gap Z2 - Z1 must reach MinZSpacing within 1E-6. With MinZSpacing 100 and Z1 200,
			// Z2 = 299.9999995 passes, while Z2 = 299.99 logs the error. The message starts with
			// prependErr and a space, so an empty prefix leaves a leading space.
			if (step.Z2 - step.Z1 < mBrake.MinZSpacing - 1E-6) { // Epsilon
                mErrors.Add(Tuple.Create(ELog.Error, prependErr + " " + 354.X()));
            }

            // Sheet supports are sent to position 0 during the backgauge move.
            if (Parameters.SheetSupport) {
                targets.AddM(
                    new PLCAxisData(mBrake.S1, EAxisCommand.Move, 0, Double.NaN, 0.0, null, EAxisStart.Start, 0),
                    new PLCAxisData(mBrake.S2, EAxisCommand.Move, 0, Double.NaN, 0.0, null, EAxisStart.Start, 0));
            }

            if (Parameters.RGStations) {
                // During bg, RG stations should go to the park position.
                // Need to remember that leaving parameters.parkpositions.fl1/fr1 blank is allowed.
                var lpos = Parameters.GetParkPos("FL1");
                // These park entries are added before any hem support entries for FL1/FR1.
                var rpos = Parameters.GetParkPos("FR1");
                targets.AddM(
                    new PLCAxisData(mBrake.FL1, EAxisCommand.Move, lpos, Double.NaN, 0.0, null, EAxisStart.Start, 0),
                    new PLCAxisData(mBrake.FR1, EAxisCommand.Move, rpos, Double.NaN, 0.0, null, EAxisStart.Start, 0));
            }

            // Additional axes.
            if (Parameters.HemSupportTable && !forNextBend) {
                // These aims come from mStep, not from the step argument. When RG stations are
                // also enabled, the list holds two entries each for FL1 and FR1, park positions
                // first.
                var lpos = mStep.GetAim("FL1");
                var rpos = mStep.GetAim("FR1");
                targets.AddM(
                    new PLCAxisData(mBrake.FL1, EAxisCommand.Move, lpos, Double.NaN, 0.0, null, EAxisStart.Start, 0),
                    new PLCAxisData(mBrake.FR1, EAxisCommand.Move, rpos, Double.NaN, 0.0, null, EAxisStart.Start, 0));
            }

            return targets;
        }

        protected List<AxisData> GetParkBGTarget(MBendStep step) {
            var speedPct = MBendStep.BGSpeedPercent;
            // The same six axes as GetBGTarget, sent to the step's park positions instead of
            // working positions.
            var targets = new List<AxisData>() {
                new PLCAxisData(mBrake.Z1, EAxisCommand.Move, step.Z1ParkPos, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct },
                new PLCAxisData(mBrake.Z2, EAxisCommand.Move, step.Z2ParkPos, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct },
                new PLCAxisData(mBrake.X1, EAxisCommand.Move, step.X1ParkPos, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct},
                new PLCAxisData(mBrake.R1, EAxisCommand.Move, step.R1ParkPos, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct},
                new PLCAxisData(mBrake.X2, EAxisCommand.Move, mBrake.XTogether ? step.X1ParkPos : step.X2ParkPos, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct},
                new PLCAxisData(mBrake.R2, EAxisCommand.Move, mBrake.RTogether ? step.R1ParkPos : step.R2ParkPos, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct},
            };
            // This test uses the step's working Z1/Z2, as GetBGTarget does, and logs with no
            // prefix.
            if (step.Z2 - step.Z1 < mBrake.MinZSpacing - 1E-6) { // Epsilon
                mErrors.Add(Tuple.Create(ELog.Error, 354.X()));
            }
            return targets;
        }

        protected List<Tuple<ELog, string>> mErrors;

        protected static void CheckToolSafety() { }

        protected List<AxisData> GetBGRetractTarget() {
            // The retract target is the working position plus the retraction distance; for example
            // X1 250 with XRetraction1 5 gives 255.
            var xret1 = mStep.X1 + mStep.XRetraction1;
            var xret2 = mStep.X2 + mStep.XRetraction2;
            var speedPct = MBendStep.BGSpeedPercent;
            var targets = new List<AxisData> {
                new PLCAxisData(mBrake.X1, EAxisCommand.Move, xret1, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct },
            };
            // X2 gets its own entry only when the X axes are not moved together. No Z or R axis
            // moves during retraction.
            if (!mBrake.XTogether) {
                targets.Add(new PLCAxisData(mBrake.X2, EAxisCommand.Move, xret2, Double.NaN, 0.0, null, EAxisStart.Start, 0) { SpeedPercent = speedPct });    
            }
            return targets;
        }

        protected void PopulateToolErrorString(EForceError err) {
            // The flags are tested bit by bit, so one call can log several messages; either X sign
            // yields the same single warning.
            if ((err & EForceError.X_GTZ) > 0 || (err & EForceError.X_LTZ) > 0) {
                mErrors.Add(Tuple.Create(ELog.Warning, 367.X()));
            }
            if ((err & EForceError.Y_GTZ) > 0 || (err & EForceError.Y_LTZ) > 0) {
                mErrors.Add(Tuple.Create(ELog.Warning, 368.X()));
            }
            if ((err & EForceError.MaxTonnage) > 0) {
                // The overload is shown as a percentage of machine capacity, for example Tonnage
                // 110 against MaxTonnage 100 gives "(110.0%)".
                mErrors.Add(Tuple.Create(ELog.Error, 263.X() + $" ({(mStep.Tonnage / PressBrake.MaxTonnage * 100.0).ToS(1)}%)"));
            }
            if ((err & EForceError.MaxTonnagePerMeter) > 0) {
                // Load per unit bend length is compared with capacity spread over the table width.
                // For example, Tonnage 30, BendLength 1, MaxTonnage 100 and TableWidth 4 give 30
                // against 25, so 120%. The warning is logged only above TonPerMeterMinLimit.
                var prog = mStep.Tonnage / mStep.BendLength;
                var cap = PressBrake.MaxTonnage / mBrake.TableWidth;
                var frac = prog / cap * 100.0;
                if (frac > Parameters.TonPerMeterMinLimit) {
                    mErrors.Add(Tuple.Create(ELog.Warning, 601.X() + $" ({frac.ToS(1)}%)"));
                }
                
            }
        }
        /// <summary>
        /// Collision checking can be very tricky, if you get a clean bill of health, it only
        /// implies a possible collision not something garuanteed.
        /// </summary>
        protected void PopulateToolRelatedError(double bdc1, double bdc2) {
            var bend = mStep;

            var defY1 = bend.DeflectionY1;
            var defY2 = bend.DeflectionY2;
            // When the PLC applies deflection itself, it is left out of the depth calculation.
            if (Parameters.DeflectionDoneByPLC) {
                defY1 = 0;
                defY2 = 0;
            }
            var yRef = bend.YReference;
            // Depth below the Y reference for each side, minus its deflection; the deeper side
            // wins. For example, bdc 120 and 118 with yRef 100 and deflection 1 each give 19.
            var maxBDC = Math.Max(bdc1 - yRef - defY1, bdc2 - yRef - defY2);
            var toolStackHeight = bend.UpperToolHeight + bend.LowerToolHeight;
            
            // Only the first tool of the PunchDie pair supplies the profile. It is shifted up by
            // the tool stack height less the depth and sheet thickness.
            var (punch1, punch2) = bend.PunchDie;
            var dieProf = punch1.Tool.GetShapes();
            var xfm = Matrix2.Translation(0, toolStackHeight - maxBDC - bend.Thickness);
            var profUpPos = dieProf.Select(a => a.Xform(xfm));

            // Too deep for the die's V is an error, downgraded to a warning when the step allows
            // depth collision.
            if (maxBDC > bend.MaxDieVDepth - bend.Thickness) {
                mErrors.Add(Tuple.Create(bend.DepthCollisionOK ? ELog.Warning : ELog.Error, 366.X()));
            }
            
            // The narrower flange and the lower gauge height of the two sides are the ones
            // checked.
            var minSX = Math.Min(bend.X1, bend.X2);
            var minRadius = Math.Min(bend.R1, bend.R2);
            var offset = minSX;
            // The moved profile is sampled every 0.1, and only points below the lowest gauge
            // height plus the safety margin are kept. Their leftmost extent is compared with the
            // narrowest flange.
            var boundOnZMoving = new Bound2(profUpPos.SelectMany(a => a.Discretize(0.1)).Where(a => a.Y < minRadius + MLib.General.Tools.SafetyRAboveBG));
            if (offset < Math.Abs(boundOnZMoving.XMin)) {
                mErrors.Add(Tuple.Create(ELog.Warning, 355.X())); 
            }
            // Half the tangent V width of any die exceeding the narrowest flange is an error, or a
            // warning when the experimental flag is set.
            if (bend.Dies.Any(a => a.VWidthTangent / 2.0 > minSX)) {
                mErrors.Add(Tuple.Create(Experimental.WarnFlangeTooNarrow ? ELog.Warning : ELog.Error, 356.X()));
            }
            if (minSX < bend.DieSideWidth && minRadius < bend.LowerToolHeight) {
                mErrors.Add(Tuple.Create(ELog.Warning, 357.X()));
            }
            // The checks below overwrite err in turn, so at most one code is logged and the last
            // match wins. With neither IO hem nor IO punch the code is 2014, and with no hem but a
            // punch it is 358. With a hem but no IO punch and a second tool that is not a spring
            // hem die, it is 2013.
            if (bend.BendType == EBendKind.AIR || bend.BendType == EBendKind.IO) {
                bool hasIOHem = bend.Dies.Any(a => a.IsIOHem() || a.IsSpringHemDie());
                bool hasIOPunch = bend.Punches.Any(a => a.IsIOPunch());
                int err = 0; // 0 = No error
                if (!hasIOPunch && !punch2.Tool.IsSpringHemDie()) {
                    err = 2013; // Punch 2 tool does not work for the non-hemming punches, use punch 1.
                }

                if (hasIOHem == false) {
                    err = 358;// Die tool cannot be used for this bend as Air Bend.
                }

                if (!hasIOHem && !hasIOPunch) {
                    err = 2014; // Hemming and Non-Hemming tool misuse.
                }
                
                if (err > 0) {
                    mErrors.Add(Tuple.Create(ELog.Error, err.X()));
                }
            }
            // Die and punch angles may not exceed the target angle beyond 1E-6, except for force
            // bends and direct Y steps.
            if (bend.DieAngle > bend.Angle + 1E-06 && !bend.IsForceBend && !bend.DirectY) { 
                mErrors.Add(Tuple.Create(ELog.Error, 359.X()));
            }
            if (bend.PunchAngle > bend.Angle + 1E-06 && !bend.IsForceBend && !bend.DirectY) {
                mErrors.Add(Tuple.Create(ELog.Error, 360.X()));
            }

            
            // Flange bends need at least one clamp die and one clamp punch. Each tool is cast to
            // BTool for the test.
            if (bend.BendType is EBendKind.FLANGE or EBendKind.FLANGE_ALL) {
                if (!bend.Dies.Any(a => ((BTool)a).SplFlavor == BTool.ESplFlavor.FL_ClampDie)) {
                    mErrors.Add(Tuple.Create(ELog.Error, 361.X()));
                }
                if (!bend.Punches.Any(a => ((BTool)a).SplFlavor == BTool.ESplFlavor.FL_ClampPunch)) {
                    mErrors.Add(Tuple.Create(ELog.Error, 362.X()));
                }
            }

            // Any single roller hem tool makes the step a roller hem. It then requires force or
            // direct Y, and every punch and every die must be roller hem tools.
            if (bend.Punches.Any(a => ((BTool)a).SplFlavor == BTool.ESplFlavor.RollerHemPunch) 
                || bend.Dies.Any(a => ((BTool)a).SplFlavor == BTool.ESplFlavor.RollerHemDie)) {
                if (!bend.IsForceBend && !bend.DirectY) {
                    mErrors.Add(Tuple.Create(ELog.Error, 363.X()));
                }

                if (!bend.Punches.All(a => ((BTool)a).SplFlavor == BTool.ESplFlavor.RollerHemPunch)) {
                    mErrors.Add(Tuple.Create(ELog.Error, 364.X()));
                }
                if (!bend.Dies.All(a => ((BTool)a).SplFlavor == BTool.ESplFlavor.RollerHemDie)) {
                    mErrors.Add(Tuple.Create(ELog.Error, 365.X()));
                }
            }

            // For example, Angle 92, Springback 2 and PunchAngle 90 give 90 <= 90.000001, so the
            // warning is logged. Force bends warn whenever the punch is sharper than a non-zero
            // die angle.
            if (!bend.DieAngle.IsZero() && bend.PunchAngle > bend.DieAngle) {
                if (bend.IsForceBend || bend.Angle - bend.Springback <= bend.PunchAngle + 1E-06) {
                    mErrors.Add(Tuple.Create(ELog.Warning, 668.X()));
                }
            }
        }

        /// <summary>
        /// The neighbouring steps depend on the mode, so the same step can see different previous
        /// and next steps in different modes.
        /// </summary>
        protected CycleDataCreator(MBendStep step, EOpMode mode) {
            mStep = step;
            mPgm = step.MPgm;
            mBrake = PressBrake.It;
            mNextStep = step.GetNextStep(mode);
            mPrevStep = step.GetPrevStep(mode);
            mMode = mode;
        }
    }
}
