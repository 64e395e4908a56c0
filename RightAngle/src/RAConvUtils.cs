/*
 * Groups extension helpers that the rest of the program calls in place of repeated loops and
 * lookups: reflection over settings properties, list and sequence utilities, bounding-box math,
 * binary stream reading and writing, translation of strings, ids and enums through UILib.XLate,
 * and WPF window, brush and font setup. Most of the methods are stateless. Two kinds of shared
 * state exist: a per-thread scratch buffer that every fixed-size Stream.Write overload goes
 * through, and a lazily loaded English dictionary used by EnglishName. The enum translation falls
 * back to UnCamel, so an enum member with no entry still shows readable words.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Flux.API;

namespace RightAngle;

public static class ReflectionExtension
{
  /// <summary>
  /// Falls back to the bare type name when X returns null.
  /// </summary>
  public static string XLTranslate(this Type t)
    => t.Name.X() ?? t.Name;

  /// <summary>
  /// A member without SettingsNameAttribute, or one whose translation is null, yields an empty
  /// string rather than null.
  /// </summary>
  public static string XLTranslate(this MemberInfo mi)
  {
    var attrib = mi.GetCustomAttribute<SettingsNameAttribute>();
    return attrib?.StrID.XLTranslate()?? "";
  }

  /// <summary>
  /// The result is all the properties with an OrderAttribute, sorted ascending by Order, followed
  /// by the rest in the order reflection returned them.
  /// </summary>
  public static IEnumerable<PropertyInfo> GetPropertiesByOrder(this Type t, BindingFlags flags = BindingFlags.Instance | BindingFlags.Public)
  {
    var rawPropertyInfos = t.GetProperties(flags);
    if (rawPropertyInfos.Length == 0)
      return rawPropertyInfos;

    var orderAttributeType = typeof(OrderAttribute);
    // When no property has the attribute, the reflection order is returned unchanged, and no
    // sorting is done.
    var found = rawPropertyInfos.Any(a => Attribute.IsDefined(a, orderAttributeType));
    if (!found)
      return rawPropertyInfos;

    // OrderBy is stable, so two properties with the same Order keep their reflection order.
    var Ordered = rawPropertyInfos
        .Where(a => Attribute.IsDefined(a, orderAttributeType))
        .OrderBy(a => ((OrderAttribute)Attribute.GetCustomAttribute(a, orderAttributeType)).Order)
        .Select(a => a);

    // This calls the predicate overload of Except defined in LinqExtensions, not the
    // set-difference Except from LINQ.
    var unOrdered = rawPropertyInfos
        .Except(a => Attribute.IsDefined(a, orderAttributeType));
    return Ordered.Concat(unOrdered);
  }

  /// <summary>
  /// A deep copy, made by the kernel's cloner like BendStep.Clone.
  /// </summary>
  public static T Clone<T>(this T obj) => Flux.BA.Clone(obj);

  /// <summary>
  /// True for an array or a generic list; elemType is then the type of its items.
  /// </summary>
  public static bool IsVector(this Type t, out Type elemType)
  {
    elemType = t.IsArray ? t.GetElementType()!
      : t.IsGenericType && typeof(System.Collections.IList).IsAssignableFrom(t) ? t.GetGenericArguments()[0] : null!;
    // A generic type that does not implement IList, such as Dictionary, gets null here and so
    // returns false.
    return elemType != null;
  }
}

public static class LinqExtensions
{
  public static void AddM<T>(this IList<T> list, params T[] array)
  {
    foreach (T t in array)
      list.Add(t);
  }

  /// <summary> Avoid inserting null elements to the list </summary>
  public static void AddNonNull<T>(this IList<T> list, T? value)
  {
    if (value != null)
      list.Add(value);
  }

  /// <summary>
  /// Items that are already in the set are skipped silently, because HashSet.Add returns false
  /// instead of throwing.
  /// </summary>
  public static void AddRange<T>(this HashSet<T> hashset, IEnumerable<T> list)
  {
    foreach (T item in list)
      hashset.Add(item);
  }

  /// <summary>Append a single element to the source sequence</summary>
  public static IEnumerable<T> ConcatSingle<T>(this IEnumerable<T> source, T? elem)
  {
    foreach (var e in source)
      yield return e;

    // The element is yielded even when it is null.
    yield return elem;
  }

  public static int Count<T>(this IEnumerable<T> seq, T value) where T : IEquatable<T>
  {
    int nCount = 0;
    foreach (T t in seq)
    {
      if (t.Equals(value))
        nCount++;
    }
    return nCount;
  }

  /// <summary>
  /// Keeps the first item of each key. GroupBy yields its groups in the order in which each key
  /// first appears, so with keys a,b,a the result is the first a item followed by the b item.
  /// </summary>
  public static IEnumerable<T> DistinctBy<T, U>(this IEnumerable<T> seq, Func<T, U> selector)
  {
    return seq.GroupBy(x => selector(x)).Select(group => group.First());
  }

  public static IEnumerable<T> Except<T>(this IEnumerable<T> list, Predicate<T> predicate)
  {
    foreach (T t in list)
    {
      if (!predicate(t))
        yield return t;
    }
  }

  public static IEnumerable<T> Except<T>(this IEnumerable<T> list, T except)
  {
    foreach (T t in list)
    {
      // When t is null, the null-conditional gives null and the ?? falls through, so a null item
      // is kept only when except is not null. Otherwise an item is kept when it does not equal
      // except.
      if (!t?.Equals(except) ?? except != null)
        yield return t;
    }
  }

  /// <summary> Linq 操作为都是一次性的, 无法输出多个值</summary>
  public static void ForEach<T>(this IEnumerable<T> collection, Action<T> pred)
  {
    foreach (T item in collection)
      pred(item);
  }

  /// <summary>
  /// Calls action once for each pair of neighbours, so n items make n-1 calls; zero or one item
  /// makes no call.
  /// </summary>
  public static void ForEachPair<T>(this IEnumerable<T> src, Action<T, T> action)
  {
    bool bFirst = true;
    T? prev = default;
    foreach (T item in src)
    {
      if (!bFirst)
        action(prev, item);
      prev = item;
      bFirst = false;
    }
  }

  /// <summary>
  /// Foreach item with its next item, the last item is paired with the first item.
  /// </summary>
  public static void ForEachPairCircular<T>(this IEnumerable<T> src, Action<T, T> action)
  {
    bool bFirst = true;
    T? prev = default;
    T? first = default;
    foreach (T item in src)
    {
      if (!bFirst)
      {
        action(prev, item);
      }
      else
      {
        first = item;
      }

      prev = item;
      bFirst = false;
    }
    // A single item is paired with itself; an empty sequence makes no call.
    if (!bFirst)
      action(prev, first);
  }

  /// <summary>
  /// The list must not be empty, because Count - 1 would be -1.
  /// </summary>
  public static T Final<T>(this IList<T> list) => list[list.Count - 1];

  public static IEnumerable<int> Generate(this int n) => Enumerable.Range(0, n);

  /// <summary>
  /// Only the first item that matches is dropped. For [1,2,1] with x == 1 the result is [2,1].
  /// </summary>
  public static IEnumerable<T> IgnoreOnce<T>(this IEnumerable<T> source, Predicate<T> pred)
  {
    bool iFirst = true;
    foreach (T item in source)
    {
      if (iFirst && pred(item))
      {
        iFirst = false;
        continue;
      }
      yield return item;
    }
  }

  public static int IndexOf<T>(this IList<T> list, Predicate<T> pred)
  {
    for (int index = 0; index < list.Count; index++)
    {
      if (pred(list[index]))
        return index;
    }
    return -1;
  }

  /// <summary>
  /// Builds combinations recursively: each shorter combination is extended only by items that
  /// compare greater than its last item, so every combination comes out strictly ascending. {1,2,3}
  /// with length 2 gives {1,2},{1,3},{2,3}. Length 1 is the base case.
  /// </summary>
  public static IEnumerable<IEnumerable<T>> GetKCombs<T>(this IEnumerable<T> list, int length) where T : IComparable
  {
    if (length == 1) return list.Select(t => new[] { t });
    return GetKCombs(list, length - 1).SelectMany(t => list.Where(o => o.CompareTo(t.Last()) > 0), (t1, t2) => t1.Concat(new[] { t2 }));
  }

  public static int IndexOf<T>(this T[] array, T item)
  {
    // Viewing the array as IList<T> uses the array's default-equality search.
    IList<T> list = array;
    return list.IndexOf(item);
  }

  public static int LastIndexOf<T>(this IList<T> list, Predicate<T> pred)
  {
    for (int index = list.Count - 1; index >= 0; index--)
    {
      if (pred(list[index]))
        return index;
    }
    return -1;
  }

  /// <summary>
  /// At most two elements are enumerated, so this is cheap even on long lazy sequences.
  /// </summary>
  public static bool Many<T>(this IEnumerable<T> seq) => seq.Skip(1).Any();

  /// <summary>
  /// A null or empty sequence returns default(U). The first value is always taken, so all-negative
  /// values still give the largest one; for -5,-2,-9 the result is -2.
  /// </summary>
  public static U MaxOrDefault<T, U>(this IEnumerable<T> seq, Func<T, U> selector) where U : IComparable<U>
  {
    U v = default!;
    if (seq != null)
    {
      bool bFirst = true;
      foreach (T t in seq)
      {
        U v2 = selector(t);
        if (bFirst || v2.CompareTo(v) > 0)
          v = v2;
        bFirst = false;
      }
    }
    return v;
  }

  /// <summary>
  /// An empty sequence returns true.
  /// </summary>
  public static bool None<T>(this IEnumerable<T> seq, Predicate<T> condition)
  {
    foreach (T t in seq)
    {
      if (condition(t))
        return false;
    }
    return true;
  }

  public static bool None<T>(this IEnumerable<T> seq) => !seq.Any();

  public static IEnumerable<T> NonNull<T>(this IEnumerable<T> src) where T : class
  {
    return src.Where(t => t != null);
  }

  /// <summary>
  /// Each item removes only its first occurrence in collection; an item that is not there is
  /// ignored.
  /// </summary>
  public static void Remove<T>(this IList<T> collection, IEnumerable<T> toremove)
  {
    foreach (var item in toremove)
      collection.Remove(item);
  }

  /// <summary>
  /// Shifts the tail of the array left over position n, then shrinks it by one. For [a,b,c,d] with
  /// n=1, two items are copied to give [a,c,d,d], and the resize gives [a,c,d]. The input array's
  /// contents are shifted in place. Array.Resize makes a new array, so callers must use the return
  /// value. A one-element array returns null whatever n is.
  /// </summary>
  public static T[]? RemoveAt<T>(this T[] array, int n)
  {
    if (array.Length == 1)
    {
      return null;
    }
    int num = array.Length - n - 1;
    if (num > 0)
      Array.ConstrainedCopy(array, n + 1, array, n, num);

    Array.Resize(ref array, array.Length - 1);
    return array;
  }

  /// <summary>
  /// Removes each element in the list for which the selected predicate returns true.
  /// </summary>
  public static bool RemoveIf<T>(this IList<T> list, Predicate<T> pred)
  {
    bool bHasChange = false;
    // Walking backwards means that removing index i does not shift the indices still to be
    // visited.
    for (int i = list.Count - 1; i >= 0; i--)
    {
      if (pred(list[i]))
      {
        list.RemoveAt(i);
        bHasChange = true;
      }
    }
    return bHasChange;
  }

  /// <summary>
  /// remove the last elem in list, and return the removed.
  /// </summary>
  /// <returns>removed item</returns>
  public static T RemoveLast<T>(this IList<T> list)
  {
    int iRemove = list.Count - 1;
    T item = list[iRemove];
    list.RemoveAt(iRemove);
    return item;
  }

  /// <summary>
  /// Pads with default(T) up to nElemCount but never truncates, so a longer sequence comes back at
  /// its full length.
  /// </summary>
  public static List<T> ToList<T>(this IEnumerable<T> collection, int nElemCount)
  {
    var lst = collection.ToList();
    while (lst.Count < nElemCount)
      lst.Add(default!);
    return lst;
  }

  public static List<T> ToList<T>(this IEnumerable<T> collection, int nElemCount, T defaultvalue)
  {
    var lst = collection.ToList();
    while (lst.Count < nElemCount)
      lst.Add(defaultvalue);
    return lst;
  }

  /// <summary>
  /// Starts from Bound2.Empty and unions in each polyline's bound; with no polylines the result is
  /// Bound2.Empty itself.
  /// </summary>
  public static Bound2 Bound(this IEnumerable<Pline> plines)
  {
    var b = Bound2.Empty;
    foreach (var pl in plines)
      b = b.Union(pl.Bound);
    return b;
  }
}

public static class Bound2Extensions
{
  public static Point2 MidPoint(this Bound2 b) =>
    Geo.P2((b.XMin + b.XMax) / 2f, (b.YMin + b.YMax) / 2f);

  /// <summary>
  /// Builds the smallest box that covers both boxes by taking the per-axis minimum and maximum.
  /// </summary>
  public static Bound2 Union(this Bound2 b, Bound2 b2)
  {
    var xa = Math.Min(b.XMin, b2.XMin);
    var xb = Math.Max(b.XMax, b2.XMax);
    var ya = Math.Min(b.YMin, b2.YMin);
    var yb = Math.Max(b.YMax, b2.YMax);
    return new Bound2(xa, ya, xb, yb);
  }
}

public static class StreamExtensions
{
  /// <summary>
  /// A single Read may return fewer bytes than requested, so this loops until data is full. For 100
  /// bytes it might read 60 and then 40. A read of zero before that point means the stream ended
  /// early and throws EndOfStreamException.
  /// </summary>
  public static void FullRead(this DeflateStream stm, byte[] data)
  {
    int nStart = 0;
    int nLen = data.Length;
    while (nLen > 0)
    {
      int nRead = stm.Read(data, nStart, nLen);
      nLen -= nRead;
      nStart += nRead;
      if (nRead == 0)
        throw new EndOfStreamException();
    }
  }

  /// <summary>
  /// A null stream gives an empty list. Disposing the StreamReader also closes the stream that was
  /// passed in.
  /// </summary>
  public static IList<string> ReadAllLines(this Stream stm)
  {
    List<string> l = new();
    if (stm != null)
    {
      using StreamReader reader = new(stm);
      while (true)
      {
        var line = reader.ReadLine();
        if (line == null)
          break;
        l.Add(line);
      }
    }
    return l;
  }

  public static byte[] ReadAllBytes(this Stream stm)
  {
    // The capacity comes from Length, so the stream must support Length; copying starts at the
    // current position.
    using var ms = new MemoryStream((int)stm.Length);
    stm.CopyTo(ms);
    return ms.ToArray();
  }

  /// <summary>
  /// These overloads write the raw in-memory bytes of the value, so the byte order is the
  /// machine's.
  /// </summary>
  public static unsafe void Write(this Stream stm, bool v) => Write(stm, &v, 1);
  public static unsafe void Write(this Stream stm, sbyte v) => Write(stm, &v, 1);
  public static unsafe void Write(this Stream stm, char v) => Write(stm, &v, 2);
  public static unsafe void Write(this Stream stm, double v) => Write(stm, &v, 8);
  public static unsafe void Write(this Stream stm, float v) => Write(stm, &v, 4);
  public static void Write(this Stream stm, byte v) => stm.WriteByte(v);
  public static unsafe void Write(this Stream stm, int v) => Write(stm, &v, 4);
  public static unsafe void Write(this Stream stm, long v) => Write(stm, &v, 8);
  public static unsafe void Write(this Stream stm, short v) => Write(stm, &v, 2);
  public static unsafe void Write(this Stream stm, uint v) => Write(stm, &v, 4);
  public static unsafe void Write(this Stream stm, ulong v) => Write(stm, &v, 8);
  public static unsafe void Write(this Stream stm, ushort v) => Write(stm, &v, 2);
  public static unsafe void Write(this Stream stm, Guid id) => Write(stm, &id, 16);
  /// <summary>
  /// Writes the first three bytes of the int's memory, which on a little-endian machine are its low
  /// 24 bits.
  /// </summary>
  public static unsafe void WriteInt24(this Stream stm, int n) => Write(stm, &n, 3);

  /// <summary>
  /// Writes a length prefix and then UTF-8 bytes: null writes -1 with no bytes, and "é" writes 2
  /// followed by its two bytes. A reader therefore needs -1 to tell null apart from an empty
  /// string, which writes 0.
  /// </summary>
  public static void Write(this Stream stm, string? s)
  {
    if (s == null)
    {
      stm.Write(-1);
      return;
    }
    var ns = System.Text.Encoding.UTF8.GetBytes(s);
    stm.Write(ns.Length);
    stm.Write(ns, 0, ns.Length);
  }

  /// <summary>
  /// The ThreadStatic attribute gives each thread its own buffer, so concurrent writers do not
  /// overwrite each other's bytes. Sixteen bytes fit the largest value written, a Guid.
  /// </summary>
  [ThreadStatic]
  static byte[]? sBuffer;
  /// <summary>
  /// The buffer is created lazily, because a field initializer on a ThreadStatic field would run
  /// only for the first thread.
  /// </summary>
  static byte[] Buffer => sBuffer ??= new byte[16];

  /// <summary>
  /// Copies n bytes of the value into the scratch buffer without changing their order and sends
  /// them in one Stream.Write call.
  /// </summary>
  private static unsafe void Write(Stream stm, void* p, int n)
  {
    byte* pA = (byte*)p;
    for (int i = n - 1; i >= 0; i--)
      Buffer[i] = pA[i];
    stm.Write(Buffer, 0, n);
  }
}

public static class StringExtensions
{
  static Dictionary<string, string>? sEnglishNames;

  /// <summary>
  /// Loads the English dictionary on first use and caches it; terms that are missing from it are
  /// returned unchanged.
  /// </summary>
  internal static string EnglishName(this string progTerm)
  {
    if (sEnglishNames == null)
    {
      sEnglishNames = UILib.GetTranslationDict(ELangCode.EN);
    }
    return sEnglishNames.TryGetValue(progTerm, out var name) ? name : progTerm;
  }

  /// <summary>
  /// NotNullWhen lets callers use s without a null check after IsBlank returns false or IsNotBlank
  /// returns true.
  /// </summary>
  public static bool IsBlank([NotNullWhen(false)] this string? s) => string.IsNullOrWhiteSpace(s);
  /// <summary>
  /// Shows the text as an error toast.
  /// </summary>
  public static void Error(this string msg) => Toast.Error(msg);
  public static bool IsNotBlank([NotNullWhen(true)] this string? s) => !s.IsBlank();

  /// <summary>
  /// Any exception from the file check is reported as false.
  /// </summary>
  public static bool IsFile(this string? s)
  {
    try
    {
      return s != null && File.Exists(s);
    }
    catch { return false; }
  }

  /// <summary>
  /// Requires at least one character. "hELLO" gives "Hello".
  /// </summary>
  public static string ToFirstUpper(this string s)
  { return string.Concat(s.Substring(0, 1).ToUpper(), s.ToLower().AsSpan(1)); }

  /// <summary>
  /// Accepts any string that the WPF ColorConverter parses, such as a named color or "#FF102030";
  /// other strings throw.
  /// </summary>
  public static Color ToColor(this string s) => (Color)System.Windows.Media.ColorConverter.ConvertFromString(s)!;
  public static Brush ToBrush(this string s) => s.ToColor().ToBrush();

  public static T ToEnum<T>(this string s) where T : struct => s.ToEnum<T>(default(T));

  /// <summary>
  /// Enum.TryParse also accepts numeric strings and names joined by commas; any text that fails to
  /// parse yields defVal.
  /// </summary>
  public static T ToEnum<T>(this string s, T defVal) where T : struct
  {
    if (!Enum.TryParse<T>(s, out var e))
      return defVal;
    return e;
  }

  public static double ToDouble(this string s, double fDefault = 0)
  {
    if (!RA.TryParse(s, out double fRet))
      return fDefault;
    return fRet;
  }

  public static bool EndsWithIC(this string s, string sub) => s.EndsWith(sub, StringComparison.OrdinalIgnoreCase);
  public static bool EqualsIC(this string s, string other) => s.Equals(other, StringComparison.OrdinalIgnoreCase);
  public static bool ContainsIC(this string s, string sub) => s.IndexOf(sub, StringComparison.OrdinalIgnoreCase) != -1;
  public static bool StartsWithIC(this string s, string sub) => s.StartsWith(sub, StringComparison.OrdinalIgnoreCase);

  public static int ToInt(this string s, int nDefault = 0)
  {
    if (!int.TryParse(s, out var result))
      return nDefault;
    return result;
  }

  public static int ToInt(this ReadOnlySpan<char> s, int nDefault = 0)
  {
    if (!int.TryParse(s, out var result))
      return nDefault;
    return result;
  }

  /// <summary>
  /// Drops everything up to and including the first comma, so "12,Name" gives "Name"; text with no
  /// comma is returned as it is.
  /// </summary>
  public static string TrimID(this string input)
  {
    int index = input.IndexOf(',');
    return index != -1 ? input[(index + 1)..] : input;
  }

  /// <summary>
  /// Puts a space before an uppercase letter that follows a non-uppercase letter, or that starts a
  /// new word after a run of capitals. "myValue" gives "my Value" and "XMLFile" gives "XML File",
  /// because F is followed by lowercase i.
  /// </summary>
  public static string UnCamel(this string s)
  {
    var sb = new System.Text.StringBuilder();
    for (int n = 0; n < s.Length; n++)
    {
      var ch = s[n];
      if (n == 0)
      {
        sb.Append(ch);
        continue;
      }

      if (char.IsUpper(ch))
      {
        bool bInsertSpace = !char.IsUpper(s[n - 1]);
        if (n < (s.Length - 1) && !char.IsUpper(s[n + 1]))
          bInsertSpace = true;

        if (bInsertSpace)
          sb.Append(' ');
      }
      sb.Append(ch);
    }
    return sb.ToString();
  }

  /// <summary>
  /// Turns a negative zero with zero to six decimals into the unsigned form, so "-0.00" shows as
  /// "0.00"; every other string passes through unchanged.
  /// </summary>
  public static string Unminus(this string s) => s switch
  {
    ("-0") => "0",
    ("-0.0") => "0.0",
    ("-0.00") => "0.00",
    ("-0.000") => "0.000",
    ("-0.000000") => "0.000000",
    ("-0.0000") => "0.0000",
    ("-0.00000") => "0.00000",
    _ => s,
  };

  /// <summary>
  /// Strips only a matching pair of double or single quotes, so "'a'" gives a and "'a\"" is left as
  /// it is.
  /// </summary>
  public static string Unquote(this string s)
  {
    if (s.Length >= 2)
    {
      var first = s[0];
      var last = s[^1];
      if (first == last && (first == '\"' || first == '\''))
        return s[1..(s.Length - 1)];
    }
    return s;
  }

  /// <summary>
  /// Find the translation of a program term
  /// </summary>
  public static string X(this string s) => UILib.XLate(s);
  /// <summary>
  /// The translated text serves as the format string, so the translation has to keep the
  /// placeholders.
  /// </summary>
  public static string X(this string s, params object[] args) => string.Format(s.X(), args);


  /// <summary>
  /// A numeric id is looked up as its decimal string, so 42 is looked up as "42".
  /// </summary>
  public static string X(this int id) => UILib.XLate(id.ToString());
  /// <summary>A key of the given string table; the tables share one lookup.</summary>
  public static string X(this StringIndex table, string key) => UILib.XLate(key);
  public static string X(this int n, params object[] args) => string.Format(n.X(), args);
  /// <summary>
  /// English text with its string id: the id's translation, or the text itself when the id has
  /// none; args fill the placeholders of either. With no args the placeholders stay, for callers
  /// that format the text afterwards.
  /// </summary>
  public static string X(this string s, int id, params object[] args)
  {
    var x = id.X();
    // The lookup returning the id's own text counts as no translation, and the English text s is
    // used in its place.
    x = x == id.ToString() ? s : x;
    return args.Length == 0 ? x : string.Format(x, args);
  }

  /// <summary>
  /// Builds the key from the enum's full type name and member, minus a leading "RightAngle." or
  /// "EnterpriseRA." namespace, so RightAngle.EUnit.MM is looked up as "EUnit.MM". When there is no
  /// translation, the member name is split with UnCamel.
  /// </summary>
  public static string X(this Enum e)
  {
    var str = e.ToString();
    var t = $"{e.GetType().FullName}.{str}";
    if (t.StartsWith("RightAngle."))
      t = t[11..];
    if (t.StartsWith("EnterpriseRA."))
      t = t[13..];
    var xl = UILib.XLate(t);
    if (xl == null || xl == t)
      xl = str.UnCamel();
    return xl;
  }

  /// <summary>
  /// The translated member text used as a format, filled with args.
  /// </summary>
  public static string X(this Enum e, params object[] args) => string.Format(e.X(), args);
}

public static class WindowExtensions
{
  /// <summary>
  /// Makes the window borderless, fixed in size and sized from UILib.ScreenSize, with its top-left
  /// corner at 0,0.
  /// </summary>
  public static void InitRAWindow(this Window window)
  {
    window.Width = UILib.ScreenSize.Item1;
    window.Height = UILib.ScreenSize.Item2;
    window.ResizeMode = ResizeMode.NoResize;
    window.Left = 0;
    window.Top = 0;
    window.WindowStyle = WindowStyle.None;
    window.Background = RBrushes.WinBgrd;
  }
}

public static class UIExtensions
{
  /// <summary>
  /// LineSpacing is a multiple of the em size, so a font size of 20 with a spacing of 1.2 gives 24.
  /// </summary>
  public static double GetHeight(this FontFamily font, double fontSize) => font.LineSpacing * fontSize;

  public static Typeface GetNormalTypeface(this FontFamily fontfamily)
    => new(fontfamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

  /// <summary>
  /// Adds the element to the dialog and returns it.
  /// </summary>
  internal static T AddTo<T>(this T elem, RDialog dlg) where T : UIElement
  {
    dlg.Children.Add(elem);
    return elem;
  }

  /// <summary>
  /// Measuring against unbounded space makes DesiredSize the element's natural size.
  /// </summary>
  public static Size StdMeasure(this UIElement elem)
  {
    elem.Measure(new Size(double.MaxValue, double.MaxValue));
    return elem.DesiredSize;
  }

  /// <summary>
  /// Handling the preview of Cut, Copy, Paste, Undo and Redo stops them from executing on the
  /// element and its children; other commands are left unhandled and run normally.
  /// </summary>
  public static void DisableContextMenuCmds(this UIElement elem)
  {
    CommandManager.AddPreviewExecutedHandler(elem, (_, e) => { e.Handled = IsEditCommand(e.Command); });
  }

  /// <summary>
  /// Wraps the edit in a horizontal panel followed by a label that shows the unit for the given
  /// measure.
  /// </summary>
  internal static StackPanel Decorate(this RNumericEdit edit, EMeasure measure)
  {
    var sp = new StackPanel()
    {
      Orientation = Orientation.Horizontal,
      Margin = Geo.Thk(0)
    };
    sp.Add(edit);
    sp.Add(new TextBlock()
    {
      Text = UI.GetUnitLegend(measure),
      Margin = Geo.Thk(6, 2, 2, 2),
      VerticalAlignment = VerticalAlignment.Center,
      Foreground = RBrushes.UnitLabel,
      FontSize = 19
    });
    return sp;
  }

  public static Brush ToBrush(this Color color)
  {
    var brush = new SolidColorBrush(color);
    // A frozen brush cannot be changed, and it can be shared across threads.
    brush.Freeze();
    return brush;
  }

  public static Color32 ToColor32(this System.Windows.Media.Color clr) => new(clr.A, clr.R, clr.G, clr.B);

  internal static bool IsEditCommand(System.Windows.Input.ICommand cmd) => 
    cmd == ApplicationCommands.Cut || 
    cmd == ApplicationCommands.Copy || 
    cmd == ApplicationCommands.Paste || 
    cmd == ApplicationCommands.Undo || 
    cmd == ApplicationCommands.Redo;
}

public static class FloatExtensions {
  /// <summary>
  /// 角度 转换为 弧度
  /// </summary>
  /// <param name="degrees"> degree </param>
  public static float D2R(this float degrees) => (float)(degrees / RA.Rad2Deg);

  /// <summary>
  /// The comparison is strict, so a difference equal to delta does not count as equal.
  /// </summary>
  public static bool EQ(this float a, float b, double delta) => Math.Abs(a - b) < delta;

  public static bool IsNaN(this float fValue) => float.IsNaN(fValue);

  /// <summary>
  /// The tolerance is fixed at 1e-6.
  /// </summary>
  public static bool IsZero(this float a) => Math.Abs(a) < 1E-06;

  /// <summary>
  /// Rounds to six decimals and formats with RA.InvariantCulture, so 1.23456789f becomes
  /// "1.234568".
  /// </summary>
  public static string ToS(this float a)
  {
    return Math.Round(a, 6).ToString(RA.InvariantCulture);
  }

  public static string ToS(this float a, int cDecimals)
  {
    return Math.Round(a, cDecimals).ToString(RA.InvariantCulture);
  }

  /// <summary>
  /// 当前玻璃尺寸单位属性
  /// </summary>
  public static string ToSWithUnit(this float a, int decimals = -1, EMeasure measure = EMeasure.Length)
  {
    // The value is scaled by UI.GetScale for the measure before formatting; a decimals of -1 means
    // RALib.DecimalPlace.
    a *= (float)UI.GetScale(measure);
    if (decimals == -1) decimals = RALib.DecimalPlace;
    return a.ToS(decimals) + UI.GetUnitLengentAfterNum(measure);
  }

  public static string ToSWithoutUnit(this float f, int decimals = -1) => DoubleExtensions.ToSWithoutUnit(f, decimals, EMeasure.Length);
}
