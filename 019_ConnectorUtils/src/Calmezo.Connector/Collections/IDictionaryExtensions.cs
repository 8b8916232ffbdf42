/*
 * Null-tolerant dictionary lookups: a missing key, a null dictionary or a null action leads to no
 * call, null or the value type's default instead of an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Calmezo.Connector.Collections
{
	public static class IDictionaryExtensions
	{
		public static void ForKey(this IDictionary self, object key, Action<object> action)
		{
			if (self.IsNull())
			{
				return;
			}

			if (action.IsNull())
			{
				return;
			}

			if (self.Contains(key))
			{
				var value = self[key];
				action(value);
			}
		}

		public static object Find(this IDictionary self, object key)
		{
			if (self.IsNull())
			{
				return null;
			}

			if (self.Contains(key))
			{
				return self[key];
			}

			return null;
		}

		public static TValue FindOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> self, TKey key)
		{
			if (self.IsNull())
			{
				return default(TValue);
			}
			
			// Dictionary<TKey, TValue> throws ArgumentNullException on a null key, so that case
			// returns default first; other IDictionary implementations get the key as is.
			if (self is Dictionary<TKey, TValue>
				&& key.IsNull())
			{
				return default(TValue);
			}

			TValue value;
			self.TryGetValue(key, out value);
			return value;
		}
	}
}
