/*
 * Defines shared types for the RightAngle namespace: enums that name machine and program states,
 * PLC status signals, UI tags, screen names, message codes and settings, and interfaces through
 * which other code reads bend-step data, drives the machine runtime, loads programs and resources
 * and fills tables and status views. Nothing here runs; the types fix only names, numeric values
 * and member signatures. Where an enum sets values explicitly, its numbers matter as much as its
 * names, and any member without a value is one more than the member before it, so inserting a
 * member renumbers every later one. Events and delegates such as RTEventHandler,
 * RAPropChangedHandler and the Action events on IRTMachine and IRTBrake let callers subscribe to
 * changes that implementations raise.
 */
using System;
using Flux.API;
using System.Windows.Media;
using System.Collections.Generic;
using System.IO;

namespace RightAngle
{
    /// <summary>
    /// Collects values keyed by an integer id and a property name, plus free-text comments, with
    /// Save as a separate call; the interface itself sets no order between Add, AddComment and
    /// Save.
    /// </summary>
    internal interface IOutParam
    {
        void Add(int id, string propName, object obj);
        void Save();
        void AddComment(string comment);
    }
    /// <summary>
    /// HasTraceData is separate from GetTraceData, so a caller can test for data before fetching
    /// the byte array; the interface does not say what GetTraceData returns when nothing was
    /// attached.
    /// </summary>
    internal interface ITraceInfo
    {
        bool HasTraceData { get; }
        void AttachTraceData(byte[] data);
        byte[] GetTraceData();
    }
    public enum EOperatorStation { Station1, Station2 }
    public enum EUnit { MM, Inch }
    /// <summary>
    /// Values are explicit: Off is 0, On is 1 and Robot is 2. Because Off is 0, an unassigned field
    /// of this type reads as Off.
    /// </summary>
    public enum ETandemSwitch { On = 1, Off = 0, Robot = 2 }
    /// <summary>
    /// Same numbering as ETandemSwitch without Robot, so a default value is Off and a cast from 1
    /// gives On.
    /// </summary>
    public enum ESwitch { On = 1, Off = 0 }
    /// <summary>
    /// Auto is 0 and is therefore the default when no step-change mode has been assigned.
    /// </summary>
    public enum EStepChange { Auto, DownButton, Delayed, TDCExternal }
    /// <summary>
    /// No explicit values, so members are 0 to 22 in declaration order, from SysPressureFeedback at
    /// 0 to Status at 22; inserting one before Status would move it to 23.
    /// </summary>
    public enum ETKind
    {
        SysPressureFeedback,
        Y1PressureFeedback,
        Y2PressureFeedback,
        CrownFeedback,
        AINLVDT1,
        AINLVDT2,
        AOP_Y1Valve,
        AOP_Y2Valve,
        SysPressure,
        Y1Speed,
        Y2Speed,
        Y1Scale,
        Y2Scale,
        RPosLeft,
        TrackErr,
        DiffY1ToY2,
        Time,
        ProgramState,
        PressState,
        DIP,
        DOP,
        YPowerState,
        Status
    }
    /// <summary>
    /// The blank lines only group members for reading; numbering runs on across them, so
    /// TowardsSlowPoint is 7, TowardsBendPoint is 11 and BDCMovement is 30. None is 0 and is the
    /// default state.
    /// </summary>
    public enum EState
    {
        None,
        HandWheelOtherThanRam,
        JogOtherThanRam,
        StartCycle,
        GaugeDelay,
        IntermediateGaugeMovement,
        GaugeTargetMovement,

        TowardsSlowPoint,
        PinchPointFromSlowPoint,
        PinchPointWithoutRetract,
        FastHemIntermediateFromSlowPoint,

