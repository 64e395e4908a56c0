/*
 * Loads a list of named axis entries from a file on first use, caches it, and finds entries by
 * name without regard to case. The other three classes only group fixed integer constants.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RightAngle
{
    internal class Address
    {
        /// <summary>
        /// The loaded object is kept in sIt, so the file is read once. If the load yields null, the
        /// next read tries again.
        /// </summary>
        public static Address It => sIt != null ? sIt : (sIt = (Address)Sys.LoadCurl(Path.Combine(RALib.DataMachineFolder, "address.curl"))); 
        /// <summary>
        /// Returns the first entry whose name matches ignoring case, or null when none matches.
        /// </summary>
        public AxisAdr this[string name] { get => mAxes.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        public List<AxisAdr> Axes { get => mAxes; }
        #region Private
        internal static Address sIt;
        private readonly List<AxisAdr> mAxes = new List<AxisAdr>();
        /// <summary>
        /// Starts with eight entries whose names and IDs are left unset.
        /// </summary>
        internal Address()
        {
            for (int i = 0; i < 8; i++)
                mAxes.Add(new AxisAdr());
        }
        #endregion
    }
    internal class TraceAdr
    {
        public const int Status = 3312;
        public const int StatusPos = 0;
        public const int SampleTime = 3722;
        public const int TotalTime = 3724;
        public const int AxisID = 3718;
        public const int TriggerID = 3719;
        public const int StartTrace = 3744;
    }
    internal class AxisAdr
    {
        public const int PositionAddr = 2980;
        public const int PositionPFieldAddr = 62000;
        public const int PositionStart = 3044;
        public const int Status = 3344;
        public string Name { get => mName; internal set => mName = value; }
        public int ID { get => mID; internal set => mID = value; }
        public override string ToString() { return $"{mName} with ID {mID}"; }
        #region Private
        private string mName;
        private int mID;
        #endregion
    }
    internal class InfoAdr
    {
        public const int Tonnage = 3512;
        public const int StatusStart = 3528;
        public const int Crown = 3524;
    }
}
