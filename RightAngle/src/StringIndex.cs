namespace RightAngle;

/// <summary>
/// The string table a text key belongs to, as in StringExtensions.X(StringIndex.Hlv, "key").
/// </summary>
public enum StringIndex
{
  /// <summary>
  /// Texts of the program list on the home page.
  /// </summary>
  Hlv,
}
