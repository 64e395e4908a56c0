/*
 * Provides one shared status object that reports running times, stroke count, data folder and
 * error and start state from other static sources. It raises PropertyChanged when the operating
 * mode changes.
 */
using Flux.API;
using Petrel;
using System;
using System.ComponentModel;

namespace RightAngle
{
    internal class MachineStatus : IMachineStatus, INotifyPropertyChanged, IEnvironment
    {
        #region Singleton
        /// <summary>
        /// Created under a lock, so concurrent first reads all get the same instance.
        /// </summary>
        public static MachineStatus It
        {
            get
            {
                lock (sLock)
                    return sIt ?? (sIt = new MachineStatus());
            }
        }
        #endregion
        #region IMachineStatus
        /// <summary>
        /// The stored counts are taken as ticks of 100 nanoseconds each.
        /// </summary>
        public TimeSpan ONTime { get => new TimeSpan(PLCMachine.sMachineONTime); }
        public TimeSpan PumpONTime { get => new TimeSpan(PLCMachine.sPumpONTime); }
        public int StrokeCount { get => PgmManager.sStrokeCount; }
        public string DataFolder { get => RALib.DataFolder; }
        #endregion
        #region IEnvironment
        public bool IsInError => RUtils.Brake.RTBrake.IsInError;
        public bool IsInStartMode => PressBrake.RTMachine.IsInStartMode;
        #endregion
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void PFire(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
        public EOperatingMode Mode 
        { 
            get => sMode; 
            // Assigning the mode already held raises no event, so listeners such as LogEvents see
            // only real changes.
            set 
            {
                if (sMode == value)
                    return;
                sMode = value;
                PFire(nameof(Mode));
            }
        }
        private static MachineStatus sIt;
        private EOperatingMode sMode;
        #region Private
        private static readonly object sLock = new object();
        #endregion
    }
}
