namespace RightAngle;

/// <summary>
/// The free forms of the text lookup, for files that import this class with `using static`:
/// X(123), X(123, args) and X(SomeEnum.Member) give the same text as the StringExtensions
/// forms 123.X() and SomeEnum.Member.X(), all through UILib.XLate.
/// </summary>
public static class StringResources
{
  public static string X(int id) => id.X();
  public static string X(int id, params object[] args) => id.X(args);
  public static string X(Enum e) => e.X();
  /// <summary>
  /// msg(id) and msg(id, args) are the same lookup as X (MachineChangerDlg, MaterialEditor).
  /// </summary>
  public static string msg(int id, params object[] args) => id.X(args);
}

/// <summary>
/// Lookup forms of the resource strings written as "S_Key"._() and S.X[..].Format(..).
/// </summary>
public static class StringResourceExtensions
{
  /// <summary>
  /// The translation of a resource-string key; a key with no entry comes back as it is.
  /// </summary>
  public static string _(this string key) => UILib.XLate(key);

  public static string Format(this string format, params object[] args) => string.Format(format, args);
}
