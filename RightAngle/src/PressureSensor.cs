#nullable enable
using System;
#if SERVER
#endif

namespace RightAngle {
    public class PressureSensor {
        EPBalanceEnable mPressureBalanceEnable;
        ESwitch mDeflectionCompensationEnable;
        int mPressureFullScale;
        int mBalancePressure;
        int mControlMargin;
        double mPSGain;

        #region IParameters
        [GroupSettings(1018), Id(64,0), Level(3)]
        public EPBalanceEnable PressureBalanceEnable { 
            get { return mPressureBalanceEnable; } 
            set { mPressureBalanceEnable = value; } 
        }
        [Id(63,0), Skip]
        public ESwitch DeflectionCompensationEnable {
            get { return mDeflectionCompensationEnable; }
            set { mDeflectionCompensationEnable = value; }
        }
        [GroupSettings(1019), Id(65,0), Level(3), Pressure, Range(1,999)]
        public int PressureFullScale { get => mPressureFullScale; set => mPressureFullScale = value; }
        [GroupSettings(1020), Id(66,0), Level(3), Pressure, Range(1,999)]
        public int BalancePressure { get => mBalancePressure; set => mBalancePressure = value; }
        [Id(67,0), Level(3), Percent, Range(0,100)]
        public int ControlMargin { get => mControlMargin; set => mControlMargin = value; }
        [Id(68,0), Level(3), Range(0.001,1)]
        public double PSGain { get => mPSGain; set => mPSGain = value; }
        #endregion
        public bool Filter(string name) {
            return !EditSettings.YAxisSettings.General.IsElectricMachine;
        }
    }
}
