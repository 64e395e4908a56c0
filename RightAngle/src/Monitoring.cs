#nullable enable
#if SERVER
#endif

namespace RightAngle {
    public class Monitoring {
        double mAllowedAdvanceClosing;
        double mAllowedAdvancePressing;
        double mAllowedDownwardHolding;
        double mAllowedDownwardDecompression;
        double mAllowedDownwardOpening;

        #region IParameters
        [GroupSettings(1021), Id(69,0), Range(-999,999),Skip]
        public double AllowedAdvanceClosing {
            get => mAllowedAdvanceClosing; 
            set => mAllowedAdvanceClosing = value; 
        }
        [Id(70,0), Range(-999,999),Skip]
        public double AllowedAdvancePressing {
            get => mAllowedAdvancePressing; 
            set => mAllowedAdvancePressing = value; 
        }
        [Id(71,0), Range(-999,999),Skip]
        public double AllowedDownwardHolding {
            get => mAllowedDownwardHolding; 
            set => mAllowedDownwardHolding = value; 
        }
        [Id(72,0), Range(-999,999),Skip]
        public double AllowedDownwardDecompression {
            get => mAllowedDownwardDecompression; 
            set => mAllowedDownwardDecompression = value;
        }
        [Id(73,0), Range(-999,999),Skip]
        public double AllowedDownwardOpening {
            get => mAllowedDownwardOpening; 
            set => mAllowedDownwardOpening = value; 
        }
        #endregion
    }
}