        TowardsBendPoint,
        TowardsHemmingBendPoint,
        FastClosingFromPinch,
        GaugeRetraction,
        GaugeRetractionWithoutWait,
        DecompressionPoint,
        ReleasePoint,
        ReleasePointWithGaugeTargetMovement,
        MoveAuxilaryAxes,
        EndCycle,
        MoveParallelRetract,
        MoveMaterialRetract,
        RGStationMove,
        PinchOut,
        BodyCorrectionHoldPosition,
        BypassBDCFromPinch,
        BypassBDCFromRetraction,
        FrontToRearParking,
        JogRam,
        BDCMovement
    }
    /// <summary>
    /// Port1 is 0 and Port8 is 7, so each value is one less than the number in its name; code that
    /// casts a port number must subtract one.
    /// </summary>
    public enum ESerialPort { Port1, Port2, Port3, Port4, Port5, Port6, Port7, Port8 }
    // Machine reference method.
    public enum EMachinReferenceMethod { LZero, LLock, LUpper, LTop, LFoot, RZero, RLock, RUpper, RTop, RFoot }
    /// <summary>
    /// None is 0 and is the default; the three members keep the values 0, 1 and 2.
    /// </summary>
    public enum ERTDeflectionMethod
    {
        None,
        /// <summary>
        /// Still declared so PressureSensor keeps the value 2; the Obsolete attribute flags source
        /// that names MeasureEncoder, but a stored 1 still casts to it.
        /// </summary>
        [Obsolete("Measure scale is not used anymore")]
        MeasureEncoder,
        PressureSensor
    }
    public enum ETDCReference { PinchPoint, MutePoint }
    /// <summary>
    /// Members have no explicit values, so RawText is 0 and the rest count up in order. None equals
    /// RawText, so default(ERTag) is both, an equality test cannot tell them apart, and which of
    /// the two names Enum.ToString returns for 0 is not defined.
    /// </summary>
    public enum ERTag
    {
        RawText,
        EditModel,
        RunPgm,
        Cancel,
        PickTool,
        NewEntry,
        Delete,
        DeleteEntry,
        AddEntry,
        UpdateDeduction,
        NoTool,
        Edit,
        Auto,
        UpdateEntry,
        StopSearch,
        CopySimilar,
        CopyParallelSimilar,
        UpdateStepCount,
        Apply,
        ChangeTool,
        Flip,
        HornType,
        Register,
        EditMaterials,
        ScreenSize,
        ToolCatalogues,
        MachineSettings,
        EditBDTable,
        UseKFactor,
        AddCatalog,
        RemoveCatalog,
        TeachEntry,
        CalibrateY1Valve,
        CalibrateY2Valve,
        Unit,
        Language,
        UpdateLicense,
        ChangeDate,
        ChangePassword,
        MergeSetup,
        SaveSetup,
        LoadSetup,
        ResetInventory,
        AddInventory,
        ReleaseLicense,
        UseTBS,
        UseBendDeductions,
        UseRotaryBendTable,
        ValidationFoundPunch,
        ValidationChangedPunch,
        ValidationPunchWillBeChanged,
        ValidationFoundDie,
        ValidationChangedDie,
        ValidationDieWillBeChanged,
        ValidationChangedPunchHolder,
        ValidationPunchHolderWillBeChanged,
        ValidationChangedDieHolder,
        ValidationDieHolderWillBeChanged,
        /// <summary>
        /// No tag: the label shows its own text. Last, so that it renumbers no member.
        /// </summary>
        None = RawText
    }
    // Locator to get resources
    public interface IResLocator
    {
        /// <summary>
        /// Exists lets a caller test a name before calling Open; what Open does for a name that
        /// does not exist is left to each implementation.
        /// </summary>
        System.IO.Stream Open(string name);
        bool Exists(string name);
    }
    /// <summary>
    /// Values run from None at 0 to ForceDecompression at 21; InActive is 3 and TDC is 18, which
    /// matters for the MS_ members of EPLCStateInfo.
    /// </summary>
    public enum EOPStatus
    {
        None,
        AllAxisHomed,
        FastSolenoid,
        InActive,
        FastClosing,
        Mute,
        Mute2,
        SlowClosing,
        Pinch,
        RetractWait,
        RetractNoWait,
        Pressing,
        LDP,
        Decompression,
        StartDecompression,
        EndDecompression,
        Opening,
        UDP,
        TDC,
        PunchClamp,
        DieClamp,
        ForceDecompression
    }
    /// <summary>
    /// Values are set in blocks: TraceStatus to DieClampFB take 0 to 15, then explicit starts at
    /// 27, 56, 72 and 80 leave gaps. Numbers in a gap, such as 16 to 26, have no name, so casting
    /// one yields an unnamed value and Enum.IsDefined returns false for it.
    /// </summary>
    public enum EPLCStateInfo
    {
        TraceStatus,
        ElectronicPressBalance,
        MachineLightON,
        ColdConditionActive,
        ControllerLock,
        FDCSwitchActive,
        EmergencyStopIP,
        FootPedalClose,
        FootPedalOpen,
        BatteryMode,
        BatteryAlarm,
        PumpONFB,
        StopPBFB,
        RobotMode,
        PunchClampFB,
        DieClampFB,
        /// <summary>
        /// Starts a new block at 27, so FastSolOp is 28, AllAxisHomed 29 and ForceDecompCond 30.
        /// </summary>
        FastSolDiagKeyActive = 27,
        FastSolOp,
        AllAxisHomed,
        ForceDecompCond,
        /// <summary>
        /// Starts at 56, so AxesInitialized is 57 and RAMTilted closes the block at 63.
        /// </summary>
        OpModeChange = 56,
        AxesInitialized,
        SystemErrorBit,
        AxesErrorBit,
        HomeParamCANTx,
        MKLoaded,
        CalibStatus,
        RAMTilted,
        /// <summary>
        /// Starts at 72, so FastClosingInt is 73 and DieUnClampKeyActive is 78; 79 has no name.
        /// </summary>
        StartInput = 72,
        FastClosingInt,
        FastClosing2,
        PunchClampKeyActive,
        PunchUnClampKeyActive,
        DieClampKeyActive,
        DieUnClampKeyActive,
        /// <summary>
        /// MS_InActive to MS_TDC take 80 to 95 and follow the order of EOPStatus from InActive to
        /// TDC, so each is 77 more than the EOPStatus member of the same name; for example MS_Pinch
        /// is 85 and EOPStatus.Pinch is 8.
        /// </summary>
        MS_InActive = 80,
        MS_FastClosing,
        MS_Mute,
        MS_Mute2,
        MS_SlowClosing,
        MS_Pinch,
        MS_RetractWait,
        MS_RetractNoWait,
        MS_Pressing,
        MS_LDP,
        MS_Decompression,
        MS_StartDecompression,
        MS_EndDecompression,
        MS_Opening,
        MS_UDP,
        MS_TDC
    }

