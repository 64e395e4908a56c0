/*
 * Settings for OCB angle measurement: the input method, the measure type, the angle tolerance,
 * automatic correction, and a chosen keyboard-style device. Setting the method to Serial starts
 * the serial port watch and makes DeviceId report a fixed label instead of the stored id.
 * SelectDevice moves the keyboard watch to a newly picked device, using carriage return as the
 * terminator and a timeout of zero. Filter hides everything without the OCB feature and shows
 * SelectDevice only for Keyboard.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace RightAngle
{
   public class OCBSettings
   {
      EOCBMeasureMethod mOCBMeasureMethod;
      string mDeviceId = "";
      EOCBMeasureType mMeasureType;
      double mAngleTolerance = 5.0;
      bool mAutoCorrectAngle;
      internal const char EndChar = '\r';

      [GroupSettings(193)]
      [Level(3), Regen]
      public EOCBMeasureMethod OCBMeasureMethod
      {
         get => mOCBMeasureMethod;
         set 
         { 
            mOCBMeasureMethod = value;
            if (value == EOCBMeasureMethod.Serial)
               KeyboardManager.WatchSerialPort();
         }
      }

      /// <summary>
      /// mDeviceId is left untouched in Serial mode, so switching back to another method reports
      /// the earlier device again.
      /// </summary>
      public string DeviceId => OCBMeasureMethod != EOCBMeasureMethod.Serial ? mDeviceId : "OCB Serial Comm";

      [Level(3)]
      public EOCBMeasureType OCBMeasureType
      {
         get => mMeasureType;
         set => mMeasureType = value;
      }

      [Level(3), Angle, Range(0.0, 90.0)]
      public double AngleTolerance
      {
         get => mAngleTolerance;
         set => mAngleTolerance = value;
      }

      [Level(3)]
      public bool AutoCorrectAngle
      {
         get => mAutoCorrectAngle;
         set => mAutoCorrectAngle = value;
      }

      [RACmd]
      [Regen]
      public void SelectDevice()
      {
         // Unlike the barcode settings, a timeout of 0 is always passed here, so the end of input
         // depends on the carriage return alone.
         if (new DeviceSelector(mDeviceId, EndChar, 0).ShowDialog().GetValueOrDefault())
         {
            // The previous device is released before the new id is stored, which keeps the watch
            // on one device only.
            KeyboardManager.UnWatch(mDeviceId);
            mDeviceId = DeviceSelector.SelectedDevice;
            if (!KeyboardManager.IsWatching(mDeviceId))
               KeyboardManager.Watch(mDeviceId, EndChar, 0);
         }
      }

      public bool Filter(string name)
      {
         if (EnterpriseRA.Permit.IsFeatureValid(EnterpriseRA.EFeature.EF_OCBMeasurements) == false)
            return false;

         return name != "SelectDevice" || OCBMeasureMethod == EOCBMeasureMethod.Keyboard;
      }
   }
}
