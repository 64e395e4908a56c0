// Stand-in for the Flux CAD/bend-technology kernel (outside library): the kernel's enums, with the members the program names.
namespace Flux.API;

/// <summary>Kind of a bend operation (names of several kernel versions; the plain air bend goes by four of them).</summary>
public enum EBendKind
{
	Air, AIR, StdAirBend = Air, Standard = Air, NORMAL = Air, PRE, UNDO, Up, Down, Z, IO, OpenAngle, Flatten, Controlled,
	BottomBend, BottomStroke, BottomHemming, Coining, Coining2, Coining3, LongBottoming, CurvedLocked, Stepsize,
	BackGaugeToBendSurface, FLANGE, FLANGE_ALL, FlangingManual, FlangingRollerDeform, FlangingRollerSyncro,
	FlangingSpecial1, Hem, Hemming, HemmingClose, FlatHemDown, FlatHemUp, JointDouble, JointSingle,
	PanEndDown, PanEndUp, PinchMoveL, PinchMoveR, Seaming,
}

/// <summary>Status of a bend operation after tooling; None when it is feasible.</summary>
public enum EBStatus
{
	None, enErrConflictPunchOrDie, enErrSetBack, enErrFrontClearance, enErrScrapTooSmall, enErrScrapInterference,
	enErrSegmentPiercing, enErrSetbackCenter, enErrFrontHeightExceedsFrame, enErrRearHeightExceedsFrame,
	enErrRearHeightExceedsMaxOpening, enErrTopImpossible, enErrPlaceImpossible, enErrPunchDeselected,
	enErrBackgaugeImpossible, enErrBackgaugeRange, enErrOverbend, enErrRearTooling, enErrUnderbend, enErrSpringback,
	enErrLowCrowning, enErrZBendOverPunch, enErrZBendConflict, enErrTonnageExceeded, enErrClampingTonnageExceeded,
	enErrRearRightHeightExceedsFrame, enErrRearLeftHeightExceedsFrame, enErrRearGripTonnageExceeded,
	enErrGripTonnageExceeded, enErrRearGripOnSetback, enErrGripOnSetback, enErrBackGaugeInterference,
	enErrRearBackGaugeInterference, enErrTopStackTooSlender, enErrBottomStackTooSlender, enErrRearFrontClearance,
	enErrRearSetBack, enErrBendDegrees,
}

/// <summary>Languages of the kernel's own texts; Unknown where the kernel has none.</summary>
public enum ELanguage
{
	Unknown, ENGLISH_GB, CHINESE_S, CHINESE_T, GERMAN, FRENCH, ITALIAN, SPANISH, CZECH, POLISH, TURKISH, PORTUGUESE_BR,
	RUSSIAN, JAPANESE, KOREAN, DANISH, INDONESIAN, GREEK, DUTCH, FINNISH, HUNGARIAN, SLOVAK, SWEDISH, THAI,
}

/// <summary>Ids of the kernel's own user-interface strings.</summary>
public enum EStr
{
	ToolCatalogues, InstalledCatalogues, AvailableCatalogues, EmptyInventory, ResetInventory, InventoryUpdated,
	LiteVersion, DeletingLastCatalog, RemoveCatalogWarning, _3dToolWarning, ToolRemovalwarning, CantUndo,
	UndeletableCatalog, NoDeleteCatalog, CloneTool, NewToolName, ToolHeight, ExistingToolWithWarning, CantDeepenTool,
	TBS,
}

/// <summary>How the light-curtain safety treats a bend.</summary>
public enum EBendSafety
{
	Default, Normal, NormalMute, NormalTray, NormalTrayMute, RearMuted, RearMutedMute, BoxFrontier,
	TrayModeFrontierMute, TrayModeFrontierStop, MutedField, Safe, Tray,
}

/// <summary>Valency (clamping system) of a tool end or of a machine beam; parsed from and shown as its name.</summary>
public enum EBValency { Unknown, Nix, D04, D1 }

/// <summary>How the operator turns the part between bends.</summary>
public enum EHandlingFlip { UP_SIDE, Front, Back, Both, FrontAndBack }

/// <summary>Result code of a kernel call (APIException.Code).</summary>
public enum EResult { OK, Success, Aborted, CompoundMaterialFound, eForwardCompatability }

/// <summary>Options of BendTech.DoBendTooling.</summary>
[Flags]
public enum EDoFlags
{
	BendToolingEnsureStraightLegs = 1,
	BendToolingUseSetups = 2,
	BendToolingSequenceLocked = 4,
}

/// <summary>Form in which Part.SaveFX writes a program.</summary>
public enum ESaveFX { Standard, Direct }

/// <summary>Phase of a bend cycle shown by the simulation (BendTech.SimFrame stage).</summary>
public enum EBPhase { Pressing, MovingPart }

/// <summary>State bits of a bend operation while the back gauges are fitted.</summary>
[Flags]
public enum EBendOpState
{
	FitStartedDropBgOut = 1,
	FitExiting = 2,
}

/// <summary>Bend calculation method of a machine.</summary>
public enum EBendCalc { CAM, Temp }

/// <summary>Kind of a back-gauge surface.</summary>
public enum EBGSurface { Sheet, Finger, Concave, Convex }

/// <summary>Options of the Flux.Stepper program (passed as a number on its command line).</summary>
public enum EStepOption { Downgrade }

/// <summary>Foot switch station of a bend.</summary>
public enum EFootSwitch { Station1, Station2, Station1_and_2 }

/// <summary>When the back gauge moves on to the next bend (BendStep.StepChange2, BendOpSettings.BGTransition).</summary>
public enum EBGTransition
{
	Delayed, ByButton, ByPerformer, TDC, ElevateStop, WaitAfterBend, AfterCycle, Fixed, Immediate, ForwardImmediate,
	Disable, Stop, StepSynchro, Prompt, StepAutoCycle, Force, BDC, BrakeHit, DownButton, TDCExternal, Manual,
}
