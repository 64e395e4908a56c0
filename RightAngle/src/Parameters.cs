/*
 * Gathers machine settings behind static read-only properties so the rest of the program asks one
 * place. Each property reads the live settings from MLib, AllSettings, Permit, RUtils or
 * PressBrake on every access, with no caching here, so a changed setting shows up at the next
 * read. Many properties combine a setting with a licence check, a user level or a master switch,
 * and the speed properties pick a cold or normal value from the machine's cached cold mode. The
 * private shortcuts at the end only shorten paths to settings groups, while
 * UpdateAdditionalBGStatus writes and reloads configuration instead of just reading.
 */
using System;
using System.IO;
using System.Linq;
using EnterpriseRA;

namespace RightAngle
{
   internal class Parameters
    {
        public const double MinTonnage = 0.1;
        /// <summary>
        /// The same dwell limit in milliseconds and in seconds: 30000 ms is 30 s.
        /// </summary>
        public const int DwellMaxMS = 30000;
        public const int DwellMax = 30;

        /// <summary>
        /// The numeric user level cast to the access level enum; ServiceLevel and
        /// ShowDiagnosticPage compare that number with 3 directly.
        /// </summary>
        public static EAccessLevel AccessLevel => (EAccessLevel)AllSettings.UserLevel;
        public static bool RobotInterface => MLib.General.SequencerOptions.RobotInterface == ESwitch.On;

        /// <summary>
        /// On only when the machine setting is switched on and the licence permits the feature;
        /// IsHandwheelEnabled makes the same pair of checks.
        /// </summary>
        public static bool SheetSupport => MLib.General.Machine.SheetSupport == ESwitch.On && Permit.IsFeatureValid(EFeature.SheetSupport);

        public static bool RGStations => MLib.General.Machine.RGStations == ESwitch.On;

        public static bool HemSupportTable => MLib.General.Machine.HemSupportTable == ESwitch.On;

        public static bool AllowTableEditing => MLib.General.Display.AllowTablePgm == EModeVal.Yes;

        public static bool AllowSingleBendPgm => MLib.General.Display.AllowManualPgm == EModeVal.Yes;

        /// <summary>
        /// Allowed when the display setting says Yes, or for any access level other than Standard
        /// and UnKnown, whatever that setting says.
        /// </summary>
        public static bool AllowDeleteBtn =>
            MLib.General.Display.AllowDeleteBtn == EModeVal.Yes
            || AccessLevel is not (EAccessLevel.Standard or EAccessLevel.UnKnown);

        /// <summary>
        /// All three must hold: the run-page diagnostic option, the service row switch and user
        /// level 3.
        /// </summary>
        public static bool ShowDiagnosticPage =>
            MLib.General.Diagnostic.ShowInRunPage
            && ServiceMode
            && AllSettings.UserLevel == 3;

        public static EColorTheme ColorTheme => MLib.General.Display.ColorTheme;

        public static bool UseCalibrationForDeflection => MLib.Default.BendPgm.DeflectionMethod == EDeflectionMethod.Calibration;

        public static bool UserLinearDeflection => MLib.Default.BendPgm.DeflectionMethod == EDeflectionMethod.Linear;

        public static bool IsValveControlBySafety => MLib.General.Safety.ValveControlBySafety == EModeVal.No;

        public static bool ShouldConnectLinkPgm => MLib.General.Tools.ContinueInAuto;

        public static bool ShouldConnectAllPgmInRobot => RobotInterface && MLib.General.Tools.ContinueInAutoRobot;

        /// <summary>
        /// The setting divided by 1000; for example, 2500 gives 2.5.
        /// </summary>
        public static double RelaxationStiffness => MLib.General.Machine.RelaxationStiffness / 1000d;

        /// <summary>
        /// The setting divided by 100; for example, 150 gives 1.5.
        /// </summary>
        public static double StiffnessOfFrameFactor => MLib.General.Machine.FrameStiffness / 100d;

        public static double DeflectionFactor => MLib.Default.BendPgm.DeflectionFactor;

        public static bool LogError => MLib.General.Log.ErrorMessage == ESwitch.On;

        public static bool LogWarning => MLib.General.Log.WarningMessage == ESwitch.On;

        public static bool LogInfo => MLib.General.Log.Information == ESwitch.On;
        
        public static bool LogBendData => MLib.General.Log.BendData == ESwitch.On;

        /// <summary>
        /// Falls back to 10 days when MLib.General is null.
        /// </summary>
        public static int LogMaxDays => MLib.General?.Log.MaximumDays ?? 10;

