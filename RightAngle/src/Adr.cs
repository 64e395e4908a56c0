using static System.Net.Mime.MediaTypeNames;
using System.Windows;

namespace RightAngle
{
    /// <summary>
    /// These are the DM numbers of PLC words that hold machine settings. Each is a whole word with
    /// no Pos, and its meaning comes from the numeric codes noted beside it.
    /// </summary>
    class SettingsAdr
    {
        // Memory Address to be sent to PLC
        // setup read
        public const int HWResolution = 3717;       // DM3717 As Word // HWResolution
        // //0.05: 1, 0.02: 2, 0.025: 3, 0.04: 4, 0.2: 5, 0.5: 6
        // // 0.2. 0.5 for ball screw
        public const int FootPedalSelect = 3720; // DM3720 As Word // FootPedalSelect
                                                 // 0 for 2 stroke/ 1 for 1 stroke
        public const int StopMode = 3721; // DM3721 As Word // StopButtonMode
                                          // 0 for immediate / 1 for delay
        public const int YParamLoad = 3714; // DM3714 As Word // YParamLoad
        public const int OperatingMode = 3680; // DM3680 As Word // OperatingMode
                                               // 0 for manual, 1 for auto
        public const int EmergencyStopActive = 3726; // DM3726 As Word // EmergencyStopActive
        public const int FootPedalCloseStation1 = 3727; // DM3727 As Word // FootPedalCloseStation1 -NI
        public const int FootPedalCloseStation2 = 3728; // DM3728 As Word // FootPedalCloseStation2 -NI
        public const int FootPedalOpenStation1 = 3729; // DM3729 As Word // FootPedalOpenStation1 -NI
        public const int FootPedalOpenStation2 = 3738; // DM3738 As Word // FootPedalOpenStation2 -NI
        public const int SwitchONTandem = 3755; // DM3755 As Word // SwitchONTandem -NI
    }

    /// <summary>
    /// Several flags share one DM word and are told apart only by their Pos constant, so each
    /// address and Pos pair must change together. Within one address no two flags may share a Pos;
    /// DM3319 already uses 0, 1, 2, 3, 4, 5 and 7, leaving only 6 free.
    /// </summary>
    class StatusAdr
    {
        // status read word 
        public const int AxisError = 3319; // DM3319 As Word // AxisError
        /// <summary>
        /// The Pos values here run from 0 to 7, which is the low byte of the word. Read as bit
        /// indexes, a DM3319 value of 10 (binary 1010) sets positions 1 and 3, which are
        /// AxisInitialized and AxisError.
        /// </summary>
        public const int AxisErrorPos = 3;
        public const int AxisInitialized = 3319; // DM3319 As Word // AxisInitialized
        public const int AxisIntializedPos = 1;
        public const int SystemError = 3319; // DM3319 As Word // SystemError
        public const int SystemErrorPos = 2;
        public const int ChangeOpMode = 3319; // DM3319 As Word // ChangeOpMode
        public const int ChangeOpModePos = 0;
        public const int ProgramCompleted = 3315; // DM3315 As Word // ProgramCompleted
        public const int PgmCompletedPos = 0;
        public const int ProgramAborted = 3315; // DM3315 As Word // ProgramAborted
        public const int PgmAbortedPos = 1;
        /// <summary>
        /// BendState has no Pos constant, so it is the one status address here that stands for a
        /// whole word rather than a single flag.
        /// </summary>
        public const int BendState = 3322; // DM3322 As Word // BendState
        public const int StartButton = 3321; // DM3321 As Word // StartButton
        public const int StartButtonPos = 0;
        public const int StopButton = 3313; // DM3313 As Word // StopButton
        public const int StopButtonPos = 4;
        public const int RobotModeFeedback = 3313; // DM3313 As Word // RobotModeFeedback
        public const int RobotModeFeedbackPos = 5;
        public const int RobotUDPEnableSignal = 3324; // DM3324 As Word // RobotUDPEnableSignal
        public const int RobotUDPEnableSignalPos = 6;
        public const int TDCFeedback = 3323; // DM3323 As Word // TDCFeedback
        public const int TDCFeedbackPos = 6;
        public const int FootPedalClose = 3312; // DM3312 As Word // FootPedalClose
        public const int FootPedalClosePos = 7;
        public const int FootPedalOpen = 3313; // DM3313 As Word // FootPedalOpen
        public const int FootPedalOpenPos = 0;
        public const int BatteryPower = 3313; // DM3313 As Word // BatteryPower
        public const int BatterPowerPos = 1;
        public const int BatteryLow = 3313; // DM3313 As Word // BatteryLow
        public const int BatterLowPos = 2;
        public const int RamHomed = 3315; // DM3315 As Word // RamHomed
        public const int RamHomedPos = 7;
        public const int CanFastDownValveOpen = 3315; // DM3315 As Word // CanFastDownValveOpen
        public const int CanFastDownValveOpenPos = 3;
        public const int FastDownValveOpen = 3315; // DM3315 As Word // FastDownValveOpen
        public const int FastDownValveOpenPos = 4;
        public const int PumpONFB = 3313; // DM3313 As Word // PumpONFB
        public const int PumpONFBPos = 3;
        public const int ControllerNotReady = 3312; // DM3312 As Word // ControllerNotReady
        public const int ControllerNotReadyPos = 4;
        public const int HydraulicStartFB = 3319; // DM3319 As Word // HydraulicStartFB
        public const int HydraulicStartFBPos = 4;
        public const int HydraulicStopFB = 3319; // DM3319 As Word // HydraulicStopFB
        public const int HydraulicStopFBPos = 5;
        public const int RobotAutoMode = 3324; // DM3324 As Word // RobotAutoMode
        public const int RobotAutoModePos = 0;
        public const int EmergencyStopAddr = 3312; // DM3312 As Word // EmergencyStop
        public const int EmergencyStopPos = 6;
        public const int RamTiltedAddr = 3319; // DM3319 As Word // Ram Tilted
        public const int RamTiltedPos = 7;
        public const int TandemON = 3325; // DM3325 As Word // Tandem ON
        public const int TandemONPos = 4;
    }
}