    /// <summary>
    /// Nil is 0 and is the default; the other members count up from 1 in declaration order.
    /// </summary>
    public enum ERAProp
    {
        Nil,
        Click,
        Selection,
        Dirty,
        Searching,
        SearchCompleted,
        MouseDown,
        MouseUp,
        CloseWindow,
        BigFont,
        Language,
        MonospacedFont,
        ScreenSize,
        SmallFont,
        ToolBarFont,
        ProgramFolder,
        ProgramRootFolder,
        ProgramSortBy,
        ShowThumbnails,
        Unit,
        OEMExpiredDate,
        ModeChanged
    }
    /// <summary>
    /// Handlers receive the sender and the ERAProp that changed, so one handler can serve several
    /// properties by switching on prop.
    /// </summary>
    public delegate void RAPropChangedHandler(object sender, ERAProp prop);
    internal enum EPLCState { Unknown, NotHomed, Homing, Homed, ProgramStart, ProgramEnd }
    /// <summary>
    /// PWatch registers a handler, PUnwatch takes the same handler to remove it, and PFire passes
    /// an ERAProp to registered handlers.
    /// </summary>
    public interface INotifyRAPropChanged
    {
        /// <summary>
        /// The file and line parameters carry CallerFilePath and CallerLineNumber, so when a caller
        /// omits them the compiler fills in the caller's source file and line.
        /// </summary>
        void PWatch(RAPropChangedHandler handler, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0);
        void PUnwatch(RAPropChangedHandler handler);
        void PFire(ERAProp prop);
    }
    /// <summary>
    /// AtoZ is 0, so it is the sort order used when none is set.
    /// </summary>
    public enum ESortBy { AtoZ, ZtoA, Newest, Oldest }
    public interface IProgramSrc
    {
        /// <summary>
        /// Enumerate takes a file extension and EnumerateSetups takes none, so setups are listed
        /// through their own call.
        /// </summary>
        IEnumerable<string> Enumerate(string extension);
        IEnumerable<string> EnumerateSetups();
        IEnumerable<string> Sort(IEnumerable<string> pathsorUrls, ESortBy sort);
        Stream Open(string pathOrUrl);
        /// <summary>
        /// Checkout returns whether it succeeded and takes a reason; Checkin takes only the file
        /// name.
        /// </summary>
        bool Checkout(string fileName, ECheckoutReason reason);
        void Checkin(string fileName);
        void Delete(string pathOrUrl);
        IEnumerable<string> Search(string searchString);
        void Init();
        /// <summary>
        /// SaveFX takes a Part, a target path or URL and an ESaveFX flag.
        /// </summary>
        void SaveFX(Part prt, string pathOrUrl, ESaveFX flag);
        string GetPartName(string pathOrUrl);
        /// <summary>
        /// damaged defaults to 0, so a call with only a path and a done count reports no damaged
        /// items.
        /// </summary>
        void ReportProgress(string pathOrUrl, int done, int damaged = 0);
        void SyncConfig();
        void OptimizeSetups(bool yes, IEnumerable<string> urls);
        void SetCurrentSetup(string solution);
    }
    /// <summary>
    /// Jog is 0 and the default; ProgramAbortBeforeHome is last at 5.
    /// </summary>
    public enum ESendType { Jog, BendCycle, ProgramAbort, Dummy, JogBeforeHome, ProgramAbortBeforeHome }
    public enum EResolution { Micro1, Micro5, Micro4, Nano50 }
    public enum ESettings { Warm, Cold }
    /// <summary>
    /// Values are explicit and reversed from declaration order: Normal is 0 and so is the default,
    /// while NoSafeGuard is 1.
    /// </summary>
    public enum ESafetyMethod { NoSafeGuard = 1, Normal = 0 }
    public enum ESafetyDir { None, TowardsDie };

    public enum ESideDoor { One, Two }
    /// <summary>
    /// Values run from DirectPgm at 0 to SearchBox at 64 with no explicit numbers; the bracketed
    /// numbers mark every fourth member and would stop matching if a member were inserted or
    /// removed above them.
    /// </summary>
    public enum ERNames
    {
        /* 0 */
        DirectPgm,
        BendDetails,
        BendStepEditor,
        MaterialInfo,
        /* 4 */
        ModeSelector,
        RAMainWindow,
        ExitDialog,
        EditProfile,
        /* 8 */
        ProfileEditor,
        StatusViewer,
        MessageDisplay,
        CreatePage,
        /* 12 */
        SettingsPage,
        MiscSettings,
        Close,
        ChoiceList,
        /* 16 */
        Choice,
        UpArrow,
        DownArrow,
        FolderView,
        /* 20 */
        FolderViewCell,
        ProfileList,
        ImportDXF,
        Import3D,
        /* 24 */
        EditProgram,
        ButtonBar,
        ToolBar,
        ProgramList,
        /* 28 */
        BottomTab,
        PanAndZoom,
        BendNavigator,
        Option,
        /* 32 */
        PromptBox,
        Cancel,
        Done,
        PartSettings,
        /* 36 */
        Material,
        Thickness,
        FlipPunch,
        LockPunch,
        /* 40 */
        LockDie,
        FlipPunchHolder,
        LockPunchHolder,
        FlipDie,
        /* 44 */
        FlipDieHolder,
        LockDieHolder,
        ExtrusionLength,
        DeductionCalculation,
        /* 48 */
        EditBDTable,
        CustomDeduction,
        RetainSourceBD,
        ToolInventoryPanel,
        /* 52 */
        ToolInventory,
        ToolType,
        ToolGroups,
        ToolNames,
        /* 56 */
        Punch,
        Die,
        DieHolder,
        PunchHolder,
        /* 60 */
        ToolSearch,
        RenameWindow,
        EditToolCatalogues,
        FileOpenDialog,
        /* 64 */
        SearchBox
    }
    /// <summary>
    /// VDrive106 is 0 here and in EPressureControlMethod, so the default of both enums is
    /// VDrive106; the second members, ServoMotor and External, are both 1.
    /// </summary>
    public enum EPressureControlType { VDrive106 = 0, ServoMotor = 1 };
    public enum EPressureControlMethod { VDrive106 = 0, External }
    /// <summary>
    /// None is 0 and so is the default.
    /// </summary>
    public enum EPBalanceEnable { None, Electronic, Hydraulic }
    /// <summary>
    /// Values start at 1: CAN is 1 and EtherCAT is 2, so no member has 0 and an unassigned field of
    /// this type matches neither name.
    /// </summary>
    public enum EPumpCommType { CAN = 1, EtherCAT = 2 }
    public enum EPLCMsg { FootPedalPressed, VersionReceived }
    /// <summary>
    /// Normal is 0 and is the default mode.
    /// </summary>
    public enum EPrimeMode { Normal, PressureCheck, NRVClose }
    /// <summary>
    /// Values are explicit: ServoLinear is 0 and the default, PressureTable is 1.
    /// </summary>
    public enum ETorqueCalcMethod { ServoLinear = 0, PressureTable = 1 }
    /// <summary>
    /// Many switches come as a write-only setter paired with a separate Is getter, such as BulbON
    /// with IsBulbON, so reading back a state goes through the getter; TandemON alone has both get
    /// and set.
    /// </summary>
    public interface IRTMachine
    {
        bool IsInStopMode { get; }
        bool IsInStartMode { get; }
        bool IsStopPressed { get; }

