namespace RightAngle;

/// <summary>
/// Controller inputs that the safety link writes for the foot pedal when the pedal is wired
/// through the safety unit (PCCSComm.UpdateStatus); each value is the controller address the
/// input is written to.
/// </summary>
public enum EInputs
{
  /// <summary>Foot pedal close, station 1 (DM3727).</summary>
  AMTOF_KP1 = SettingsAdr.FootPedalCloseStation1,
  /// <summary>Foot pedal open, station 1 (DM3729).</summary>
  AMTOF_KP3 = SettingsAdr.FootPedalOpenStation1,
}
