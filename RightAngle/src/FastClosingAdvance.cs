#nullable enable
using System;
#if SERVER
#endif

namespace RightAngle {
    public class FastClosingAdvance {
        EHemCycle mHemCycle;
        int mFastHemIntermediateSpeedPercent = 70;
        double mFastHemMinIntermediateDist = 20;
        double mPFAGain;
        double mFFeedForwardFriction;

        #region IParameters
        [GroupSettings(609), Level(3), Regen]
        public EHemCycle HemCycle { get => mHemCycle; set => mHemCycle = value; }
        [Level(3), Percent, Range(1,100)]
        public int FastHemIntermediateSpeedPercent { get => mFastHemIntermediateSpeedPercent; set => mFastHemIntermediateSpeedPercent = value; }
        [Level(3), Length, Range(15,1000)]
        public double FastHemMinIntermediateDist { get => mFastHemMinIntermediateDist; set => mFastHemMinIntermediateDist = value; }

        [GroupSettings(1026), Id(91,0), Range(0.1,99.9), Level(3)]
        public double PFAGain { get => mPFAGain; set => mPFAGain = value; }
        [Id(92,0), Range(0,999.9), Level(3)]
        public double FFeedForwardFriction { get => mFFeedForwardFriction; set => mFFeedForwardFriction = value; }

        public bool Filter(string name) {
            if (EditSettings.YAxisSettings.General.IsElectricMachine) return false;
            if (name == "FastHemIntermediateSpeedPercent" ||
                    name == "FastHemMinIntermediateDist") {
                return HemCycle == EHemCycle.Fast;
            }
            return true;
        }
        #endregion
    }
}