        /// <summary>
        /// Set-only like FootPedal and BulbON: there is no getter, so callers cannot read back what
        /// they wrote through this property.
        /// </summary>
        bool SideDoorEnable { set; }
        bool BulbON { set; }
        bool TandemON { set; get; }
        ELSStation FootPedal { set; }
        bool IsBulbON { get; }

        bool EPBON { set; } // Electronic pressure balance
        bool IsEPBON { get; }

        bool FDCON { set; }
        bool IsFDCON { get; }

        bool ClampPunch { set; }
        bool IsPunchClamped { get; }

        bool ClampDie { set; }
        bool IsDieClamped { get; }

        bool ColdModeON { set; }
        bool IsInColdModeCached { get; }

        bool IsTraceActiveCached { get; }
        bool IsInRobotModeCached { get; }


        /// <summary>
        /// Start returns a string, unlike Stop, Pause and Resume, which return nothing.
        /// </summary>
        string Start();
        void ResetErrorMessage();

        void Stop();
        void Reload();
        void LockScreen();

        void Pause();
        void Resume();

        void UpdateTime();

        /// <summary>
        /// ErrorMessageReceived passes a message type and two strings; HintMessagesReceived passes
        /// an array of type and text pairs, so several hints arrive in one call.
        /// </summary>
        event Action<EMessage, string, string> ErrorMessageReceived;
        event Action<(EMessage, string)[]> HintMessagesReceived;
        event Action<EPLCMsg> OnPLCMesssageReceived;
        /// <summary>
        /// bitPos defaults to 0, defaultHigh to false and completed to null, so a call with only
        /// address and status passes no completion callback.
        /// </summary>
        void Trigger(int address, int status, int bitPos = 0, bool defaultHigh = false, Action completed = null);
        void CycleStop();
        void DecompressForce();
        void LubricateWithOil();
        /// <summary>
        /// Returns a bool, while most other commands here return nothing.
        /// </summary>
        bool SendRamSlowDownPosition(float slowdownPos);
        event Action TraceCompleted;
        /// <summary>
        /// The bool argument is the flag marked controlledByMachine.
        /// </summary>
        event Action<bool /* controlledByMachine*/> ControlStateChanged;
    }

    /// <summary>
    /// None is explicitly -1, so PGS1 is 0 and is the default value, not None; PCSSA0Plus is 5.
    /// </summary>
    public enum ESafetyType
    {
        None = -1,
        PGS1,
        PCSSA0,
        PCSSA1,
        DSPAPMCS,
        MCSEX,
        PCSSA0Plus
    }
    /// <summary>
    /// NOAndNC is 0 and so is the default contact type.
    /// </summary>
    public enum ESafetyContactType
    {
        NOAndNC,
        NO,
        NC,
        ControlBySafety
    }
    /// <summary>
    /// Real is 0, Int 1, Byte 2 and DInt 3.
    /// </summary>
    public enum ETDataType { Real, Int, Byte, DInt }
    public enum EValveType { Current, Voltage } //0 for current type, 1 for voltage type
    /// <summary>
    /// Open is 0 and the default, Close is 1.
    /// </summary>
    public enum EFDOption { Open, Close }

    /// <summary>
    /// _unused_ holds the value 5, so Off is 6; Home is 0 and is the default.
    /// </summary>
    public enum MasterMode
    {
        Home,
        Create,
        Edit,
        Run,
        Settings,
        _unused_,
        Off
    }
    /// <summary>
    /// Members are 0 to 6 in order, from ZoomIn to PanDown; the type shares its name with
    /// ERNames.PanAndZoom, which is a member of another enum.
    /// </summary>
    public enum PanAndZoom
    {
        ZoomIn,
        ResetZoom,
        ZoomOut,
        PanLeft,
        PanRight,
        PanUp,
        PanDown
    }
    /// <summary>
    /// Handlers receive the sender and RTEventArgs; RegisterToEvent on IRTEventManager pairs one of
    /// these with an ERTEvent.
    /// </summary>
    public delegate void RTEventHandler(object sender, RTEventArgs e);
    /// <summary>
    /// None is 0 and so is the default; DecompressionPointReached is 6.
    /// </summary>
    public enum ERTEvent
    {
        None,
        BendCycleCompleted,
        TDCLeft,
        MutePointReached,
        PinchPointReached,
        BDCReached,
        DecompressionPointReached
    }
    /// <summary>
    /// Program is 0 and so is the default mode; Reset is 9.
    /// </summary>
    public enum EOpMode
    {
        Program,
        Homing,
        Manual,
        SemiAuto,
        Auto,
        Diagnostic,
        Calibration,
        JogBeforeHome,
        JogVelocity,
        Reset
    }
    /// <summary>
    /// LazerSafe is 0 and NotUsed is 1; the trailing comma adds no member.
    /// </summary>
    public enum ESafetyController
    {
        LazerSafe,
        NotUsed,
    }
    /// <summary>
    /// NoSwitch is 0, OneSwitch 1 and TwoSwitch 2, so each value equals the count in its name.
    /// </summary>
    public enum ESwitchTag
    {
        NoSwitch,
        OneSwitch,
        TwoSwitch
    }

    /// <summary>
    /// None is 0 and One is 1.
    /// </summary>
    public enum EOutputs
    {
        None,
        One
    }

