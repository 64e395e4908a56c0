// Stand-in for the Flux CAD/bend-technology kernel (outside library): how the kernel keeps its own objects in .curl files.
using System.Collections;
using System.Reflection;

namespace Flux.API;

/// <summary>
/// The .curl store (Sys.SaveCurl) keeps program objects and leaves kernel objects to the kernel. The kernel writes its
/// own files (tool libraries, machines, materials, .fx parts, setups, profiles) through this: every kernel object
/// becomes a dictionary of its public read/write properties under "$type" (an object met again is written as
/// {"$ref": n}); polylines go as their text form, drawings as lists of their entities. Program objects inside kernel
/// objects (a part's MiscData) are left to the store.
/// </summary>
static class KStore
{
	public static void Save(object obj, string path) => Sys.SaveCurl(ToBag(obj, []), path);

	/// <summary>The text Save writes, for a file that holds more than the object (a .fx program).</summary>
	public static string ToText(object obj) => AuCurl.Write(ToBag(obj, []));

	/// <summary>The object stored in the file; default when the file is missing or holds something else.</summary>
	public static T Load<T>(string path) where T : class => File.Exists(path) ? FromBag(Sys.LoadCurl(path), typeof(T), []) as T : null;

	public static T Load<T>(Stream st) where T : class => FromBag(Sys.LoadCurl(st), typeof(T), []) as T;

	static bool IsKernel(Type t) => !t.IsValueType && !t.IsArray && t.Assembly == typeof(KStore).Assembly && t.Namespace?.StartsWith("Flux") == true;

	/// <summary>A collection (not itself a kernel object) whose items may be kernel objects.</summary>
	static bool NeedsBags(Type t)
	{
		if (IsKernel(t) || t == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(t))
			return false;
		var item = t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments().Last() : typeof(object);
		return item == typeof(object) || IsKernel(item) || item.IsArray && NeedsBags(item);
	}

	static IEnumerable<PropertyInfo> Props(Type t) =>
		t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
			.Where(p => p.GetIndexParameters().Length == 0 && p.CanRead && p.GetSetMethod() != null && !p.IsDefined(typeof(KTransientAttribute)));

	static object ToBag(object v, Dictionary<object, int> seen)
	{
		switch (v)
		{
			case null:
				return null;
			case Pline pl:
				return new Dictionary<string, object> { ["$type"] = "Pline", ["Path"] = pl.ToString() };
			case Drawing2 dwg:
				return new Dictionary<string, object> { ["$type"] = "Drawing2", ["Entities"] = dwg.Entities.Select(EntityToBag).ToList() };
			case E2Entity ent:
				var eb = EntityToBag(ent);
				eb["$type"] = "E2Entity";
				return eb;
			case E3Flex f:
				return new Dictionary<string, object> { ["$type"] = "E3Flex", ["Angle"] = f.Spine.Angle, ["Radius"] = f.Radius, ["KFactor"] = f.KFactor };
			case string:
				return v;
			case IDictionary d when NeedsBags(d.GetType()):
				var vt = d.GetType().IsGenericType ? d.GetType().GetGenericArguments()[1] : typeof(object);
				var dict = vt == typeof(object) ? (IDictionary)Activator.CreateInstance(d.GetType()) : new Dictionary<object, object>();
				foreach (DictionaryEntry e in d)
					dict[e.Key] = ToBag(e.Value, seen);
				return dict;
			case IEnumerable list when NeedsBags(v.GetType()):
				return list.Cast<object>().Select(a => ToBag(a, seen)).ToList();
		}
		if (!IsKernel(v.GetType()))
			return v;
		if (seen.TryGetValue(v, out int id))
			return new Dictionary<string, object> { ["$ref"] = id };
		seen[v] = id = seen.Count + 1;
		var bag = new Dictionary<string, object> { ["$type"] = v.GetType().FullName, ["$id"] = id };
		foreach (var p in Props(v.GetType()))
			bag[p.Name] = ToBag(p.GetValue(v), seen);
		return bag;
	}

