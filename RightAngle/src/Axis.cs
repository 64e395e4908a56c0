/*
 * Describes one machine axis by name and kind, maps axis names to fixed integer IDs, and works out
 * position limits lazily from machine settings. Limits stay NaN until MinPos, MaxPos or HardMinPos
 * is first read. That read fills all three at once from the ram settings, the per-axis settings or
 * the back gauge stroke, depending on Type. Target positions can pass through an optional
 * calibrator. The real-time axis object is created on first use from the current ID and name.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RightAngle
{
    public class Axis
    {
        public enum EType { Ram, BG, SheetSupport, Other, }
        #region Static or Const
        public const string Y = "Y";
        public const string Y1 = "Y1";
        public const string Y2 = "Y2";
        public const string Y3 = "Y3";
        public const string Y4 = "Y4";
        public const string M = "M";
        public const string M1 = "M1";
        public const string M2 = "M2";
        public const string M3 = "M3";
        public const string M4 = "M4";
        public const string X = "X";
        public const string X1 = "X1";
        public const string X2 = "X2";
        public const string X3 = "X3";
        public const string X4 = "X4";
        public const string X5 = "X5";
        public const string X6 = "X6";
        public const string X7 = "X7";
        public const string X8 = "X8";
        public const string Z = "Z";
        public const string Z1 = "Z1";
        public const string Z2 = "Z2";
        public const string Z3 = "Z3";
        public const string Z4 = "Z4";
        public const string Z5 = "Z5";
        public const string Z6 = "Z6";
        public const string Z7 = "Z7";
        public const string Z8 = "Z8";
        public const string R0 = "R0";
        public const string R1 = "R1";
        public const string R2 = "R2";
        public const string R3 = "R3";
        public const string R4 = "R4";
        public const string R5 = "R5";
        public const string R6 = "R6";
        public const string R7 = "R7";
        public const string R8 = "R8";
        public const string I = "I";
        public const string I1 = "I1";
        public const string IDAxis = "ID";
        public const string V = "V";
        public const string V1 = "V1";
        public const string VD = "VD";
        public const string CROWN = "CROWN";
        public const string CROWN1 = "CROWN1";
        public const string FD1 = "FD1";
        public const string FD2 = "FD2";
        public const string FD3 = "FD3";
        public const string FD4 = "FD4";
        public const string FD5 = "FD5";
        public const string FD6 = "FD6";
        public const string FD7 = "FD7";
        public const string FD8 = "FD8";
        public const string H1 = "H1";
        public const string H2 = "H2";
        public const string H3 = "H3";
        public const string H4 = "H4";
        public const string HW = "HW";
        public const string W1 = "W1";
        public const string W2 = "W2";
        public const string L = "L";
        public const string L1 = "L1";
        public const string IO1 = "IO1";
        public const string IO2 = "IO2";
        public const string IO3 = "IO3";
        public const string IO4 = "IO4";
        public const string IO5 = "IO5";
        public const string FA1 = "FA1";
        public const string FA2 = "FA2";
        public const string FA3 = "FA3";
        public const string FA4 = "FA4";
        public const string S1 = "S1";
        public const string S2 = "S2";
        public const string FL1 = "FL1";
        public const string FR1 = "FR1";
        /// <summary>
        /// Name-to-number table used by GetID. Each name constant above has one entry, numbered 0
        /// to 74 in declaration order.
        /// </summary>
        private static readonly Dictionary<string, int> sAxisMap = new Dictionary<string, int>
        {
            {"Y", 0},
            {"Y1", 1},
            {"Y2", 2},
            {"Y3", 3},
            {"Y4", 4},
            {"M", 5},
            {"M1", 6},
            {"M2", 7},
            {"M3", 8},
            {"M4", 9},
            {"X", 10},
            {"X1", 11},
            {"X2", 12},
            {"X3", 13},
            {"X4", 14},
            {"X5", 15},
            {"X6", 16},
            {"X7", 17},
            {"X8", 18},
            {"Z", 19},
            {"Z1", 20},
            {"Z2", 21},
            {"Z3", 22},
            {"Z4", 23},
            {"Z5", 24},
            {"Z6", 25},
            {"Z7", 26},
            {"Z8", 27},
            {"R0", 28},
            {"R1", 29},
            {"R2", 30},
            {"R3", 31},
            {"R4", 32},
            {"R5", 33},
            {"R6", 34},
            {"R7", 35},
            {"R8", 36},
            {"I", 37},
            {"I1", 38},
            {"ID", 39},
            {"V", 40},
            {"V1", 41},
            {"VD", 42},
            {"CROWN", 43},
            {"CROWN1", 44},
            {"FD1", 45},
            {"FD2", 46},
            {"FD3", 47},
            {"FD4", 48},
            {"FD5", 49},
            {"FD6", 50},
            {"FD7", 51},
            {"FD8", 52},
            {"H1", 53},
            {"H2", 54},
            {"H3", 55},
            {"H4", 56},
            {"HW", 57},
            {"W1", 58},
            {"W2", 59},
            {"L", 60},
            {"L1", 61},
            {"IO1", 62},
            {"IO2", 63},
            {"IO3", 64},
            {"IO4", 65},
            {"IO5", 66},
            {"FA1", 67},
            {"FA2", 68},
            {"FA3", 69},
            {"FA4", 70},
            {"S1", 71},
            {"S2", 72},
            {"FL1", 73},
            {"FR1", 74},
        };
        #endregion
        /// <summary>
        /// NaN until a caller sets a target.
        /// </summary>
        public double TargetPosition { get; set; } = Double.NaN;
        public Axis(string name, EType type)
        {
            mName = name;
            mType = type;
        }
        /// <summary>
        /// A name missing from sAxisMap, such as "X9", throws KeyNotFoundException. The lookup is
        /// case-sensitive, so "x1" also throws.
        /// </summary>
        public static int GetID(string axisName)
        {
            return sAxisMap[axisName];
        }
        public string Name
        {
            get => mName;
            set => mName = value; 
        }
        public AxisCalibrator Calibrator { get => mCalibrator; internal set => mCalibrator = value; }
        /// <summary>
        /// With the brake's XTogether flag on, every name starting with "X" (X, X1 to X8) shows as
        /// "X". R-names show as "R" when RTogether is on. Otherwise the real name shows. ToString
        /// returns this value too.
        /// </summary>
        public string DisplayName
        {
            get =>
            mName.StartsWith("X") && RUtils.Brake.XTogether ? "X" :
            mName.StartsWith("R") && RUtils.Brake.RTogether ? "R" :
            mName;
        }
        public bool Dummy { get => mDummy; internal set => mDummy = value; }
        public double JogMaxSpeedPercent { get => mJogMaxSpeedPercent; set => mJogMaxSpeedPercent = value; }
        public double JogMinSpeedPercent { get => mJogMinSpeedPercent; set => mJogMinSpeedPercent = value; }
        /// <summary>
        /// Reading any one of the three limit properties first fills all three. Later reads return
        /// the stored values unless PopulateLimit left this one NaN.
        /// </summary>
        public double MinPos
        {
            get
            {
                if (mMinPos.IsNaN())
                    PopulateLimit();
                return mMinPos;
            }
        }
        public double MaxPos
        {
            get
            {
                if (mMaxPos.IsNaN()) 
                    PopulateLimit();
                return mMaxPos;
            }
        }
        public double HardMinPos
        {
            get
            {
                if (mHardMinPos.IsNaN()) 
                    PopulateLimit();
                return mHardMinPos;
            }
        }
        public double ForwardSpeed { get => mForwardSpeed; set => mForwardSpeed = value; }
        public double ReverseSpeed { get => mReverseSpeed; set => mReverseSpeed = value; }
        /// <summary>
        /// Built from mID and mName on first access and then kept. Changing ID or Name afterwards
        /// does not change the object already created.
        /// </summary>
        public IRTAxis RTAxis
        {
            get
            {
                if (mRTAxis == null)
                    mRTAxis = new PLCAxis(mID, mName);
                return mRTAxis;
            }
        }
        public EType Type { get => mType; set => mType = value; }
        public byte ID { get => mID; set => mID = value; }
        /// <summary>
        /// Without a calibrator the target passes through unchanged.
        /// </summary>
        public double GetCorrectedPos(double targetPos)
        {
            return Calibrator == null ? targetPos : Calibrator.GetCorrectedPosition(targetPos);
        }
        /// <summary>
        /// S1 and S2 are angle axes. Every other name, including one not in sAxisMap, is treated as
        /// a length.
        /// </summary>
        public static EMeasure GetMeasure(string axisName)
        {
            return axisName == S1 || axisName == S2 ? EMeasure.Angle : EMeasure.Length;
        }
        #region Private
        private Axis() { }
        /// <summary>
        /// Chooses the limit source by Type. Ram uses the general Y axis settings. SheetSupport and
        /// Other use the AxisSettings entry whose name matches exactly. BG axes use a back gauge
        /// stroke. In every branch the hard minimum equals the normal minimum, except for X axes.
        /// </summary>
        private void PopulateLimit()
        {
            mBMC = RALib.BMC;
            double v;
            if (Type == EType.Ram)
            {
                mMinPos = v = MLib.YAxisSettings.General.Minimum;
                mHardMinPos = v;
                mMaxPos = MLib.YAxisSettings.General.Maximum;
            }
            else if (Type == EType.SheetSupport || Type == EType.Other)
            {
                var settings = MLib.AxisSettings.FirstOrDefault(a => a.Name == Name);
                mMinPos = mHardMinPos = v = settings.NegLimit;
                mMaxPos = settings.PosLimit;
            }
            else
            {
                // Names ending in "1" use stroke 0 and all others use stroke 1. For example, "X1"
                // and "Z1" read stroke 0, while "X2" and plain "X" read stroke 1.
                var stroke = mBMC.GetBGStroke(Name.EndsWith("1") ? 0 : 1); // 0 == BG1
                // X axes take the stroke's Y range, Z axes its X range, and R axes its Z range.
                if (Name.StartsWith("X"))
                {
                    mMinPos = stroke.YMin;
                    mMaxPos = stroke.YMax;
                    // When the back gauge axes move together, the shared "X" settings entry
                    // supplies the hard minimum. Under testing the axis's own name is used
                    // instead. With no matching entry, the stroke's YMin is used.
                    var axisName = mBMC.BGYTogether? "X": Name;
                    if (RA.Testing) axisName = Name;
                    var settings = MLib.AxisSettings.FirstOrDefault(a => a.Name == axisName);
                    mHardMinPos = settings == null? stroke.YMin: settings.NegLimit;
                }
                else if (Name.StartsWith("Z"))
                    mMinPos = mHardMinPos = v = stroke.XMin;
                else if (Name.StartsWith("R"))
                    mMinPos = mHardMinPos = v = stroke.ZMin;
                else
                    throw new MiddlewareCommException("Unknown axis. Not able to get position limit");
                // Sets the maximum for all three letters once the branch is done. For X axes this
                // repeats the YMax already stored above.
                mMaxPos = Name.StartsWith("R") ? stroke.ZMax : Name.StartsWith("Z") ? stroke.XMax : stroke.YMax;
            }
        }
        public override string ToString()
        {
            return DisplayName;
        }
        private string mName;
        private AxisCalibrator mCalibrator;
        private bool mDummy;
        private double mJogMaxSpeedPercent;
        private double mJogMinSpeedPercent;
        private double mMinPos = Double.NaN;
        private double mMaxPos = Double.NaN;
        private double mHardMinPos = Double.NaN;
        private double mForwardSpeed;
        private double mReverseSpeed;
        private IRTAxis mRTAxis;
        private EType mType;
        private byte mID;
        private BendMachine mBMC;
        #endregion
    }
}
