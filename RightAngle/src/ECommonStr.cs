namespace RightAngle;

/// <summary>
/// Common texts looked up by member name through X(ECommonStr.Member).
/// </summary>
public enum ECommonStr
{
  Invalid,
}
