/*
 * Corrects axis positions by interpolating linearly in a table of (position, correction) pairs. A
 * target gets the table's correction added. An actual position is recovered by subtracting a
 * correction looked up in an inverse table. That table is derived from the forward table on first
 * use and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RightAngle
{
    public class AxisCalibrator
    {
        public static AxisCalibrator Create(IEnumerable<Tuple<double, double>> values)
        {
            return new AxisCalibrator
            {
                mData = (from a in values select new Data(a.Item1, a.Item2)).ToList()
            };
        }
        public IEnumerable<Tuple<double, double>> Values
        {
            get { return from a in mData select Tuple.Create(a.Position, a.Correction); }
        }
        public double GetActualPosition(double correctedPos)
        {
            return correctedPos - GetCorrection(InverseData, correctedPos);
        }
        public double GetCorrectedPosition(double targetPos)
        {
            return targetPos + GetCorrection(mData, targetPos);
        }
        #region Private
        private struct Data
        {
            public double Position;
            public double Correction;
            public Data(double position, double correction)
            {
                Position = position;
                Correction = correction;
            }
        }
        /// <summary>
        /// Clamps the position into the table's range, finds the first neighbouring pair that
        /// brackets it (with 1e-6 slack), and blends their corrections. Example: with points (0,
        /// 0.1) and (100, 0.3), position 25 gives dx 0.25 and a correction of 0.15. A null or empty
        /// table gives 0.
        /// </summary>
        private static double GetCorrection(List<Data> data, double position)
        {
            if (data == null || data.Count <= 0) return 0.0;
            // Uses the first and last points as the range, so positions outside the table take the
            // end corrections.
            var pos = position.Clamp(data[0].Position, data.Final().Position);
            for (var i = 1; i < data.Count; i++)
            {
                var a0 = data[i - 1];
                var a1 = data[i];
                if (pos > a0.Position - 1e-6 && pos < a1.Position + 1e-6)
                {
                    var dx = (pos - a0.Position) / (a1.Position - a0.Position);
                    return a0.Correction * (1 - dx) + a1.Correction * dx;
                }
            }
            return 0;
        }
        /// <summary>
        /// Shifts each point's position by its own correction and keeps the correction value, so
        /// lookups are keyed by corrected position.
        /// </summary>
        private List<Data> InverseData
        {
            get
            {
                return mData == null || mInverseData != null ? 
                    mInverseData : 
                    mInverseData = 
                    (from a in mData select new Data(a.Position + GetCorrection(mData, a.Position), a.Correction)).ToList();
            }
        }
        private List<Data> mData;
        private List<Data> mInverseData;
        #endregion
    }
}