    /// <summary>
    /// Font sizes are const values, so each use is fixed at compile time; only Edit is public, the
    /// others are visible inside this assembly alone.
    /// </summary>
    public static class RFontSizes
    {
        internal const double DlgCtrlLabel = 20;
        internal const double DlgCaption = 23;
        internal const double ScreenCaption = 27;
        /// <summary>
        /// Being a public const, its value is copied into any referencing assembly when that
        /// assembly is compiled, so a change here reaches such code only after it is rebuilt.
        /// </summary>
        public const double Edit = 18;
        internal const double ErrMsg = 24;
        internal const double UIElemText = 22;
        internal const double Unit = 19;
    }

    // This interface provide support for multi-selection/ editable fields. Abstracts access/ retrieval
    interface ITableInfo
    {
        int GetIndex();
        string[] GetTitles();
        /// <summary>
        /// Read-only and indexed row first, then column.
        /// </summary>
        string this[int row, int column] { get; }
        int Count { get; }
        int ColumnCount { get; }
        bool IsSeperateRow(int rowNo);
        event Action<int> SelectionChanged; // For multi-selection
        /// <summary>
        /// Unlike SelectionChanged, OnSelected is a getter that returns an Action&lt;int&gt;, so a
        /// caller invokes the returned delegate instead of subscribing.
        /// </summary>
        Action<int> OnSelected { get; }
    }
    /// <summary>
    /// StepInfo is the only settable member; the calculation methods take their remaining inputs as
    /// arguments.
    /// </summary>
    public interface IBendOpCalc
    {
        string Source { get; }
        IBendStepInfo StepInfo { get; set; }
        /// <summary>
        /// One method serves both cases: maxForce chooses between them.
        /// </summary>
        double GetForce(bool maxForce);
        /// <summary>
        /// forDecompression selects a second use of the same method; the force, ym and pr inputs
        /// are passed in and not read from StepInfo.
        /// </summary>
        Tuple<double, double, double> GetDeflectionY1Y2CrownAim(double force, double ym, double pr, bool forDecompression);
        double GetCentralAngleCorrection(double centralAngle, double measurePos, double springback);
        Tuple<double, double> GetEndAngleCorrection(double leftAngle, double measurePosLeft, double rightAngle, double measurePosRight, double springback);
        /// <summary>
        /// Takes left, central and right angles, each with a measuring position, plus springback,
        /// and returns three values in one Tuple.
        /// </summary>
        Tuple<double, double, double> GetThreeAngleCorrection(double leftAngle, double measurePosLeft, double centralAngle, double measureposCenter, double rightAngle, double measurePosRight, double springback);
        Tuple<double, double> GetFormDepth(double bendAngle, double springBackD);
        double GetBendRadius(double springbackAngle, double targetAngle);
        double GetAngleSensitivity();
        double GetK();
        double GetSpringback(double targetAngle);
        double GetBendStroke();
    }
    // Live strings
    interface ILiveInfo
    {
        /// <summary>
        /// GetValue takes a name together with an ELiveInfo, so the same name can yield different
        /// strings for different info kinds.
        /// </summary>
        string GetValue(string name, ELiveInfo info);
        Brush GetDotColor();
        string GetStatusMsg();
        EMeasure GetMeasure(string name);
    }
    // This interface provides support alarms
    public interface IStatusInfo
    {
        /// <summary>
        /// RowCnt and ColCnt give the grid size; GetColumnHeader takes the row as well as the
        /// column, so column headers can differ from row to row.
        /// </summary>
        int RowCnt { get; }
        int ColCnt { get; }
        string GetRowHeader(int row);
        string GetColumnHeader(int row, int col);
        bool HaveSeparater(int row);
        /// <summary>
        /// Skip and IsActive are asked per cell, by row and column.
        /// </summary>
        bool Skip(int row, int col);
        bool IsActive(int row, int col);
    }
    interface ILEDStatusInfo
    {
        bool GetStatus(int row, int coloumn);
        /// <summary>
        /// Returns an array of strings for one row, not a single header.
        /// </summary>
        string[] GetRowHeader(int rowNo);
    }
    // For Bend info, interface is defined for separating UI/ RA (or RA/ FluidX).
    interface IBendInfo : IBendNavigator
    {
        /// <summary>
        /// Through IBendNavigator, any implementer must also expose CurrentBend with both get and
        /// set.
        /// </summary>
        int BendCnt { get; }
        bool IsWarning(int bendno);
        bool IsInfo(int bendNo);
        bool IsBendSkipped(int bendno);
        string GetDisplayNo(int bendNo);
        string GetErrorMessage(int bendNo);
        /// <summary>
        /// Draws the display number into a WPF DrawingContext with the given typeface, size and
        /// brush at integer x and y.
        /// </summary>
        void DrawDisplayNo(System.Windows.Media.DrawingContext dc, int bendNo, System.Windows.Media.Typeface tf, double fontSize, System.Windows.Media.Brush brush, int x, int y);
    }
    interface IBendNavigator
    {
        int CurrentBend { get; set; }
    }
    /// <summary>
    /// Every member takes an EInfo, so text, highlighting and skipping are all decided per info
    /// title.
    /// </summary>
    interface IPgmInfo
    {
        string GetInfo(EInfo title);
        bool Highlight(EInfo title);
        bool Skip(EInfo title);
    }
    public interface IBendStepInfo
    {

        double TonnageWithoutAdjust { get; }

        double PunchRadius { get; }

        double PunchAngle { get; }

        double DieRadius { get; }

        double DieAngle { get; }

        double BendLength { get; }

        double Tensile { get; }

        double DieVWidth { get; }

        double Thickness { get; }

        double BendPosition { get; }

        double Y1 { get; }

        double Y2 { get; }

        double Z1 { get; }

        double Z2 { get; }

        double X1 { get; }

