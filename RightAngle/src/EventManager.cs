using System.Collections.Generic;

namespace RightAngle;
/// <summary>
/// Event Manager
/// </summary>
internal class EventManager : IRTEventManager
{
  /// <summary>
  /// Event Manager handle
  /// </summary>
  static EventManager? sIt;
  /// <summary>
  /// Current instance
  /// </summary>
  public static EventManager It => sIt ??= new EventManager();

  /// <summary>
  /// Raise event from the driver
  /// </summary>
  /// <param name="rtEvent"></param>
  public static void RaiseEvent(ERTEvent rtEvent)
  {
    // Raised with null sender and args; events with no registered handler are ignored.
    if (It.mHandlers.TryGetValue(rtEvent, out var handler) && handler != null)
    {
      handler.Invoke(null, null);
    }
  }

  private readonly Dictionary<ERTEvent, RTEventHandler> mHandlers = [];

  /// <summary>
  /// Register to the event manager
  /// </summary>
  /// <param name="rtEvent"></param>
  /// <param name="handler"></param>
  public void RegisterToEvent(ERTEvent rtEvent, RTEventHandler handler)
  {
    // Only one handler per event: registering again replaces the previous one.
    mHandlers[rtEvent] = handler;
  }
}
