/*
 * Small shared helpers: panel chaining, clamping, numeric ranges, attribute checks, near-zero
 * tests, min/max selection by key, and invariant-culture number formatting that avoids negative
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace Tracer
{
    // A set of extension methods.
	public static class Extensions
	{
		public const double Epsilon = 1e-6;
		public const int EDigits = 6;

		/// <summary>
		/// Returns the panel so calls can be chained; a null element is skipped rather than added.
		/// </summary>
		public static T Add<T> (this T sp, UIElement elem) where T : Panel
		{
			if (elem != null) sp.Children.Add (elem);
            return sp;
        }

		/// <summary>
		/// When min is greater than max, values below min return min and the max test is never
		/// reached.
		/// </summary>
		public static double Clamp (this double val, double min, double max)
		{
			if (val < min) return min;
			return val > max ? max : val;
		}

		public static int Clamp (this int n, int min, int max)
		{
			if (n < min) return min;
			return n > max ? max : n;
		}

		/// <summary>
		/// For example, 3.Generate() yields 0, 1, 2; zero yields nothing.
		/// </summary>
		public static IEnumerable<int> Generate (this int n) => Enumerable.Range (0, n);

		/// <summary>
		/// Looks at inherited attributes too, since the inherit flag is true.
		/// </summary>
		public static bool HasAttribute<T> (this MemberInfo mi) => mi.GetCustomAttributes (typeof (T), true).Length > 0;

		public static bool IsNaN (this Double fValue) => Double.IsNaN (fValue);

		public static bool IsZero (this double a) => a > -Epsilon && a < Epsilon;

		/// <summary>
		/// The first item seeds the result and is replaced only on a strictly greater key, so ties
		/// keep the earliest item; an empty source returns default(T).
		/// </summary>
		private static T _MaxBy<T, U> (IEnumerable<T> source, Func<T, U> selector, bool throwOnEmpty) where U : IComparable<U>
		{
			bool first = true;
			T minObj = default;
			U minKey = default;
			foreach (var item in source) {
				if (first) {
					minObj = item;
					minKey = selector (minObj);
					first = false;
				} else {
					U key = selector (item);
					if (key.CompareTo (minKey) > 0) {
						minKey = key;
						minObj = item;
					}
				}
			}
			return minObj;
		}

		public static T MaxBy<T, U> (this IEnumerable<T> source, Func<T, U> selector)
			where U : IComparable<U>
			=> _MaxBy (source, selector, true);

		public static T MaxByOrDefault<T, U> (this IEnumerable<T> source, Func<T, U> selector)
			where U : IComparable<U>
			=> _MaxBy (source, selector, false);

		public static T MinBy<T, U> (this IEnumerable<T> source, Func<T, U> selector) where U : IComparable<U>
			=> _MinBy(source, selector, true);

		/// <summary>
		/// Same scheme as _MaxBy with a strictly smaller test, so ties again keep the earliest item
		/// and empty input gives default(T).
		/// </summary>
		private static T _MinBy<T,U> (IEnumerable<T> source, Func<T, U> selector, bool throwOnEmpty) where U : IComparable<U>
		{
			bool first = true;
			T minObj = default;
			U minKey = default;
			foreach (var item in source) {
				if (first) {
					minKey = selector (minObj = item);
					first = false;
				} else {
					U key = selector (item);
					if (key.CompareTo (minKey) < 0) {
						minKey = key;
						minObj = item;
					}
				}
			}
			return minObj;
		}

		public static string ToS (this double a) => ToS (a, EDigits);

		/// <summary>
		/// Passing -1 picks EDigits; for example, 2.3456789.ToS(2) rounds to 2.35 and formats as
		/// "2.35" regardless of the current culture.
		/// </summary>
		public static string ToS (this double a, int cDecimals)
		{
			if (cDecimals == -1)
				cDecimals = EDigits;

			return Math.Round (a, cDecimals).ToString (InvariantCulture).Unminus ();
		}
		/// <summary>
		/// Remove the leading '-' in the string if the number is 0
		/// </summary>
		public static string Unminus (this string s)
		{
			// Only the exact strings listed are changed, for example "-0.00" becomes "0.00" while
			// "-0.5" stays as it is.
			if (!s.StartsWith ("-"))
				return s;
			return s switch {
				"-0" => "0",
				"-0.0" => "0.0",
				"-0.00" => "0.00",
				"-0.000" => "0.000",
				"-0.000000" => "0.000000",
				"-0.0000" => "0.0000",
				"-0.00000" => "0.00000",
				_ => s,
			};
		}

		private static CultureInfo sInvariantCulture;

		/// <summary>
		/// Caches CultureInfo.InvariantCulture on first access.
		/// </summary>
		public static CultureInfo InvariantCulture => sInvariantCulture ?? (sInvariantCulture = CultureInfo.InvariantCulture);
	}
}
