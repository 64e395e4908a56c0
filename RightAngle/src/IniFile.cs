using System.Globalization;

namespace RightAngle;

/// <summary>
/// Reads and writes an ini file: "[Section]" headers and "key=value" lines. Keys and section names
/// match without regard to case. Get and Set work on the current Section. A file opened by path is
/// written through on each Set, as the Windows profile functions do (some callers never dispose
/// it); comment and blank lines are kept.
/// </summary>
public class IniFile : IDisposable
{
  /// <summary>
  /// Opens the file at path; a missing file starts empty and is created by the first Set.
  /// </summary>
  public IniFile(string path, string section = "")
    : this(File.Exists(path) ? File.ReadAllLines(path) : [], section)
  {
    mPath = path;
  }

  /// <summary>
  /// Reads the whole stream and closes it; a null stream gives an empty file. Nothing is written
  /// back.
  /// </summary>
  public IniFile(Stream? stm, string section) : this(stm.ReadAllLines(), section) { }

  public IniFile(IEnumerable<string> lines, string section)
  {
    var cur = GetOrAdd("");
    foreach (var raw in lines)
    {
      var line = raw.Trim();
      if (line.StartsWith('[') && line.EndsWith(']'))
      {
        cur = GetOrAdd(line[1..^1].Trim());
        continue;
      }
      int eq = line.IndexOf('=');
      if (eq > 0 && !line.StartsWith(';') && !line.StartsWith('#'))
        cur.Lines.Add(new Entry(line[..eq].Trim(), line[(eq + 1)..].Trim()));
      else
        cur.Lines.Add(new Entry(null, raw));
    }
    Section = section;
  }

  /// <summary>
  /// The section that Get and Set work on.
  /// </summary>
  public string Section { get; set; }

  public IniFile SetSection(string section)
  {
    Section = section;
    return this;
  }

  public string GetS(string key, string defValue = "") => Find(Section, key)?.Value ?? defValue;

  public int GetN(string key, int defValue = 0)
    => int.TryParse(Find(Section, key)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : defValue;

  public double GetD(string key, double defValue = 0)
    => double.TryParse(Find(Section, key)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : defValue;

  /// <summary>
  /// "1", "true", "yes" and "on" read as true, "0", "false", "no" and "off" as false.
  /// </summary>
  public bool GetB(string key, bool defValue = false) => Find(Section, key)?.Value?.ToLowerInvariant() switch
  {
    "1" or "true" or "yes" or "on" => true,
    "0" or "false" or "no" or "off" => false,
    _ => defValue,
  };

  /// <summary>
  /// The key-value pairs of a section, in file order; empty when there is no such section.
  /// </summary>
  public Dictionary<string, string> GetSection(string section)
  {
    var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var sec = mSections.FirstOrDefault(a => a.Name.EqualsIC(section));
    if (sec != null)
    {
      foreach (var e in sec.Lines)
      {
        if (e.Key != null)
          dict[e.Key] = e.Value;
      }
    }
    return dict;
  }

  /// <summary>
  /// Sets key in the current section, adding the key (and the section) when missing. Numbers are
  /// written with '.' as the decimal point.
  /// </summary>
  public void Set(string key, object value)
  {
    string text = value switch
    {
      double d => d.ToString(CultureInfo.InvariantCulture),
      float f => f.ToString(CultureInfo.InvariantCulture),
      bool b => b ? "1" : "0",
      IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
      _ => value?.ToString() ?? "",
    };
    var entry = Find(Section, key);
    if (entry != null)
      entry.Value = text;
    else
      GetOrAdd(Section).Lines.Add(new Entry(key, text));
    mDirty = true;
    Write();
  }

  /// <summary>
  /// Writes what is not yet written; Set has normally written it already.
  /// </summary>
  public void Dispose() => Write();

  void Write()
  {
    if (mPath == null || !mDirty)
      return;
    var lines = new List<string>();
    foreach (var sec in mSections)
    {
      if (sec.Name.Length > 0)
        lines.Add($"[{sec.Name}]");
      foreach (var e in sec.Lines)
        lines.Add(e.Key == null ? e.Value : $"{e.Key}={e.Value}");
    }
    File.WriteAllLines(mPath, lines);
    mDirty = false;
  }

  Entry? Find(string section, string key)
    => mSections.FirstOrDefault(a => a.Name.EqualsIC(section ?? ""))?.Lines.FirstOrDefault(a => a.Key != null && a.Key.EqualsIC(key));

  Sec GetOrAdd(string name)
  {
    name ??= "";
    var sec = mSections.FirstOrDefault(a => a.Name.EqualsIC(name));
    if (sec == null)
      mSections.Add(sec = new Sec(name));
    return sec;
  }

  /// <summary>
  /// A key-value line, or a line kept as it is (Key null, Value the text).
  /// </summary>
  sealed class Entry(string? key, string value)
  {
    public string? Key { get; } = key;
    public string Value { get; set; } = value;
  }

  sealed class Sec(string name)
  {
    public string Name { get; } = name;
    public List<Entry> Lines { get; } = [];
  }

  readonly List<Sec> mSections = [];
  readonly string? mPath;
  bool mDirty;
}
