/*
 * Holds EPrax drive parameters as plain properties backed by fields with default values.
 * Attributes on each property give it a level, an id, a unit kind, a range or DynamicRange, and a
 * display order. The first property of each block also carries a group number. Every DynamicRange
 * speed has a matching Get…Range method, and all of these return the same symmetric range derived
 * from EPraxMaxMotorSpeed, so that one setting bounds the others. Filter reports whether the
 * configured machine type is Hybrid.
 */
namespace RightAngle
{
    //General
    using Flux.API;
    using System;
    using System.Drawing.Design;
    using System.Linq;

    /// <summary>
    /// EPrax machine related settings.
    /// </summary>
    public class EPraxSettings
    {
        /// <summary>
        /// Opens group 625. The default is 10, within the declared 0–100 percent range.
        /// </summary>
        [GroupSettings(625)]
        [Level(2)][Id(1225, 0)][Percent][Range(0, 100)][Order(10)]
        public double MinTorqueForPressing
        {
            get => mMinTorqueForPressing;
            set => mMinTorqueForPressing = value;
        }

        /// <summary>
        /// The default is 90 percent.
        /// </summary>
        [Level(2)][Id(1202, 0)][Percent][Range(0, 100)][Order(17)]
        public double MaxTorqueControl
        {
            get => mMaxTorqueControl;
            set => mMaxTorqueControl = value;
        }

        /// <summary>
        /// A length limited to 0–100. The default is 5.
        /// </summary>
        [Level(2)][Id(1226, 0)][Length][Range(0, 100)][Order(21)]
        public double MinDistFastDownValve
        {
            get => mMinDistFastDownValve;
            set => mMinDistFastDownValve = value;
        }

        /// <summary>
        /// The default is 2500 within 0–5000. This value also sets the limits returned by
        /// GetMotorSpeedRange for all five DynamicRange speeds, so lowering it narrows their
        /// allowed range.
        /// </summary>
        [Level(2)][Id(1200, 0)][Range(0, 5000)][RotationalSpeed][Regen][Order(28)]
        public int EPraxMaxMotorSpeed
        {
            get => mEPraxMaxMotorSpeed;
            set => mEPraxMaxMotorSpeed = value;
        }

        /// <summary>
        /// An integer force limited to 0–1000. The default is 500.
        /// </summary>
        [Level(2)][Id(1201, 0)][Force][Range(0, 1000)][Order(35)]
        public int MaxForcePerSide
        {
            get => mMaxForcePerSide;
            set => mMaxForcePerSide = value;
        }

        [Level(2)][Id(1207, 0)][Percent][Range(0, 100)][Order(39)]
        public double FastClosingTorque
        {
            get => mFastClosingTorque;
            set => mFastClosingTorque = value;
        }

        [Level(2)][Id(1215, 0)][Percent][Range(0, 100)][Order(46)]
        public double OpeningTorque
        {
            get => mOpeningTorque;
            set => mOpeningTorque = value;
        }

        /// <summary>
        /// A time limited to 0–10000. The default is 50.
        /// </summary>
        [Level(2)][Id(1220, 0)][Time][Range(0, 10000)][Order(50)]
        public int DriveDisableDelay
        {
            get => mDriveDisableDelay;
            set => mDriveDisableDelay = value;
        }

        /// <summary>
        /// Declared here without an initializer, so it defaults to 0, unlike the other fields,
        /// which are initialized at the end of the class.
        /// </summary>
        private int mPreHeatingTime;

        [Level(2)][Id(1221, 0)][Time][Range(0, 10000)][Order(54)]
        public int PreHeatingTime
        {
            get => mPreHeatingTime;
            set => mPreHeatingTime = value;
        }

        /// <summary>
        /// Opens group 626. The default is 200.
        /// </summary>
        [GroupSettings(626)]
        [Level(2)][Id(1203, 0)][Time][Range(0, 10000)][Order(58)]
        public int HighSpeedDownDelay
        {
            get => mHighSpeedDownDelay;
            set => mHighSpeedDownDelay = value;
        }

