#nullable enable
using System;
#if SERVER
#endif

namespace RightAngle {
    public class Decompression {
        double mDecompPressure;
        int mAcclerationToMax = 200;
        int mDecelerationToZero = 200;
        double mPDGain = 8;
        double mDFeedForwardFriction = 180;
        double mDFeedForwardSpeed = 0.1;
        EPrimeMode mPrimeMode;
            
        int mDecompressionDelay = 500;
        int mDelayPressure = 50;
        double mMinimumDecompression = 0.1;
        readonly ESettings mMode;

        #region IParameters
        [GroupSettings(1033), Id(115,531), Acceleration, Range(1,99999), Level(3)]
        public int AcclerationToMax { get => mAcclerationToMax; set => mAcclerationToMax = value; }
        [Id(116,532), Acceleration, Range(1,99999), Level(3)]
        public int DecelerationToZero { get => mDecelerationToZero; set => mDecelerationToZero = value; }
        [GroupSettings(1034), Id(117,533), Range(0.1,999.99), Level(3)]
        public double PDGain { get => mPDGain; set => mPDGain = value; }
        [Id(118,534), Range(0,999.9), Level(3)]
        public double DFeedForwardFriction { get => mDFeedForwardFriction; set => mDFeedForwardFriction = value; }
        [Id(119,535), Range(0,999.9), Level(3)]
        public double DFeedForwardSpeed { get => mDFeedForwardSpeed; set => mDFeedForwardSpeed = value; }
        [GroupSettings(1035), Id(120,536), Time, Range(0,2000), Level(3)]
        public int DecompressionDelay { get => mDecompressionDelay; set => mDecompressionDelay = value; }
        [Id(121,537), Time, Range(0,2000), Level(3)]
        public int DelayPressure { get => mDelayPressure; set => mDelayPressure = value; }
        [Id(122,538), Length, Range(0,9.9), Level(3)]
        public double MinimumDecompression { get => mMinimumDecompression; set => mMinimumDecompression = value; }
        [Id(1102,539), Level(3)]
        public EPrimeMode PrimeMode { get => mPrimeMode; set => mPrimeMode = value; }

        [Id(197, 555), Pressure, Range(0, 1000), Level(3)]
        public double DecompPressure { get => mDecompPressure; set => mDecompPressure = value; }
        #endregion
        public Decompression(ESettings settings = ESettings.Warm) {
            mMode = settings;
        }
        Decompression() {
            mMode = ESettings.Warm;
        }
        public bool Filter(string name) {
            if ( mMode == ESettings.Cold ) {
                return EditSettings.General.SequencerOptions.Cold == ESwitch.On;
            } else {
                if (name == "PrimeMode")
                    return EditSettings.YAxisSettings.General.MachineType == EMachineType.Hybrid;
            }
            return true;
        }
    }
}