        double X2 { get; }

        double R1 { get; }

        double R2 { get; }

        double Tonnage { get; }

        double Y1Tonnage { get; }

        double Y2Tonnage { get; }

        /// <summary>
        /// The axis values Y1 to R2 are read-only, and each has a matching Adjust property with a
        /// setter, so adjustments can be written back while the base values cannot; S1Adjust and
        /// S2Adjust below have only getters.
        /// </summary>
        double Y1Adjust { get; set; }

        double Y2Adjust { get; set; }

        double Z1Adjust { get; set; }

        double Z2Adjust { get; set; }

        double X1Adjust { get; set; }

        double X2Adjust { get; set; }

        double R1Adjust { get; set; }

        double R2Adjust { get; set; }

        double OpeningPosition { get; }

        double DecompressionPosition { get; }

        double Angle { get; }

        double CrownAim { get; }


        double PinchAdjust { get; }

        double PinchPosition { get; }

        double SlowDownPosition { get; }

        /// <summary>
        /// ForceAdjust, CrownAdjust and the two angle corrections are settable, unlike the other
        /// force and crown values.
        /// </summary>
        double ForceAdjust { get; set; }

        double CrownAdjust { get; set; }

        double Y1AngleCorrection { get; set; }

        double Y2AngleCorrection { get; set; }

        double AngleSensitivity { get; }

        EBendKind BendType { get; }

        double AngleForCorrection { get; }

        Material Material { get; }

        string MatlName { get; }

        double Springback { get; }

        double DeflectionY1 { get; }

        double DeflectionY2 { get; }

        double Radius { get; }

        double VRRatio { get; }

        double TonnageDeflection { get; }

        double EModulus { get; }

        double HardeningExponent { get; }

        double Y1ForceFactor { get; }

        double Y2ForceFactor { get; }

        double Y1Pressure { get; }

        double Y2Pressure { get; }

        bool IsFlatBend { get; }

        bool IsAngleBend { get; }

        string TBSSource { get; }
        bool IsForceBend { get; }
        bool DirectY { get; }
        bool IsRamCorrAng { get; }
        double S1 { get; }
        double S2 { get; }
        double S1Adjust { get; }
        double S2Adjust { get; }
        bool IsSheetSupportEnabled { get; }
        double UpperToolHeight { get; }
        double LowerToolHeight { get; }

        double SafetyX { get; }
        /// <summary>
        /// GetAim, GetAdjust and GetMeasure look an axis up by its name string rather than through
        /// the fixed properties.
        /// </summary>
        double GetAim(string axisName);
        double GetAdjust(string axisName);
        EMeasure GetMeasure(string axisName);
    }
    /// <summary>
    /// Position, ActualPosition and CachedPosition are separate read-only values; GetRawPosition
    /// takes withoutCorrection, which defaults to false.
    /// </summary>
    public interface IRTAxis
    {
        string Name { get; }
        double Position { get; }
        double ActualPosition { get; }
        double CachedPosition { get; }

        bool IsHomedCached { get; }
        bool GetStatus(EAxisStatus status);
        void CachePosition();
        double GetRawPosition(bool withoutCorrection = false);
    }
    /// <summary>
    /// Mode has a setter, and CanOpModeChange is a separate getter a caller can check before
    /// setting it.
    /// </summary>
    public interface IRTBrake
    {
        bool IsInError { get; }
        bool IsMachineReferenced { get; }
        bool IsMachineReady { get; }
        bool IsRamTilted { get; }
        bool IsEmergencyStopPressed { get; }
        bool IsPumpON { get; }
        EOpMode Mode { get; set; }
        bool CanOpModeChange { get; }
        IRTEventManager RTEventManager { get; }
        IBendStepInfo BendStepInfo { get; }
        EHWDelta HWResolution { set; }
        double Tonnage { set; get; }
        double TonnageCached { get; }
        double CrownAimCached { get; }
        bool FootPedalUp { get; }
        bool FootPedalDown { get; }
        string StatusMsg { get; }
        IBendOpCalc BendOpCalc { get; }
        bool IsRobotHandlingPart { get; }
        /// <summary>
        /// Takes params double[], so callers may pass any number of values, including none.
        /// </summary>
        void AngleCorrect(params double[] vals);
        void LoadBendProgram(BendProgram pgm);
        void AbortCurrentBendStep();
        /// <summary>
        /// A step is chosen by bend number, step number and repeat number together.
        /// </summary>
        void LoadBendStep(int bendNo, int stepNo, int repeatNo);
        /// <summary>
        /// TriggerStepCompleted and StepCompleted take no arguments; TriggerStepStarted has the
        /// same int and string parameters as the StepStarted event.
        /// </summary>
        void TriggerStepCompleted();
        event Action StepCompleted;
        void TriggerStepStarted(int bendNo, string msg);
        event Action<int, string> StepStarted;
        void IncrementalJog(Axis[] axes, EJogFunc func, EHWDelta res);
        /// <summary>
        /// Two Jog overloads: one takes a target position, the other an EJogFunc; IncrementalJog
        /// also takes an EHWDelta resolution.
        /// </summary>
        void Jog(Axis[] axes, double position);
        void Jog(Axis[] axes, EJogFunc function);
        void JogToFrontToPosZ();
        /// <summary>
        /// Returns an array of log level and text pairs for one bend number, so one bend can carry
        /// several messages.
        /// </summary>
        Tuple<ELog, string>[] GetErrorMessage(int bendNo);
        void Cache(bool all);
    }
    /// <summary>
    /// Registration takes an ERTEvent and an RTEventHandler; no unregister member is declared.
    /// </summary>
    public interface IRTEventManager
    {
        void RegisterToEvent(ERTEvent rtEvent, RTEventHandler handler);
    }
    /// <summary>
    /// Normal is 0 and so is the default.
    /// </summary>
    public enum ELDPSystem
    {
        Normal,
        Hand
    }

