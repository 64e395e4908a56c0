/*
 * Machine operating modes reported through IMachineStatus.Mode; Program is explicitly zero.
 */
namespace Petrel
{
    public enum EOperatingMode
    {
        Program = 0,
        Homing,
        Manual,
        SemiAuto,
        Auto,
        Diagnostic,
        Calibration,
        JogBeforeHome
    }
}
