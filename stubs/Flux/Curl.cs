// Stand-in for the Flux kernel's .curl object store (outside library): Sys.LoadCurl/SaveCurl keep an
// object graph as plain indented text, field by field, and AuType/AuField/AuCurl give the type
// information the store works from. The text form is this stand-in's own:
//
//   value  := null | *N                                     a null, or the object anchored as &N
//           | [&N] [Type] { name:value ... }                 object: one line per instance field
//           | [&N] [Type] { key:value ... }                  dictionary
//           | [&N] [Type] [ value ... ]                      list, array or other collection
//           | [Type] scalar                                  number, true/false, "text", Enum|Flags
//
// A type name (C# style: RightAngle.Axis, List<double>, int[]; nested types with +) is written where
// the value's type is not the declared type of its slot, so at the top and in object slots. Fields are
// the instance fields, public or private, of the class and its bases (auto-property fields under the
// property's name). A field absent from a file keeps the value the constructor gives it, so written
// files may be partial. Guid, DateTime and TimeSpan are written as quoted text; lines starting with //
// are comments. An object met twice is written once with an anchor &N and referred to as *N. Runtime
// services, kernel objects and computed objects are not stored (AuField.Tag Transient). A text key that is a
// name is written bare, as a field's name is, and digits alone in an untyped slot are text (Id:12000001).
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Flux.API;

public static partial class Sys
{
	/// <summary>Loads the object stored in a .curl file; null if the file is missing or its text is no .curl value.</summary>
	public static object LoadCurl(string path)
	{
		if (!File.Exists(path))
			return null;
		return LoadCurl(File.OpenRead(path));
	}

	/// <summary>Loads the object stored in a .curl stream (which is closed); null if its text is no .curl value.</summary>
	public static object LoadCurl(Stream stream)
	{
		try
		{
			using var reader = new StreamReader(stream);
			return AuCurl.Read(reader.ReadToEnd());
		}
		catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
		{
			System.Diagnostics.Trace.WriteLine($"LoadCurl: {e.Message}");
			return null;
		}
	}

	public static void SaveCurl(object obj, string path) => File.WriteAllText(path, AuCurl.Write(obj));
}

public enum ETypeKind { Scaler, Struct, Reference, List, Dictionary }

/// <summary>Transient fields are not stored; NotEquivalence fields (links to an owner) are stored but not compared.</summary>
public enum EFieldTag { None, Transient, NotEquivalence, Hidden, Conditional }

/// <summary>Type information of the store: kind, fields and element types of a type.</summary>
public sealed class AuType
{
	static readonly ConcurrentDictionary<Type, AuType> sTypes = new();

	public static AuType Get(Type type) => sTypes.GetOrAdd(type, t => new AuType(t));

	/// <summary>Builds the type information afresh from the type itself, bypassing the cache.</summary>
	public static AuType MakeForTest(Type type)
	{
		var at = new AuType(type);
		_ = at.Fields;
		return at;
	}

	AuType(Type type)
	{
		mType = type;
		mName = AuCurl.TypeName(type);
		mKind = KindOf(type);
		if (mKind is ETypeKind.List or ETypeKind.Dictionary)
			(mKeyType, mElementType) = ElementTypes(type);
	}

	public Type Type => mType;
	public string Name => mName;
	public ETypeKind Kind => mKind;
	public bool IsReferenceType => !mType.IsValueType;
	public Type ElementType => mElementType;
	public Type KeyType => mKeyType;

	/// <summary>Fields declared by this type itself; null for scalars and collections.</summary>
	public AuField[] Fields
	{
		get
		{
			if (mFields == null && mKind is ETypeKind.Struct or ETypeKind.Reference)
				mFields = mType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.Where(f => !f.IsLiteral).Select(f => new AuField(f)).ToArray();
			return mFields;
		}
	}

