#nullable enable
using System;
#if SERVER
#endif

namespace RightAngle {
    public class FastClosing {
        int mFMaxOperatingSpeed = 150;
        int mMaxAcceleration = 300;
        int mMaxDeceleration = 500;
        int mEmergencyDeceleration = 200;
        double mPFGain = 8;
        private double mFIGain;
        double mFeedForwardFriction = 100;
        double mFeedForwardSpeed = 4;
        int mParallelGain = 3;
        int mValveOutput;
        int mDelayClosing = 300;
        int mFPressure;
        double mOffsetMutePosition = 2;
        double mOffsetMuteOutput;
        double mFTrackingError = 10;
        EPrimeMode mPrimeMode;
        ESwitch mGainScheduling;
        readonly ESettings mMode;

        #region IParameters
        [GroupSettings(1023), Id(77,500), Speed, Range(10,500), Level(3)]
        public int FMaxOperatingSpeed { get => mFMaxOperatingSpeed; set => mFMaxOperatingSpeed = value; }
        [Id(78,501), Acceleration, Range(1,99999), Level(3)]
        public int MaxAcceleration { get => mMaxAcceleration; set => mMaxAcceleration = value; }
        [Id(79,502), Acceleration, Range(1,99999), Level(3)]
        public int MaxDeceleration { get => mMaxDeceleration; set => mMaxDeceleration = value; }
        [Id(80,503), Time, Range(0,2000), Skip, Level(3)]
        public int EmergencyDeceleration { get => mEmergencyDeceleration; set => mEmergencyDeceleration = value; }
        [GroupSettings(1024), Id(81,504), Range(0.1,99.9), Level(3)]
        public double PFGain { get => mPFGain; set => mPFGain = value; }
        [Id(85,508), Range(0,100), Percent, Level(3), Skip]
        public double FIGain { get => mFIGain; set => mFIGain = value; }
        [Id(82, 505), Range(0,999.9), Level(3)]
        public double FeedForwardFriction { get => mFeedForwardFriction; set => mFeedForwardFriction = value; }
        [Id(83,506), Range(0,999.9), Level(3)]
        public double FeedForwardSpeed { get => mFeedForwardSpeed; set => mFeedForwardSpeed = value; }
        [Id(84,507), Range(0,1000), Level(3)]
        public int ParallelGain { get => mParallelGain; set => mParallelGain = value; }
        [Valve, Range(-255,255), Level(3), Skip]
        public int ValveOutput { get => mValveOutput; set => mValveOutput = value; }
        [GroupSettings(1025), Id(86,509), Time, Range(0,2000), Level(3)]
        public int DelayClosing { get => mDelayClosing; set => mDelayClosing = value; }
        [Id(87,510), Pressure, Range(0,1000), Level(3)]
        public int FPressure { get => mFPressure; set => mFPressure = value; }
        [Id(88,511), Length, Range(-9.99,9.99), Level(3)]
        public double OffsetMutePosition { get => mOffsetMutePosition; set => mOffsetMutePosition = value; }
        [Id(89,512), Length, Range(-20,20), Level(3)]
        public double OffsetMuteOutput { get => mOffsetMuteOutput; set => mOffsetMuteOutput = value; }
        [Id(90,513), Length, Range(0,100), Level(3)]
        public double FTrackingError { get => mFTrackingError; set => mFTrackingError = value; }
        [Id(1100,515), Level(3)]
        public EPrimeMode PrimeMode { get => mPrimeMode; set => mPrimeMode = value; }
        [Id(145,514), Level(3)]
        public ESwitch GainScheduling { get => mGainScheduling; set => mGainScheduling = value; }
        #endregion
        public FastClosing(ESettings settings = ESettings.Warm) {
            mMode = settings;
        }

        FastClosing() {
            mMode = ESettings.Warm;
        }
        public bool Filter(string name) {
            if ( mMode == ESettings.Cold )
                return EditSettings.General.SequencerOptions.Cold == ESwitch.On;
            else {
                if (name == "PrimeMode")
                    return EditSettings.YAxisSettings.General.MachineType == EMachineType.Hybrid;
                if (name == "FIGain") {
                    return EditSettings.YAxisSettings.PressureValve.PressureCtrlType == EPressureControlType.ServoMotor;
                }
                return true;
            }
        }
    }
}