        [Level(2)][Id(1204, 0)][Time][Range(0, 5000)][Order(65)]
        public int HighSpeedDownSolDelay
        {
            get => mHighSpeedDownSolDelay;
            set => mHighSpeedDownSolDelay = value;
        }

        [Level(2)][Id(1205, 0)][Percent][Range(0, 100)][Order(72)]
        public double HighSpeedDownTorque
        {
            get => mHighSpeedDownTorque;
            set => mHighSpeedDownTorque = value;
        }

        /// <summary>
        /// Its bounds come from GetHighSpeedDownSpeedRange instead of a fixed Range. The default is
        /// 1500, which lies within [-2500, 2500] while the maximum speed is 2500.
        /// </summary>
        [Level(2)][Id(1206, 0)][DynamicRange][RotationalSpeed][Order(79)]
        public int HighSpeedDownSpeed
        {
            get => mHighSpeedDownSpeed;
            set => mHighSpeedDownSpeed = value;
        }

        /// <summary>
        /// Opens group 631. The default is 50.
        /// </summary>
        [GroupSettings(631)]
        [Level(2)][Id(1208, 0)][Time][Range(0, 10000)][Order(83)]
        public int MuteDelay
        {
            get => mMuteDelay;
            set => mMuteDelay = value;
        }

        [Level(2)][Id(1222, 0)][Time][Range(0, 5000)][Order(87)]
        public int LowSpeedDownDelay
        {
            get => mLowSpeedDownDelay;
            set => mLowSpeedDownDelay = value;
        }

        [Level(2)][Id(1223, 0)][Percent][Range(0, 100)][Order(94)]
        public double LowSpeedDownTorque
        {
            get => mLowSpeedDownTorque;
            set => mLowSpeedDownTorque = value;
        }

        /// <summary>
        /// Bounded by GetLowSpeedDownSpeedRange. The default is 500.
        /// </summary>
        [Level(2)][Id(1224, 0)][DynamicRange][RotationalSpeed][Order(101)]
        public int LowSpeedDownSpeed
        {
            get => mLowSpeedDownSpeed;
            set => mLowSpeedDownSpeed = value;
        }

        /// <summary>
        /// Opens group 627. The default is 50.
        /// </summary>
        [GroupSettings(627)]
        [Level(2)][Id(1211, 0)][Time][Range(0, 10000)][Order(105)]
        public int SwitchingDelay
        {
            get => mSwitchingDelay;
            set => mSwitchingDelay = value;
        }

        [Level(2)][Id(1209, 0)][Percent][Range(0, 100)][Order(109)]
        public double LowSpeedUpTorque
        {
            get => mLowSpeedUpTorque;
            set => mLowSpeedUpTorque = value;
        }

        /// <summary>
        /// The default is -1500. A negative value is allowed because the dynamic range is symmetric
        /// around zero.
        /// </summary>
        [Level(2)][Id(1210, 0)][DynamicRange][RotationalSpeed][Order(113)]
        public int LowSpeedUpSpeed
        {
            get => mLowSpeedUpSpeed;
            set => mLowSpeedUpSpeed = value;
        }

        /// <summary>
        /// Opens group 630. The default is 100.
        /// </summary>
        [GroupSettings(630)]
        [Level(2)][Id(1216, 0)][Time][Range(0, 10000)][Order(117)]
        public int LowSpeedUpDelay
        {
            get => mLowSpeedUpDelay;
            set => mLowSpeedUpDelay = value;
        }

        /// <summary>
        /// Carries an extra Skip attribute. The default is 50.
        /// </summary>
        [Level(2)][Id(1217, 0)][Time][Range(0, 10000)][Skip][Order(121)]
        public int LowSpeedUpDeadTime
        {
            get => mLowSpeedUpDeadTime;
            set => mLowSpeedUpDeadTime = value;
        }

        [Level(2)][Id(1218, 0)][Percent][Range(0, 100)][Order(125)]
        public double PreOpeningLowSpeedUpTorque
        {
            get => mPreOpeningLowSpeedUpTorque;
            set => mPreOpeningLowSpeedUpTorque = value;
        }

