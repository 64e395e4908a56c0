/*
 * Holds the pump drive settings and is marked Obsolete, so every use of the type raises a compiler
 * warning pointing to EPraxSettings. The two node-id helpers list node ids still free for each
 * pump. A node counts as taken if an axis on the chosen bus uses it or if the other pump's node id
 * holds it. Filter answers false for every name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RightAngle
{
    [Obsolete ("Pump is replaced by Hybrid type. Use EPraxSettings")]
    public class Pump
    {
        public Pump() 
        {

        }
        
        /// <summary>
        /// Fields without initializers start at their defaults. The displacement and motor limits
        /// further down start at 8.1, 3000 and 10.
        /// </summary>
        private EPumpCommType mComm;
        private ENodeId mY1NodeId;
        private ENodeId mY2NodeId;
        private int mY1PumpDriveIndex;
        private int mY2PumpDriveIndex;
        private double mTorqueConstant;
        private double mPrimingPressure;
        private int mPrimingDelay;
        private int mPrimingSpeed;

        [GroupSettings(2024)]
        [Id(1000, 0)]
        [Level(3)]


        
        public EPumpCommType Comm
        {
            get { return mComm; }
            set { mComm = value; }
        }


        public ENodeId Y1NodeId
        {
            get { return mY1NodeId; }
            set { mY1NodeId = value; }
        }
        public ENodeId Y2NodeId
        {
            get { return mY2NodeId; }
            set { mY2NodeId = value; }
        }
        
        [Id(1001, 0)]
        [Skip]
        public int Y1PumpDriveIndex
        {
            get { return mY1PumpDriveIndex; }
            set { mY1PumpDriveIndex = value; }
        }

        [Id(1002, 0)]
        [Skip]
        public int Y2PumpDriveIndex
        {
            get { return mY2PumpDriveIndex; }
            set { mY2PumpDriveIndex = value; }
        }
        private double mPumpDisplacement = 8.1;
        private double mMaxMotorSpeed = 3000;
        private double mMaxMotorCurrent = 10;

        [Id(1003, 0)]
        public double TorqueConstant
        {
            get { return mTorqueConstant; }
            set { mTorqueConstant = value; }
        }

        [Range(10, 100)]
        [Pressure]
        [Id(1005, 0)]
        [Level(3)]
        public double PrimingPressure
        {
            get { return mPrimingPressure; }
            set { mPrimingPressure = value; }
        }

        [Range(10, 30000)]
        [Time]
        [Id(1004, 0)]
        [Level(3)]
        public int PrimingDelay
        {
            get { return mPrimingDelay; }
            set { mPrimingDelay = value; }
        }

        [Range(0, 6000)]
        [RotationalSpeed]
        [Id(1006, 0)]
        [Level(3)]

        public int PrimingSpeed
        {
            get { return mPrimingSpeed; }
            set { mPrimingSpeed = value; }
        }

        [Id(1007, 0)]
        public double PumpDisplacement
        {
            get { return mPumpDisplacement; }
            set { mPumpDisplacement = value; }
        }


        [RotationalSpeed]
        [Level(3)]
        [Id(1008, 0)]
        [Range(1, 10000)]
        public double MaxMotorSpeed
        {
            get { return mMaxMotorSpeed; }
            set { mMaxMotorSpeed = value; }
        }

        [Id(1009, 0)]
        public double MaxMotorCurrent
        {
            get { return mMaxMotorCurrent; }
            set { mMaxMotorCurrent = value; }
        }


        public List<ENodeId> GetY1NodeIdValues()
        {
            // The CAN list is built first and replaced only when Comm is EtherCAT. Every other
            // pump communication type therefore checks against the nodes of CAN axes.
            var nodes = EditSettings.AxisSettings.Where(a => a.Comm == ECommType.CAN).Select(a => a.Node).ToList();
            var all = Enum.GetValues<ENodeId>().Except(ENodeId.MinusOne);
            if (Comm == EPumpCommType.EtherCAT)
                nodes = EditSettings.AxisSettings.Where(a => a.Comm == ECommType.EtherCAT).Select(a => a.Node).ToList();
            // Adding Y2NodeId keeps the two pumps from being offered the same node.
            nodes.Add(Y2NodeId);
            // The candidates are all ENodeId values except MinusOne, in the order Enum.GetValues
            // yields them. A new list is built from the current settings on every call.
            return all.Where(a => !nodes.Contains(a)).ToList();
        }
        public List<ENodeId> GetY2NodeIdValues()
        {
            var nodes = EditSettings.AxisSettings.Where(a => a.Comm == ECommType.CAN).Select(a => a.Node).ToList();
            var all = Enum.GetValues<ENodeId>().Except(ENodeId.MinusOne);
            if (Comm == EPumpCommType.EtherCAT)
                nodes = EditSettings.AxisSettings.Where(a => a.Comm == ECommType.EtherCAT).Select(a => a.Node).ToList();
            // Mirrors GetY1NodeIdValues, this time excluding Y1NodeId, so changing either node id
            // changes what the other helper offers.
            nodes.Add(Y1NodeId);
            return all.Where(a => !nodes.Contains(a)).ToList();
        }

        public bool Filter(string a)
        {
            // The argument is ignored; every name gets false.
            return false;
        }
    }
}
