using System;

namespace RightAngle {
public static class CommAdr {
	public const int HeartBeatTick = 3838;
	public const int PLCHeartBeatTick = 3566;
	public const int HintAddr = 3472;
}

public enum CopyOption:int {
	None=0,
	All=1,
	Parallel=2
}

public static class CwmLink {
	internal const string DefaultIP = "192.168.100.100";
}

public enum E3AngleCorrectionMethod:int {
	Advanced=0,
	Basic=1
}

/// <summary>
/// UnKnown is -1 so that default(EAccessLevel), which is 0, reads as None rather than UnKnown.
/// </summary>
internal enum EAccessLevel:int {
	UnKnown=-1,
	None=0,
	Standard=1,
	Admin=2,
	Service=3
}

public enum EAxis:int {
	Ram=0,
	HandWheel=1,
	Other=2,
	SheetSupport=3,
	Measure=4,
	Rotary=5,
	Dummy=6
}

/// <summary>
/// Members are distinct powers of two so commands can be combined; for example Move | MaxTorque is
/// 17. None is 0, so HasFlag(None) is always true.
/// </summary>
[Flags]
public enum EAxisCommand:int {
	None=0,
	MaxTorque=1,
	JogMove=2,
	JogRelativeMove=4,
	HandwheelMove=8,
	Move=16,
	/// <summary>
	/// This command is used to move ram axis to a position that is based
	/// on BG.MuteOnHeight variable.
	/// </summary>
	RamOpenMove=32,
	EmgMove=64,
	FinishCycle=128,
	StopMove=256
}

public enum EAxisSpeed:int {
	Default=0,
	BendingSpeed=1,
	ReleaseSpeed=2
}

/// <summary>
/// Start is 0, so it is the value with no bits set and HasFlag(Start) is always true. Test
/// MoveSlowInSafetyDist on its own. The byte base limits this type to eight flags.
/// </summary>
[Flags]
public enum EAxisStart:byte {
	Start=0,
	MoveSlowInSafetyDist=1
}

/// <summary>
/// Values are the bit numbers of an axis' 16-bit status word in the PLC.
/// </summary>
public enum EAxisStatus:int {
	Initialized=0,
	Enabled=1,
	Standstill=2,
	Stopping=3,
	Homing=4,
	Homed=5,
	DiscreteMotion=6,
	ContinuousMotion=7,
	SynchronizedMotion=8,
	SuperimposedMotion=9,
	Phasing=10,
	ConstantVelocity=11,
	Accelerating=12,
	Decelerating=13,
	ErrorStop=14,
	SysErrorStop=15
}

public enum EAxisType:int {
	Linear=0,
	Rotary=1
}

[Obsolete("Use Flux.API.EBGTransition instead")]
public enum EBGTransition:int {
	Decompression=0,
	MutePoint=1,
	TDC=2,
	TDCStop=3,
	DownButton=4
}

/// <summary>
/// Default is 0 and means nothing is backed up. Combine the other bits to pick several sets; for
/// example Program | Materials is 5.
/// </summary>
[Flags]
public enum EBackUpData:int {
	/// <summary>
	/// No back up.
	/// </summary>
	Default=0,
	Program=1,
	CustomTools=2,
	Materials=4,
	MachineSettings=8,
	BendToolInventory=16
}

public enum EBaudRate:int {
	B500=0,
	B800=1,
	B1000=2
}

/// <summary>
/// All three beams combined is 7.
/// </summary>
[Flags]
public enum EBeam:int {
	None=0,
	Front=1,
	Middle=2,
	Rear=4
}

public enum EBendCalcMethod:int {
	/// <summary>
	/// Any changes to the enum options available or the order in which
	/// they are listed affect how the middle or recirculating deflection
	/// compensation strategies work. They are hard-coded in CWM.
	/// </summary>
	Theory=0,
	TBS=1
}

public enum EBufferID:int {
	None=0,
	ProgramAbort=1,
	BufferCount=2,
	BufferData=3,
	ProgramStart=4,
	PgmInfo=5,
	SheetSupportWayPts1=6,
	SheetSupportWayPts2=7
}

public enum EBufferResult:int {
	Sucesss=0,
	Cancelled=1,
	Error=2
}

/// <summary>
/// Values are explicit and not contiguous, starting at 8 with ManualProgram at 563. Keep each
/// number as it is when adding buttons.
/// </summary>
internal enum EButton:int {
	/// <summary>
	/// Open Profile Screen
	/// </summary>
	Profile=8,
	/// <summary>
	/// Open DXF Screen
	/// </summary>
	DXF=9,
	/// <summary>
	/// Open 3d Screen
	/// </summary>
	Model3D=10,
	/// <summary>
	/// Open DirectProgram Screen
	/// </summary>
	DirectProgram=11,
	/// <summary>
	/// Open/Close Jog window
	/// </summary>
	Jog=12,
	/// <summary>
	/// Open Tool Inventory window
	/// </summary>
	ToolInventory=13,
	/// <summary>
	/// Open Settings window
	/// </summary>
	Settings=14,
	/// <summary>
	/// Open Manual Program Screen
	/// </summary>
	ManualProgram=563
}

public enum ECheckoutReason:int {
	EditProgram=0,
	RunProgram=1
}

/// <summary>
/// Values are implicit (Dark is 0 through JFY at 3). Reordering changes the stored number of each
/// theme.
/// </summary>
public enum EColorTheme { Dark, Light, User, JFY, LORMETOR }

/// <summary>
/// Some commands are not used in any button definition, but they are defining the
/// help page command objects.
/// </summary>
public enum ECmd:int {
	None=0,
	NextPage=1,
	PrevPage=2,
	EditBend=3,
	Material=4,
	Preview=5,
	Done=6,
	Cancel=7,
	Fold=8,
	UnFold=9,
	Forward=10,
	Backward=11,
	Viewpoint=12,
	Status=13,
	NextBend=14,
	PrevBend=15,
	Position=16,
	Clamps=17,
	DeleteFolder=18,
	Display=19,
	Cycle=20,
	Sort=21,
	Delete=22,
	ScrollUp=23,
	ScrollDown=24,
	Edit=25,
	Run=26,
	NextTool=27,
	PrevTool=28,
	New=29,
	Clone=30,
	Undo=31,
	DoneSketch=32,
	SetBaseline=33,
	FlipThick=34,
	UseProfile=35,
	Library=36,
	Next=37,
	Jog=38,
	NextSetup=39,
	PrevSetup=40,
	Horn=41,
	FlipTool=42,
	Corrections=43,
	EditCycle=44,
	Adjust=45,
	Yes=46,
	No=47,
	AddSet=48,
	RemoveSet=49,
	Catalog=50,
	Inventory=51,
	DoTooling=52,
	PickFile=53,
	Settings=54,
	AddStep=55,
	RemoveStep=56,
	TestGauges=57,
	MoveUp=58,
	MoveDown=59,
	PrevStep=60,
	NextStep=61,
	Copy=62,
	Add=63,
	Remove=64,
	MoveGauges=65,
	TestBend=66,
	Record=67,
	AngleAdjust=68,
	GaugeAdjust=69,
	SaveFlat=70,
	AutoPlace=71,
	FlipPart=72,
	Retraction=73,
	NextMount=74,
	Replace=75,
	PrevMount=76,
	AddMount=77,
	DelMount=78,
	More=79,
	Previous=80,
	Recompute=81,
	DragStation=82,
	ChangeTool=83,
	Metrics=84,
	Extrude=85,
	MakeBox=86,
	AddLength=87,
	Stop=88,
	CycleAll=89,
	Rename=90,
	EditMount=91,
	TypeIn=92,
	SkipBend=93,
	OK=94,
	Organize=95,
	Transfer=96,
	NewFolder=97,
	SaveCopy=98,
	Export=99,
	Import=100,
	FullCatalog=101,
	StepCount=102,
	Surface=103,
	Flipped=104,
	MountTools=105,
	Apply=106,
	Teach=107,
	Deductions=108,
	CopyAll=109,
	Tonnage=110,
	Group=111,
	UnGroup=112,
	NextStage=113,
	DirectBend=114,
	DeleteBend=115,
	AxisTargets=116,
	PreBend=117,
	Back=118,
	AssignSetup=119,
	Interpolate=120,
	Initialize=121,
	Setup=122,
	Update=123,
	Search=124,
	StopSearch=125,
	Numeric=126,
	ResetY=127,
	AngleCorrection=128,
	GaugeCorrection=129,
	Safety=130,
	NewSetup=131,
	Light=132,
	ClampPunch=133,
	Balance=134,
	SaveDirect=135,
	Save=136,
	Open=137,
	SaveCSV=138,
	General=139,
	ClampDie=140,
	UnClampPunch=141,
	UnClampDie=142,
	Cold=143,
	Trigger=144,
	Trace=145,
	Increment=146,
	HandWheel=147,
	KPlus=148,
	KBigPlus=149,
	Line1=150,
	Line2=151,
	KMinus=152,
	KBigMinus=153,
	CopyToSimilar=154,
	CopyCancel=155,
	CopyToGeneral=156,
	CopyToOther=157,
	CopyToSingle=158,
	ForceDecomp=159,
	ParkBG=160,
	ManualPosZ=161,
	Reset=162,
	Table=163,
	EditAll=164,
	SheetSupport=165,
	Link=166,
	JogVelocity=167,
	OtherAxis=168,
	Bend=169,
	UnBend=170,
	MuteCalcReq=171,
	ThickCalcReq=172,
	OilLubrication=173,
	DeflectionComp=174,
	Load=175,
	Optimize=176,
	CancelOptimize=177,
	Lock=178,
	Unlock=179,
	Explode=180,
	SelectAll=181,
	Tandem=182,
	AdditionalBG=183,
	TwoAngles=184,
	SMD=185,
	CrownAdjustInfo=186,
	Running=187,
	SetGeneral=188,
	Setups=190,
	/// <summary>
	/// No command clicked.
	/// </summary>
	NA=None
}

public enum ECommResult:int {
	Success=0,
	Cancelled=1,
	InCorrect=2,
	TimeOut=3,
	NotSent=4,
	Retry=5,
	ConnectionError=6
}

public enum ECommType:int {
	CAN=0,
	EtherCAT=1,
	Physical=2,
	Virtual=3,
	Magellan=4,
	None=5
}

public enum EContactType { NO, NC }

public enum ECrowningCalibMode:int {
	/// <summary>
	/// Valve Open Time (ms)
	/// </summary>
	Linear=0,
	/// <summary>
	/// Valve Open Time (ms)
	/// </summary>
	Table=1
}

public enum ECrowningMode:int {
	None=0,
	Hydraulic=1,
	Motorized=2
}

/// <summary>
/// Start is 0 and means a plain start with no modifiers, so HasFlag(Start) is always true. Other
/// members are combined bits; for example Trigger | ForceBend is 5.
/// </summary>
[Flags]
public enum ECycleStart:int {
	Start=0,
	Trigger=1,
	PressPedalNotRequired=2,
	ForceBend=4,
	Dummy=8,
	NextBGMove=16,
	TriggerExternal=32,
	FirstBGMove=64
}

/// <summary>
/// Bit positions here do not match ECycleStart (NextBGMove is 2 here but 16 there, Dummy is 4 here
/// but 8 there), so never cast one type to the other; map each flag by name. PressPedalRequired
/// also has the opposite sense to ECycleStart.PressPedalNotRequired.
/// </summary>
[Flags]
public enum ECycleStartHint:int {
	/// <summary>
	/// No action is required
	/// </summary>
	None=0,
	Trigger=1,
	NextBGMove=2,
	Dummy=4,
	PressPedalRequired=8,
	TriggerExternal=16,
	FirstBGMove=32,
	HardBGMove=64
}

public enum EDeduction { KFactor, BDTable, Custom }

public enum EDeflectionMethod:int {
	Theory=0,
	Calibration=1,
	Linear=2,
	None=3
}

/// <summary>
/// This is a bit set, unlike EAxisStatus, which holds one sequential value, so never cast between
/// the two. Bit values are not in declaration order: DiscreteMotion is 32768 while Homed is 32.
/// Initialized is 0, so it is the empty set and HasFlag(Initialized) is always true.
/// </summary>
[Flags]
public enum EDemoAxisStatus:int {
	Initialized=0,
	Enabled=1,
	Standstill=2,
	Stopping=4,
	Homing=8,
	Homed=32,
	DiscreteMotion=32768,
	ContinuousMotion=64,
	SynchronizedMotion=128,
	SuperimposedMotion=256,
	Phasing=512,
	ConstantVelocity=1024,
	Accelerating=2048,
	Decelerating=4096,
	ErrorStop=8192,
	SysErrorStop=16384
}

public enum EDir:int {
	Up=0,
	Down=1,
	Left=2,
	Right=3
}

public enum EDirection:int {
	Up=0,
	Down=1
}

public enum EDrawMode { Part, Raw, UnFinishedPart, View = Raw, Folding = Part }

public enum EExtAmplifierType:int {
	PVR6=0,
	CybVA6=1,
	EV2D=100
}

public enum EFootSwitch:int {
	/// <summary>
	/// Footswitch
	/// </summary>
	Foot=0,
	Hand2=1,
	Hand2AndFoot=2
}

/// <summary>
/// Members are combinable bits, so several force limits can be reported at once; for example Punch
/// | MaxTonnage is 17.
/// </summary>
[Flags]
public enum EForceError:int {
	None=0,
	Punch=1,
	Die=2,
	PunchHolder=4,
	DieHolder=8,
	MaxTonnage=16,
	MaxTonnagePerMeter=32,
	X_GTZ=64,
	X_LTZ=128,
	Y_GTZ=256,
	Y_LTZ=512
}

/// <summary>
/// Members are combinable bits; all three gates together is 7.
/// </summary>
[Flags]
public enum EGate:int {
	None=0,
	Left=1,
	Rear=2,
	Right=4
}

/// <summary>
/// Numeric order is not step-size order: Hundered is 2 and Fifty is 3, and Zero is -1. Never
/// compare these values or use them as indices to rank increments; switch on the names.
/// </summary>
public enum EHWDelta:int {
	Zero=-1,
	One=0,
	Ten=1,
	Fifty=3,
	Hundered=2,
	Thousand=4,
	/// <summary>
	/// Hand-wheel step values: casting to int gives 1, 2 or 7 (Normal and LooseIncrement share
	/// their numbers with Ten and Hundered).
	/// </summary>
	Normal = 1,
	LooseIncrement = 2, //data sheet ratio 50:1 for Quadrant 119  
	TightIncrement = 7 //data sheet ratio 100:1 for Quadrant 68
}

public enum EHemCycle { Normal, Fast }

/// <summary>
/// Only NoHemming is given an explicit value. The rest follow in order from 1, so add new kinds at
/// the end.
/// </summary>
public enum EHemType { NoHemming = 0, PunchHemming, PunchDieDisplacer, DieSpringLoaded, DieActuated, DieRailTable }

public enum EHomeSwitch:int {
	/// <summary>
	/// Reference switch
	/// </summary>
	RSD=0,
	EOT=1
}

public enum EHybridType:int {
	Rexroth=0,
	ePrAX=1
}

public enum EIOStatus:int {
	/// <summary>
	/// Axes
	/// </summary>
	Axis=0,
	/// <summary>
	/// Laser Safety
	/// </summary>
	LaserSafe=1,
	/// <summary>
	/// Hydraulic
	/// </summary>
	Hydraulic=2,
	/// <summary>
	/// CE Safety
	/// </summary>
	Safety=3,
	/// <summary>
	/// Bend Cycle
	/// </summary>
	BendCycle=4,
	Mapping=5,
	Crowning=6,
	Options=7,
	/// <summary>
	/// Misc
	/// </summary>
	Misc=8,
	Brake=9,
	Punch=10
}

public enum EIPStatus:int {
	None=-1,
	EmergencyStop=0,
	FPClose=1,
	FPOpen=2,
	BatteryMode=3,
	BatteryAlarm=4,
	PumpON=5,
	PunchClamp=6,
	/// <summary>
	/// PLC Start or di_Start
	/// </summary>
	Start=7,
	Light=8,
	Robot=9,
	EPB=10,
	DieClamp=11,
	Stop=12,
	Cold=13,
	/// <summary>
	/// To be used when Controller is locked
	/// </summary>
	ControllerLock=14
}

/// <summary>
/// Values are implicit and start at 0, so inserting or reordering a member changes the number of
/// every member after it. Add new members at the end if these numbers are stored or sent.
/// </summary>
public enum EInfo {
	Type, Angle, Length, Punch, Die, PHolder, DHolder, Radius,
	Repeat, Flange, StartAxes, Force, PartCount, LeftPos, RAVersion,
	FluxVersion, HPBVersion, OEMVersion, SmartCoreVersion, LSVersion,
	VDriveVersion, SerialKey, ExpiryDate, LicensedTo, FeatureList,
	Springback, DeflectionY1, DeflectionY2, DeflectionTonnage,
	Y1Pressure, Y2Pressure, StepChange, OEMExpiryDate, SheetSupport,
	Source, BumpAngle, UpperToolHeight, LowerToolHeight, SafetyX,
	MachineId, ToolHeight, ToolAngle, ToolRadius, ToolTonnage,
	ToolValency, ToolTopValency, ToolBottomValency, ToolName, DieVWidth,
	MissingMenses, BentToCurvature, AlternativeCompilation
}

public enum EJogFunc:int {
	BigPlus=0,
	Plus=1,
	BigMinus=2,
	Minus=3,
	/// <summary>
	/// Space Bar
	/// </summary>
	Stop=4,
	HandWheel=5,
	/// <summary>
	/// Hand-wheel jog of the selected axes: an empty selection stops jogging, otherwise the hand
	/// wheel is restricted to the selection.
	/// </summary>
	StopJogging=Stop,
	RestrictJogging=HandWheel,
	Jn=6,
	jn=7,
	Mp=8,
	Nl=9,
	HnP=10,
	HnM=11,
	Tn=12
}

public enum EKOTable:int {
	None=0,
	HoerbigerPSLNF_7047=1,
	HoerbigerPSHNF_7048=2,
	HoerbigerPIL_NG10=100,
	HoerbigerPIL_NG06=101,
	HoerbigerPIH_NG06=102,
	/// <summary>
	/// Rexorth PVR6 or ePrAX
	/// </summary>
	RexrothExtAmplifier=201,
	RexrothExtAmplifier_16LPM=202,
	RexrothExtAmplifier_32LPM=203,
	/// <summary>
	/// ePrAX
	/// </summary>
	ParkerE01ExtAmplifier=204,
	/// <summary>
	/// To be used when no proportional amplifier is used
	/// and potentials are calculated internally
	/// </summary>
	OtherExtAmplifier=255
}

public enum ELSMode:int {
	FieldMuted=0,
	Normal=1,
	Tray=2,
	RearMuted=3
}

public enum ELSStation:int {
	Station1=0,
	Station2=1,
	Station1and2=2
}

public enum ELangCode {
	// Alphabetical order.  Languages added after Version 2016.0 must be added
	// following right after TH to avoid changes in NC Comm Stack, which uses
	// these default numbers, and PLC, which connects to NC Comm Stack.
	// USE THESE AS THE LANG CODE FOR ALL RCS, including OEM's.
	// CWM resources are lang codes are devised by appending the 2 char lang code
	// ("EN", "FR")
	EN = 0, UP, BR, CHT, CN, CR, CZ, DE, DK, ES, FI, FR, GR, HU, ID, IT,
	/// <summary>
	/// _Last must stay the final member. With EN at 0 and no gaps it equals the number of codes (29
	/// here), so it can serve as a loop bound or array size. Any code added before it raises its
	/// value.
	/// </summary>
	JP, KO, NL, PL, RU, SK, SR, SV, TH, TR, TEN, VT, RO, _Last
}

public enum ELastChar:int {
	CarriageReturn=0,
	///<summary>
	/// Prevents a response from a read command.
	/// Used for some CWM comm where the stream is short lived and the exchange must
	/// be only one directional.
	///</summary>
	EndOfTransmission=1,
	NoFeedback=2
}

public enum ELiveAxis:int {
	None=0,
	Mute=1,
	Pinch=2,
	Decomp=3,
	TDC=4,
	Force=5,
	Crown=6
}

public enum ELiveInfo:int {
	Aim=0,
	Position=1,
	Correction=2
}

public enum ELog:int {
	/// <summary>
	/// Never logged (PLog.CanLog).
	/// </summary>
	none=-1,
	Comm=0,
	Error=1,
	Info=2,
	Wait=3,
	CycleData=4,
	Warning=5,
	Complete=6,
	Trace=7,
	/// <summary>
	/// Timing lines go to the info log; Debug + 2 is CycleData.
	/// </summary>
	Debug=Info
}

public enum EMKKey:int {
	MK_CFG_LEGACY=0,
	MK_CFG_AXIS_EMULATION=1,
	MK_CFG_PLC_EMULATION=2,
	MK_CFG_CUSTOM_TECHNOLOGY=3,
	MK_CFG_LANGUAGE_ID=4,
	MK_CFG_PRESETS=5,
	MK_CFG_AXIS_LETTER_ASSIGNMENT=6,
	MK_CFG_CANOPEN_BITRATE=7,
	MK_CFG_INTERPOLATION_CYCLE_TIME=8,
	MK_CFG_FINE_INTERPOLATION_DIVIDER=9,
	MK_CFG_RESUME_AFTER_ERROR=10,
	MK_CFG_SAVE_ORIGINS=11,
	MK_CFG_ENABLE_S0T0_OFFSET=12,
	MK_CFG_S_INDEX_WRITE_PROTECTION=13,
	MK_CFG_USE_METRIC_UNITS=14,
	MK_CFG_RESOLUTION_METRIC=15,
	MK_CFG_RESOLUTION_INCH=16,
	MK_CFG_POSITION_TOLERANCE_MM=17,
	MK_CFG_POSITION_TOLERANCE_DEGREE=18,
	MK_CFG_SOFTWARE_LIMIT_MODE=19,
	MK_CFG_OVERRIDE_LIMIT=20,
	MK_CFG_QUICKSTOP_TIME=21,
	MK_CFG_CREEP_SPEED_VELOCITY=22,
	MK_CFG_HANDWHEEL_FILTER_TIME=23,
	MK_CFG_PARAMETER_ARRAY_SIZE=24,
	MK_CFG_NETDISK_SERVER_IP_ADDRESS=25,
	MK_DRV_ANALOG_AXES=26,
	MK_DRV_CAN_AXES=27,
	MK_DRV_ETHERCAT_AXES=28,
	MK_DRV_VIRTUAL_AXES=29,
	MK_NC_MAX_CHANNELS=30,
	MK_NC_LOOKAHEAD_CONTOUR_TOLERANCE=31,
	MK_NC_LOOKAHEAD_THRESHOLD_ANGLE=32,
	MK_NC_LOOKAHEAD_BLOCK_COUNT=33,
	MK_NC_PATH_REVERSE_BLOCK_COUNT=34,
	MK_AXIS_PROPERTIES=35,
	MK_AXIS_INCREMENTS_PER_DISTANCE=36,
	MK_AXIS_DISTANCE=37,
	MK_AXIS_ENCODER_FAULT_DETECT_US=38,
	MK_AXIS_ENCODER_MONITORING_UA0=39,
	MK_AXIS_ENCODER_MONITORING_UA1_UA2=40,
	MK_AXIS_ABSOLUTE_ENCODER_CONFIG=41,
	MK_AXIS_LAG_DISTANCE_ERROR_LIMIT=42,
	MK_AXIS_LAG_COUNT_ERROR_LIMIT=43,
	MK_AXIS_DIGITAL_INPUT_ASSIGNMENT=44,
	MK_AXIS_SCALING_FACTOR=45,
	MK_AXIS_HOMING_OFFSET=46,
	MK_AXIS_BACKLASH_COMPENSATION=47,
	MK_AXIS_EXACT_STOP_LAG_WINDOW=48,
	MK_AXIS_EXACT_STOP_TIME_WINDOW=49,
	MK_AXIS_SOFTWARE_LIMIT_NEGATIVE=50,
	MK_AXIS_SOFTWARE_LIMIT_POSITIVE=51,
	MK_AXIS_DEAD_TIME_COMPENSATION=52,
	MK_AXIS_HANDWHEEL_ASSIGNMENT=53,
	MK_AXIS_HANDWHEEL_FACTOR=54,
	MK_AXIS_SYNCHRONOUS_OFFSET=55,
	MK_AXIS_SYNCHRONOUS_POSITION_DEVIATION=56,
	MK_AXIS_ANALOG_OFFSET_COMPENSATION=57,
	MK_AXIS_ANALOG_QUICKSTOP_TIME=58,
	MK_AXIS_POSITION_CONTROLLER_MODE=59,
	MK_AXIS_POSITION_CONTROLLER_KP=60,
	MK_AXIS_POSITION_CONTROLLER_KF=61,
	MK_AXIS_POSITION_CONTROLLER_KB=62,
	MK_AXIS_POSITION_CONTROLLER_TV=63,
	MK_AXIS_POSITION_CONTROLLER_TN=64,
	MK_AXIS_HOMING_DIRECTION_AND_SEQUENCE=65,
	MK_AXIS_HOMING_MODE=66,
	MK_AXIS_HOMING_VELOCITY1=67,
	MK_AXIS_HOMING_ACCELERATION1=68,
	MK_AXIS_HOMING_VELOCITY2=69,
	MK_AXIS_HOMING_ACCELERATION2=70,
	MK_AXIS_MODAL_VELOCITY=71,
	MK_AXIS_VELOCITY=72,
	MK_AXIS_ACCELERATION=73,
	MK_AXIS_DECELERATION=74,
	MK_AXIS_RAMP_TIME=75,
	MK_AXIS_INTERPOLATION_FILTER_TIME=76,
	MK_SPINDLE_INDEX_ASSIGNMENT=77,
	MK_SPINDLE_PROPERTIES=78,
	MK_SPINDLE_SPEED=79,
	MK_PATH_VELOCITY=80,
	MK_PATH_ACCELERATION=81,
	MK_PATH_DECELERATION=82,
	MK_PATH_RAMP_TIME=83,
	MK_PATH_JERK_LIMIT_FACTOR=84,
	MK_TECH_M_FUNCTION_SUB_PROGRAM_TABLE=85,
	MK_TECH_CUSTOM_PARAMETERS1=86,
	MK_TECH_CUSTOM_PARAMETERS2=87,
	MK_TECH_CUSTOM_PARAMETERS3=88,
	MK_TECH_CUSTOM_PARAMETERS4=89,
	MK_TECH_ANALOG_MEASUREMENT_SCALING=90,
	MK_TECH_POLAR_AXIS_COORDINATES=91,
	MK_TECH_CARTESIAN_AXIS_INDEX=92,
	MK_TECH_POLAR_AXIS_INDEX=93,
	MK_TECH_X_ANGLE=94,
	MK_TECH_THREADING_VELOCITY=95,
	MK_TECH_SPINDLE_SPEED_GEAR_STAGE1=96,
	MK_TECH_SPINDLE_SPEED_GEAR_STAGE2=97,
	MK_TECH_SPINDLE_SPEED_GEAR_STAGE3=98,
	MK_TECH_SPINDLE_SPEED_MAX=99,
	MK_TECH_SPINDLE_SPEED_MIN=100,
	MK_TECH_PLC_CUSTOM_PARAMETERS=101
}

public enum EMachineType:int {
	Demo=0,
	Hydraulic=1,
	Hybrid=2,
	/// <summary>
	/// This member is kept so that a stored 3 still converts to a named value. Do not reuse 3 for
	/// another type.
	/// </summary>
	[Obsolete("ePrax is changed to be a sub type of Hybrid")]
	ePrAX=3,
	Electric=100
}

public enum EManualPosMode {
	/// <summary>
	/// For Files with width axis position below point of plate
	/// </summary>
	BelowMute=0,
	/// <summary>
	/// For Files using width axis position proportional to the
	/// full stroke of the machine (bottom die to ram home).
	/// EOT factored.  Touch off is fixed and edit is drag.
	/// </summary>
	FullStroke=1
}

public enum EMasterMode:int {
	Home=0,
	Create=1,
	Edit=2,
	Run=3,
	Settings=4,
	/// <summary>
	/// This member holds 5 so that Off stays at 6. Removing it would leave 5 unnamed.
	/// </summary>
	_unused_=5,
	Off=6
}

public enum EMeasure:int {
	Length=0,
	Speed=1,
	Time=2,
	Force=3,
	Percent=4,
	Valve=5,
	Pressure=6,
	StiffnessForce=7,
	Resolution=8,
	Time5=9,
	Acceleration=10,
	DA=11,
	Current=12,
	LengthMicron=13,
	Voltage=14,
	Tonnage=15,
	TimeInS=16,
	TorqueConstant=17,
	RotationalSpeed=18,
	TimeInH=19,
	TimeInMin=20,
	CurrentInA=21,
	RotationalDisplacement=22,
	VolumeInCC=23,
	Torque=24,
	VoltageInmV=25,
	BaudRate=26,
	Angle=27,
	None=28,
	AngularVelocity=29,
	FieldStrength=30,
	RotationInCnt=31,
	RotationalSpeedInRPS=32,
	MomentOfInertia=33,
	TensileStrength=34,
	ToolTonnage=35,
	AngleSensitivity=36,
	LengthMM = 37,
	Unitless=None,
	Rotation=RotationInCnt,
	Invalid = -1, Aim = 38, Adjust, ActualPos
}

public enum EModeUse:int {
	Used=0,
	Notused=1
}

public enum EModeVal:int {
	No=0,
	Yes=1
}

public enum EMotorType:int {
	Induction=0,
	Servo=1
}

public enum EMsgID:int {
	Version=0
}

public enum ENCRXState:int {
	Initialized=0,
	NotInitialized=1,
	FirmwareNotDownloaded=2,
	FirwareDownloadStop=3,
	PLCStartModeNotEntered=4,
	NotAbleToConnect=5,
	Restart=6
}

/// <summary>
/// Named values run from 1 to 32 plus MinusOne. No member is 0, so default(ENodeId) and an unset
/// field are not any named node.
/// </summary>
public enum ENodeId:int {
	MinusOne=-1,
	One=1,
	Two=2,
	Three=3,
	Four=4,
	Five=5,
	Six=6,
	Seven=7,
	Eight=8,
	Nine=9,
	Ten=10,
	Eleven=11,
	Twelve=12,
	Thirteen=13,
	Fourteen=14,
	Fifteen=15,
	Sixteen=16,
	Seventeen=17,
	Eighteen=18,
	Nighteen=19,
	Twenty=20,
	TwentyOne=21,
	TwentyTwo=22,
	TwentyThree=23,
	TwentyFour=24,
	TwentyFive=25,
	TwentySix=26,
	TwentySeven=27,
	TwentyEight=28,
	TwentyNine=29,
	Thirty=30,
	ThirtyOne=31,
	ThirtyTwo=32
}

public enum EOCBMeasureMethod { Keyboard, Serial}

public enum EOCBMeasureType { InteriorAngle, NegativeInteriorAngle, ExteriorAngle, NegativeExteriorAngle }
}
