#nullable enable
using System;
#if SERVER
#endif

namespace RightAngle {
    public class PressingAdvanced {
        ESwitch mEnableTwoSpeed;
        double mApproachOffset;
        double mMaxApproachSpeed;
        double mLimitedApproachSpeed;
        int mPositionStrategy;
        int mValveOutputNegative;
        int mPinchPoint;
        EManualPosMode mManualMode;
        int mCompActiveDelay = 10;
        double mDeflectionY1Gain;
        double mDeflectionY2Gain;
        double mDeflectionKError;
        int mY1MinPinchPressure;
        int mY2MinPinchPressure;

        #region IParameters
        [GroupSettings(1030), Id(107,0), Level(3)]
        public ESwitch EnableTwoSpeed {
            get { return mEnableTwoSpeed; } 
            set { mEnableTwoSpeed = value; }
        }
        [Id(108,0), Length, Range(-9.99,9.99), Level(3)]
        public double ApproachOffset {
            get { return mApproachOffset; }
            set { mApproachOffset = value;}
        }
        [Id(109,0), Speed, Range(0,30), Level(3)]
        public double MaxApproachSpeed {
            get { return mMaxApproachSpeed; }
            set { mMaxApproachSpeed = value; }
        }
        [Id(110,0), Speed, Range(0,30), Level(3)]
        public double LimitedApproachSpeed { 
            get { return mLimitedApproachSpeed; } 
            set { mLimitedApproachSpeed = value; } 
        }
        [GroupSettings(1031), Id(111,0), Range(1,3), Level(3)]
        public int PositionStrategy { get => mPositionStrategy; set => mPositionStrategy = value; }
        [Id(112,0), Valve, Range(-255,255), Level(3), Skip]
        public int ValveOutputNegative { get => mValveOutputNegative; set => mValveOutputNegative = value; }
        [Id(113,0), Time, Range(0,9999), Level(3)]
        public int PinchPoint { get => mPinchPoint; set => mPinchPoint = value; }

        [GroupSettings(1032), Id(114,0), Level(3), Skip]
        public EManualPosMode ManualMode { get => mManualMode; set => mManualMode = value; }

        [GroupSettings(645), Id(167, 0), Level(3), Range(0,1000)]
        public double DeflectionY1Gain { get => mDeflectionY1Gain; set => mDeflectionY1Gain = value; }
        [Id(168, 0), Level(3), Range(0, 1000)]
        public double DeflectionY2Gain { get => mDeflectionY2Gain; set => mDeflectionY2Gain = value; }
        [Id(169, 0), Level(3), Range(0, 1000)]
        public double DeflectionKError { get => mDeflectionKError; set => mDeflectionKError = value; }

        [Id(191, 0), Level(3), Range(0, 100), Pressure]
        public int Y1MinPinchPressure { get => mY1MinPinchPressure; set => mY1MinPinchPressure = value; }

        [Id(192, 0), Level(3), Range(0, 100), Pressure]
        public int Y2MinPinchPressure { get => mY2MinPinchPressure; set => mY2MinPinchPressure = value; }

        [Id(193, 0), Level(3), Range(0, 1000), Time]
        public int CompActiveDelay { get => mCompActiveDelay; set => mCompActiveDelay = value; }
        #endregion
        public bool Filter(string name) {
            int idx = 0;
            do {
                string name1 = name;
                switch ( idx ) {
                    case 0:
                        if ((name1 == "DeflectionY1Gain"))
                            return EditSettings.YAxisSettings.General.RTDeflectionMethod != ERTDeflectionMethod.None;
                        break;
                    case 1:
                        if ((name1 == "DeflectionY2Gain")) {
                            return EditSettings.YAxisSettings.General.RTDeflectionMethod != ERTDeflectionMethod.None;
                        }
                        break;

                    case 2:
                        if ((name1 == "DeflectionKError")) {
                            return EditSettings.YAxisSettings.General.RTDeflectionMethod != ERTDeflectionMethod.None;
                        }
                        break;
                    case 3:
                        if ((name1 == "Y1MinPinchPressure")) {
                            return EditSettings.YAxisSettings.General.RTDeflectionMethod != ERTDeflectionMethod.None;
                        }
                        break;
                    case 4:
                        if ((name1 == "Y2MinPinchPressure")) {
                            return EditSettings.YAxisSettings.General.RTDeflectionMethod != ERTDeflectionMethod.None;
                        }
                        break;
                    case 5:
                        if ((name1 == "CompActiveDelay")) {
                            return EditSettings.YAxisSettings.General.RTDeflectionMethod != ERTDeflectionMethod.None;
                        }
                        break;
                }
                ++idx;
            } while ( idx < 6 );
            return true;
        }
    }
}
