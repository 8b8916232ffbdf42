/*
 * Null-safe delegate calls: each NCall runs the action only when it is not null.
 */
using System;
using System.Runtime.CompilerServices;

namespace Calmezo.Connector
{
    public static class ActionExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool NCall(this Action self)
        {
            // Returns false without invoking anything when the action is null, so the caller can
            // tell whether it ran.
            if (Check.IsNull(self)) { return false; }
            self();
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool NCall<T>(this Action<T> self, T obj)
        {
            if (Check.IsNull(self)) { return false; }
            self(obj);
            return true;
        }
    }
}
