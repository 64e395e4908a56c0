// Stand-in for SafetyStringKeys (outside library): EStringId, the ids of safety texts in the program's translation tables.
namespace SafetyStringKeys;

public enum EStringId
{
    STID_ToolNotInTDCSafety = 33001,
    STID_InvalidModeRobot = 33002,
}
