/*
 * Holds the one press brake description for the application. It is loaded from brake.curl in the
 * machine data folder the first time `It` is read, and `Unload` drops it so the next read loads it
 * again. Most machine properties read through to the `BendMachine` captured when the instance is
 * built. Axes are found by name in `Axes`. The crowning model, machine model, extra-axis list and
 * the punch, die and material maps are each built on first read and cached on the instance, so
 * they only change after `Unload` or through a setter.
 */
using EnterpriseRA;
using Flux.API;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RightAngle
{
    [PStatic]
    public class PressBrake
    {
        /// <summary>
        /// Null until `It` is first read, and again after `Unload`.
        /// </summary>
        private static PressBrake sIt;

        private string mName;
        private bool mUpStroking;
        private bool mXTogether;
        private bool mRTogether;
        private bool mZManual;
        private double mNCYOffset = 0;

        [PStatic]
        public static bool IsManualBGAdded = false;
        private CrowningModel mCwnModel = null;
        private MachineModel mMcnModel = null;

        private List<Axis> mAxes;
        private List<Axis> mExtraAxes;

        Dictionary<string, string> mPunchMap;
        Dictionary<string, string> mDieMap;
        Dictionary<string, string> mMatlMap;

        public static PressBrake It
        {
            get
            {
                if (sIt == null)
                {
                    // Because of `as`, a loaded object of another type leaves `sIt` null, so the
                    // next read tries the load again.
                    sIt = Sys.LoadCurl(Path.Combine(RALib.DataMachineFolder, "brake.curl")) as PressBrake;
                }
                return sIt;
            }
        }

        public static void Unload()
        {
            sIt = null;
            // Cleared together with the brake so both are loaded fresh on their next use.
            Address.sIt = null;
        }

        /// <summary>
        /// Walks `Axes`, not `ActiveAxes`, so dummy axes are listed too; each entry is
        /// Name=position, formatted with `ToS(3)` and joined by two spaces.
        /// </summary>
        public string AllPosition => string.Join("  ", Axes.Select(a => a.Name + "=" + a.RTAxis.Position.ToS(3)));

        public string Name
        {
            get => mName;
            set { mName = value; }
        }

        public bool UpStroking
        {
            get => mUpStroking;
            set => mUpStroking = value;
        }

        public int MachineID => mBMC.Id.ToInt(0);

        public string Brand => mBMC.Brand;

        public bool IsValdano => mBMC.IsValdano;

        public bool IsJFY => mBMC.IsJFY();

        public double MinZSpacing => mBMC.MinZSpacing;

        public bool XTogether
        {
            get
            {
                if (RA.Testing) return mXTogether;
                // Outside testing the stored field is ignored. X axes are ganged when the machine
                // says BGYTogether, or whenever the SingleAxialBG feature is not permitted.
                return mBMC.BGYTogether || !Permit.IsFeatureValid(EFeature.SingleAxialBG);
            }
            // The stored value is only returned while `RA.Testing` is set; the same holds for
            // `RTogether` and `ManualZ`.
            set => mXTogether = value;
        }

        public bool RTogether
        {
            get
            {
                if (RA.Testing) return mRTogether;
                return mBMC.BGZTogether;
            }
            set => mRTogether = value;
        }

        public bool ManualZ
        {
            get
            {
                if (RA.Testing)
                    return mZManual;
                return mBMC.BGXManual;
            }
            set => mZManual = value;
        }

        /// <summary>
        /// Gets table long length in millimeter. Normally it is 3000mm or 4000 mm.
        /// </summary>
        public double TableWidth => mBMC.TableLength;

        /// <summary>
        /// Lower bound fixed at 10, upper bound 500 past the table; a 3000 table gives (10, 3500).
        /// </summary>
        public (double, double) ExtrutionLimit => (10, TableWidth + 500);

        /// <summary>
        /// Center X in mm.
        /// </summary>
        public double NCXCenter => mBMC.NCXCenter;

        public double NCYOffset
        {
            get => mNCYOffset;
            set { mNCYOffset = value; }
        }

        /// <summary>
        /// Gets the pressing height, i.e., ready to press, the slider crash to material above from this plane.
        /// mm.
        /// </summary>
        public double OpenHeight => mBMC.OpenHeight;

        /// <summary>
        /// Gets maximum press tonnage. T.
        /// </summary>
        public static double MaxTonnage => Parameters.MaxTonnage;

        /// <summary>
        /// 两支柱净空， 1m = 1000mm
        /// </summary>
        public static double InterAxialDistance => Parameters.InterAxialDistance;

        private readonly IRTBrake mRTBrake = new PLCBrake();
        /// <summary>
        /// Read once when the instance is created; every `mBMC`-based property uses this captured
        /// machine.
        /// </summary>
        private readonly BendMachine mBMC = RALib.BMC;

        public IRTBrake RTBrake => mRTBrake;

        /// <summary>
        /// Static, so one PLC machine object is shared by all callers regardless of `Unload`.
        /// </summary>
        private static readonly IRTMachine sRTMachine = new PLCMachine();
        public static IRTMachine RTMachine => sRTMachine;

        public CrowningModel CwnModel
        {
            get
            {
                if (mCwnModel == null)
                {
                    var ycwn = MLib.YAxisSettings.Crowning;
                    // Built from the Y-axis crowning settings on first read; later settings
                    // changes are not seen by this instance.
                    mCwnModel = new CrowningModel(ycwn.Gain, ycwn.Offset, ycwn.Span, ycwn.Middle);
                }

                return mCwnModel;
            }
        }

        public MachineModel MachineModel
        {
            get
            {
                if (mMcnModel == null)
                {
                    var mcn = MLib.General.Machine;
                    double MachineLength = mcn.MachineLength;
                    var ls = mcn.LinearScaleLength;
                    // Half the difference of machine length and linear scale length; for 4000 and
                    // 3600 this gives 200.
                    var A = MachineLength / 2.0 - ls / 2.0;
                    mMcnModel = new MachineModel(mcn.BeamHeight, mcn.BeamThickness, TableWidth, A);
                }

                return mMcnModel;
            }
        }

        public List<Axis> Axes
        {
            get => mAxes;
            set => mAxes = value;
        }

        /// <summary>
        /// Builds a new array on each call, leaving out axes marked `Dummy`.
        /// </summary>
        public ImmutableArray<Axis> ActiveAxes => Axes.Where(a => !a.Dummy).ToImmutableArray();

        public Axis this[string axisName]
        {
            // Compares names with `EqualsIC`. `First` throws if no axis matches, so the named
            // accessors below throw on a machine that lacks that axis.
            get { return mAxes.First(a => a.Name.EqualsIC(axisName)); }
        }

        public Axis Y1 => this["Y1"];

        public Axis Y2 => this["Y2"];

        public Axis Z1 => this["Z1"];

        public Axis Z2 => this["Z2"];

        public Axis X1 => this["X1"];

        public Axis X2 => this["X2"];

        public Axis R1 => this["R1"];

        public Axis R2 => this["R2"];

        public Axis S1 => this["S1"];

        public Axis S2 => this["S2"];

        public Axis FL1 => this["FL1"];

        public Axis FR1 => this["FR1"];

        public List<Axis> ExtraAxes
        {
            get
            {
                // Built only once; the `Parameters` flags are read on the first call only.
                if (mExtraAxes != null) return mExtraAxes;
                mExtraAxes = new List<Axis>();

                if (Parameters.SheetSupport)
                {
                    // When the flag is set, S1 and S2 must exist in `Axes`, or the indexer throws.
                    mExtraAxes.AddM<Axis>(S1, S2);
                }

                if (Parameters.RGStations || Parameters.HemSupportTable)
                {
                    mExtraAxes.AddM(FL1, FR1);
                }

                return mExtraAxes;
            }
        }

        /// <summary>
        /// Private, so other code gets the instance through `It`.
        /// </summary>
        private PressBrake()
        {
        }

        public Dictionary<string, string> PunchMap
        {
            // `??=` loads the map on first read. Setting null makes the next read load it again.
            get => mPunchMap ??= GetMap("punchmap.curl");
            set => mPunchMap = value;
        }

        public Dictionary<string, string> DieMap
        {
            get => mDieMap ??= GetMap("diemap.curl");
            set => mDieMap = value;
        }

        public Dictionary<string, string> MatlMap
        {
            get => mMatlMap ??= GetMap("matlmap.curl");
            set => mMatlMap = value;
        }

        static Dictionary<string, string> GetMap(string map)
        {
            // Reads from the "Core/" resource folder. A result that is not a string dictionary
            // becomes an empty map, so callers never get null.
            var n = Sys.LoadCurl(ResUtils.OpenRead("Core/" + map)) as Dictionary<string, string>;
            return n ?? new Dictionary<string, string>();
        }

        public static double ToPressure(double tonnage) =>
            tonnage * 1000 * 9.8 / CylinderArea * 10;

        public static double FromPressure(double pressure) =>
            pressure * CylinderArea / 9800 / 10;

        public static double CylinderArea => Math.PI * Math.Pow(Parameters.CyclinderRadius, 2);

        public BackGaugeDef[] Gauges => mBMC.Gauges;

        public Axis GetGangedAxis(Axis axis)
        {
            // When X axes are ganged, X1 maps to X2 and any other X-named axis maps to X1. R axes
            // follow the same rule. A null axis or an unganged axis gives null.
            if (XTogether && axis != null && axis.Name[0] == 'X')
                return axis.Name == "X1" ? X2 : X1;
            if (RTogether && axis != null && axis.Name[0] == 'R')
                return axis.Name == "R1" ? R2 : R1;
            return null;
        }

        public bool IsManual(string name)
        {
            // Reads `BGXManual` directly, so unlike `ManualZ` it ignores `RA.Testing`.
            return mBMC.BGXManual && name.StartsWith("Z");
        }
    }
}
