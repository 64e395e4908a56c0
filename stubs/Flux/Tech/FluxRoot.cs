// Stand-in for the Flux CAD/bend-technology kernel (outside library): the kernel's root namespace (render state, languages, cloning).
using System.Reflection;
using Flux.API;

namespace Flux;

/// <summary>State of the kernel's renderer.</summary>
public static class Lux
{
	/// <summary>True while a 3D panel is loaded and the renderer can draw.</summary>
	public static bool Ready { get; internal set; }
}

/// <summary>The kernel's languages.</summary>
public static class FX
{
	/// <summary>The languages the kernel offers, with their own names.</summary>
	public static Tuple<ELanguage, string>[] Languages { get; } =
	[
		Tuple.Create(ELanguage.ENGLISH_GB, "English"), Tuple.Create(ELanguage.CHINESE_S, "简体中文"),
		Tuple.Create(ELanguage.CHINESE_T, "繁體中文"), Tuple.Create(ELanguage.GERMAN, "Deutsch"),
		Tuple.Create(ELanguage.FRENCH, "Français"), Tuple.Create(ELanguage.ITALIAN, "Italiano"),
		Tuple.Create(ELanguage.SPANISH, "Español"), Tuple.Create(ELanguage.CZECH, "Čeština"),
		Tuple.Create(ELanguage.POLISH, "Polski"), Tuple.Create(ELanguage.TURKISH, "Türkçe"),
		Tuple.Create(ELanguage.PORTUGUESE_BR, "Português (Brasil)"), Tuple.Create(ELanguage.RUSSIAN, "Русский"),
		Tuple.Create(ELanguage.JAPANESE, "日本語"), Tuple.Create(ELanguage.KOREAN, "한국어"),
		Tuple.Create(ELanguage.DANISH, "Dansk"), Tuple.Create(ELanguage.INDONESIAN, "Bahasa Indonesia"),
		Tuple.Create(ELanguage.GREEK, "Ελληνικά"), Tuple.Create(ELanguage.DUTCH, "Nederlands"),
		Tuple.Create(ELanguage.FINNISH, "Suomi"), Tuple.Create(ELanguage.HUNGARIAN, "Magyar"),
		Tuple.Create(ELanguage.SLOVAK, "Slovenčina"), Tuple.Create(ELanguage.SWEDISH, "Svenska"),
		Tuple.Create(ELanguage.THAI, "ไทย"),
	];

	/// <summary>Raised when the kernel's language changes.</summary>
	public static event Action LanguageChanged;

	/// <summary>Tells the kernel's listeners that Settings.Language changed.</summary>
	public static void FireLanguageChanged() => LanguageChanged?.Invoke();
}

/// <summary>Object utilities of the kernel.</summary>
public static class BA
{
	/// <summary>
	/// A deep copy: the object and the objects it holds (lists, arrays, dictionaries, its own classes) are copied field by
	/// field; strings, kernel objects (tools, parts, machines) and delegates are shared.
	/// </summary>
	public static T Clone<T>(T obj) => (T)Copy(obj, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));

	static object Copy(object v, Dictionary<object, object> done)
	{
		if (v == null)
			return null;
		var t = v.GetType();
		if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || t.IsPointer)
			return v;
		if (!t.IsValueType && done.TryGetValue(v, out var c))
			return c;
		// Kernel objects and framework objects (locks, streams, UI) are shared, not copied.
		if (!t.IsValueType && (t.Assembly == typeof(BA).Assembly || t.Namespace?.StartsWith("System") == true && v is not System.Collections.ICollection))
			return v;
		if (v is Array arr)
		{
			var a = (Array)arr.Clone();
			done[v] = a;
			for (int i = 0; i < a.Length; i++)
				a.SetValue(Copy(arr.GetValue(i), done), i);
			return a;
		}
		var copy = MemberwiseCloneOf(v);
		if (!t.IsValueType)
			done[v] = copy;
		for (var ty = t; ty != null && ty != typeof(object); ty = ty.BaseType)
			foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				f.SetValue(copy, Copy(f.GetValue(v), done));
		return copy;
	}

	static readonly MethodInfo sMemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

	static object MemberwiseCloneOf(object v) => sMemberwiseClone.Invoke(v, null);
}