        public static bool LogEnabled => MLib.General.Log.LogEvents == ESwitch.On;

        public static int LogInterval => MLib.General.Log.LogInterval;

        public static bool CanLogTrace => MLib.General.Log.LogTrace == ESwitch.On;

        public static string LogDirectory => MLib.General.Log.LogDirectory;

        public static int TraceNoOfBends => MLib.General.Log.TraceNoOfBends;

        public static ELSMode SafetyMode => MLib.Default.BendPgm.SafetyMode;

        public static bool IsHandwheelEnabled => 
            MLib.General.Machine.HandWheel == ESwitch.On 
            && Permit.IsFeatureValid(EFeature.Handwheel);

        public static double DefaultTonnageInJog => MLib.Default.Misc.DefaultTonnageInJog;

        public static double MaxTonnageInJog => MLib.Default.Misc.MaxTonnageInJog;

        public static double SlowDownFromPinchPoint => BendCycleDefault.SlowDownFromPinchPoint;

        public static double TDCFromPinchPoint => BendCycleDefault.TDCFromPinchPoint;

        /// <summary>
        /// The stored value divided by 1000; for example, 1500 gives 1.5.
        /// </summary>
        public static double DwellTime => BendCycleDefault.DwellTime / 1000d;

        public static double MinDecompression => YAxisSettings.Decompression.MinimumDecompression;

        public static double MinWorkingPressure => YAxisSettings.PressureValve.PMinimum;

        /// <summary>
        /// Half the configured bore diameter.
        /// </summary>
        public static double CyclinderRadius => MLib.General.Machine.CylinderBoreDiameter / 2d;

        /// <summary>
        /// Checks the disk on every read.
        /// </summary>
        public static bool IsTBSInstalled => File.Exists(RA.GetLocalFile("tbs_x64.dll"));

        public static double BGSpeedPercent => BendCycleDefault.MaxBGSpeedPercent;

        /// <summary>
        /// Uses the cold value while the machine's cached cold mode is set, else the normal one;
        /// bending and opening speeds make the same choice.
        /// </summary>
        public static double SlowDownSpeed => Machine.IsInColdModeCached
                                                  ? ColdSlowDownSpeed
                                                  : NormalSlowDownSpeed;


        public static double NormalSlowDownSpeed => YAxisSettings.FastClosing.FMaxOperatingSpeed;

        public static double ColdSlowDownSpeed => YAxisSettings.FastClosingCold.FMaxOperatingSpeed;


        public static double SlowDownSpeedPercent => BendCycleDefault.SlowDownSpeedPercent;

        /// <summary>
        /// Pinch, decompression and release speeds reuse the bending speeds, so changing a bending
        /// speed setting changes them too.
        /// </summary>
        public static double PinchSpeed => BendingSpeed;

        public static double NormalPinchSpeed => NormalBendingSpeed;

        public static double ColdPinchSpeed => ColdBendingSpeed;

        public static double PinchSpeedPercent => BendCycleDefault.PinchPointSpeedPercent;

        public static double BendingSpeed => Machine.IsInColdModeCached
                                                 ? ColdBendingSpeed
                                                 : NormalBendingSpeed;

        public static double NormalBendingSpeed => YAxisSettings.Pressing.PMaxOperatingSpeed;

        public static double ColdBendingSpeed => YAxisSettings.PressingCold.PMaxOperatingSpeed;

        public static double BDCSpeedPercent => BendCycleDefault.BDCSpeedPercent;

        public static double BDCReducedSpeedPercentForSS => BendCycleDefault.BDCSpeedPercentWithSheetSupport;

        public static double DecompressionSpeed => BendingSpeed;

        public static double NormalReleaseSpeed => NormalBendingSpeed;

        public static double ColdReleaseSpeed => ColdBendingSpeed;
        public static double ReleaseSpeedPercent => BendCycleDefault.ReleaseSpeedPercent;

        public static double OpeningSpeed => Machine.IsInColdModeCached
                                                 ? ColdOpeningSpeed
                                                 : NormalOpeningSpeed;

        public static double NormalOpeningSpeed => YAxisSettings.Opening.MaxOperatingSpeed;

        public static double ColdOpeningSpeed => YAxisSettings.OpeningCold.MaxOperatingSpeed;
        public static double OpeningSpeedPercent => BendCycleDefault.TDCExtractSpeedPercent;