	/// <summary>Fields of the type and its bases, base fields first; empty for scalars and collections.</summary>
	public AuField[] AllFields
	{
		get
		{
			if (mAllFields == null)
			{
				var list = new List<AuField>();
				if (Fields != null)
				{
					if (mType.BaseType is { } b && b != typeof(object) && b != typeof(ValueType))
						list.AddRange(Get(b).AllFields);
					list.AddRange(Fields);
				}
				mAllFields = list.ToArray();
			}
			return mAllFields;
		}
	}

	/// <summary>Finds a field by its name in the store (the derived type's field wins over a base's).</summary>
	public AuField Find(string name) => AllFields.LastOrDefault(a => a.Name == name);

	/// <summary>False for what the store does not keep: runtime services, kernel objects and objects it cannot recreate.</summary>
	internal bool IsStorable
	{
		get
		{
			if (mStorable == null)
			{
				mStorable = true;       // a collection of itself is met while deciding
				mStorable = GetStorable(mType);
			}
			return mStorable.Value;
		}
	}

	static ETypeKind KindOf(Type t)
	{
		if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Guid)
			|| t == typeof(DateTime) || t == typeof(TimeSpan))
			return ETypeKind.Scaler;
		if (t.IsArray)
			return ETypeKind.List;
		if (typeof(IDictionary).IsAssignableFrom(t) || GenericOf(t, typeof(IDictionary<,>)) != null)
			return ETypeKind.Dictionary;
		if (typeof(IList).IsAssignableFrom(t) || GenericOf(t, typeof(ICollection<>)) != null
			|| (t.IsInterface && GenericOf(t, typeof(IEnumerable<>)) != null))
			return ETypeKind.List;
		return t.IsValueType ? ETypeKind.Struct : ETypeKind.Reference;
	}

	static (Type, Type) ElementTypes(Type t)
	{
		if (t.IsArray)
			return (null, t.GetElementType());
		if (GenericOf(t, typeof(IDictionary<,>)) is { } d)
			return (d.GetGenericArguments()[0], d.GetGenericArguments()[1]);
		if (typeof(IDictionary).IsAssignableFrom(t))
			return (typeof(object), typeof(object));
		return (null, GenericOf(t, typeof(IEnumerable<>))?.GetGenericArguments()[0] ?? typeof(object));
	}

	internal static Type GenericOf(Type t, Type generic)
	{
		if (t.IsGenericType && t.GetGenericTypeDefinition() == generic)
			return t;
		return t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == generic);
	}

	static bool GetStorable(Type t)
	{
		if (t.IsArray && t.GetArrayRank() != 1)
			return false;
		if (t.IsPointer || t == typeof(IntPtr) || t == typeof(UIntPtr) || typeof(Delegate).IsAssignableFrom(t))
			return false;
		var kind = KindOf(t);
		if (kind == ETypeKind.Scaler)
			return true;
		if (t.IsInterface && kind == ETypeKind.Reference)          // services such as IRTAxis
			return false;
		if (kind is ETypeKind.List or ETypeKind.Dictionary)         // as storable as what they hold
		{
			var (key, element) = ElementTypes(t);
			return (key == null || Get(key).IsStorable) && Get(Nullable.GetUnderlyingType(element) ?? element).IsStorable;
		}
		if (t == typeof(object))
			return true;
		if (t == typeof(AuType) || t == typeof(AuField))
			return true;
		// Kernel objects (BendMachine, Material, Part ...) stay with the kernel; runtime objects of the
		// framework (locks, timers, streams, UI) are no data either.
		if (!t.IsValueType && t.Assembly == typeof(AuType).Assembly && t.Namespace?.StartsWith("Flux") == true)
			return false;
		var name = t.IsGenericType ? t.GetGenericTypeDefinition().FullName : t.FullName;
		if (t.Namespace?.StartsWith("System") == true && !(name.StartsWith("System.Tuple`") || name.StartsWith("System.ValueTuple`")
			|| name.StartsWith("System.Collections.Generic.KeyValuePair`")))
			return false;
		// An object the store cannot make again (no constructor without arguments) is a computed one.
		if (!t.IsValueType && !t.IsAbstract && !name.StartsWith("System.")
			&& t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
			&& !t.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(c => c.GetParameters().All(p => p.HasDefaultValue)))
			return false;
		return true;
	}

	[NonSerialized] readonly Type mType;
	readonly string mName;
	readonly ETypeKind mKind;
	[NonSerialized] readonly Type mKeyType, mElementType;
	AuField[] mFields;
	[NonSerialized] AuField[] mAllFields;
	[NonSerialized] bool? mStorable;
}

