/*
 * Read-only machine status covering run times, mode, error, start mode and stroke count; as
 * INotifyPropertyChanged it can raise PropertyChanged when these values change.
 */
using System;
using System.ComponentModel;

namespace Petrel
{
    public interface IMachineStatus : INotifyPropertyChanged
    {
        public TimeSpan ONTime { get; }
        public EOperatingMode Mode { get; }
        public TimeSpan PumpONTime { get; }
        public bool IsInError { get; }
        public int StrokeCount { get; }
        public bool IsInStartMode { get; }
    }
}
