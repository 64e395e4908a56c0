namespace RightAngle;

/// <summary>
/// Short string table of the timeline, diagnostic and settings screens: S.X[id], S.X[enum member]
/// and S.X["term"] index the language tables, S._("text") translates a text.
/// </summary>
internal static class S
{
  public static readonly Table X = new();

  public static string _(string text) => UILib.XLate(text);

  internal sealed class Table
  {
    public string this[int id] => id.X();
    public string this[Enum e] => e.X();
    public string this[string term] => term.X();
  }
}
