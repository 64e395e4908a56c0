namespace RightAngle;

/// <summary>
/// Ids of texts shared by the bend editors.
/// </summary>
static class MTxt
{
  /// <summary>
  /// "Bend {0} of {1}": the same text BendTimeline shows as its caption (S.X[195]).
  /// </summary>
  internal const int BendXofY = 195;
}
