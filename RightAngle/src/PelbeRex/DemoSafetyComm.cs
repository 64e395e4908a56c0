/*
 * Implements ISafetyComm without any device behind it. Every call succeeds or does nothing,
 * IsActive is always true, and no laser beam or gate is ever reported. Only RaiseError produces an
 * event, which forwards its message to Error subscribers as an error.
 */
namespace PelbeRex {
using System;
using System.Threading;

/// <summary>Demo Safety</summary>
internal class DemoSafetyComm : ISafetyComm {
    public event EventHandler<SafetyEventArgs> Error;

    public bool IsActive => true;

    public double LastLoadedMutePosition => Double.NaN;

    public string Version => "Demo";

    public void RaiseError(string message) {
        this.Error?.Invoke(this, new SafetyEventArgs(EMessage.Error, message));
    }

    public void ClearMessage() { }

    public void Dispose() { }

    public ECommResult Init(DataComm comm) => ECommResult.Success;

    public ECommResult ReInit() => ECommResult.Success;

    public bool LaserBeamState(int beam, EBeam side) => false;

    public bool LaserGatesState(EGate side) => false;

    /// <summary>
    /// NaN as the mute position tells callers none was measured, and the null message means there
    /// is nothing to show.
    /// </summary>
    public (ECommResult, double) LoadBendData(MBendStep step, bool isReferenced, CancellationToken token, out string message) {
        message = null;
        return ( ECommResult.Success, Double.NaN);
    }

    public ECommResult LoadJobData(MBendPgm pgm, CancellationToken token) => ECommResult.Success;

    public string ValidateBendData(MBendStep step) => null;

    public void ClearBendCycleMessage() { }
}
}
