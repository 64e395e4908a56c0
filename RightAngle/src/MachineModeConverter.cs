/*
 * Maps a controller operating mode to the plug-in contract's operating mode with a single switch,
 * so plug-ins see only the contract's values.
 */
namespace RightAngle;

/// <summary>
/// Turns the controller's operating mode into the plug-in contract's mode.
/// </summary>
internal static class MachineModeConverter
{
  /// <summary>
  /// JogVelocity and Reset have no counterpart and are reported as JogBeforeHome, so the mapping
  /// cannot be reversed; any unlisted value throws ArgumentOutOfRangeException.
  /// </summary>
  public static Petrel.EOperatingMode Convert(EOpMode mode) => mode switch
  {
    EOpMode.Program => Petrel.EOperatingMode.Program,
    EOpMode.Homing => Petrel.EOperatingMode.Homing,
    EOpMode.Manual => Petrel.EOperatingMode.Manual,
    EOpMode.SemiAuto => Petrel.EOperatingMode.SemiAuto,
    EOpMode.Auto => Petrel.EOperatingMode.Auto,
    EOpMode.Diagnostic => Petrel.EOperatingMode.Diagnostic,
    EOpMode.Calibration => Petrel.EOperatingMode.Calibration,
    EOpMode.JogBeforeHome or EOpMode.JogVelocity or EOpMode.Reset => Petrel.EOperatingMode.JogBeforeHome,
    _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
  };
}
