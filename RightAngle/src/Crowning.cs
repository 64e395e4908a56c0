/*
 * Holds the crowning configuration as plain properties that are read and written directly. A few
 * members also reach shared state. The MotorType setter adds or removes the CROWN axis through
 * EditSettings. The ClosedControl getter hides its stored value outside Hydraulic mode. Filter
 * gives a yes/no answer for each property name, built from the current modes plus global settings
 * in MLib and EditSettings. GetMeasure picks a unit attribute for Hystersis,
 * GetCrownHomePositionRange derives bounds from the two stroke settings, and CrownCalibrate opens
 * a Calibration window whose measures depend on the motor setup.
 */
using System;
using System.Collections.Generic;

namespace RightAngle
{
    public class Crowning
    {
        /// <summary>
        /// Fields declared here have no initializer, so they start at their type defaults: the zero
        /// member of each enum, and 0 or 0.0 for the numbers. The fields declared further down
        /// beside their properties carry explicit starting values instead.
        /// </summary>
        private ECrowningMode mCrowningMode;
        private EMotorType mMotorType;
        private EPressureControlMethod mPressureCtrlMethod;
        private int mValveCurrent;
        private EModeVal mClosedControl;
        private int mMinStroke;
        private int mMaxStroke;
        private ECrowningCalibMode mCalibMode;
        private ESwitch mCalibON;
        private double mMinVoltage;
        private double mMaxVoltage;
        private int mHystersis;
        private double mGain;
        private double mOffset;
        private double mSpan;
        private double mMiddle;
        private double mCrownPGain;
        private double mCrownDGain;
        private EDirection mCrownCountDir;
        private int mCrownOffsetDist;

        [GroupSettings(1039)]
        [Id(136, 0)]
        [Level(3)]
        [Regen]
        public ECrowningMode CrowningMode
        {
            get { return mCrowningMode; }
            set { mCrowningMode = value; }
        }
        [Level(3)]
        [Regen]
        public EMotorType MotorType
        {
            get { return mMotorType; }
            // The setter stores the value first and then always calls AddOrRemoveAxis, even when
            // the new value equals the old one.
            set
            {
                mMotorType = value;

                // The flag is true only for Servo, so assigning Induction or any other motor type
                // passes false for the CROWN axis.
                EditSettings.AddOrRemoveAxis("CROWN", value == EMotorType.Servo, null);
            }
        }
        [Id(162,0)]
        [Level(3)]
        [Regen]
        public EPressureControlMethod PressureCtrlMethod
        {
            get { return mPressureCtrlMethod; }
            set { mPressureCtrlMethod = value; }
        }
        [Id(137, 0)]
        [Current]
        [Level(3)]
        [Range(0, 3000)]
        
        public int ValveCurrent
        {
            get { return mValveCurrent; }
            set { mValveCurrent = value; }
        }

        [Level(3)]
        [Id(182, 0)]
        [Regen]
        public EModeVal ClosedControl
        {
            // The stored value is kept while the mode is not Hydraulic. For example, with Yes
            // stored, switching to Motorized makes the getter return No, and switching back to
            // Hydraulic returns Yes again.
            get 
            {
                if (CrowningMode != ECrowningMode.Hydraulic)
                    return EModeVal.No;

                return mClosedControl;
            }
            set { mClosedControl = value; }
        }

        [GroupSettings(2023)]
        [Id(138, 0)]
        [LengthMicron]
        [Level(3)]
        [Regen]
        [Range(0, 1000)]
        
        public int MinStroke
        {
            // MinStroke and MaxStroke also serve as the bounds returned by
            // GetCrownHomePositionRange.
            get { return mMinStroke; }
            set { mMinStroke = value; }
        }

        [Id(139, 0)]
        [LengthMicron]
        [Level(3)]
        [Regen]
        [Range(0, 5000)]
        
        public int MaxStroke
        {
            get { return mMaxStroke; }
            set { mMaxStroke = value; }
        }

        [Id(140, 0)]
        [Level(3)]
        public ECrowningCalibMode CalibMode
        {
            get { return mCalibMode; }
            set { mCalibMode = value; }
        }
        [Id(141, 0)]
        [Level(3)]
        public ESwitch CalibON
        {
            get { return mCalibON; }
            set { mCalibON = value; }
        }

        [Id(142, 0)]
        [Voltage]
        [Level(3)]
        [Range(0, 10)]
        public double MinVoltage
        {
            get { return mMinVoltage; }
            set { mMinVoltage = value; }
        }

        [Id(143, 0)]
        [Voltage]
        [Level(3)]
        [Range(0, 10)]
        public double MaxVoltage
        {
            get { return mMaxVoltage; }
            set { mMaxVoltage = value; }
        }

