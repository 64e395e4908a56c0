#nullable enable
using System;
#if SERVER
#endif

namespace RightAngle {
    public class Pressing {
        double mPMaxOperatingSpeed = 10;
        double mLimitedPressingSpeed = 10;
        int mAcceleration = 200;
        int mDeceleration = 200;
        int mDecelerationToZero = 1000;
        double mPPGain = 150;
        double mPRIGain = 30;
        int mPDTimeConstant;
        double mPFeedForwardFriction = 150;
        double mPFeedForwardFrictionMax;
        double mPFeedForwardSpeed = 4;
        int mPParallelGain = 10;
        int mDelayPressing = 500;
        double mPositionTolerance = -0.07;
        double mPTrackingError = 0.7;
        EPrimeMode mPrimeMode;
        int mJogBigVelocity;
        int mJogSmallVelocity;
        readonly ESettings mMode;

        #region IParameters
        [GroupSettings(1027), Id(93,516), Speed, Range(0,25), Level(3)]
        public double PMaxOperatingSpeed { get => mPMaxOperatingSpeed; set => mPMaxOperatingSpeed = value; }
        [Id(94,517), Speed, Range(0,30), Level(3)]
        public double LimitedPressingSpeed { get => mLimitedPressingSpeed; set => mLimitedPressingSpeed = value; }
        [Id(95, 518), Acceleration, Range(1, 99999), Level(3)]
        public int Acceleration { get => mAcceleration; set => mAcceleration = value; }
        [Id(96,519), Acceleration, Range(1,99999), Level(3)]
        public int Deceleration { get => mDeceleration; set => mDeceleration = value; }
        [Id(97, 520), Acceleration, Range(1, 99999), Level(3), Skip]
        public int DecelerationToZero { get => mDecelerationToZero; set => mDecelerationToZero = value; }
        [GroupSettings(1028), Id(98,521), Range(0.1,999.99), Level(3)]
        public double PPGain { get => mPPGain; set => mPPGain = value; }
        [Id(99,522), Percent, Range(0,999.99), Level(3)]
        public double PRIGain { get => mPRIGain; set => mPRIGain = value; }
        [Id(198,556), Time, Range(0,2000), Level(3)]
        public int PDTimeConstant { get => mPDTimeConstant; set => mPDTimeConstant = value; }
        [Id(100,523), Range(0,999.99), Level(3)]
        public double PFeedForwardFriction { get => mPFeedForwardFriction; set => mPFeedForwardFriction = value; }
        [Id(101,524), Range(0,999.99), Level(3), Skip]
        public double PFeedForwardFrictionMax { 
            get => mPFeedForwardFrictionMax; 
            set => mPFeedForwardFrictionMax = value; 
        }
        [Id(102,525), Range(0,999.99), Level(3)]
        public double PFeedForwardSpeed { get => mPFeedForwardSpeed; set => mPFeedForwardSpeed = value; }
        [Id(103,526), Range(0,1000), Level(3)]
        public int PParallelGain { get => mPParallelGain; set => mPParallelGain = value; }
        [GroupSettings(1029), Id(104,527), Time, Range(0,2000), Level(3)]
        public int DelayPressing { get => mDelayPressing; set => mDelayPressing = value; }
        [Id(105,528), Length, Range(-9.999,-0.005), Level(3)]
        public double PositionTolerance { get => mPositionTolerance; set => mPositionTolerance = value; }
        [Id(106,529), Length, Range(0,100), Level(3)]
        public double PTrackingError { get => mPTrackingError; set => mPTrackingError = value; }
        [Id(1101,530), Level(3)]
        public EPrimeMode PrimeMode { get => mPrimeMode; set => mPrimeMode = value; }
        [Range(1,100), Percent, Level(3)]
        public int JogBigVelocity { get => mJogBigVelocity; set => mJogBigVelocity = value; }
        [Range(1,100), Percent, Level(3)]
        public int JogSmallVelocity { get => mJogSmallVelocity; set => mJogSmallVelocity = value; }

        #endregion
        public Pressing(ESettings settings = ESettings.Warm) {
            mMode = settings;
        }
        Pressing() {
            mMode = ESettings.Warm;
        }

        public static bool IsPDTimeEnabled(YAxisSettings yaxis) {
            return yaxis.General.ValveControlAmplifier == EPressureControlMethod.External && 
                yaxis.General.ExternalType == EExtAmplifierType.EV2D && 
                yaxis.PressureValve.PressureCtrlType == EPressureControlType.VDrive106;
        }
        
        public bool Filter(string name) {
            if ( mMode == ESettings.Cold ) {
                return EditSettings.General.SequencerOptions.Cold == ESwitch.On;
            }
            else {
                if (name == "PrimeMode")
                    return EditSettings.YAxisSettings.General.MachineType == EMachineType.Hybrid;
                if (name == "JogBigVelocity" || name == "JogSmallVelocity")
                    return !(mMode == ESettings.Cold);
                if ( name == "PDTimeConstant" ) 
                    return IsPDTimeEnabled(EditSettings.YAxisSettings);
            }
            return true;
        }
    }
}