        /// <summary>
        /// The external mute is added only in robot mode: with an external mute of 5 and a relative
        /// mute of 2, the result is 7 in robot mode and 2 otherwise.
        /// </summary>
        public static double MinimumMute => (Machine.IsInRobotModeCached
                                                 ? YAxisSettings.Mute.ExternalMute
                                                 : 0)
                                            + YAxisSettings.Mute.MinimumRelativeMute;

        public static double PinchAdjust => BendCycleDefault.PinchAdjust;

        public static double AngleSensitivityFactor => BendPgmDefault.AngleCorrectionFactor;

        public static bool IsSimple3AngleCorrection =>
            BendPgmDefault.ThreeAngleCorrectionMethod == E3AngleCorrectionMethod.Basic;

        public static EOCBMeasureMethod OCBMethod => MLib.General.OCB.OCBMeasureMethod;

        public static string OCBDeviceName => MLib.General.OCB.DeviceId;

        /// <summary>
        /// A fixed carriage return, whereas the bar code end character comes from settings.
        /// </summary>
        public static char OCBEndChar => '\r';

        public static EOCBMeasureType OCBMeasureType => MLib.General.OCB.OCBMeasureType;

        public static bool AutoCorrectAngle => MLib.General.OCB.AutoCorrectAngle;
        public static double AngleTolerance => MLib.General.OCB.AngleTolerance;

        public static string BarCodeDeviceName => BarCode.DeviceId;

        public static char BarCodeEndChar => BarCode.EndChar;

        public static int BarCodeTimeOut => BarCode.TimeOut;


        public static double TwoAngleCorrectLimt =>BendCycleDefault.TwoAngleBendLengthLimit;

        public static double ThreeAngleCorrectLimit =>BendCycleDefault.ThreeAngleBendLengthLimit;

        public static bool KeepFlangeHeight =>MLib.Default.BendPgm.KeepFlangeHeight == EModeVal.Yes;

        public static bool TDCReferenceFromMute => MLib.Default.BendPgm.TDCReferencePoint == ETDCReference.MutePoint;

        private static BarCodeSettings BarCode => MLib.General.BarCode;

        /// <summary>
        /// Calibration deflection takes the factor from the bend program defaults, and any other
        /// method takes it from the crowning settings; CrownRigitidyFactor makes the same choice.
        /// </summary>
        public static double CrownStiffnessFactor =>
            BendPgmDefault.DeflectionMethod == EDeflectionMethod.Calibration
                ? BendPgmDefault.StiffnessFactor 
                : Crowning.CrownStiffnessFactor;

        public static double CrownRigitidyFactor=> 
            BendPgmDefault.DeflectionMethod == EDeflectionMethod.Calibration 
                ? BendPgmDefault.RigitidyFactor
                : Crowning.CrownRigitidyFactor;

        public static int CrownMinStroke => Crowning.MinStroke;

        public static int CrownMaxStroke => Crowning.MaxStroke;

        public static ECrowningMode CrownMode => Crowning.CrowningMode;

        /// <summary>
        /// Any crowning mode other than None counts as installed, and this also gates
        /// AddCrownAimToR.
        /// </summary>
        public static bool IsCrownInstalled => Crowning.CrowningMode != ECrowningMode.None;

        private static Crowning Crowning => MLib.YAxisSettings.Crowning;

        /// <summary>
        /// Shown at service user level or when the service row switch is on.
        /// </summary>
        public static bool DisplayTrace => ServiceLevel || ServiceMode;

        public static bool DisplayToolHeights => MLib.General.Tools.DisplayToolHeights;

        public static bool DisplaySafetyX => MLib.General.Tools.DisplaySafetyXDistance;

        public static int TonPerMeterMinLimit => MLib.General.Tools.TonPerMeterOverLoadWarning;
        
        public static bool ServiceLevel => AllSettings.UserLevel == 3;

        public static bool ServiceMode => MLib.General.Machine.ServiceRow==ESwitch.On;

        public static bool EnduranceMode => MLib.General.Maintenance.EnduranceMode==ESwitch.On;

        public static bool UseDirectX => !MLib.Default.Misc.UseFlangeHeight;

        public static bool DXFInteriorAngle => MLib.Default.ImportExport.InteriorDXFAngle;

        public static bool AllowManualPositionZ
        {
            get
            {
                // All four brake conditions must hold: manual Z, X together, R together, and a
                // machine ID with the BG front position option.
                var brake = RUtils.Brake;
                return brake.ManualZ && brake.XTogether && brake.RTogether && brake.MachineID.HasBGFrontPosOption();
            }
        }

