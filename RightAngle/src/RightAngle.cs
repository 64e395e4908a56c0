/*
 * Defines four groups of machine axis settings: General, Mute, Feedback and PressureValve. Their
 * properties carry Id, Level and Range attributes. Most properties simply wrap a field. A few
 * remap the stored value on read (KOTable, MachineType) or hide it unless the RTDeflectionMethod
 * licence checked through Permit is valid. Three groups have a Filter that decides by member name
 * which entries are shown, and static or instance Get...Values methods narrow the choices offered
 * for some enum properties. Filters and value lists read shared state from
 * EditSettings.YAxisSettings, and in one place from MLib.YAxisSettings, so what appears depends on
 * the settings being edited, not only on the instance asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EnterpriseRA;

namespace RightAngle
{
    /// <summary>
    /// General settings group. Its MachineType and KOTable drive visibility in its own Filter and
    /// also in Feedback and PressureValve, which read the General held by
    /// EditSettings.YAxisSettings rather than one they own.
    /// </summary>
    public class General
    {
        /// <summary>
        /// Both checks go through the MachineType getter, so a stored ePrAX reads as Hybrid and
        /// makes both of them false.
        /// </summary>
        internal bool IsDemoMachine => MachineType == EMachineType.Demo;
        internal bool IsElectricMachine => MachineType == EMachineType.Electric;

        /// <summary>
        /// Raw table as assigned, which may be one of the two flow variants that the getter folds
        /// back to the base entry.
        /// </summary>
        private EKOTable mKOTable;
        private EPressureControlMethod mValveControlAmplifier;
        private EExtAmplifierType mExternalType;
        /// <summary>
        /// Raw machine type as assigned; it may hold ePrAX, which only the getter turns into
        /// Hybrid.
        /// </summary>
        private EMachineType mMachineType;
        private EHybridType mHybridType;

        /// <summary>
        /// Demo communication for Y1 and Y2 starts as Virtual; Filter shows these two entries only
        /// on a demo machine.
        /// </summary>
        private ECommType mY1DemoComm = ECommType.Virtual;
        private ECommType mY2DemoComm = ECommType.Virtual;

        /// <summary>
        /// Starts at 3, inside the 0 to 100 range the property marks as seconds.
        /// </summary>
        private int mPumpONDelay = 3;
        private int mIdleTime;
        private double mMinimum;
        private double mMaximum;
        private EDirection mDirection;
        private double mMaxYDifference;
        private ETandemSwitch mTandem;
        private int mBrakeTimeMax;
        private ESwitchTag mCalibrateValves;
        private double mLeftValveOffset;
        private double mRightValveOffset;
        private double mTrackingError;
        private double mYAxisDifference;
        private ESwitch mYAxisMonitoring;
        private EModeVal mAdditionalEncoder;
        private ERTDeflectionMethod mRTDeflectionMethod;
        private EModeVal mMeasureScale;

        [Id(35), Regen, GroupSettings(1010), Level(3)]
        public EKOTable KOTable
        {
            // The two Rexroth flow variants are stored as set but read back as the plain Rexroth
            // entry, so the editor only ever shows the base value while the stored value keeps the
            // variant.
            get => mKOTable switch
            {
                EKOTable.RexrothExtAmplifier_16LPM => EKOTable.RexrothExtAmplifier,
                EKOTable.RexrothExtAmplifier_32LPM => EKOTable.RexrothExtAmplifier,
                _ => mKOTable
            };
            set
            {
                // The check below tests the incoming value, not the getter result. Assigning
                // either flow variant therefore stores it without forcing External, since only the
                // two base external-amplifier entries match the pattern.
                mKOTable = value;
                // Choosing an external-amplifier table forces the valve control amplifier to
                // External; switching away leaves it External until changed by hand.
                if (value is EKOTable.RexrothExtAmplifier or EKOTable.ParkerE01ExtAmplifier)
                {
                    // Overwrites whatever method was set before. GetValveControlAmplifierValues
                    // then offers only External for these tables, so the editor can't pick another
                    // method while the table stays.
                    mValveControlAmplifier = EPressureControlMethod.External;
                }
            }
        }

        [Id(30), Regen, Level(3)]
        public EPressureControlMethod ValveControlAmplifier
        {
            get => mValveControlAmplifier;
            set => mValveControlAmplifier = value;
        }

        /// <summary>
        /// Filter shows this only while ValveControlAmplifier is External, which choosing an
        /// external-amplifier table in KOTable forces.
        /// </summary>
        [Id(29), Level(3)]
        public EExtAmplifierType ExternalType
        {
            get => mExternalType;
            set => mExternalType = value;
        }

        [Id(33), RegenTab, GroupSettings(1011), Level(3)]
        public EMachineType MachineType
        {
            // ePrAX is kept when stored but reported as Hybrid, so every check against Hybrid,
            // including the HybridType filter, treats it the same way.
            get => mMachineType == EMachineType.ePrAX ? EMachineType.Hybrid : mMachineType;
            set
            {
                // Stores the raw value, so an ePrAX written here is kept even though every read
                // reports Hybrid. The axis calls below test the raw value, so ePrAX, like any
                // non-electric type, removes Y1 and Y2.
                mMachineType = value;
                // Y1 and Y2 exist as separate axes only on an electric machine; each change of
                // machine type adds or removes both together.
                EditSettings.AddOrRemoveAxis("Y1", value is EMachineType.Electric);
                EditSettings.AddOrRemoveAxis("Y2", value is EMachineType.Electric);
            }
        }

        /// <summary>
        /// Filter shows this only when MachineType reads Hybrid, which includes a stored ePrAX. The
        /// value is kept while hidden.
        /// </summary>
        [Id(32), Level(3)]
        public EHybridType HybridType
        {
            get => mHybridType;
            set => mHybridType = value;
        }

        [Level(3)]
        public ECommType Y1DemoComm
        {
            get => mY1DemoComm;
            set => mY1DemoComm = value;
        }

        [Level(3)]
        public ECommType Y2DemoComm
        {
            get => mY2DemoComm;
            set => mY2DemoComm = value;
        }

        [Id(31), Level(3), Range(0, 100), TimeInS]
        public int PumpONDelay
        {
            get => mPumpONDelay;
            set => mPumpONDelay = value;
        }

        [Id(34), Level(3), Range(0, 10000), TimeInS]
        public int IdleTime
        {
            get => mIdleTime;
            set => mIdleTime = value;
        }

        [Id(36), Level(3), Range(0, 9999), Length]
        public double Minimum 
        { 
            get => mMinimum;
            set => mMinimum = value; 
        }

        [Id(37), Level(3), Range(0, 9999), Length]
        public double Maximum 
        {
            get => mMaximum;
            set => mMaximum = value; 
        }

        [Id(38), Level(3)]
        public EDirection Direction 
        { 
            get => mDirection;
            set => mDirection = value; 
        }

        [Id(39), Level(3), Range(0, 50), Length]
        public double MaxYDifference 
        { 
            get => mMaxYDifference;
            set => mMaxYDifference = value; 
        }

        [Id(40), Level(3), GroupSettings(1012)]
        public ETandemSwitch Tandem 
        {
            get => mTandem;
            set => mTandem = value; 
        }

        [Id(41), Level(3), Range(0, 1000), Time]
        public int BrakeTimeMax 
        { 
            get => mBrakeTimeMax;
            set => mBrakeTimeMax = value; 
        }

        /// <summary>
        /// Hidden on electric machines by this class's Filter. The same name is also tested in
        /// PressureValve.Filter, where it shows only when a feedback valve is configured.
        /// </summary>
        [Id(42), Level(3), Skip]
        public ESwitchTag CalibrateValves
        { 
            get => mCalibrateValves;
            set => mCalibrateValves = value; 
        }

        /// <summary>
        /// Left and right offsets share the range -500 to 500 and are marked as millivolts, so
        /// negative offsets are allowed.
        /// </summary>
        [Level(3), Range(-500, 500), VoltageInmV]
        public double LeftValveOffset
        { 
            get => mLeftValveOffset;
            set => mLeftValveOffset = value; 
        }

        [Level(3), Range(-500, 500), VoltageInmV]
        public double RightValveOffset
        { 
            get => mRightValveOffset;
            set => mRightValveOffset = value; 
        }

        [Id(43), Level(3), Range(0, 100), Length]
        public double TrackingError 
        {
            get => mTrackingError;
            set => mTrackingError = value; 
        }

        [Id(44), Level(3), Range(0, 999), Length]
        public double YAxisDifference 
        { 
            get => mYAxisDifference;
            set => mYAxisDifference = value; 
        }

        [Id(45), Level(3)]
        public ESwitch YAxisMonitoring 
        { 
            get => mYAxisMonitoring;
            set => mYAxisMonitoring = value; 
        }

        /// <summary>
        /// Marked obsolete in favour of RTDeflectionMethod but still readable.
        /// GetAdditionalEncoderValues offers Yes only under the same licence the getter checks.
        /// </summary>
        [Level(3), Skip, Obsolete("Use RTDeflectionMethod instead")]
        public EModeVal AdditionalEncoder
        {
            // Without the RTDeflectionMethod licence this reads No whatever is stored, so losing
            // the licence hides the value without erasing it.
            get => Permit.IsFeatureValid(EFeature.RTDeflectionMethod) ? mAdditionalEncoder : EModeVal.No;
            // The setter ignores the licence, so a value written without it is stored and appears
            // once the licence is valid.
            set => mAdditionalEncoder = value;
        }

        [Level(3), Id(180), Regen]
        public ERTDeflectionMethod RTDeflectionMethod
        {
            // Reads None without the licence; the stored value comes back if the licence returns.
            get => Permit.IsFeatureValid(EFeature.RTDeflectionMethod) ? mRTDeflectionMethod : ERTDeflectionMethod.None;
            // Writes are stored even without the licence, but GetRTDeflectionMethodValues then
            // offers only None, so the editor can't choose another method.
            set => mRTDeflectionMethod = value;
        }

        [Level(3)]
        public EModeVal MeasureScale
        {
            // Follows RTDeflectionMethod, so a missing licence also forces this to No, and through
            // it hides the measure-scale fields in Feedback.
            get => RTDeflectionMethod == ERTDeflectionMethod.None ? EModeVal.No : mMeasureScale;
            // Example: with the licence valid, method PressureSensor and Yes stored, this reads
            // Yes. Drop the licence and RTDeflectionMethod reads None, so this reads No while Yes
            // stays stored.
            set => mMeasureScale = value;
        }

        [RACmd, Level(3)]
        public static void Diagnostic()
        {
            // Opens the diagnostic window on the settings being edited. ShowDialog blocks until
            // the window closes, and its result is discarded.
            var dialog = new Diagnostic(EditSettings.It);
            _ = dialog.ShowDialog();
        }

        [RACmd, Level(3)]
        public static void CalibrateLVDT()
        {
            // The valve calibration dialog opens only while the emergency stop is pressed;
            // otherwise the user gets an error toast and nothing opens.
            if (!RUtils.Brake.RTBrake.IsEmergencyStopPressed)
            {
                Toast.Error("Press emergency stop");
                return;
            }
            // Reached only with the emergency stop pressed; like the diagnostic window, this
            // dialog is modal and its result is ignored.
            var dialog = new CalibrateValves();
            _ = dialog.ShowDialog();
        }

        /// <summary>
        /// Decides whether a member is shown; names not listed are always shown.
        /// </summary>
        public bool Filter(string name) => name switch
        {
            nameof(CalibrateLVDT) => EditSettings.YAxisSettings.IsFeedbackValveConfigured && !IsElectricMachine,
            nameof(Y1DemoComm) or nameof(Y2DemoComm) => IsDemoMachine,
            nameof(HybridType) => MachineType == EMachineType.Hybrid,
            nameof(MeasureScale) => RTDeflectionMethod != ERTDeflectionMethod.None,
            nameof(Diagnostic) or nameof(CalibrateValves) or nameof(Direction) => !IsElectricMachine,
            nameof(ExternalType) => ValveControlAmplifier == EPressureControlMethod.External,
            _ => true
        };

        /// <summary>
        /// Leaves out the two Rexroth flow variants and OtherExtAmplifier, so the list matches what
        /// the KOTable getter can return.
        /// </summary>
        public static List<EKOTable> GetKOTableValues()
        {
            // Enum.GetValues returns members in order of their underlying values, so the list
            // keeps enum order minus the three excluded entries.
            return Enum.GetValues<EKOTable>()
                .Where(a => a is not (EKOTable.RexrothExtAmplifier_16LPM or EKOTable.RexrothExtAmplifier_32LPM or EKOTable.OtherExtAmplifier))
                .ToList();
        }

        /// <summary>
        /// No is always offered; Yes is added only under the RTDeflectionMethod licence.
        /// </summary>
        public static List<EModeVal> GetAdditionalEncoderValues()
        {
            var result = new List<EModeVal> { EModeVal.No };
            // The licence is checked on every call, so the offered list follows a licence change
            // the next time it is built.
            if (Permit.IsFeatureValid(EFeature.RTDeflectionMethod))
            {
                result.Add(EModeVal.Yes);
            }
            return result;
        }

        public static List<ERTDeflectionMethod> GetRTDeflectionMethodValues()
        {
            // None is always offered, so the list is never empty; PressureSensor needs the
            // licence.
            var result = new List<ERTDeflectionMethod> { ERTDeflectionMethod.None };
            if (Permit.IsFeatureValid(EFeature.RTDeflectionMethod))
            {
                result.Add(ERTDeflectionMethod.PressureSensor);
            }
            return result;
        }

        /// <summary>
        /// Static, so it can't see the instance. It reads KOTable through the getter, which folds
        /// both flow variants into the base entry, so a stored variant also limits the list to
        /// External.
        /// </summary>
        public static List<EPressureControlMethod> GetValveControlAmplifierValues()
        {
            // Reads the KOTable held by EditSettings, not this instance, so it reflects the table
            // being edited.
            var kOTable = EditSettings.YAxisSettings.General.KOTable;
            // An external-amplifier table allows only External, in line with the KOTable setter.
            return kOTable is EKOTable.RexrothExtAmplifier or EKOTable.ParkerE01ExtAmplifier
                ? new List<EPressureControlMethod> { EPressureControlMethod.External }
                : Enum.GetValues<EPressureControlMethod>().ToList();
        }

        public static List<EMachineType> GetMachineTypeValues()
        {
            // ePrAX can't be chosen as a new value, though a stored ePrAX is still accepted and
            // read as Hybrid.
            return Enum.GetValues<EMachineType>().Except(EMachineType.ePrAX).ToList();
        }
    }

    /// <summary>
    /// Mute settings; MinimumRelativeMute starts at 6, the others at zero.
    /// </summary>
    public class Mute
    {
        private ESwitch mMuteProgrammable;
        private double mMuteChanged;
        private int mExternalMute;
        private int mMinimumRelativeMute = 6;

        [Id(46), Level(2), GroupSettings(1013)]
        public ESwitch MuteProgrammable
        {
            get => mMuteProgrammable;
            set => mMuteProgrammable = value;
        }

        /// <summary>
        /// The only fractional mute value, 0 to 9.99 as a length; ExternalMute and
        /// MinimumRelativeMute take whole numbers from 0 to 99.
        /// </summary>
        [Id(47), Level(2), Range(0, 9.99), Length]
        public double MuteChanged
        {
            get => mMuteChanged;
            set => mMuteChanged = value;
        }

        /// <summary>
        /// Level 1, lower than the other mute settings.
        /// </summary>
        [Id(48), Level(1), Range(0, 99), Length]
        public int ExternalMute 
        { 
            get => mExternalMute;
            set => mExternalMute = value; 
        }

        [Id(49), Level(3), Range(0, 99), Length]
        public int MinimumRelativeMute
        {
            get => mMinimumRelativeMute;
            set => mMinimumRelativeMute = value;
        }
    }

    /// <summary>
    /// Feedback scale settings; Distance and MeasureDistance start at 100 because their ranges
    /// start at 0.001.
    /// </summary>
    public class Feedback
    {
        private double mDistance = 100.0;
        private double mMeasureDistance = 100.0;

        private EResolution mLinearScaleResolution;
        private double mIncrements;
        private double mReferenceLeft;
        private double mReferenceRight;
        private EDirection mY1CountDirection;
        private EDirection mY2CountDirection;
        private bool mHardwareLimitEnabled;
        private double mYRefSearch;
        private double mYRefSearchAcceleration;
        private ESwitchTag mParallelSwitch;
        private double mLevelingSpeed;
        private EResolution mMeasureResolution;
        private EDirection mM1CountDirection;
        private EDirection mM2CountDirection;

        [Id(50), Level(3), Resolution, GroupSettings(1014)]
        public EResolution LinearScaleResolution
        {
            get => mLinearScaleResolution;
            set => mLinearScaleResolution = value;
        }

        /// <summary>
        /// Shown instead of LinearScaleResolution on demo and electric machines.
        /// </summary>
        [Level(3), Range(0, 4_294_967_296)]
        public double Increments
        {
            get => mIncrements;
            set => mIncrements = value;
        }

        /// <summary>
        /// Filter doesn't list this, so it is always shown. Its range starts at 0.001 and excludes
        /// zero, and its default of 100 lies inside it.
        /// </summary>
        [Level(3), Range(0.001, 10_000), Length]
        public double Distance
        {
            get => mDistance;
            set => mDistance = value;
        }

        /// <summary>
        /// Hidden on electric machines together with ReferenceRight, both Y count directions and
        /// HardwareLimitEnabled.
        /// </summary>
        [Id(51), Level(3), Range(0, 9999.99), Length]
        public double ReferenceLeft
        {
            get => mReferenceLeft;
            set => mReferenceLeft = value;
        }

        [Id(52), Level(3), Range(0, 9999.99), Length]
        public double ReferenceRight
        {
            get => mReferenceRight;
            set => mReferenceRight = value;
        }

        [Id(53), Level(3)]
        public EDirection Y1CountDirection
        {
            get => mY1CountDirection;
            set => mY1CountDirection = value;
        }

        [Id(54), Level(3)]
        public EDirection Y2CountDirection
        {
            get => mY2CountDirection;
            set => mY2CountDirection = value;
        }

        [Level(3)]
        public bool HardwareLimitEnabled
        {
            get => mHardwareLimitEnabled;
            set => mHardwareLimitEnabled = value;
        }

        /// <summary>
        /// Same 10 to 250 speed range as LevelingSpeed. Its acceleration is a separate setting with
        /// range 1 to 99999.
        /// </summary>
        [Id(55), Level(3), Range(10, 250), Speed, GroupSettings(1015)]
        public double YRefSearch 
        { 
            get => mYRefSearch;
            set => mYRefSearch = value; 
        }

        [Id(135), Level(3), Range(1, 99999), Acceleration]
        public double YRefSearchAcceleration 
        { 
            get => mYRefSearchAcceleration;
            set => mYRefSearchAcceleration = value; 
        }

        /// <summary>
        /// Drives LevelingSpeed visibility, which is hidden while this is NoSwitch.
        /// GetParallelSwitchValues offers only NoSwitch and TwoSwitch, so TwoSwitch is the only
        /// offered choice that shows the speed.
        /// </summary>
        [Id(56), Level(3), Regen]
        public ESwitchTag ParallelSwitch 
        { 
            get => mParallelSwitch;
            set => mParallelSwitch = value; 
        }

        [Id(57), Level(3), Range(10, 250), Speed]
        public double LevelingSpeed 
        { 
            get => mLevelingSpeed;
            set => mLevelingSpeed = value; 
        }

        /// <summary>
        /// Opens the measure-scale block. All four measure entries show only when
        /// General.MeasureScale reads Yes, which needs the RTDeflectionMethod licence and a method
        /// other than None.
        /// </summary>
        [Level(3), Resolution, GroupSettings(603)]
        public EResolution MeasureResolution
        {
            get => mMeasureResolution;
            set => mMeasureResolution = value;
        }

        [Level(3), Range(0.001, 10_000), Length]
        public double MeasureDistance
        {
            get => mMeasureDistance;
            set => mMeasureDistance = value;
        }

        [Level(3)]
        public EDirection M1CountDirection
        {
            get => mM1CountDirection;
            set => mM1CountDirection = value;
        }

        [Level(3)]
        public EDirection M2CountDirection
        {
            get => mM2CountDirection;
            set => mM2CountDirection = value;
        }

        /// <summary>
        /// Only NoSwitch and TwoSwitch are offered.
        /// </summary>
        public static List<ESwitchTag> GetParallelSwitchValues()
        {
            return new List<ESwitchTag>
            {
                ESwitchTag.NoSwitch,
                ESwitchTag.TwoSwitch
            };
        }

        /// <summary>
        /// Machine type and measure-scale state come from the settings in EditSettings, not from
        /// this instance.
        /// </summary>
        public bool Filter(string name)
        {
            // Reads the General held by EditSettings, so both machine-type checks and MeasureScale
            // follow the settings being edited rather than anything this Feedback owns.
            var t = EditSettings.YAxisSettings.General;
            // Takes ParallelSwitch from the Feedback in EditSettings, not this instance, so
            // calling Filter on another Feedback still follows the edited one.
            var f = EditSettings.YAxisSettings.Feedback;
            // Example: an electric machine shows Increments and hides LinearScaleResolution, both
            // references, both Y count directions and HardwareLimitEnabled. A demo machine also
            // swaps in Increments but keeps the references.
            return name switch
            {
                nameof(Increments) => t.IsDemoMachine || t.IsElectricMachine,
                nameof(LinearScaleResolution) => !t.IsDemoMachine && !t.IsElectricMachine,
                nameof(LevelingSpeed) => f.ParallelSwitch != ESwitchTag.NoSwitch,
                nameof(MeasureResolution) or nameof(MeasureDistance) or nameof(M1CountDirection) or nameof(M2CountDirection) => t.MeasureScale == EModeVal.Yes,
                nameof(ReferenceLeft) or nameof(Y1CountDirection) or nameof(Y2CountDirection) or nameof(ReferenceRight) or nameof(HardwareLimitEnabled) => !t.IsElectricMachine,
                _ => true
            };
        }
    }

    /// <summary>
    /// Pressure control settings; the servo pump defaults hold only until the user changes them.
    /// </summary>
    public class PressureValve
    {
        /// <summary>
        /// Servo pump defaults: displacement 16 within its 1 to 100 range, rated speed 1500 within
        /// 10 to 10000, and rated torque 38 within 1 to 1000.
        /// </summary>
        private double mPPumpDisplacement = 16.0;
        private int mRatedMotorSpeed = 1500;
        private double mRatedMotorTorque = 38.0;
        private int mMaxMotorTorque = 300;
        /// <summary>
        /// All three speed factors start at 1.0, inside their shared 0.1 to 10.0 range.
        /// </summary>
        private double mPressingSpeedFactor = 1.0;
        private double mDecompressionSpeedFactor = 1.0;
        private double mOpeningSpeedFactor = 1.0;
        /// <summary>
        /// Every pump speed default lies within the shared 0 to 3000 range. Opening at 1600 is the
        /// highest and idle at 60 the lowest.
        /// </summary>
        private double mPumpSpeedIdle = 60.0;
        private double mPumpSpeedClosing = 100;
        private double mPumpSpeedPressingLow = 200.0;
        private double mPumpSpeedPressingHigh = 1500.0;
        private double mPumpSpeedHolding = 500.0;
        private double mPumpSpeedDecompression = 400.0;
        private double mPumpSpeedOpening = 1600.0;
        private double mPumpSpeedRefOpening = 1400.0;
        private double mPumpSpeedUDP = 1000.0;
        private double mPumpSpeedManual = 1200.0;

        /// <summary>
        /// PressureCtrlType decides most of Filter. ServoMotor shows the pump and motor entries.
        /// VDrive106 shows PressureCtrlMethod and, together with the VDrive106 method,
        /// PressureValveCurrent.
        /// </summary>
        private EPressureControlType mPressureCtrlType;
        private EPressureControlMethod mPressureCtrlMethod;
        private int mPressureValveCurrent;
        private int mNumberOfPressureValves;
        private ESwitch mCalibration;
        private double mPMinimum;
        private double mForceMaximum;
        private ETorqueCalcMethod mTorqueCalcMethod;

        [Id(150), Level(3), Regen, GroupSettings(1016)]
        public EPressureControlType PressureCtrlType
        {
            get => mPressureCtrlType;
            set => mPressureCtrlType = value;
        }

        [Id(161), Level(3), Regen]
        public EPressureControlMethod PressureCtrlMethod
        {
            get => mPressureCtrlMethod;
            set => mPressureCtrlMethod = value;
        }

        [Id(58), Level(3), Range(0, 3000), Current]
        public int PressureValveCurrent
        {
            get => mPressureValveCurrent;
            set => mPressureValveCurrent = value;
        }

        [Id(59), Level(3), Range(1, 2), Skip]
        public int NumberOfPressureValves
        {
            get => mNumberOfPressureValves;
            set => mNumberOfPressureValves = value;
        }

        [Id(61), Level(3), Regen]
        public ESwitch Calibration
        {
            get => mCalibration;
            set => mCalibration = value;
        }

        [Id(60), Level(3), Range(0, 99), Pressure, GroupSettings(1017)]
        public double PMinimum
        {
            get => mPMinimum;
            set => mPMinimum = value;
        }

        [Id(62), Level(3), Range(0, 99999), Force]
        public double ForceMaximum
        {
            get => mForceMaximum;
            set => mForceMaximum = value;
        }

        [Id(151), Level(3), Range(1, 100), VolumeInCC, GroupSettings(1068)]
        public double PPumpDisplacement
        {
            get => mPPumpDisplacement;
            set => mPPumpDisplacement = value;
        }

        [Id(152), Level(3), Range(10, 10000), RotationalSpeed]
        public int RatedMotorSpeed
        {
            get => mRatedMotorSpeed;
            set => mRatedMotorSpeed = value;
        }

        [Id(153), Level(3), Range(1, 1000), Torque]
        public double RatedMotorTorque
        {
            get => mRatedMotorTorque;
            set => mRatedMotorTorque = value;
        }

        /// <summary>
        /// A percentage of rated torque, so up to 500 percent is allowed; the default 300 means
        /// three times RatedMotorTorque, 3 × 38 = 114.
        /// </summary>
        [Id(154), Level(3), Range(1, 500), Percent]
        public int MaxMotorTorque
        {
            get => mMaxMotorTorque;
            set => mMaxMotorTorque = value;
        }

        [Id(157), Level(3), Regen]
        public ETorqueCalcMethod TorqueCalcMethod
        {
            get => mTorqueCalcMethod;
            set => mTorqueCalcMethod = value;
        }

        [Id(158), Level(3), Skip, Range(0.1, 10.0), GroupSettings(1077)]
        public double PressingSpeedFactor
        {
            get => mPressingSpeedFactor;
            set => mPressingSpeedFactor = value;
        }

        [Id(159), Level(3), Skip, Range(0.1, 10.0)]
        public double DecompressionSpeedFactor
        {
            get => mDecompressionSpeedFactor;
            set => mDecompressionSpeedFactor = value;
        }

        [Id(160), Level(3), Skip, Range(0.1, 10.0)]
        public double OpeningSpeedFactor
        {
            get => mOpeningSpeedFactor;
            set => mOpeningSpeedFactor = value;
        }

        [Level(3), Id(170), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedIdle
        {
            get => mPumpSpeedIdle;
            set => mPumpSpeedIdle = value;
        }

        [Level(3), Id(171), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedClosing
        {
            get => mPumpSpeedClosing;
            set => mPumpSpeedClosing = value;
        }

        [Level(3), Id(172), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedPressingLow
        {
            get => mPumpSpeedPressingLow;
            set => mPumpSpeedPressingLow = value;
        }

        [Level(3), Id(173), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedPressingHigh
        {
            get => mPumpSpeedPressingHigh;
            set => mPumpSpeedPressingHigh = value;
        }

        [Level(3), Id(174), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedHolding
        {
            get => mPumpSpeedHolding;
            set => mPumpSpeedHolding = value;
        }

        [Level(3), Id(175), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedDecompression
        {
            get => mPumpSpeedDecompression;
            set => mPumpSpeedDecompression = value;
        }

        [Level(3), Id(176), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedOpening
        {
            get => mPumpSpeedOpening;
            set => mPumpSpeedOpening = value;
        }

        [Level(3), Id(177), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedRefOpening
        {
            get => mPumpSpeedRefOpening;
            set => mPumpSpeedRefOpening = value;
        }

        [Level(3), Id(178), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedUDP
        {
            get => mPumpSpeedUDP;
            set => mPumpSpeedUDP = value;
        }

        [Level(3), Id(179), Range(0, 3000), RotationalSpeed]
        public double PumpSpeedManual
        {
            get => mPumpSpeedManual;
            set => mPumpSpeedManual = value;
        }

        /// <summary>
        /// While crowning calibration is on, only Off is offered, so both calibrations can't be
        /// switched on together.
        /// </summary>
        public static List<ESwitch> GetCalibrationValues()
        {
            // Static, so it looks only at the Crowning settings in EditSettings and not at this
            // instance.
            return EditSettings.YAxisSettings.Crowning.CalibON == ESwitch.On
                ? new List<ESwitch> { ESwitch.Off }
                : new List<ESwitch> { ESwitch.On, ESwitch.Off };
        }

        /// <summary>
        /// With Calibration on, only PressureTable is allowed, because a servo-linear calculation
        /// would not use the calibration table.
        /// </summary>
        public List<ETorqueCalcMethod> GetTorqueCalcMethodValues()
        {
            // Reads this instance's Calibration, unlike GetCalibrationValues, which reads Crowning
            // through EditSettings; it is an instance method for that read.
            return Calibration == ESwitch.On
                ? new List<ETorqueCalcMethod> { ETorqueCalcMethod.PressureTable }
                : new List<ETorqueCalcMethod> { ETorqueCalcMethod.ServoLinear, ETorqueCalcMethod.PressureTable };
        }

        /// <summary>
        /// Order counts: the electric machine check comes first and hides everything except
        /// ForceMaximum, even the calibrate command.
        /// </summary>
        public bool Filter(string name)
        {
            if (EditSettings.YAxisSettings.General.IsElectricMachine)
            {
                // Example: name PumpSpeedIdle on an electric machine returns false even when
                // PressureCtrlType is ServoMotor.
                return name == nameof(ForceMaximum);
            }

            if (name == nameof(Calibrate))
            {
                // Calibration is read from MLib.YAxisSettings, while the rest of this check reads
                // this instance; the two can differ while the user edits.
                return MLib.YAxisSettings.PressureValve.Calibration == ESwitch.On && (PressureCtrlType == EPressureControlType.VDrive106 || TorqueCalcMethod == ETorqueCalcMethod.PressureTable);
            }

            var kOTable = EditSettings.YAxisSettings.General.KOTable;

            // Shown whenever a feedback valve is configured, whatever the control type or torque
            // method.
            if (name == nameof(CalibrateValves))
            {
                return EditSettings.YAxisSettings.IsFeedbackValveConfigured;
            }

            // Needs both the VDrive106 type and the VDrive106 method, so with ServoMotor, or with
            // another method, it is hidden.
            if (name == nameof(PressureValveCurrent))
            {
                return PressureCtrlType == EPressureControlType.VDrive106 && PressureCtrlMethod == EPressureControlMethod.VDrive106;
            }

            // Same condition as the Calibrate command, but without that command's check that
            // calibration is on in MLib.YAxisSettings.
            if (name == nameof(Calibration))
            {
                return PressureCtrlType == EPressureControlType.VDrive106 || TorqueCalcMethod == ETorqueCalcMethod.PressureTable;
            }

            // Example: PressureCtrlType ServoMotor shows all eighteen pump and motor entries
            // listed here, including TorqueCalcMethod; any other type hides them all.
            if (name is nameof(PPumpDisplacement)
                or nameof(RatedMotorSpeed)
                or nameof(RatedMotorTorque)
                or nameof(MaxMotorTorque)
                or nameof(TorqueCalcMethod)
                or nameof(PressingSpeedFactor)
                or nameof(DecompressionSpeedFactor)
                or nameof(OpeningSpeedFactor)
                or nameof(PumpSpeedIdle)
                or nameof(PumpSpeedClosing)
                or nameof(PumpSpeedPressingLow)
                or nameof(PumpSpeedPressingHigh)
                or nameof(PumpSpeedHolding)
                or nameof(PumpSpeedDecompression)
                or nameof(PumpSpeedOpening)
                or nameof(PumpSpeedRefOpening)
                or nameof(PumpSpeedUDP)
                or nameof(PumpSpeedManual))
            {
                // The pump and motor settings apply only when pressure is controlled by a servo
                // motor.
                return PressureCtrlType == EPressureControlType.ServoMotor;
            }

            if (name == nameof(PressureCtrlMethod))
            {
                // The control method is chosen only for the VDrive106 control type;
                // PressureValveCurrent in turn needs the VDrive106 method.
                return PressureCtrlType == EPressureControlType.VDrive106;
            }

            // Names not tested above, such as PMinimum, ForceMaximum, PressureCtrlType and
            // NumberOfPressureValves, are shown on non-electric machines.
            return true;
        }

        /// <summary>
        /// Static command that Filter shows only under the Calibrate condition above: calibration
        /// on in MLib.YAxisSettings, and either the VDrive106 type or the PressureTable method.
        /// </summary>
        [RACmd, Level(3)]
        public static void Calibrate()
        {
            // Opens the calibration dialog for voltage against pressure.
            new Calibration(true, EMeasure.Voltage, EMeasure.Pressure).ShowDialog();
        }
    }
}
