/*
 * Sequence helpers for putting one item in front of a sequence and for joining strings with a
 * separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> Prepend<T>(this IEnumerable<T> items, T prefix)
        {
            // Lazy: items are not enumerated until the result is, and the prefix always comes
            // first.
            return new[] { prefix }.Concat(items);
        }

        public static string CommaSeparatedListOf<T>(this IEnumerable<T> items, Func<T, string> selector)
        {
            return items.Select(selector).CommaSeparatedList();
        }

		private static string CommaSeparatedList(this IEnumerable<string> items)
		{
			return items.SeparatedList(", ");
		}

		public static string SeparatedList(this IEnumerable<string> items, string separator)
		{
			// An empty sequence yields an empty string; a single item yields that item with no
			// separator.
			return string.Join(separator, items.ToArray());
		}
    }
}