        [Id(144, 0)]
        [Level(3)]
        [Range(0, 10000)]
        public int Hystersis
        {
            get { return mHystersis; }
            set { mHystersis = value; }
        }

        [Level(3)]
        [Range(0.001, 10)]
        public double Gain
        {
            get { return mGain; }
            set { mGain = value; }
        }

        [Level(3)]
        [Range(-5, 5)]
        [Length]
        public double Offset
        {
            get { return mOffset; }
            set { mOffset = value; }
        }
        [Range(-9999, 9999)]
        [Length]
        [Level(3)]
        public double Span
        {
            get { return mSpan; }
            set { mSpan = value; }
        }
        [Range(-9999, 9999)]
        [Length]
        [Level(3)]
        public double Middle
        {
            get { return mMiddle; }
            set { mMiddle = value; }
        }

        [GroupSettings(632)]
        [Level(3)]
        [Id(183, 0)]
        [Range(0.1, 10.0)]
        [FieldStrength]
        public double CrownScaling
        {
            get { return mCrownScaling; }
            set { mCrownScaling = value; }
        }
        /// <summary>
        /// The field initializer runs at construction, so CrownScaling reads 1.0 until it is set,
        /// even though the field is declared after its property.
        /// </summary>
        private double mCrownScaling = 1.0;

        [Level(3)]
        [Id(184, 0)]
        [Range(0, 100)]
        public double CrownPGain
        {
            get { return mCrownPGain; }
            set { mCrownPGain = value; }
        }

        [Level(3)]
        [Id(185, 0)]
        [Range(0, 10)]
        [TimeInS]
        public double CrownIGain
        {
            get { return mCrownIGain; }
            set { mCrownIGain = value; }
        }
        private double mCrownIGain = 1.0;


        [Level(3)]
        [Id(186, 0)]
        [Range(0, 10)]
        [TimeInS]
        [Skip]
        public double CrownDGain
        {
            get { return mCrownDGain; }
            set { mCrownDGain = value; }
        }

        [Level(3)]
        [Id(187, 0)]
        public EDirection CrownCountDir
        {
            get { return mCrownCountDir; }
            set { mCrownCountDir = value; }
        }

        [Level(3)]
        [Id(188, 0)]
        [Range(0, 10000)]
        [LengthMicron]
        public int CrownOffsetDist
        {
            get { return mCrownOffsetDist; }
            set { mCrownOffsetDist = value; }
        }

        [Level(3)]
        [Id(189, 0)]
        [Range(0, 5000)]
        [LengthMicron]
        public int CrownMaxSoftLimit
        {
            get { return mCrownMaxSoftLimit; }
            set { mCrownMaxSoftLimit = value; }
        }
        private int mCrownMaxSoftLimit = 1000;

        [GroupSettings(2032)]
        [Level(3)]
        [Range(0.1, 5.0)]
        public double CrownStiffnessFactor
        {
            get { return mCrownStiffnessFactor; }
            set { mCrownStiffnessFactor = value; }
        }
        private double mCrownStiffnessFactor = 1.0;

        [Level(3)]
        [Range(0.1, 5.0)]
        public double CrownRigitidyFactor
        {
            get { return mCrownRigitidyFactor; }
            set { mCrownRigitidyFactor = value; }
        }
        private double mCrownRigitidyFactor = 1.0;

        [Level(3)]
        [GroupSettings(604)]
        [Id(148, 0)]
        [Voltage]
        [Range(0.0, 10.0)]
        public double CrownPresetVoltage
        {
            get { return mCrownPresetVoltage; }
            set { mCrownPresetVoltage = value; }
        }
        private double mCrownPresetVoltage;

        [Level(3)]
        [Id(149, 0)]
        [TimeInS]
        [Range(0.0, 100.0)]
        public double CrownPresetDuration
        {
            get { return mCrownPresetDuration; }
            set { mCrownPresetDuration = value; }
        }
        private double mCrownPresetDuration;
        /// <summary>
        /// The three home-related settings start at 300, 200 and 300 rather than zero.
        /// </summary>
        private int mCrownHomePosition = 300;
        private int mCrownHomeWaitTime = 200;
        private int mCrownHomeDelayPgmTime = 300;

        [Level(3)]
        [GroupSettings(663)]
        [Id(194, 0)]
        [LengthMicron]
        [DynamicRange]
        public int CrownHomePosition
        {
            get { return mCrownHomePosition; }
            set { mCrownHomePosition = value; }
        }

        [Level(3)]
        [Id(195, 0)]
        [Time]
        [Range(0.0, 5000.0)]
        
