using System;
using System.Collections.Generic;
using System.Linq;
using Calmezo.Connector.Logs;
using Newtonsoft.Json;

namespace Calmezo.Connector
{
    public static class Extensions
    {
        /// <summary>
        /// Returns a new Unit each time. It only fills the argument of the Match callbacks.
        /// </summary>
        private static Unit Unit
        {
            get
            {
                return new Unit();
            }
        }

        /// <summary>
        /// Null-safe equals check. If both value and other parameter are null, true is returned
        /// </summary>
        public static bool SafeEquals<T>(this T t, T other)
        {
            // Object.Equals checks identity, then nulls, then t.Equals. So two nulls give true and
            // a single null gives false.
            return Object.Equals(t, other);
        }

        public static bool SafeNotEquals<T>(this T t, T other)
        {
            return !t.SafeEquals(other);
        }

        /// <summary>
        /// "if" in functional language. IfDefined(x, func1, func2) is the same as: if (test != null) func1(x) else func2()
        /// </summary>
        public static void IfDefined<T>(this T x, Action<T> f, Action otherwise = null)
        {
            // For a non-nullable value type x is never null, so f always runs.
            if (x != null)
            {
                f(x);
            }
            else if (otherwise != null)
            {
                otherwise();
            }
        }

        /// <summary>
        /// "if" in functional language. 
        /// </summary>
        public static TResult IfDefined<T, TResult>(this T x, Func<T, TResult> f, Func<TResult> otherwise = null)
        {
            if (x != null)
            {
                return f(x);
            }

            if (otherwise != null)
            {
                return otherwise();
            }

            return default(TResult);
        }

        /// <summary>
        /// "if" statement, __action__ is called if ## test ## is __true__ else __otherwise__ is called
        /// </summary>
        public static void Match(this bool x, Action<Unit> action, Action<Unit> otherwise = null)
        {
            if (x)
            {
                action(Unit);
            }
            else
            {
                // A null otherwise means nothing runs when the test is false.
                otherwise.IfDefined(o => o(Unit));
            }
        }

        public static T Match<T>(this bool x, Func<Unit, T> func, Func<Unit, T> otherwise)
        {
            if (x)
            {
                return func(Unit);
            }

            // otherwise has no null check here, so callers must always supply it.
            return otherwise(Unit);
        }

        /// <summary>
        /// Returns true if given element is an element of the side of set
        /// </summary>
        public static bool In<T>(this T t, IEnumerable<T> values)
        {
            // A null values sequence gives false. SafeEquals lets a null t match a null element.
            return values.IfDefined(v => v.Any(element => element.SafeEquals(t)), () => false);
        }

        public static T GetOrElse<K, T>(this Dictionary<K, T> d, K key, T otherwise = default(T))
        {
            T value;
            // A null key returns otherwise instead of reaching TryGetValue, which throws on a null
            // key.
            if (key.IsNotNull() && d.TryGetValue(key, out value))
            {
                return value;
            }

            return otherwise;
        }

        public static bool IsNull<T>(this T t)
        {
            // For a non-nullable value type this is always false.
            return t == null;
        }

        public static bool IsNotNull<T>(this T t)
        {
            return !t.IsNull();
        }
    }
}
