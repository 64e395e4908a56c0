/*
 * Declares two sets of integer identifiers: the SC enum, whose members take consecutive values
 * from their declaration order, and the StringID class, whose constants carry explicit,
 * hand-picked values. Neither type holds state or behavior; both reduce to fixed integers at
 * compile time. The two sets are independent. Several names appear in both, such as Name,
 * Distance, Pressure, StepChange and MachineSettings, yet the enum member and the constant of the
 * same name have different values, and nothing in this code links them.
 */
namespace RightAngle
{
    /// <summary>
    /// No member has an explicit value and the underlying type is the default int, so the compiler
    /// numbers members from 0 in declaration order, one apart: ServiceRow is 0, MachineName 1,
    /// KeyLockMode 2, and ModeSelector, the last of 504 members, is 503. Each member's value is
    /// simply its position. Inserting or removing a line shifts the value of every member after it,
    /// while appending after ModeSelector leaves existing values unchanged.
    /// </summary>
    public enum SC
    {
        /// <summary>
        /// Value 0, which is also default(SC), so an unassigned SC field or a zero cast to SC reads
        /// as ServiceRow.
        /// </summary>
        ServiceRow,
        MachineName,
        KeyLockMode,
        /// <summary>
        /// Value 3. The enum has no Flags attribute and its values are consecutive, so bitwise
        /// combinations collide with ordinary members: MachineName | KeyLockMode is 1 | 2 = 3, the
        /// same value as this member.
        /// </summary>
        SeqUSBMemory,
        SeqDebug,
        MachineLength,
        LinearScaleLength,
        CylinderMachineLength,
        SideFramesLength,
        InertiaUnderBeam,
        InertiaUpperBeam,
        RelaxationStiffness,
        FrameStiffness,
        HandWheel,
        BeamHeight,
        BeamThickness,
        ChangeAccess,
        ChangePassword,
        CylinderBoreDiameter,
        PistonRodDiameter,
        ChangeMachine,
        SheetSupport,
        Outputs,
        LoadMap,
        SaveMap,
        RGStations,
        HemSupportTable,
        ImportMachine,
        TandemConfig,
        AddtionalManualX,
        ToolReference,
        ToolReferenceCorrection,
        PunchClampPressure,
        DieClampPressure,
        ForceLimitProtection,
        ShowMountPoints,
        MinimalXZDistance,
        MinimalRXDistance,
        /// <summary>
        /// YSafetyOpen is 38; as with every member, the number comes only from how many lines
        /// precede it.
        /// </summary>
        YSafetyOpen,
        HydraulicClampingDelay,
        AutoClamping,
        AutoClampingDelay,
        ConsiderReverseSafetyForX,
        SafetyXDistance,
        UnClampDelay,
        SafetyRBelowBG,
        SafetyRAboveBG,
        ContinueInAuto,
        ContinueInAutoRobot,
        DisplayToolHeights,
        DisplaySafetyXDistance,
        TonPerMeterOverLoadWarning,
        SafetyDir,
        SafetyDistance,
        XSafetySpeedPercent,
        LimitZSpeedInXSafeZone,
        ZSafetySpeedPercent,
        LimitRSpeedInXSafeZone,
        RSafetySpeedPercent,
        SerialPort,
        LaserSafeConfig,
        NumberOfOperator,
        FootSwitch,
        CounterGuardModule,
        ValveControlBySafety,
        SafetyController,
        SafetyMethod,
        SafetyType,
        SideDoorSafety,
        SideDoorSafetySpeedLimit,
        /// <summary>
        /// Can1 is 70 and Can2 is 71; they differ by one only because they are adjacent, so moving
        /// either line breaks that relation.
        /// </summary>
        Can1,
        Can2,
        Safety,
        SideDoors,
        PunchClamp,
        DieClamp,
        Light,
        Cold,
        CrownLimitSwitch,
        RobotInterface,
        EtherCATIO,
        OilLubrication,
        FootPedalClose,
        FootPedalOpen,
        PumpONInput,
        CrawlSpeedInput,
        PunchClampInput,
        DieClampInput,
        SideEnableOff,
        RobotMode,
        LeftDoor,
        RightDoor,
        RearDoor,
        OilLevel,
        OilTemperatureWorkingRange,
        OilTemperatureFan,
        OilFilter,
        CrownUpLimit,
        CrownDownLimit,
        OilHighLevel,
        CrownLimit,
        EmergencyStop,
        CrownStiffnessFactor,
        CrownRigitidyFactor,
        AutoMode,
        ProgramStart,
        ProgramAbort,
        FastDownEnable,
        ClampMoveEnable,
        LDPMoveEnable,
        UDPMoveEnable,
        StepChange,
        PumpServoReadyFB,
        Hours,
        Strokes,
        AllowSWUpdate,
        EnduranceMode,
        PumpONTime,
        /// <summary>
        /// Value 118. Renaming a member keeps its value but changes what ToString returns and what
        /// Enum.Parse accepts, so any text form of a member depends on its exact spelling as
        /// written here.
        /// </summary>
        MachineSettings,
        BendingProgram,
        BendToolInventory,
        CustomBendTools,
        Materials,
        LockScreen,
        Reset,
        SaveBackUp,
        LoadBackUp,
        LoadSettings,
        AllowAutoShutdown,
        ShutdownTimeout,
        License,
        LoadProgram,
        LogEvents,
        MaximumDays,
        Information,
        BendData,
        WarningMessage,
        ErrorMessage,
        SaveLog,
        LogInterval,
        LogTrace,
        TraceNoOfBends,
        ChangeLocation,
        LogDirectory,
        ShowInRunPage,
        ShowIO,
        ColorTheme,
        AllowTablePgm,
        AllowManualPgm,
        AllowDeleteBtn,
        UnitDisplay,
        DecimalPlaces,
        AngleTolerance,
        AutoCorrectAngle,
        OCBMeasureType,
        OCBMeasureMethod,
        DeviceId,
        EndCharType,
        TimeDelay,
        SelectDevice,
        LogEvent,
        LogCount,
        ControllerStart,
        ControllerStop,
        LogStepChange,
        PartDone,
        ModeChange,
        LogErrorEvent,
        LogWarningEvent,
        LogEventInterval,
        AllowRemoteAssistant,
        DefaultRemoteAssistantServer,
        DefaultRemoteAssistantPort,
        KOTable,
        Minimum,
        Maximum,
        Direction,
        MaxYDifference,
        Tandem,
        BrakeTimeMax,
        CalibrateValves,
        TrackingError,
        YAxisDifference,
        YAxisMonitoring,
        ValveControlAmplifier,
        MachineType,
        IdleTime,
        Diagnostic,
        CalibrateLVDT,
        Y1DemoComm,
        Y2DemoComm,
        LeftValveOffset,
        RightValveOffset,
        AdditionalEncoder,
        RTDeflectionMethod,
        HybridType,
        MeasureScale,
        PumpONDelay,
        ExternalType,
        MuteProgrammable,
        MuteChanged,
        ExternalMute,
        MinimumRelativeMute,
        LinearScaleResolution,
        ReferenceLeft,
        ReferenceRight,
        CountDirectionLeft,
        CountDirectionRight,
        YRefSearch,
        ParallelSwitch,
        LevelingSpeed,
        Increments,
        Distance,
        YRefSearchAcceleration,
        Y1CountDirection,
        Y2CountDirection,
        MeasureDistance,
        MeasureResolution,
        M1CountDirection,
        M2CountDirection,
        PressureValveCurrent,
        NumberOfPressureValves,
        /// <summary>
        /// Calibration (222) and Calibrate (245) are distinct members with unrelated values; a
        /// switch over SC must name the one it means.
        /// </summary>
        Calibration,
        PMinimum,
        ForceMaximum,
        PPumpDisplacement,
        RatedMotorSpeed,
        RatedMotorTorque,
        MaxMotorTorque,
        PressureCtrlType,
        TorqueCalcMethod,
        PressingSpeedFactor,
        DecompressionSpeedFactor,
        OpeningSpeedFactor,
        PressureCtrlMethod,
        PumpSpeedIdle,
        PumpSpeedClosing,
        PumpSpeedPressingLow,
        PumpSpeedPressingHigh,
        PumpSpeedHolding,
        PumpSpeedDecompression,
        PumpSpeedOpening,
        PumpSpeedRefOpening,
        PumpSpeedUDP,
        PumpSpeedManual,
        Calibrate,
        ClosedControl,
        CrownScaling,
        CrownPGain,
        CrownIGain,
        CrownDGain,
        CrownCountDir,
        CrownOffsetDist,
        CrownMaxSoftLimit,
        PressureBalanceEnable,
        DeflectionCompensationEnable,
        PressureFullScale,
        BalancePressure,
        ControlMargin,
        PSGain,
        AllowedAdvanceClosing,
        AllowedAdvancePressing,
        AllowedDownwardHolding,
        AllowedDownwardDecompression,
        AllowedDownwardOpening,
        PIGain,
        IGain,
        /// <summary>
        /// Value 267; StringID.Pressure, also declared in this file, is 1047.
        /// </summary>
        Pressure,
        IdleSpeed,
        PressureInRunMode,
        TimeoutInRunMode,
        FMaxOperatingSpeed,
        MaxAcceleration,
        MaxDeceleration,
        EmergencyDeceleration,
        PFGain,
        FeedForwardFriction,
        FeedForwardSpeed,
        ParallelGain,
        ValveOutput,
        DelayClosing,
        FPressure,
        OffsetMutePosition,
        OffsetMuteOutput,
        FTrackingError,
        PrimeMode,
        GainScheduling,
        FIGain,
        PFAGain,
        FFeedForwardFriction,
        HemCycle,
        FastHemIntermediateSpeedPercent,
        FastHemMinIntermediateDist,
        PMaxOperatingSpeed,
        LimitedPressingSpeed,
        Acceleration,
        Deceleration,
        PPGain,
        PRIGain,
        PFeedForwardFriction,
        PFeedForwardSpeed,
        PFeedForwardFrictionMax,
        PParallelGain,
        DelayPressing,
        PositionTolerance,
        PTrackingError,
        JogBigVelocity,
        JogSmallVelocity,
        PDTimeConstant,
        EnableTwoSpeed,
        ApproachOffset,
        MaxApproachSpeed,
        LimitedApproachSpeed,
        PositionStrategy,
        PinchPoint,
        ManualMode,
        ValveOutputNegative,
        DeflectionY1Gain,
        DeflectionY2Gain,
        DeflectionKError,
        Y1MinPinchPressure,
        Y2MinPinchPressure,
        CompActiveDelay,
        AcclerationToMax,
        DecelerationToZero,
        PDGain,
        DFeedForwardFriction,
        DFeedForwardSpeed,
        DecompressionDelay,
        DelayPressure,
        MinimumDecompression,
        DecompPressure,
        /// <summary>
        /// (int)SC.MaxOperatingSpeed is 332, the same integer as StringID.Name. Once values are
        /// cast to int, the compiler no longer keeps the two sets apart, so a plain int can be read
        /// as either without error.
        /// </summary>
        MaxOperatingSpeed,
        AccelerationMax,
        DecelerationZero,
        OpeningSpeed,
        POGain,
        OFeedForwardFriction,
        OFeedForwardGain,
        OParallelismGain,
        DelayOpening,
        OPressure,
        UDPPosition,
        TrackingLimitation,
        ForceOpenSpeed,
        PressureAtEnd,
        DwellAtEnd,
        CrowningMode,
        ValveCurrent,
        MinStroke,
        MaxStroke,
        CalibMode,
        CalibON,
        MinVoltage,
        MaxVoltage,
        Hystersis,
        Gain,
        Offset,
        Span,
        Middle,
        CrownCalibrate,
        CrownPresetVoltage,
        CrownPresetDuration,
        CrownHomePosition,
        CrownHomeWaitTime,
        CrownHomeDelayPgmTime,
        Y1NodeId,
        Y2NodeId,
        TorqueConstant,
        PrimingPressure,
        PrimingDelay,
        PrimingSpeed,
        PumpDisplacement,
        MaxMotorSpeed,
        MaxMotorCurrent,
        ForcePerRam,
        MinimumMotorTorque,
        MassMomentOfIntertia,
        GearRatio,
        EPraxMaxMotorSpeed,
        MaxForcePerSide,
        MaxTorqueControl,
        FastClosingTorque,
        OpeningTorque,
        DriveDisableDelay,
        PreHeatingTime,
        HighSpeedDownDelay,
        HighSpeedDownSolDelay,
        HighSpeedDownTorque,
        HighSpeedDownSpeed,
        MuteDelay,
        LowSpeedUpTorque,
        LowSpeedUpSpeed,
        SwitchingDelay,
        HighSpeedUpDelay,
        HighSpeedUpTorque,
        HighSpeedUpSpeed,
        LowSpeedUpDelay,
        LowSpeedUpDeadTime,
        PreOpeningLowSpeedUpTorque,
        PreOpeningLowSpeedUpSpeed,
        MinTorqueForPressing,
        MinDistFastDownValve,
        LowSpeedDownDelay,
        LowSpeedDownTorque,
        LowSpeedDownSpeed,
        Id,
        /// <summary>
        /// Value 407; unrelated to StringID.Name, which is 332.
        /// </summary>
        Name,
        AxisType,
        Comm,
        Node,
        Jerk,
        PosLimit,
        NegLimit,
        EmergencyDecelerationTime,
        HomeOffset,
        HomingSequence,
        HomingDirection,
        ReferenceSearchSpeed,
        ReferenceSwitch,
        BacklashCompensation,
        ForwardVelocity,
        ReverseVelocity,
        HardwareLimitEnabled,
        MinSpacing,
        Velocity,
        CountDirection,
        PGain,
        FeedForwardSpeedGain,
        Compensation,
        AxisCountDirection,
        ParkPos,
        SlowDownSpeedPercent,
        PinchPointSpeedPercent,
        BDCSpeedPercent,
        ReleaseSpeedPercent,
        TDCExtractSpeedPercent,
        MaxBGSpeedPercent,
        ServoSpeedPercent,
        PinchAdjustLimit,
        BendLengthLimitForCorrection,
        DwellTime,
        BDCSpeedPercentWithSheetSupport,
        TwoAngleBendLengthLimit,
        ThreeAngleBendLengthLimit,
        PinchAdjust,
        SlowDownFromPinchPoint,
        TDCFromPinchPoint,
        SafetyMode,
        AirBendForceFactor,
        HemmingForceFactor,
        StiffnessFactor,
        RigitidyFactor,
        SpringbackFactor,
        AngleCorrectionFactor,
        ThreeAngleCorrectionMethod,
        DeflectionMethod,
        BendCalcMethod,
        HemPreBendAngle,
        AddCrownAimToR,
        BendStrokeMethod,
        KeepFlangeHeight,
        TDCReferencePoint,
        InteriorDXFAngle,
        DefaultTonnageInJog,
        MaxTonnageInJog,
        DefaultTonnageInBend,
        MinTonnage,
        MaxTonnage,
        ZBGSpeedDiffPercent,
        MaxBGCorrection,
        UseFlangeHeight,
        IsManualXMounted,
        XLimitedSpeed,
        /// <summary>
        /// Contrast is 474, and from here to ModeSelector at 503 there are thirty members in a row.
        /// </summary>
        Contrast,
        Text,
        ToolbarText,
        BendCycleDot,
        ToastBgrd,
        CtrlSelBgrd,
        DlgTitleBgrd,
        DlgTitleText,
        MsgBgrd,
        CtrlBgrd,
        SettingsHeader,
        DlgBgrd,
        Level1Bgrd,
        Level2Bgrd,
        StatusSelectionBgrd,
        WarningSelection,
        ErrorSelection,
        TileBgrd,
        Level3Bgrd,
        WinBgrd,
        NearContrast,
        DimBrush,
        FocusBgrd,
        StatusWarning,
        StatusError,
        UIReadOnlyBgrd,
        ReadOnlyText,
        HighlightText,
        HighlightValueText,
        /// <summary>
        /// Value 503, the highest defined. A cast such as (SC)504 compiles and runs without error
        /// but matches no name, and ToString on it returns the number as text, so code that turns
        /// integers into SC has to bound them itself.
        /// </summary>
        ModeSelector
    }
 
