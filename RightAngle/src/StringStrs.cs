namespace RightAngle;

/// <summary>
/// Ids of format texts, kept with the other text ids in StringID.
/// </summary>
static class StringStrs
{
  /// <summary>
  /// The range error shown by RNumericEdit: {0} is the minimum and {1} the maximum.
  /// </summary>
  internal const int RangeErrorFmt = StringID.RangeError;
}
