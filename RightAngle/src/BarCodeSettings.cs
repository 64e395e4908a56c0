/*
 * Holds the settings for a barcode input device: which device, how a scan ends (with a terminating
 * character, or with no feedback and a time delay), and a command that picks a new device and
 * moves the keyboard watch to it. EndChar and TimeOut are both derived from EndCharType. Filter
 * hides the whole group without the barcode feature and shows TimeDelay only in no-feedback mode.
 */
namespace RightAngle
{
   public class BarCodeSettings
   {
      string mDeviceId = "";
      ELastChar mEndCharType;
      int mTimeDelay = 200;

      [GroupSettings(193)]
      public string DeviceId => mDeviceId;
      [Level(3), Regen]
      public ELastChar EndCharType
      {
         get => mEndCharType;
         set => mEndCharType = value;
      }

      [Level(3), Range(100, 10_000), Time]
      public int TimeDelay
      {
         get => mTimeDelay;
         set => mTimeDelay = value;
      }

      [Skip]
      public char EndChar
      {
         get
         {
            switch (EndCharType)
            {
               case ELastChar.CarriageReturn:
                  return '\r';
               case ELastChar.EndOfTransmission:
                  return '\x4';
            }

            // Any type without a case above, NoFeedback included, yields char 0.
            return (char)0;
         }
      }

      [Skip]
      public bool IsLastCharEmpty => mEndCharType == ELastChar.NoFeedback;
      [Skip]
      public int TimeOut => IsLastCharEmpty ? TimeDelay : 0;

      [RACmd]
      [Regen]
      public void SelectDevice()
      {
         if (new DeviceSelector(mDeviceId, EndChar, TimeOut).ShowDialog().GetValueOrDefault())
         {
            // The old device is released before the id is replaced; otherwise its watch would stay
            // active with no setting left to refer to it.
            KeyboardManager.UnWatch(mDeviceId);
            mDeviceId = DeviceSelector.SelectedDevice;
            // The guard prevents a second watch when the chosen id is already watched.
            if (!KeyboardManager.IsWatching(mDeviceId))
               KeyboardManager.Watch(mDeviceId, EndChar, TimeOut);
         }
      }

      public bool Filter(string name)
      {
         if (EnterpriseRA.Permit.IsFeatureValid(EnterpriseRA.EFeature.EF_BarcodeInput) == false)
            return false;

         return name != "TimeDelay" || EndCharType == ELastChar.NoFeedback;
      }
   }
}
