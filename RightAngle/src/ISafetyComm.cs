using System;
using System.Threading;

namespace RightAngle;

public interface ISafetyComm : IDisposable
{
  /// <summary>
  /// Initialized
  /// </summary>
  /// <returns></returns>
  ECommResult Init(DataComm comm);

  /// <summary>
  /// Intialized
  /// </summary>
  /// <returns></returns>
  ECommResult ReInit();

  /// <summary>
  /// To get the lase position for the mute calculation
  /// </summary>
  double LastLoadedMutePosition { get; }

  /// <summary>
  /// Version Number
  /// </summary>
  string Version { get; }

  /// <summary>
  /// Errors from the safety side are raised through this event, not thrown.
  /// </summary>
  event EventHandler<SafetyEventArgs> Error;

  /// <summary>
  /// Indicate weather safety communication is active
  /// </summary>
  bool IsActive { get; }

  /// <summary>
  /// Get LaserGated state
  /// </summary>
  bool LaserBeamState(int beam, EBeam side);

  /// <summary>
  /// Gate is blocked or not
  /// </summary>
  bool LaserGatesState(EGate side);

  /// <summary>
  /// Clear Previous Error messages
  /// </summary>
  void ClearMessage();

  /// <summary>
  /// To load bend data with mute distance and to validate the same
  /// </summary>
  /// <param name="step"></param>
  /// <param name="isReferenced"></param>
  /// <param name="token"></param>
  /// <param name="message"></param>
  /// <returns></returns>
  (ECommResult, double) LoadBendData(MBendStep step, bool isReferenced, CancellationToken token, out string message);

  /// <summary>
  /// To load job data
  /// </summary>
  /// <param name="pgm"></param>
  /// <param name="token"></param>
  /// <returns></returns>
  ECommResult LoadJobData(MBendPgm pgm, CancellationToken token);

  /// <summary>
  /// To Check the loaded bend data is valid are not
  /// </summary>
  /// <param name="step"></param>
  /// <returns></returns>
  string ValidateBendData(MBendStep step);

  /// <summary>
  /// Clear Message related to bend cycle, if clear failed due to comm issue, set flag to try again in before sending bend cycle
  /// </summary>
  void ClearBendCycleMessage();

  /// <summary>
  /// Method to call after bend is completed, if any process to do after bend is completed, it can be implemented here
  /// </summary>
  void OnBendCompleted() { }

  /// <summary>
  /// Default does nothing; implementations without this calculation need not override it.
  /// </summary>
  void RequestMuteCalculation() { }
  /// <summary>
  /// Default does nothing, as for RequestMuteCalculation.
  /// </summary>
  void RequestThicknessCalculation() { }
}

public class SafetyEventArgs(EMessage type, string message) : EventArgs
{
  public string ErrorMessage { get; } = message;
  public EMessage Type { get; } = type;
}
