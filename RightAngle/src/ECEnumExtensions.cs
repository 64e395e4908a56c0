namespace RightAngle;

/// <summary>
/// Text form of the direct program editor: a text whose '#' marks are filled in order by the
/// arguments.
/// </summary>
public static class ECEnumExtensions
{
  /// <summary>
  /// The translation of text, with each '#' replaced by the next argument; marks beyond the
  /// arguments stay as they are. For example "Copy #=# to all rows?" with "Angle" and "90" gives
  /// "Copy Angle=90 to all rows?".
  /// </summary>
  public static string X(string text, params object[] args)
  {
    var xl = text.X();
    var sb = new System.Text.StringBuilder(xl.Length);
    int n = 0;
    foreach (char ch in xl)
    {
      if (ch == '#' && n < args.Length)
        sb.Append(args[n++]?.ToString());
      else
        sb.Append(ch);
    }
    return sb.ToString();
  }
}