        [Level(2)][Id(1219, 0)][DynamicRange][RotationalSpeed][Order(132)]
        public int PreOpeningLowSpeedUpSpeed
        {
            get => mPreOpeningLowSpeedUpSpeed;
            set => mPreOpeningLowSpeedUpSpeed = value;
        }

        /// <summary>
        /// Opens group 628. The default is 100.
        /// </summary>
        [GroupSettings(628)]
        [Level(2)][Id(1212, 0)][Time][Range(0, 10000)][Order(139)]
        public int HighSpeedUpDelay
        {
            get => mHighSpeedUpDelay;
            set => mHighSpeedUpDelay = value;
        }

        [Level(2)][Id(1213, 0)][Percent][Range(0, 100)][Order(143)]
        public double HighSpeedUpTorque
        {
            get => mHighSpeedUpTorque;
            set => mHighSpeedUpTorque = value;
        }

        [Level(2)][Id(1214, 0)][DynamicRange][RotationalSpeed][Order(147)]
        public int HighSpeedUpSpeed
        {
            get => mHighSpeedUpSpeed;
            set => mHighSpeedUpSpeed = value;
        }

        /// <summary>
        /// Each method is named after one DynamicRange property and returns the identical shared
        /// range.
        /// </summary>
        public Tuple<double, double> GetHighSpeedDownSpeedRange() => GetMotorSpeedRange();
        public Tuple<double, double> GetLowSpeedUpSpeedRange() => GetMotorSpeedRange();
        public Tuple<double, double> GetHighSpeedUpSpeedRange() => GetMotorSpeedRange();
        public Tuple<double, double> GetPreOpeningLowSpeedUpSpeedRange() => GetMotorSpeedRange();
        public Tuple<double, double> GetLowSpeedDownSpeedRange() => GetMotorSpeedRange();

        /// <summary>
        /// Ignores its argument and returns true only when the edited YAxis general machine type is
        /// Hybrid.
        /// </summary>
        public static bool Filter(string a) => EditSettings.YAxisSettings.General.MachineType == EMachineType.Hybrid;

        private Tuple<double, double> GetMotorSpeedRange() 
        {
            // Math.Max keeps the range from collapsing. A maximum speed of 0 gives (-1, 1) rather
            // than (0, 0), and 2500 gives (-2500, 2500).
            double max = Math.Max(1, EPraxMaxMotorSpeed);
            return Tuple.Create(-max, max);
        }

        /// <summary>
        /// Defaults for the backing fields, listed in the same group order as the properties.
        /// </summary>
        private double mMinTorqueForPressing = 10;
        private double mMaxTorqueControl = 90;
        private double mMinDistFastDownValve = 5;
        private int mEPraxMaxMotorSpeed = 2500;
        private int mMaxForcePerSide = 500;
        private double mFastClosingTorque = 100;
        private double mOpeningTorque = 100;
        private int mDriveDisableDelay = 50;

        private int mHighSpeedDownDelay = 200;
        private int mHighSpeedDownSolDelay = 150;
        private double mHighSpeedDownTorque = 5;
        private int mHighSpeedDownSpeed = 1500;

        private int mMuteDelay = 50;
        private int mLowSpeedDownDelay = 1000;
        private double mLowSpeedDownTorque = 10;
        private int mLowSpeedDownSpeed = 500;

        private int mSwitchingDelay = 50;
        private double mLowSpeedUpTorque = 100;
        private int mLowSpeedUpSpeed = -1500;

        private int mLowSpeedUpDelay = 100;
        private int mLowSpeedUpDeadTime = 50;
        private double mPreOpeningLowSpeedUpTorque = 20;
        private int mPreOpeningLowSpeedUpSpeed = 1000;

        private int mHighSpeedUpDelay = 100;
        private double mHighSpeedUpTorque = 30;
        private int mHighSpeedUpSpeed = 1000;
    }
}
