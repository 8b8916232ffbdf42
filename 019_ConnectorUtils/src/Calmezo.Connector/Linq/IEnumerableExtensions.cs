/*
 * Null-tolerant sequence helpers: most methods treat a null source, filter, action or appendix as
 * empty or as no change instead of throwing. The iterator methods run lazily, so their null checks
 * and actions happen only when the result is enumerated; Go forces such a pass, e.g.
 * items.Each(log).Go() runs log once per item. MkString joins strings with separator, prefix and
 * suffix, optionally trimming and skipping empty items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calmezo.Connector.Linq
{
	public static class IEnumerableExtensions
	{
		public static HashSet<T> ToHashSet<T>(this IEnumerable<T> self)
		{
			if (self.IsNull())
			{
				// A null source gives null rather than an empty set.
				return null;
			}
			
			return new HashSet<T>(self);
		}
		
		public static IEnumerable<T> ExceptNulls<T>(this IEnumerable<T> self)
		{
			if (self.IsNull())
			{
				yield break;
			}
			
			foreach (var item in self)
			{
				if (item.IsNull())
				{
					continue;
				}
				
				yield return item;
			}
		}
		
		public static IEnumerable<T> ExceptNulls<T>(this IEnumerable<T> self, Func<T, bool> predicate)
		{
			if (predicate.IsNull())
			{
				return self.ExceptNulls();
			}
			
			return self.ExceptNulls().Where(predicate);
		}

		public static IEnumerable<object> ExceptNulls(this IEnumerable self)
		{
			if (self.IsNull())
			{
				yield break;
			}
			
			// OfType<object> already drops nulls, so the check below is a second guard.
			foreach(var item in self.OfType<object>())
			{
				if (item.IsNull())
				{
					continue;
				}
				
				yield return item;
			}
		}

		public static IEnumerable<T> ExceptNulls<T>(this IEnumerable self)
		{
			if (self.IsNull())
			{
				yield break;
			}
			
			foreach (var item in self)
			{
				if (item.IsNull())
				{
					continue;
				}
				
				// Items that are not T are dropped as well as nulls.
				if (item is T)
				{
					yield return (T)item;
				}
			}
		}

		public static IEnumerable<T> Except<T>(this IEnumerable<T> self, params T[] exceptedItems)
		{
			if (exceptedItems.IsNull())
			{
				return self;
			}
			
			if (self.IsNull())
			{
				return self;
			}
			
			// Enumerable.Except also removes duplicates: [1, 1, 2] except 2 gives [1].
			return self.Except((IEnumerable<T>)exceptedItems);
		}
		
		public static TItems Pipe<TItems>(this TItems self, Func<TItems, TItems> pipe)
			where TItems : IEnumerable
		{
			if (pipe.IsNull())
			{
				// -> self
				
				return self;
			}
			
			return pipe(self);
		}

		public static IEnumerable<T> Append<T>(this IEnumerable<T> self, T nextItem)
		{
			return self.Append(new[] { nextItem });
		}
		
		public static IEnumerable<T> Append<T>(this IEnumerable<T> self, IEnumerable<T> nextEnumerator)
		{
			if (nextEnumerator.IsNull())
			{
				return self;
			}
			
			if (self.IsNull())
			{
				return nextEnumerator;
			}

			return self.Concat(nextEnumerator);
		}
		
		public static IEnumerable<T> Append<T>(this IEnumerable<T> self, params T[] nextEnumerator)
		{
			return self.Append((IEnumerable<T>)nextEnumerator);
		}
		
		public static IEnumerable<T> Append<T>(this IEnumerable<T> self, Func<IEnumerable<T>> nextEnumeratorFunc)
		{
			if (nextEnumeratorFunc.IsNull())
			{
				return self;
			}
			
			// The function runs now, when Append is called, not when the result is enumerated.
			var nextEnumerator = nextEnumeratorFunc();
			
			if (self.IsNull())
			{
				return nextEnumerator;
			}

			return self.Append(nextEnumerator);
		}
		
		public static IEnumerable<T> Each<T>(this IEnumerable<T> self, Action<T> action)
		{
			if (self.IsNull())
			{
				yield break;
			}
			
			if (action.IsNull())
			{
				// -> yield only
			
				foreach (var item in self)
				{
					yield return item;
				}
				
				yield break;
			}
			
			foreach (var i in self)
			{
				// Each item is passed to the action just before it is yielded, so enumerating
				// twice runs the action twice.
				action.NCall(i);
				yield return i;
			}
		}

		public static TItems Go<TItems>(this TItems self)
			where TItems : IEnumerable
		{
			if(self.IsNotNull())
			{
				foreach(var i in self) { }
			}
			
			return self;
		}
		
		public static IEnumerable<T> ToEnumerable<T>(this T obj)
		{
			// A null obj gives a one-element sequence holding null.
			return new[] { obj };
		}

		public static bool NonEmpty<T>(this IEnumerable<T> e)
		{
			return (e != null) && e.Any();
		}

		public static bool IsEmpty<T>(this IEnumerable<T> e)
		{
			return ! e.NonEmpty();
		}

		public static string MkString(
			this IEnumerable<string> e
			, string separator = ""
			, string prefix = ""
			, string suffix = ""
			, bool skipEmpty = false
			, bool trimItems = false)
		{
			var allItems = e.Defined().Select(i => Convert.ToString(i, CultureInfo.InvariantCulture)).Select(i => trimItems ? i.Trim() : i);

			// Strings count as IEnumerable<char>, so NonEmpty drops both null and "" items; ["a",
			// "", "b"] with separator "," gives "a,b" instead of "a,,b".
			var filteredItems = skipEmpty
				? allItems.Where(s => s.NonEmpty())
				: allItems;

			// Prefix and suffix are added even when no items remain, so an empty input with "["
			// and "]" gives "[]".
			return prefix + string.Join(separator, filteredItems) + suffix;
		}

		public static IEnumerable<T> Defined<T>(this IEnumerable<T> e)
		{
			return
				e.IsNull()
				? Enumerable.Empty<T>()
				: e
			;
		}
	}
}
