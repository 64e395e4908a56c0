/*
 * Declares the enums shared by the tracer: a function kind, the kinds of recorded signal, and
 * their stored data types.
 */
using System;

namespace Tracer
{
  enum FuncType
  {
    Predicate,
    Handler,
    Both,
    Unknown,
  }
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

    /// <summary>
    /// TracerElem looks up this kind to colour its cursor lines.
    /// </summary>
    Time,
    ProgramState,
    PressState,
    DIP,
    DOP,
    YPowerState,
  }

  public enum ETDataType
  {
    Real,
    Int,
    Byte,
    DInt
  }
}
