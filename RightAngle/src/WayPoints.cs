/*
 * Holds a master axis, a slave axis and their paired position tables as immutable arrays. The
 * constructor copies both input arrays first, so later changes to the caller's arrays leave the
 * stored tables unchanged.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

using System.Linq;
namespace RightAngle;

public class WayPoints<T>
{
    private readonly ImmutableArray<T> mMasterPosition;
    private readonly ImmutableArray<T> mSlavePosition;
    private readonly Axis mMaster;
    private readonly Axis mSlave;

    public WayPoints(Axis master, Axis slave, T[] masterPosition, T[] slavePosition)
    {
        // ToArray makes the copy, and AsImmutableArray wraps that copy without copying again.
        mMasterPosition = ImmutableCollectionsMarshal.AsImmutableArray(masterPosition.ToArray());
        mSlavePosition = ImmutableCollectionsMarshal.AsImmutableArray(slavePosition.ToArray());
        (mMaster, mSlave) = (master, slave);
    }

    public ImmutableArray<T> MasterPosition => mMasterPosition;
    public ImmutableArray<T> SlavePosition => mSlavePosition;
    public Axis Master => mMaster;
    public Axis Slave => mSlave;
}