        public static bool DOConfigured =>
            MLib.General.Machine.Outputs!= EOutputs.None;

        /// <summary>
        /// The file check comes last, so it is skipped when either earlier condition is false.
        /// </summary>
        public static bool UseTBS => RALib.BMC.UsingTBS && MLib.Default.BendPgm.BendCalcMethod == EBendCalcMethod.TBS &&
                                     IsTBSInstalled;

        public static bool UseBendStrokeFromTBS => MLib.Default.BendPgm.BendStrokeMethod == EBendCalcMethod.TBS;

        public static bool IsTandemEnabled => MLib.General.Machine.TandemConfig == ESwitch.On;
#pragma warning disable CS0618 // Type or member is obsolete
        [Obsolete]
        public static bool IsManualXAxisMounted => MLib.IsManualXMounted(MLib.General.Machine, MLib.Default);

        public static bool IsAdditionalBGAvailable => MLib.General.Machine.AddtionalManualX == ESwitch.On; 
#pragma warning restore CS0618 // Type or member is obsolete 

        public static bool LogEvents => MLib.General.EventLog.LogEvent == EModeVal.Yes;
        public static int LogCount => MLib.General.EventLog.LogCount;

        public static int LogEventInterval => MLib.General.EventLog.LogEventInterval;
        /// <summary>
        /// Each per-event flag below also needs the LogEvents master switch, so turning that off
        /// turns them all off.
        /// </summary>
        public static bool LogCtrlStart => LogEvents && MLib.General.EventLog.ControllerStart == EModeVal.Yes;
        public static bool LogCtrlStop => LogEvents && MLib.General.EventLog.ControllerStop == EModeVal.Yes;

        public static bool LogStepChange => LogEvents && MLib.General.EventLog.LogStepChange == EModeVal.Yes;
        public static bool LogPartDone => LogEvents &&MLib.General.EventLog.PartDone == EModeVal.Yes;
        public static bool LogModeChange => LogEvents && MLib.General.EventLog.ModeChange == EModeVal.Yes;
        public static bool LogWarningMsgEvents => LogEvents && MLib.General.EventLog.LogWarningEvent == EModeVal.Yes;
        public static bool LogErrorMsgEvents => LogEvents && MLib.General.EventLog.LogErrorEvent == EModeVal.Yes;

        /// <summary>
        /// True for any real-time deflection method other than None.
        /// </summary>
        public static bool DeflectionDoneByPLC => MLib.YAxisSettings.General.RTDeflectionMethod  != ERTDeflectionMethod.None; 
       
        
        public static bool NoDeflection => BendPgmDefault.DeflectionMethod == EDeflectionMethod.None;

        public static double MaxForce => MLib.YAxisSettings.PressureValve.ForceMaximum;

        public static bool IsFastHemAvailable => YAxisSettings.FastClosingAdvanced.HemCycle == EHemCycle.Fast;

        public static int FastHemSpeedPercent => YAxisSettings.FastClosingAdvanced.FastHemIntermediateSpeedPercent;

        public static double FastHemMinDist => YAxisSettings.FastClosingAdvanced.FastHemMinIntermediateDist;

        public static double HemPreBendAngle => BendPgmDefault.HemPreBendAngle;

        public static EOperatorStation AvailableStations => Safety.NumberOfOperator;

        /// <summary>
        /// DSPAPMCS and MCSEX count as DSP safety. Stop-at-mute, tray height and beam status are turned
        /// off for both.
        /// </summary>
        public static bool IsDSPSafety => Safety.SafetyType is ESafetyType.DSPAPMCS or ESafetyType.MCSEX;

        /// <summary>
        /// Only MCSEX, whereas IsDSPSafety also covers DSPAPMCS.
        /// </summary>
        public static bool IsDSPExInstalled => Safety.SafetyType == ESafetyType.MCSEX;

        public static bool SupportRearMuted => true;

        public static bool SupportStopAtMute => !IsDSPSafety;

        public static bool SupportTrayHeight => !IsDSPSafety;

        /// <summary>
        /// IsLaserSafeDemo and HasLightSafetyEnabled are exact opposites, both decided by whether a
        /// safety controller is used.
        /// </summary>
        public static bool IsLaserSafeDemo => Safety.SafetyController == ESafetyController.NotUsed;

        public static bool HasLightSafetyEnabled => Safety.SafetyController != ESafetyController.NotUsed;

