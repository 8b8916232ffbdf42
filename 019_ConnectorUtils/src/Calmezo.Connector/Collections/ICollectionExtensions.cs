/*
 * Extends collections with bulk adding that ignores a null source, predicate-driven removal from a
 * list, and a check for whether a sequence holds at least two items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calmezo.Connector.Linq;


namespace Calmezo.Connector.Collections
{
	public static class ICollectionExtensions
	{
		public static void AddRange<T>(this ICollection<T> self, IEnumerable<T> items)
		{
			if (items.IsNull())
			{
				// -> nothing to do
				return;
			}

			// -> add all to collection

			foreach (var item in items)
			{
				self.Add(item);
			}
		}

		public static void SafeRemove<T>(this IList<T> self, Func<T, bool> predicate)
		{
			Check.ThrowIfArgIsNull(predicate, "predicate");

			// Walking from the last index down keeps each not-yet-visited index valid after a
			// RemoveAt shifts later items left.
			for (var index = self.Count - 1; index >= 0; --index)
			{
				try
				{
					var item = self[index];

					predicate(item)
						.Match(t => self.RemoveAt(index), null);
				}
				catch {}
			}
		}

		public static bool IsMultiple<T>(this IEnumerable<T> e)
		{
			// Take(2) stops reading after two items; a single item gives Count 1, so false.
			return e.NonEmpty() && e.Take(2).Count() == 2;
		}
	}
}
