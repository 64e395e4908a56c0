#nullable enable
using System;
#if SERVER
#endif

namespace RightAngle {
    public class Idle {
        double mPIGain;
        double mIGain;
        int mPressure;
        int mPressureInRunMode;
        int mTimeoutInRunMode;
        int mIdleSpeed = 60;

        #region IParameters
        [GroupSettings(1022), Id(74,0), Level(3), Range(0.1,999.99)]
        public double PIGain { get => mPIGain; set => mPIGain = value; }
        [Id(75,0), Level(3), Range(0,999.99)]
        public double IGain { get => mIGain; set => mIGain = value; }
        [Id(76,0), Level(3), Pressure, Range(0,1000)]
        public int Pressure { get => mPressure; set => mPressure = value; }
        [Id(155,0), Level(3), Pressure, Range(0,1000)]
        public int PressureInRunMode { get => mPressureInRunMode; set => mPressureInRunMode = value; }
        [Id(156,0), Level(3), RotationalSpeed, Range(0,500), Skip]
        public int IdleSpeed { get => mIdleSpeed; set => mIdleSpeed = value; }
        [Id(166,0), Level(3), TimeInS, Range(0,100)]
        public int TimeoutInRunMode { get => mTimeoutInRunMode; set => mTimeoutInRunMode = value; }
        #endregion
        public bool Filter(string name) {
            if ( EditSettings.YAxisSettings.General.IsElectricMachine ) return false;
            if (name == "IdleSpeed" || name == "TimeoutInRunMode") {
                return EditSettings.YAxisSettings.PressureValve.PressureCtrlType == EPressureControlType.ServoMotor;
            }
            return true;
        }
    }
}