    /// <summary>
    /// Static class, so it cannot be instantiated or subclassed; const fields are implicitly static
    /// and the compiler copies each value into every place that reads it. Unlike in SC, declaration
    /// order does not matter, because each constant names its own value, and the constants are not
    /// in numeric order: Angle 44 appears several lines above StepCount 45. No two constants shown
    /// share a value, and the language would not report a duplicate, so a new constant's value has
    /// to be checked against this list by hand.
    /// </summary>
    static class StringID
    {
        internal const int Angle = 44;
        internal const int Material = 50;
        internal const int Punch = 53;
        internal const int Die = 54;
        internal const int PunchAngle = 65;
        internal const int DieVWidth = 67;
        internal const int DieRadius = 70;
        internal const int Length = 107;
        internal const int StepCount = 45;
        internal const int Radius = 87;
        internal const int NotAvailable = 125;
        internal const int Y1Correction = 133;
        internal const int Y2Correction = 134;
        internal const int Retraction = 117;
        internal const int Station1 = 171;
        internal const int Left = 137;
        internal const int Right = 139;
        internal const int Rear = 180;
        internal const int ResetAdjustment = 146;
        internal const int SetAdjustment = 147;
        internal const int NoFileSelection = 219;
        internal const int EditModel = 282;
        internal const int Cancel = 300;
        internal const int Thickness = 51;
        internal const int ToolingChanged = 326;
        /// <summary>
        /// Run, Edit and Create run downward as 4, 3 and 2; these are the smallest values in the
        /// class.
        /// </summary>
        internal const int Run = 4;
        internal const int Edit = 3;
        internal const int Create = 2;
        internal const int Bends = 329;
        internal const int PunchHolder = 55;
        internal const int DieHolder = 56;
        internal const int Lock = 57;
        internal const int Valency = 336;
        internal const int Yes = 175;
        internal const int No = 176;
        internal const int BendSkipped = 276;
        internal const int Z1Z2Safety = 354;
        internal const int ChangePgm = 102;
        internal const int RunPgm = 378;
        internal const int AirBend = 92;
        internal const int Hemming = 93;
        internal const int Type = 91;
        internal const int Repeat = 114;
        internal const int FileSavedTo = 392;
        /// <summary>
        /// Same name as SC.Name but a different value: StringID.Name is 332 while (int)SC.Name is
        /// 407.
        /// </summary>
        internal const int Name = 332;
        internal const int JogAxes = 12;
        internal const int ChangingMode = 377;
        internal const int ToolInventory = 13;
        internal const int PunchRadius = 64;
        internal const int Pick = 454;
        internal const int Deduction = 62;
        internal const int EnterNewValue = 455;
        internal const int ToolCatalog = 430;
        /// <summary>
        /// Value 431, while (int)SC.MachineSettings is 118; the shared name carries no shared
        /// number.
        /// </summary>
        internal const int MachineSettings = 431;
        internal const int PartPosition = 113;
        internal const int Position = 338;
        internal const int Height = 334;
        internal const int VWidth = 337;
        internal const int Tonnage = 411;
        internal const int Import3D = 100;
        /// <summary>
        /// One of six constants above 1000, along with Pressure, Feedback, Distance,
        /// ChangeOEMSetDate and PositionUpdate; these are scattered through the declarations rather
        /// than grouped by magnitude.
        /// </summary>
        internal const int Flip = 1057;
        internal const int ImportDXF = 84;
        internal const int SearchResults = 490;
        internal const int LaserBeamA = 181;
        internal const int LaserBeamB = 182;
        internal const int Gates = 183;
        internal const int Front = 178;
        internal const int Middle = 179;
        /// <summary>
        /// Value 457; SC.Diagnostic is 187, another pair where the same name maps to different
        /// integers.
        /// </summary>
        internal const int Diagnostic = 457;
        internal const int SaveChanges = 453;
        internal const int Correction = 515;
        internal const int Voltage = 518;
        /// <summary>
        /// Pressure and Distance also exist as SC members, valued 267 and 212 there; the two
        /// identifiers with the same name are not interchangeable.
        /// </summary>
        internal const int Pressure = 1047;
        internal const int Distance = 2029;
        internal const int Feedback = 1019;
        internal const int Bend = 320;
        /// <summary>
        /// Value 528, whereas (int)SC.StepChange is 111.
        /// </summary>
        internal const int StepChange = 528;
        internal const int On = 530;
        internal const int LoadBackup = 541;
        internal const int SettingNotFound = 547;
        internal const int ChangeOEMSetDate = 3002;
        internal const int Password = 439;
        internal const int FeatureUnAvailable = 565;
        internal const int LinkMsg = 571;
        internal const int MacOverload = 263;
        internal const int SlowDown = 198;
        internal const int NextBendErr = 618;
        internal const int RobotFieldMuted = 635;
        internal const int CheckOutError = 664;
        internal const int ChangePwdWarn = 665;
        internal const int PunchDieLock = 668;
        internal const int SafetySpeedSettings = 671;
        internal const int RetractionErr = 685;
        internal const int FootPedal = 691;
        internal const int RamEnable = 692;
        internal const int SafetyEnable = 693;
        internal const int Valve = 697;
        internal const int LoadPgm = 544;
        internal const int LoadingPgm = 545;
        internal const int ForceAdjust = 143;
        internal const int PinchAdj = 199;
        internal const int PinchDelay = 200;
        internal const int PositionUpdate = 3007;
        /// <summary>
        /// Last constant, with value 110, lower than many above it. Appending here, as with adding
        /// any line in this class, changes no other constant's value.
        /// </summary>
        internal const int RangeError = 110;
    }
}