/// <summary>One instance field of a stored type.</summary>
public sealed class AuField
{
	internal AuField(FieldInfo fi)
	{
		mFI = fi;
		// Auto-property fields are stored under the property's name.
		mName = fi.Name.StartsWith('<') && fi.Name.EndsWith(">k__BackingField") ? fi.Name[1..fi.Name.IndexOf('>')] : fi.Name;
		// The alternate name is the property that wraps the field: Angle for mAngle.
		var prop = mName != fi.Name ? mName : fi.Name.Length > 1 && fi.Name[0] == 'm' && char.IsUpper(fi.Name[1]) ? fi.Name[1..] : null;
		if (prop != null && fi.DeclaringType.GetProperty(prop, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null)
			mAltName = prop;
		mTag = GetTag(fi);
	}

	public string Name => mName;
	public string AltName => mAltName;
	public EFieldTag Tag => mTag;
	public FieldInfo FI => mFI;
	public AuType FieldAuType => AuType.Get(mFI.FieldType);

	static EFieldTag GetTag(FieldInfo fi)
	{
		var t = Nullable.GetUnderlyingType(fi.FieldType) ?? fi.FieldType;
		if (fi.IsDefined(typeof(NonSerializedAttribute), false) || !AuType.Get(t).IsStorable)
			return EFieldTag.Transient;
		// A link back to an owner that holds this object in one of its collections (a step's program).
		if (!t.IsValueType && t != typeof(object) && AuType.Get(t).Kind == ETypeKind.Reference)
		{
			for (var o = t; o != null && o != typeof(object); o = o.BaseType)
				foreach (var f in o.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					var k = AuType.Get(f.FieldType);
					if (k.Kind == ETypeKind.List && k.ElementType is { } e && e != typeof(object) && e.IsAssignableFrom(fi.DeclaringType))
						return EFieldTag.NotEquivalence;
				}
		}
		return EFieldTag.None;
	}

	readonly string mName;
	readonly string mAltName;
	readonly EFieldTag mTag;
	[NonSerialized] readonly FieldInfo mFI;
}

/// <summary>The .curl text writer and reader.</summary>
public static class AuCurl
{
	public static void Save(object obj, string path) => Sys.SaveCurl(obj, path);

	#region Writing
	internal static string Write(object obj)
	{
		var w = new Writer();
		w.Count(obj);
		w.Value(obj, typeof(object), 0);
		return w.Sb.AppendLine().ToString();
	}

	sealed class Writer
	{
		public readonly StringBuilder Sb = new();
		readonly HashSet<object> mSeen = new(ReferenceEqualityComparer.Instance);
		readonly HashSet<object> mShared = new(ReferenceEqualityComparer.Instance);
		readonly Dictionary<object, int> mAnchors = new(ReferenceEqualityComparer.Instance);

		// Finds the objects met more than once, which get an anchor.
		public void Count(object v)
		{
			if (v == null || v is string)
				return;
			var at = AuType.Get(v.GetType());
			if (at.Kind == ETypeKind.Scaler || !at.IsStorable)
				return;
			if (!v.GetType().IsValueType && !mSeen.Add(v))
			{
				mShared.Add(v);
				return;
			}
			foreach (var item in Children(v, at))
				Count(item.Value);
		}

