namespace RightAngle;

/// <summary>
/// Holds the ids of the messages ValdanoCDC raises at a step's release point (imported there with
/// `using static`).
/// </summary>
internal static class ReleasePointExtractor
{
  /// <summary>
  /// Message ids for X(id). Ids the language tables have no text for show as the number.
  /// </summary>
  internal static class MID
  {
    /// <summary>The table moves while the part is released (same text as CycleDataLoader's prefix).</summary>
    internal const int TableMoved = StringID.NextBendErr;
    internal const int DuringBDC = 3010;
    internal const int TablemovedError_XZ = 3011;
    internal const int TablemovedError_X = 3012;
    internal const int TablemovedError_Z = 3013;
    internal const int TablemovedWarning_XZ = 3014;
    internal const int TablemovedWarning_X = 3015;
    internal const int TablemovedWarning_Z = 3016;
  }
}