	static object FromBag(object v, Type target, Dictionary<int, object> made)
	{
		target = Nullable.GetUnderlyingType(target) ?? target;
		switch (v)
		{
			case null:
				return null;
			case Dictionary<string, object> bag when bag.TryGetValue("$ref", out var r):
				return made[Convert.ToInt32(r)];
			case Dictionary<string, object> bag when bag.TryGetValue("$type", out var tn):
				switch (tn)
				{
					case "Pline": return new Pline((string)bag["Path"]);
					case "E2Entity": return EntityFromBag(bag);
					case "E3Flex": return new E3Flex(new AirBendSpine((double)bag["Angle"]), (double)bag["Radius"], (double)bag["KFactor"]);
					case "Drawing2":
						var dwg = new Drawing2();
						dwg.Entities.AddRange(((IEnumerable)bag["Entities"]).Cast<Dictionary<string, object>>().Select(EntityFromBag).Where(a => a != null));
						return dwg;
				}
				var type = typeof(KStore).Assembly.GetType((string)tn, true);
				var obj = Activator.CreateInstance(type, true);
				made[Convert.ToInt32(bag["$id"])] = obj;
				foreach (var p in Props(type))
					if (bag.TryGetValue(p.Name, out var pv))
						p.SetValue(obj, FromBag(pv, p.PropertyType, made));
				return obj;
			case IDictionary d when NeedsBags(d.GetType()):
				// A dictionary whose values were written as bags: back to the slot's type.
				var res = target != typeof(object) && typeof(IDictionary).IsAssignableFrom(target) && !target.IsInterface
					? (IDictionary)Activator.CreateInstance(target) : (IDictionary)Activator.CreateInstance(d.GetType());
				var vt = res.GetType().IsGenericType ? res.GetType().GetGenericArguments()[1] : typeof(object);
				foreach (DictionaryEntry e in d)
					res[e.Key] = Fit(FromBag(e.Value, vt, made), vt);
				return res;
			case List<object> list:
				// A list whose items were written as bags: back to the slot's array or list type.
				var et = target.IsArray ? target.GetElementType() : target.IsGenericType ? target.GetGenericArguments()[0] : typeof(object);
				var items = list.Select(a => Fit(FromBag(a, et, made), et)).ToList();
				if (target.IsArray)
				{
					var arr = Array.CreateInstance(et, items.Count);
					for (int i = 0; i < items.Count; i++)
						arr.SetValue(items[i], i);
					return arr;
				}
				var coll = target != typeof(object) && !target.IsInterface ? (IList)Activator.CreateInstance(target) : new List<object>();
				items.ForEach(a => coll.Add(a));
				return coll;
		}
		return Fit(v, target);
	}

	/// <summary>Converts a stored scalar to the property's type (numbers may come back as another numeric type).</summary>
	static object Fit(object v, Type t)
	{
		t = Nullable.GetUnderlyingType(t) ?? t;
		if (v == null || t.IsInstanceOfType(v) || t == typeof(object))
			return v;
		if (t.IsEnum)
			return v is string s ? Enum.Parse(t, s.Replace('|', ',')) : Enum.ToObject(t, v);
		if (t == typeof(Guid))
			return Guid.Parse(v.ToString());
		return v is IConvertible ? Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture) : v;
	}

	static Dictionary<string, object> EntityToBag(E2Entity e)
	{
		var bag = new Dictionary<string, object> { ["UID"] = e.UID };
		switch (e)
		{
			case E2Pline p: bag["$e"] = "Pline"; bag["Path"] = p.Pline.ToString(); bag["Layer"] = p.Layer?.Name; bag["Color"] = p.Layer?.Color ?? default; break;
			case E2Point p: bag["$e"] = "Point"; bag["Pt"] = p.Pt; break;
			case E2Text t: bag["$e"] = "Text"; bag["Pt"] = t.Pt; bag["Text"] = t.Text; bag["Height"] = t.Height; break;
			case E2Bendline b:
				bag["$e"] = "Bendline"; bag["Pts"] = b.Pts.ToList(); bag["Angle"] = b.Angle; bag["Radius"] = b.Radius;
				bag["KFactor"] = b.KFactor; bag["BumpCount"] = (int)b.BumpCount;
				break;
		}
		return bag;
	}

	static E2Entity EntityFromBag(Dictionary<string, object> bag)
	{
		double D(string k) => Convert.ToDouble(bag[k], System.Globalization.CultureInfo.InvariantCulture);
		E2Entity e = bag.GetValueOrDefault("$e") switch
		{
			"Pline" => new E2Pline(new Pline((string)bag["Path"]), new Layer((string)bag["Layer"] ?? "0", (Color32)bag["Color"])),
			"Point" => new E2Point((Point2)bag["Pt"]),
			"Text" => new E2Text((Point2)bag["Pt"], (string)bag["Text"], D("Height")),
			"Bendline" => new E2Bendline(((IEnumerable)bag["Pts"]).Cast<Point2>().ToArray())
				{ Angle = D("Angle"), Radius = D("Radius"), KFactor = D("KFactor"), BumpCount = Convert.ToInt16(bag["BumpCount"]) },
			_ => null,
		};
		// The entity keeps its UID, which bend operations refer to.
		typeof(E2Entity).GetField("<UID>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(e, Convert.ToInt32(bag["UID"]));
		return e;
	}
}

/// <summary>Marks a property the kernel does not store (a link back to an owner).</summary>
[AttributeUsage(AttributeTargets.Property)]
sealed class KTransientAttribute : Attribute { }
