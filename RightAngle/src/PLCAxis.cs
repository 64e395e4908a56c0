namespace RightAngle;
/// <summary>
/// Machine axis
/// </summary>
internal class PLCAxis : IRTAxis
{
  /// <summary>
  /// Creat a new instance
  /// </summary>
  public PLCAxis(int id, string name)
  {
    mID = id;
    mName = name;
    mComm = DataComm.It;
    mAxis = PressBrake.It[name];
  }

  readonly int mID;
  readonly string mName;

  /// <summary>
  /// Get the ID - Use comm address
  /// </summary>
  public int ID => mID;

  /// <summary>
  /// Axis Name
  /// </summary>
  public string Name => mName;

  /// <summary>
  /// Unhomed axes report NaN unless the axis is a dummy.
  /// </summary>
  public double Position => GetStatus(EAxisStatus.Homed) || mAxis.Dummy ? GetRawPosition() : double.NaN;

  public double ActualPosition => GetStatus(EAxisStatus.Homed) || mAxis.Dummy ? GetRawPosition(true) : double.NaN;

  double mCachedPosition = double.NaN;

  public double CachedPosition => mCachedPosition;

  bool mIsHomedCached;

  public bool IsHomedCached => mIsHomedCached;

  /// <summary>
  /// Get the status of the axis from PLC
  /// </summary>
  public bool GetStatus(EAxisStatus status)
  {
    // Each axis has two bytes of status from 3344; e.g. ID 3 reads 3350 and Homed is the bit at
    // that enum's value.
    var s = mComm.ReadUInt(AxisAdr.Status + (mID * 2));
    return ((ulong)s & (1ul << (int)status)) > 0;
  }

  /// <summary>
  /// To cache position
  /// </summary>
  public void CachePosition()
  {
    mCachedPosition = GetRawPosition();
    mIsHomedCached = GetStatus(EAxisStatus.Homed);
  }

  readonly DataComm mComm;
  readonly Axis mAxis;

  /// <summary>
  /// To get position of the axis Axis - The ID of the axis, Should be same as in cycle data
  /// </summary>
  public double GetRawPosition(bool withoutCorrection = false)
  {
    // ID 127 shares the position slot of axis 0.
    var id = mID == 127 ? 0 : mID;
    // Positions are 8-byte doubles from 3044; e.g. ID 2 reads 3060.
    var pos = mComm.ReadDouble(AxisAdr.PositionStart + (id * 8));
    if (withoutCorrection)
    {
      return pos;
    }
    var calibrator = mAxis.Calibrator;
    // With no calibrator the raw PLC value is returned.
    return calibrator == null ? pos : calibrator.GetActualPosition(pos);
  }
}