        public static string SafetyCommPort => Safety.SerialPort.ToPortName();

        public static bool IsBeamStatusAvailable => !IsDSPSafety;

        /// <summary>
        /// Reads the same setting as the private Safety shortcut below.
        /// </summary>
        public static ESafetyType SafetyType => MLib.General.Safety.SafetyType;

        public static bool IsSafetyAvailable
        {
            // True when a safety controller is used or the sequencer's safety option is on, so it
            // can be true while IsLaserSafeDemo is also true.
            get => Safety.SafetyController != ESafetyController.NotUsed ||
                   MLib.General.SequencerOptions.Safety == ESwitch.On;
            
        }

        private static Safety Safety => MLib.General.Safety; //for easy code reading

        public static bool IsHybridMC => YAxisSettings.General.MachineType == EMachineType.Hybrid;

        /// <summary>
        /// Maximum force divided by 9.8; for example, 980 gives 100.
        /// </summary>
        public static double MaxTonnage => YAxisSettings.PressureValve.ForceMaximum / 9.8;

        public static double InterAxialDistance => MLib.General.Machine.CylinderMachineLength;

        public static double OffsetForXSafetyDistance => MLib.General.Tools.SafetyXDistance;

        public static double XPosForZPlacement => MLib.General.Tools.MinimalXZDistance;

        public static double RPosForXPlacement => MLib.General.Tools.MinimalRXDistance;

        public static bool ConsiderReverseSafetyForX => MLib.General.Tools.ConsiderReverseSafetyForX;

        public static bool IsSafetySpeedEnabled => MLib.General.Tools.SafetyDir!=ESafetyDir.None;

        public static bool IsZSafetySpeedEnabled => MLib.General.Tools.LimitZSpeedInXSafeZone == EModeVal.Yes;

        public static bool IsRSafetySpeedEnabled => MLib.General.Tools.LimitRSpeedInXSafeZone == EModeVal.Yes;

        public static double XSafetySpeedZonePos => MLib.General.Tools.SafetyDistance;
        
        public static bool ShouldSlowSpeedInSafetyZone(Axis axis, bool forward)
        {
            // X axes slow down only when the safety direction is TowardsDie and the move is
            // forward; Z and R axes follow their own speed-limit switches; any other axis returns
            // false.
            return axis.IsBGX() 
                ? MLib.General.Tools.SafetyDir == ESafetyDir.TowardsDie 
                  && forward 
                : axis.IsBGZ() 
                    ? IsZSafetySpeedEnabled 
                    : axis.IsBGR() 
                      && IsRSafetySpeedEnabled;
        }
       
        public static double SafetySpeedPercentage(string a) => 100;

        public static double SafetyRBelowBG => MLib.General.Tools.SafetyRBelowBG ;
        
        public static bool AddCrownAimToR => IsCrownInstalled && MLib.Default.BendPgm.AddCrownAimToR == EModeVal.Yes;

        public static double GetParkPos(string axisName, double def = 0) => 
            MLib.AxisSettings.FirstOrDefault(a => a.Name.EqualsIC(GetAxisName(axisName)))?.ParkPos ?? def;

        private static string GetAxisName(string axisName) => 
            axisName == "X" 
            ? "X1" 
            : axisName;

        public static void UpdateAdditionalBGStatus(bool isBGAdded)
        {
            // Always logged at Error level. Address and brake data are rewritten before the press
            // brake is unloaded.
            PLog.OutL(ELog.Error, "Manual Z axis " + (isBGAdded ? "mounted" : "unmounted"));
            new MKWriter().UpdateAddressAndBrake();
            PressBrake.Unload();
        }

        /// <summary>
        /// One less than the configured maximum; for example, 5 gives 4.
        /// </summary>
        public static double MaxY1Y2Diff => YAxisSettings.General.MaxYDifference - 1;


        #region Shortcuts

        /// <summary>
        /// Each read through these shortcuts goes to MLib or PressBrake again.
        /// </summary>
        private static BendCycleDefaults BendCycleDefault => MLib.Default.BendCycle;
        
        private static BendPgmDefaults BendPgmDefault => MLib.Default.BendPgm;
        
        /// <summary>
        /// The real-time machine whose cached cold and robot modes decide the speed and mute
        /// choices above.
        /// </summary>
        private static IRTMachine Machine => PressBrake.RTMachine;
        private static YAxisSettings YAxisSettings => MLib.YAxisSettings;

        #endregion
    }
}