		static IEnumerable<(object Key, object Value, Type Type)> Children(object v, AuType at)
		{
			switch (at.Kind)
			{
				case ETypeKind.List:
					foreach (var item in (IEnumerable)v)
						yield return (null, item, at.ElementType);
					break;
				case ETypeKind.Dictionary:
					foreach (DictionaryEntry e in (IDictionary)v)
						yield return (e.Key, e.Value, at.ElementType);
					break;
				default:
					foreach (var f in at.AllFields.Where(a => a.Tag != EFieldTag.Transient))
					{
						var fv = f.FI.GetValue(v);
						// A bare object is a lock: the constructor makes it again.
						if (fv == null || fv.GetType() != typeof(object))
							yield return (f.Name, fv, f.FI.FieldType);
					}
					break;
			}
		}

		public void Value(object v, Type declared, int indent)
		{
			declared = Nullable.GetUnderlyingType(declared) ?? declared;
			if (v == null)
			{
				Sb.Append("null");
				return;
			}
			var t = v.GetType();
			var at = AuType.Get(t);
			if (!at.IsStorable)
			{
				Sb.Append("null");
				return;
			}
			if (!t.IsValueType && at.Kind != ETypeKind.Scaler && mShared.Contains(v))
			{
				if (mAnchors.TryGetValue(v, out var n))
				{
					Sb.Append('*').Append(n);
					return;
				}
				mAnchors[v] = n = mAnchors.Count + 1;
				Sb.Append('&').Append(n).Append(' ');
			}
			// Digits alone in an untyped slot go bare, as a kernel object's id: Id:12000001.
			if (v is string digits && declared == typeof(object) && digits.Length > 0 && digits.All(char.IsAsciiDigit))
			{
				Sb.Append(digits);
				return;
			}
			if (t != declared)
				Sb.Append(TypeName(t)).Append(' ');
			if (at.Kind == ETypeKind.Scaler)
			{
				Sb.Append(Scalar(v));
				return;
			}
			bool list = at.Kind == ETypeKind.List;
			var children = Children(v, at).ToList();
			Sb.Append(list ? '[' : '{');
			if (children.Count > 0)
			{
				Sb.AppendLine();
				foreach (var (key, value, type) in children)
				{
					Sb.Append(' ', 2 * indent + 2);
					if (at.Kind == ETypeKind.Dictionary)
					{
						// A text key that is a name goes bare, as a field's name does.
						if (key is string k && at.KeyType == typeof(string) && k.Length > 0 && k.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '$'))
							Sb.Append(k);
						else
							Value(key, at.KeyType, indent + 1);
						Sb.Append(':');
					}
					else if (!list)
						Sb.Append((string)key).Append(':');
					Value(value, type, indent + 1);
					Sb.AppendLine();
				}
				Sb.Append(' ', 2 * indent);
			}
			Sb.Append(list ? ']' : '}');
		}

		static string Scalar(object v) => v switch
		{
			string s => Quote(s),
			char c => Quote(c.ToString()),
			bool b => b ? "true" : "false",
			Enum e => e.ToString().Replace(", ", "|"),
			Guid g => Quote(g.ToString()),
			DateTime d => Quote(d.ToString("o", CultureInfo.InvariantCulture)),
			TimeSpan ts => Quote(ts.ToString("c", CultureInfo.InvariantCulture)),
			double d => d.ToString("R", CultureInfo.InvariantCulture),
			float f => f.ToString("R", CultureInfo.InvariantCulture),
			IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
			_ => v.ToString()
		};