    /// <summary>
    /// None is 0 and so is the default hint.
    /// </summary>
    public enum EToolHint
    {
        None,
        Auto,
        Use,
        ForceUse,
        ForceNone
    }

    /// <summary>
    /// Values fall in separate ranges: 0 to 3, 500000 to 500043, 1000 to 1057, 545 to 636, and
    /// 803819582 to 803819647. The ranges do not overlap, so each member has its own value, but
    /// declaration order is not numeric order.
    /// </summary>
    public enum EMessage
    {
        /// <summary>
        /// Message types: Comm/Hints.txt stores these numbers, so they keep 0, 1 and 2.
        /// </summary>
        Information = 0,
        Warning = 1,
        Error = 2,
        /// <summary>
        /// Only member before the explicit 500000 after the message types, so it takes the value 3.
        /// </summary>
        ParamMismatch,
        /// <summary>
        /// Starts at 500000, so X1HorizontalMotor512 is 500001 and TPError closes the range at
        /// 500043; the digits in the names are not the values.
        /// </summary>
        NotPossibleToHomeTop = 500000,
        X1HorizontalMotor512,
        X2HorizontalMotor512,
        X3HorizontalMotor512,
        RamDroppingVertically512,
        ArmTooDown512,
        ArmTooUp512,
        ItIsNotPossibleToHomeBothYAndC512,
        YLowerThanPinchPt512,
        NotPossibleToHomeLeftSafety513,
        NotPossibleToHomeRightSafety514,
        NotPossibleToHome515,
        NotPossibleToHome516,
        RamPositionWhenDespatching522,
        CheckGaugesPinchpoints523,
        WrongPositionWhenMovingTo530,
        CouldntRetrieveCPos531,
        LeftSafetyLightCurtainDirty550,
        RightSafetyLightCurtainDirty551,
        RearSafetyLightCurtainDirty552,
        LeftSafetyLightCurtainEmptyPos555,
        RightSafetyLightCurtainEmptyPos556,
        RearSafetyLightCurtainEmptyPos557,
        Y1RamDisplacementLessThan575,
        Y2RamDisplacementLessThan576,
        MaximumRamSpeedExceeded575,
        ForcedStopCommand860,
        StopDot861,
        StopOutput862,
        ButtonUnlockingThroat863,
        ButtonUnlockingThroat864,
        UnableToGetEncoderData900,
        UnknownError501,
        CRC554550,
        CRC551552,
        CRC553,
        UnableToReach,
        Init401,
        TP801,
        TP802,
        TP803,
        TP804,
        TP805,
        TPError,
        /// <summary>
        /// Info_1001 to Info_1009 take 1001 to 1009 because they directly follow Info_1000.
        /// </summary>
        Info_1000 = 1000,
        Info_1001,
        Info_1002,
        Info_1003,
        Info_1004,
        Info_1005,
        Info_1006,
        Info_1007,
        Info_1008,
        Info_1009,
        /// <summary>
        /// With no explicit value this is 1010, and Info_2501 is 1011; the number in the name does
        /// not match the value.
        /// </summary>
        Info_2500,
        Info_2501,

        /// <summary>
        /// Continues the 1000 range at 1012, and the members up to Resetting run to 1057.
        /// </summary>
        BH_BendComplDeviationCheck,
        BH_BendRepeatComplDeviationCheck,

