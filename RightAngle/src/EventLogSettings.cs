/*
 * Event logging options: a master LogEvent switch, a limit on the log count and a logging
 * interval, and one flag for each kind of event (controller start and stop, step change, part
 * done, mode change, errors and warnings). Filter always shows LogEvent and shows every other
 * property only when LogEvent is Yes. Turning logging off therefore hides the rest of the group,
 * but their stored values are kept for when it is turned back on.
 */
using System;

namespace RightAngle
{
   public class EventLogSettings
   {
      /// <summary>
      /// The EModeVal fields start at the enum's zero value; only the count and the interval have
      /// explicit starting values.
      /// </summary>
      EModeVal mLogEvent;
      int mLogCount = 200;
      /// <summary>
      /// 10_000 is the upper end of the 1–10_000 Range on LogEventInterval, and TimeInS marks it as
      /// a value in seconds.
      /// </summary>
      int mLogEventInterval = 10_000;
      EModeVal mControllerStart;
      EModeVal mControllerStop;
      EModeVal mLogStepChange;
      EModeVal mPartDone;
      EModeVal mModeChange;
      EModeVal mLogErrorEvent;
      EModeVal mLogWarningEvent;

      [GroupSettings(606)]
      [Level(3), Regen]
      public EModeVal LogEvent
      {
         get => mLogEvent;
         set => mLogEvent = value;
      }

      [Level(3), Range(1, 100_000)]
      public int LogCount
      {
         get => mLogCount;
         set => mLogCount = value;
      }

      [Range(1, 10_000), Level(3),TimeInS]
      public int LogEventInterval
      {
         get => mLogEventInterval;
         set => mLogEventInterval = value;
      }

      [GroupSettings(608)]
      [Level(3)] public EModeVal ControllerStart
      {
         get => mControllerStart; set => mControllerStart = value;
      }

      [Level(3)]
      public EModeVal ControllerStop
      {
         get => mControllerStop;
         set => mControllerStop = value;
      }

      [Level(3)]
      public EModeVal LogStepChange
      {
         get => mLogStepChange;
         set => mLogStepChange = value;
      }

      [Level(3)]
      public EModeVal PartDone
      {
         get => mPartDone;
         set => mPartDone = value;
      }

      [Level(3)]
      public EModeVal ModeChange
      {
         get => mModeChange;
         set => mModeChange = value;
      }

      [Level(3)]
      public EModeVal LogErrorEvent
      {
         get => mLogErrorEvent;
         set => mLogErrorEvent = value;
      }

      [Level(3)]
      public EModeVal LogWarningEvent
      {
         get => mLogWarningEvent;
         set => mLogWarningEvent = value;
      }

      public bool Filter(string name)
      {
         if (name == "LogEvent")
            return true;
         return LogEvent == EModeVal.Yes;
      }
   }
}