		static string Quote(string s)
		{
			var sb = new StringBuilder("\"");
			foreach (var c in s)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (char.IsControl(c)) sb.Append("\\u").Append(((int)c).ToString("x4"));
						else sb.Append(c);
						break;
				}
			}
			return sb.Append('"').ToString();
		}
	}
	#endregion

	#region Reading
	internal static object Read(string text) => new Reader(text).ReadTop();

	sealed class Reader
	{
		readonly List<(char Kind, string Text)> mTokens = new();   // Kind: w(ord), s(tring) or the punctuation itself
		readonly Dictionary<int, object> mAnchors = new();
		int mPos;

		public Reader(string text)
		{
			for (int i = 0; i < text.Length;)
			{
				char c = text[i];
				if (char.IsWhiteSpace(c)) { i++; continue; }
				if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
				{
					while (i < text.Length && text[i] != '\n') i++;
					continue;
				}
				if (c is '{' or '}' or '[' or ']' or ':')
				{
					mTokens.Add((c, null));
					i++;
					continue;
				}
				if (c == '"')
				{
					var sb = new StringBuilder();
					for (i++; ; i++)
					{
						if (i >= text.Length) throw new FormatException("Unterminated text");
						c = text[i];
						if (c == '"') { i++; break; }
						if (c != '\\') { sb.Append(c); continue; }
						c = text[++i];
						switch (c)
						{
							case 'n': sb.Append('\n'); break;
							case 'r': sb.Append('\r'); break;
							case 't': sb.Append('\t'); break;
							case 'u': sb.Append((char)Convert.ToInt32(text.Substring(i + 1, 4), 16)); i += 4; break;
							default: sb.Append(c); break;
						}
					}
					mTokens.Add(('s', sb.ToString()));
					continue;
				}
				int start = i;
				while (i < text.Length)
				{
					c = text[i];
					if (char.IsWhiteSpace(c) || c is '{' or '}' or ':' or '"' or ']') break;
					if (c == '[')
					{
						// "[]" inside a word belongs to an array type name
						if (i > start && i + 1 < text.Length && text[i + 1] == ']') { i += 2; continue; }
						break;
					}
					i++;
				}
				mTokens.Add(('w', text[start..i]));
			}
		}

		public object ReadTop()
		{
			var v = Value(typeof(object), null);
			if (mPos != mTokens.Count) throw Error("Text after the end of the value");
			return v;
		}

		(char Kind, string Text) Peek(int n = 0) => mPos + n < mTokens.Count ? mTokens[mPos + n] : ('\0', null);

		(char Kind, string Text) Next()
		{
			if (mPos >= mTokens.Count) throw new FormatException("Unexpected end of .curl text");
			return mTokens[mPos++];
		}

		void Expect(char kind)
		{
			if (Next().Kind != kind) throw Error($"'{kind}' expected");
		}

		FormatException Error(string msg) => new($"{msg} (token {mPos}: {Peek(-1).Text ?? Peek(-1).Kind.ToString()})");

		object Value(Type declared, object existing)
		{
			declared = Nullable.GetUnderlyingType(declared) ?? declared;
			var tok = Next();
			if (tok.Kind == 'w' && tok.Text == "null")
				return null;
			if (tok.Kind == 'w' && tok.Text[0] == '*')
				return mAnchors.TryGetValue(int.Parse(tok.Text[1..]), out var a) ? a : throw Error("Unknown anchor");
			int anchor = -1;
			if (tok.Kind == 'w' && tok.Text[0] == '&')
			{
				anchor = int.Parse(tok.Text[1..]);
				tok = Next();
			}
			if (declared == typeof(object) && tok.Kind == 'w' && char.IsAsciiDigit(tok.Text[0]))
				return tok.Text;    // digits alone in an untyped slot are text
			var type = declared;
			// A word is a type name before a body, or before the scalar of a slot that is no scalar.
			if (tok.Kind == 'w' && (Peek().Kind is '{' or '[' || (AuType.Get(declared).Kind != ETypeKind.Scaler && Peek().Kind is 'w' or 's')))
			{
				type = ResolveType(tok.Text);
				tok = Next();
			}
			var at = AuType.Get(type);
			if (at.Kind == ETypeKind.Scaler || (type == typeof(object) && tok.Kind == 's'))
				return Scalar(type, tok);
			if (existing != null && existing.GetType() != type)
				existing = null;
			if (tok.Kind == '[' && at.Kind == ETypeKind.List)
				return List(at, existing, anchor);
			if (tok.Kind == '{' && at.Kind == ETypeKind.Dictionary)
				return Dictionary(at, existing, anchor);
			if (tok.Kind == '{' && at.Kind is ETypeKind.Reference or ETypeKind.Struct)
				return Object(at, existing, anchor);
			throw Error($"Value of {at.Name} expected");
		}

		object Object(AuType at, object obj, int anchor)
		{
			if (at.Type.IsAbstract || at.Type.IsInterface)
				throw Error($"No concrete type given for {at.Name}");
			obj ??= Create(at.Type);
			if (anchor >= 0) mAnchors[anchor] = obj;
			while (Peek().Kind != '}')
			{
				var name = Next();
				if (name.Kind != 'w') throw Error("Field name expected");
				Expect(':');
				var field = at.Find(name.Text);
				if (field == null || field.Tag == EFieldTag.Transient)
				{
					Skip();     // a field the type no longer has, or one the store does not keep
					continue;
				}
				field.FI.SetValue(obj, Value(field.FI.FieldType, field.FI.GetValue(obj)));
			}
			Next();
			return obj;
		}

		object List(AuType at, object existing, int anchor)
		{
			object target = null;
			if (!at.Type.IsArray)
			{
				// The constructor's collection is filled again, so that it keeps its comparer.
				target = existing is IList { IsFixedSize: true } or IList { IsReadOnly: true } ? null : existing;
				target ??= Create(at.Type.IsInterface ? typeof(List<>).MakeGenericType(at.ElementType) : at.Type);
				if (anchor >= 0) mAnchors[anchor] = target;
			}
			var items = new List<object>();
			while (Peek().Kind != ']')
				items.Add(Value(at.ElementType, null));
			Next();
			if (at.Type.IsArray)
			{
				var arr = Array.CreateInstance(at.ElementType, items.Count);
				for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
				if (anchor >= 0) mAnchors[anchor] = arr;
				return arr;
			}
			if (target is IList list)
			{
				list.Clear();
				foreach (var item in items) list.Add(item);
				return list;
			}
			var coll = AuType.GenericOf(target.GetType(), typeof(ICollection<>));
			coll.GetMethod("Clear").Invoke(target, null);
			var add = coll.GetMethod("Add");
			foreach (var item in items) add.Invoke(target, [item]);
			return target;
		}

		object Dictionary(AuType at, object existing, int anchor)
		{
			var type = at.Type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(at.KeyType, at.ElementType) : at.Type;
			var dict = (IDictionary)(existing ?? Create(type));
			if (anchor >= 0) mAnchors[anchor] = dict;
			dict.Clear();
			while (Peek().Kind != '}')
			{
				var key = at.KeyType == typeof(string) && Peek().Kind == 'w' && Peek(1).Kind == ':' ? Next().Text : Value(at.KeyType, null);
				Expect(':');
				dict[key] = Value(at.ElementType, null);
			}
			Next();
			return dict;
		}

		// Passes over a value of unknown type.
		void Skip()
		{
			var tok = Next();
			if (tok.Kind == 'w' && tok.Text[0] == '&') tok = Next();
			if (tok.Kind == 'w' && Peek().Kind is '{' or '[') tok = Next();
			if (tok.Kind is '{' or '[')
			{
				for (int depth = 1; depth > 0;)
				{
					var k = Next().Kind;
					if (k is '{' or '[') depth++;
					else if (k is '}' or ']') depth--;
				}
			}
			else if (tok.Kind == 'w' && Peek().Kind is 'w' or 's' && Peek(1).Kind != ':')
				Next();     // "Type scalar"
		}

		object Scalar(Type type, (char Kind, string Text) tok)
		{
			var s = tok.Text ?? throw Error("Value expected");
			var inv = CultureInfo.InvariantCulture;
			if (type == typeof(object)) type = typeof(string);
			if (type == typeof(string)) return tok.Kind == 's' ? s : throw Error("Quoted text expected");
			if (type == typeof(char)) return s[0];
			if (type == typeof(bool)) return bool.Parse(s);
			if (type.IsEnum) return Enum.Parse(type, s.Replace('|', ','));
			if (type == typeof(Guid)) return Guid.Parse(s);
			if (type == typeof(DateTime)) return DateTime.Parse(s, inv, DateTimeStyles.RoundtripKind);
			if (type == typeof(TimeSpan)) return TimeSpan.ParseExact(s, "c", inv);
			if (type == typeof(double)) return double.Parse(s, NumberStyles.Float, inv);
			if (type == typeof(float)) return float.Parse(s, NumberStyles.Float, inv);
			if (type == typeof(decimal)) return decimal.Parse(s, NumberStyles.Float, inv);
			return Convert.ChangeType(s, type, inv);
		}

		static object Create(Type type)
		{
			const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			if (type.GetConstructor(all, null, Type.EmptyTypes, null) is { } ctor)
				return ctor.Invoke(BindingFlags.DoNotWrapExceptions, null, [], null);
			if (type.IsValueType)
				return Activator.CreateInstance(type);
			if (type.GetConstructors(all).FirstOrDefault(c => c.GetParameters().All(p => p.HasDefaultValue)) is { } opt)
				return opt.Invoke(BindingFlags.DoNotWrapExceptions, null, opt.GetParameters().Select(p => p.DefaultValue).ToArray(), null);
			return RuntimeHelpers.GetUninitializedObject(type);
		}
	}
	#endregion

	#region Type names
	static readonly Dictionary<Type, string> sAliases = new()
	{
		[typeof(bool)] = "bool", [typeof(byte)] = "byte", [typeof(sbyte)] = "sbyte", [typeof(char)] = "char",
		[typeof(short)] = "short", [typeof(ushort)] = "ushort", [typeof(int)] = "int", [typeof(uint)] = "uint",
		[typeof(long)] = "long", [typeof(ulong)] = "ulong", [typeof(float)] = "float", [typeof(double)] = "double",
		[typeof(decimal)] = "decimal", [typeof(string)] = "string", [typeof(object)] = "object",
	};
	static readonly ConcurrentDictionary<string, Type> sTypeNames = new();

	internal static string TypeName(Type t)
	{
		if (sAliases.TryGetValue(t, out var alias))
			return alias;
		if (t.IsArray)
			return TypeName(t.GetElementType()) + "[]";
		string name = (t.IsGenericType ? t.GetGenericTypeDefinition() : t).FullName ?? t.Name;
		if (t.IsGenericType)
			name = name[..name.IndexOf('`')];
		foreach (var ns in new[] { "System.Collections.Generic.", "System." })
			if (name.StartsWith(ns) && name.IndexOf('.', ns.Length) < 0)
			{
				name = name[ns.Length..];
				break;
			}
		return t.IsGenericType ? name + "<" + string.Join(",", t.GetGenericArguments().Select(TypeName)) + ">" : name;
	}

	internal static Type ResolveType(string name) => sTypeNames.GetOrAdd(name, n =>
	{
		if (n.EndsWith("[]"))
			return ResolveType(n[..^2]).MakeArrayType();
		var alias = sAliases.FirstOrDefault(a => a.Value == n).Key;
		if (alias != null)
			return alias;
		int lt = n.IndexOf('<');
		if (lt < 0)
			return FindType(n);
		var args = new List<Type>();
		for (int i = lt + 1, depth = 0, start = i; i < n.Length; i++)
		{
			if (n[i] == '<') depth++;
			else if (n[i] == '>' && depth > 0) depth--;
			else if (n[i] is ',' or '>' && depth == 0)
			{
				args.Add(ResolveType(n[start..i]));
				start = i + 1;
			}
		}
		return FindType(n[..lt] + "`" + args.Count).MakeGenericType(args.ToArray());
	});

	static Type FindType(string name)
	{
		foreach (var candidate in new[] { name, "System." + name, "System.Collections.Generic." + name })
		{
			var t = Type.GetType(candidate);
			if (t != null)
				return t;
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
				if ((t = asm.GetType(candidate)) != null)
					return t;
		}
		throw new FormatException($"Unknown type {name}");
	}
	#endregion
}