        CheckLengthRange,
        ToolLengthCouldntFitMachine,
        ToolLengthCouldntFitMaterial,
        ToolThicknessCouldntFitMachine,
        ToolThicknessCouldntFitMaterial,
        HandlingGauge0Inhibit,
        HandlingGauge1Inhibit,
        HandlingGauge2Inhibit,
        HandlingGauge3Inhibit,
        HandlingGauge4Inhibit,
        HandlingGauge5Inhibit,
        InvalidInstruction,
        MCSNotFogged_575_575_Safety,
        MCSFoggedButMinPosNotReached550,
        PositionInvalidDuetobending,
        RearSafety_Operational,
        SpeedWillBeLower,
        PumpStartStopAutomatic,
        SafetyMainsFinOrBendingMainsFin,
        FootSwitchDownPosNingWhenAutomatic,
        VelocityRequestPositionBeyondMaxValidPosition,
        ClutchAlreadyOpen,
        ClutchOpeningCommandIssued,
        ToolsOnlyFirstTry,
        ToolsOnlyFinished,
        ToolsOnlyError_RA580250AvailableForPunchingOnly,
        ManualJogNotAllowed,
        RamNotInHome,
        RamInDecompressionPosition,
        RamInOpeningPosition,
        RamPositionTooLowFor,
        DecompensationNotAllowed,
        OpeningPositionNotAllowed,
        InitialisationOfStandardTable,
        CannotSaveStandardTable,
        ChecksumOfStandardTable,
        CommandSentWhenFirstDespatchNotFinished,
        VFProgram,
        FootPedalPressedAtStartup,
        MinimalRamSpeedExceeded,
        Temperature,
        SeverErrorManualModesHaveBeenReleasedButNotUsed,
        SafetyLimitsNotResetting,
        Resetting,
        /// <summary>
        /// Drops back to 545, so DownOnlyModeNotPossibleWhileMachineNotHomed is 546 and
        /// ClutchJustOpen ends this range at 636, below the Info range and clear of it.
        /// </summary>
        HandWheelExpert_545 = 545,
        DownOnlyModeNotPossibleWhileMachineNotHomed,
        DeviceDisconnected,
        SafetyLimits,
        CommandNotImplementedInThisVersion,
        SimulationModeIntOstst,
        StopSignalReceived,
        NotPossibleWhilePerformingADespatchStop,
        RearSafety_Normal_542,
        LeftSafety_552556,
        RightSafety_551555,
        LowerGaugesMoveToRth,
        ManualModeNotPossibleWhenMachineIs,
        OnlyPossibleInAutomaticerror,
        NotPossibleAsADSPatErrorForCompensationCalculation,
        HandWheelExpert_555,
        CCOfferReduction_IntOstst_813,
        CCOfferYAxisNOTRespected_599,
        FDCMode_722,
        ClutchOpeningCommandIssuedStepHasNotCompletedItsCycle,
        ClutchOpeningCommandIssuedWaitingForTheEndOfTheCycle,
        ClutchAlreadyInRequestedPosition,
        ClutchOpeningCompleted,
        FootSwitchLimitsHaveBeenReset,
        SafetyLimitsHaveBeenReset,
        ErrorHasBeenResetIntOstst,
        NotInAutomaticMode,
        AxisHasNotBeenInitiated,
        TandemCameraOff,
        NoSwitchPresent,
        OnlyInFrontRearMode,
        UseDownButton,
        OperationInterrupted,
        OperationGood_IntOstst,
        NotPossibleClutchLost,
        AxisInRequestedPosition,
        GoingToRequestedPosition,
        ClutchCouldNotBeOpened581858,
        ClutchCouldNotBeOpened582859,
        Timeout,
        ErrorResetOff,
        FootPedalClosed,
        PressButtonsToAdjustBendPosition,
        InterruptedAutoBend,
        Code_8320837_820,
        OneStepHasBeenInterrupted,
        ManualControlNotPossible,
        CommandIgnored,
        CommandIgnoredClutchNotJustOpened,
        MCSAlreadyFogged,
        AfterErrorResetDevicesMustBeResynchronized,
        DangerTowardsRear_570,
        EmergencyStopHasBeenActivated,
        DangerTowardsRear_571,
        DangerTowardsRear_572,
        ErrorResetDone,
        SafetyPLCErrorIntOstst,
        NotPossible,
        Cover_Code_881,
        Cover_Code_8831884884_884,
        ScreenSaver,
        CANcardNotPresent,
        CANError,
        CCOfferIsTooBig,
        CCOfferIsIncoherentRelationYAxis_731,
        CCOfferNotAllowedWhileBending,
        LowerGauge200mmPositionNotRespected,
        CCOfferWillBePerformedAtTheEndOfTheCurrentCycle,
        Y1Y2RamRelationToolLow_550,
        Y1Y2RamRelationToolHigh_551,
        Y1RamDistCluchWithoutPressure_800801,
        Y2RamDistCluchWithoutPressure_802803,
        AlwaysBetterToCenterMaterial,
        Y1Y2RamRelation_804805,
        Y1Y2RamRelationToolHigh_806807,
        YAxesParallelism,
        FreqDrive,
        TemperatureHydraulicOilIntOst,
        OpeningTooSmallFor,
        AngleCorrectionInAutomaticModeOnly,
        CanNotHomeWhileCompensationIsInopera,
        WarningYAxisParallelism,
        AxisAreNotLeveled573_573,
        PositionNotValid,
        NotPossibleInDSOHyd_591592,
        CycleDownOrYAxisParallelism_591592_592,
        GaugeMotorBlocked,
        BendCheckVibrationCanNotBeDoneWithSeta_573574,
        NotPossibleInDSOHydAnd_591593_592594,
        DecompensationNoPos,
        Beta_579_576,
        ClutchJustOpen,
        /// <summary>
        /// The explicit value starts the last range; the members after it count up to YK657 at
        /// 803819647, still within the range of int.
        /// </summary>
        RARA_Error_803819582 = 803819582,
        EmergencyStopHandWheelEnabled_837837_837,
        NotPossibleYoungsModulusError_595596_593,
        NotPossibleYoungsModulusZERO_595596,
        BendingNoneSteeLongTooLow,
        DataNotAddedToClass_595596_594,
        EndOfSafetyLimitReached,
        ToolsMenuProtected,
        BendCheckVibrModTimeTooShort_575576_577,
        Pressure,
        TandemCameraNotActive,
        OnlyVisualisation,
        VoltageFDC_YK600_11,
        InCorrectMainSupply,
        ExcessivePumpVibration,
        Regulation_YK602,
        YK603,
        BackUpNotDone1,
        BackUpNotDone2,
        RestoringNotDone1,
        RestoringNotDone2,
        ErrorInCaracteristicData,
        MaterialNotNone,
        Error_611,
        MachineSetupAppIsNotStarted,
        PendingOrders_613,
        CommandCouldNotBeStored_615592_616593,
        Error_620,
        NoErrorOnRAE1Plate,
        ErrorOnRAE1Plate,
        FixingRegGData_601602618617593,
        ErrorKefadur,
        DeterminingTheInitialGeometry,
        NoDependenceWithBendAngle,
        VBCVerrificationSucceeded,
        PerformingBackUp__616593_622,
        YK628,
        ContactCustomerService,
        InitErrorWithGaugeTotalComp,
        ToolsIdMismatch,
        EliminateFaults,
        ButtonHandWheelsPushedOnFreeRangeEqua,
        ProgramEndAutoCompForceSum,
        YKDADN_BackUp_Error_635,
        CalibrationProgramEnd,
        NewJSTFileCreated,
        WarningAboutGaugeInfo,
        Beta_Y1_YK639331937331_623,
        Kp_Pnom_YK640332938332_623,
        PerformingChecksum,
        ErrorPerformingChecksum,
        OperationCorrect,
        SettingsShouldBeSavedProperly,
        AutoCalibOnBendStep,
        ReplacedBackupDirWith,
        RelieveCompensationFinished,
        YK648,
        ProgramExtEnd,
        RestoringNotDone3,
        DifferenceTotalForceAdjuChop482588_651,
        YK652,
        BendingSimulationStep,
        YK654,
        ProgramTooShort,
        YK656,
        YK657
    }
}
