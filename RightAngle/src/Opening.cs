/*
 * Holds the opening-motion settings, most with non-zero starting values, for one settings variant
 * chosen at construction. The ESettings passed in, Warm unless given, is stored read-only and is
 * used only by Filter. Filter first blocks every name for a Cold instance when the cold sequencer
 * option is not On. It then limits PrimeMode, PressureAtEnd and DwellAtEnd according to global
 * settings read through EditSettings.
 */
using System;

namespace RightAngle
{
    public class Opening
    {
        /// <summary>
        /// The mode is stored in a readonly field, so a given Opening object stays Warm or Cold for
        /// its whole lifetime.
        /// </summary>
        public Opening(ESettings settings = ESettings.Warm)
        {
            mMode = settings;
        }
        /// <summary>
        /// Chains to the public constructor with Warm, so this path also ends with mMode set to
        /// Warm.
        /// </summary>
        private Opening() : this(ESettings.Warm) { }
        private int mMaxOperatingSpeed = 150;
        private int mAccelerationMax = 300;
        private int mDecelerationZero = 300;
        private int mOpeningSpeed = 60;
        private double mPOGain = 8.0;
        private double mOFeedForwardFriction = 60;
        private double mOFeedForwardGain = 8.0;
        private int mOParallelismGain = 5;
        private int mDelayOpening = 400;
        private int mOPressure = 150;
        private double mUDPPosition = -2.5;
        private double mTrackingLimitation = -12.0;
        private ESwitch mGainScheduling = ESwitch.On;
        /// <summary>
        /// These three fields have no initializer and start at the first EPrimeMode member and at
        /// 0.
        /// </summary>
        private EPrimeMode mPrimeMode;
        private int mPressureAtEnd;
        private int mDwellAtEnd;
        private int mForceOpenSpeed = 20;
        private readonly ESettings mMode;

        [GroupSettings(1036)]
        [Id(123, 540)]
        [Speed]
        [Level(3)]
        [Range(0, 500)]
        public int MaxOperatingSpeed
        {
            get { return mMaxOperatingSpeed; }
            set { mMaxOperatingSpeed = value; }
        }

        [Id(124, 541)]
        [Acceleration]
        [Level(3)]
        [Range(1, 99999)]
        public int AccelerationMax
        {
            get { return mAccelerationMax; }
            set { mAccelerationMax = value; }
        }

        [Id(125, 542)]
        [Acceleration]
        [Level(3)]
        [Range(1, 99999)]
        public int DecelerationZero
        {
            get { return mDecelerationZero; }
            set { mDecelerationZero = value; }
        }

        [Id(126, 543)]
        [Speed]
        [Level(3)]
        [Range(5, 100)]
        public int OpeningSpeed
        {
            get { return mOpeningSpeed; }
            set { mOpeningSpeed = value; }
        }

        [GroupSettings(1037)]
        [Id(127, 544)]
        [Level(3)]
        [Range(0.1, 99.9)]
        public double POGain
        {
            get { return mPOGain; }
            set { mPOGain = value; }
        }

        [Id(128, 545)]
        [Level(3)]
        [Range(0, 999.9)]
        public double OFeedForwardFriction
        {
            get { return mOFeedForwardFriction; }
            set { mOFeedForwardFriction = value; }
        }

        [Id(129, 546)]
        [Level(3)]
        [Range(0, 999.9)]
        public double OFeedForwardGain
        {
            get { return mOFeedForwardGain; }
            set { mOFeedForwardGain = value; }
        }

        [Id(130, 547)]
        [Level(3)]
        [Range(0, 1000)]
        public int OParallelismGain
        {
            get { return mOParallelismGain; }
            set { mOParallelismGain = value; }
        }

        [GroupSettings(1038)]
        [Id(131, 548)]
        [Time]
        [Level(3)]

        [Range(0, 2000)]
        public int DelayOpening
        {
            get { return mDelayOpening; }
            set { mDelayOpening = value; }
        }

        [Id(132, 549)]
        [Pressure]
        [Level(3)]
        [Range(0, 1000)]
        public int OPressure
        {
            get { return mOPressure; }
            set { mOPressure = value; }
        }

        [Id(133, 550)]
        [Length]
        [Level(3)]
        [Range(-9.99, 9.99)]
        public double UDPPosition
        {
            get { return mUDPPosition; }
            set { mUDPPosition = value; }
        }

        [Id(134, 551)]
        [Length]
        [Level(3)]
        [Range(-50, 100)]
        public double TrackingLimitation
        {
            get { return mTrackingLimitation; }
            set { mTrackingLimitation = value; }
        }
        [Id(1103, 554)]
        [Level(3)]
        public EPrimeMode PrimeMode
        {
            get { return mPrimeMode; }
            set { mPrimeMode = value; }
        }

        [Id(146, 552)]
        [Level(3)]
        public ESwitch GainScheduling
        {
            get { return mGainScheduling; }
            set { mGainScheduling = value; }
        }

        [Id(147, 553)]
        [Speed]
        [Level(3)]
        [Range(1, 100)]
        public int ForceOpenSpeed
        {
            get { return mForceOpenSpeed; }
            set { mForceOpenSpeed = value; }
        }

        [GroupSettings(456)]
        [Id(164,0)]
        [Pressure]
        [Level(3)]
        [Range(0, 300)]
        public int PressureAtEnd
        {
            get { return mPressureAtEnd; }
            set { mPressureAtEnd = value; }
        }

        [Id(165,0)]
        [TimeInS]
        [Level(3)]
        [Range(0, 100)]

        public int DwellAtEnd
        {
            get { return mDwellAtEnd; }
            set { mDwellAtEnd = value; }
        }


        public bool Filter(string name)
        {
            // This check comes before any name test. A Cold instance whose cold sequencer option
            // is not On returns false for every name, including the ones that would otherwise fall
            // through to true.
            if (mMode == ESettings.Cold)
            {
                if (EditSettings.General.SequencerOptions.Cold != ESwitch.On)
                {
                    return false;
                }
            }

            if (name == nameof(PrimeMode))
            {
                // PrimeMode is true only for a Hybrid machine type; this check does not depend on
                // the mode.
                return EditSettings.YAxisSettings.General.MachineType == EMachineType.Hybrid;
            }
            else if (name == nameof(PressureAtEnd) || name == nameof(DwellAtEnd))
            {
                // The mode test makes these two names false for every Cold instance, even when the
                // cold option is On. For example, Cold with the option On and name DwellAtEnd
                // passes the gate above and then returns false here. A Warm instance also needs
                // ServoMotor pressure control.
                return ((mMode != ESettings.Cold) && (EditSettings.YAxisSettings.PressureValve.PressureCtrlType == EPressureControlType.ServoMotor));
            }
            else return true;

        }
    }
}