        public int CrownHomeWaitTime
        {
            get { return mCrownHomeWaitTime; }
            set { mCrownHomeWaitTime = value; }
        }

        [Level(3)]
        [Id(196, 0)]
        [Time]
        [Range(0.0, 5000.0)]
        
        public int CrownHomeDelayPgmTime
        {
            get { return mCrownHomeDelayPgmTime; }
            set { mCrownHomeDelayPgmTime = value; }
        }

        public static List<ESwitch> GetCalibONValues()
        {
            // This method is static and ignores this object's own CalibON. It reads the Y axis
            // pressure valve calibration switch: when that switch is On only Off is returned,
            // otherwise both On and Off. The collection expressions build a new List<ESwitch> on
            // each call.
            return EditSettings.YAxisSettings.PressureValve.Calibration == ESwitch.On ? [ESwitch.Off] : [ESwitch.On, ESwitch.Off];
        }

        public Tuple<double, double> GetCrownHomePositionRange()
        {
            // The bounds are whatever the stroke settings hold, widened to double; MinStroke 100
            // and MaxStroke 2000 give (100.0, 2000.0). The order of the two values is not checked
            // here.
            return new Tuple<double, double>(MinStroke, MaxStroke);
        }

        /// <summary>
        /// The when guards are tried top to bottom, and Hydraulic mode is tested first. Both
        /// motorized helpers require Motorized mode, so at most one Hystersis case can match. For
        /// example, Motorized with Servo yields RotationInCntsAttribute.It. Any other name, or
        /// Hystersis in a mode none of the guards covers, yields null.
        /// </summary>
        public MeasureAttribute GetMeasure(string name) => name switch
        {
            nameof(Hystersis) when CrowningMode == ECrowningMode.Hydraulic => LengthMicronAttribute.It,
            nameof(Hystersis) when IsInductionMotorized => VoltageInmVAttribute.It,
            nameof(Hystersis) when IsServoMotorized => RotationInCntsAttribute.It,
            _ => null,
        };

        public bool Filter(string name)
        {
            // The name checks run in order and the first match decides. Every name not listed here
            // reaches the final true.
            if (name == nameof(ValveCurrent))
            {
                // Both conditions are required; a Hydraulic setup with any other pressure control
                // method returns false.
                return CrowningMode == ECrowningMode.Hydraulic && PressureCtrlMethod == EPressureControlMethod.VDrive106;
            }
            if (name == nameof(CrownCalibrate))
            {
                // This reads CalibON from MLib.YAxisSettings rather than from this instance.
                return MLib.YAxisSettings.Crowning.CalibON == ESwitch.On;
            }
            else if (name == nameof(CrownStiffnessFactor) || name == nameof(CrownRigitidyFactor))
            {
                // Both factor names answer the same way: true for every deflection method except
                // Calibration.
                return MLib.Default.BendPgm.DeflectionMethod != EDeflectionMethod.Calibration;
            }
            else if (name == nameof(CrownScaling) || name == nameof(CrownPGain) || name == nameof(CrownIGain)
                || name == nameof(CrownDGain) || name == nameof(CrownCountDir) || name == nameof(CrownOffsetDist)
                || name == nameof(CrownMaxSoftLimit))
            {
                // The ClosedControl getter already yields No outside Hydraulic mode. These names
                // are therefore true only in Hydraulic mode with Yes stored in ClosedControl.
                return ClosedControl == EModeVal.Yes && CrowningMode != ECrowningMode.Motorized;
            }
            else if (name == "ClosedControl" || name == "CrownPresetDuration" || name == "CrownPresetVoltage"
               || name == "PressureCtrlMethod")
            {
                return CrowningMode == ECrowningMode.Hydraulic;
            }
            else if (name == nameof(MotorType))
            {
                return CrowningMode == ECrowningMode.Motorized;
            }

            // Names not matched above, including misspelled ones, return true.
            return true;
        }

        [RACmd]
        [Level(3)]
        public void CrownCalibrate()
        {
            // The first measure is Rotation only when IsServoMotorized holds; every other setup,
            // including hydraulic, passes Voltage. The second measure is always LengthMicron.
            Calibration cal = new Calibration(false, IsServoMotorized ? EMeasure.Rotation : EMeasure.Voltage,
                EMeasure.LengthMicron);

            cal.ShowDialog();
        }

        /// <summary>
        /// Both helpers require Motorized mode, so a Servo or Induction value left in MotorType
        /// while in Hydraulic mode makes both false.
        /// </summary>
        private bool IsServoMotorized => (CrowningMode == ECrowningMode.Motorized && MotorType == EMotorType.Servo);
        private bool IsInductionMotorized => (CrowningMode == ECrowningMode.Motorized && MotorType == EMotorType.Induction);
    }
}
