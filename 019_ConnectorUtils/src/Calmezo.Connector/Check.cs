/*
 * Generic null tests and an argument guard used by the other helpers. For a non-nullable value
 * type T the comparison with null is always false, so IsNull returns false and the guard never
 * throws.
 */
using System;
using System.Runtime.CompilerServices;

namespace Calmezo.Connector
{
    public static class Check
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNull<T>(T obj)
        {
            return obj == null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNotNull<T>(T obj)
        {
            return obj != null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ThrowIfArgIsNull<T>(T arg, string argumentName)
        {
            if (arg == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }
    }
}
