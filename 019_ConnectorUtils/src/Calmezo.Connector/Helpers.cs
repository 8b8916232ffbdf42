/*
 * Static helpers for small control-flow patterns: lazily filling a ref field, null-guarded calls,
 * polling a condition with a time limit, one-at-a-time execution through an int flag, counting
 * running actions and collecting exceptions. Most helpers return silently on a null delegate.
 * NotNull with a factory, FromNotNull and BusyWait reject a null delegate through
 * Check.ThrowIfArgIsNull instead. NotNull and StoreException read and write their ref field
 * without locks or Interlocked. FlaggedAction and IncrementAction do use Interlocked.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Calmezo.Connector
{
    public static class Helpers
    {
        #region NotNull

        /// <summary>
        /// Reads the field once and stores a new TResult only when Check.IsNull reports that value,
        /// so later calls get the same instance back.
        /// </summary>
        public static TResult NotNull<TResult>(ref TResult field) where TResult : new()
        {
            var value = field;
            if (Check.IsNull(value))
            {
                field = value = new TResult();
            }

            return value;
        }

        /// <summary>
        /// The factory is validated even when the field is already set, but it is called only when
        /// the field is null.
        /// </summary>
        public static TResult NotNull<TResult>(ref TResult field, Func<TResult> factory)
        {
            Check.ThrowIfArgIsNull(factory, nameof(factory));

            var value = field;
            if (Check.IsNull(value))
            {
                field = value = factory();
            }

            return value;
        }

        #endregion

        #region FromNotNull

        /// <summary>
        /// Returns default(TResult) instead of calling func when obj is null, for example null for
        /// a string result or 0 for an int.
        /// </summary>
        public static TResult FromNotNull<T, TResult>(T obj, Func<T, TResult> func)
        {
            Check.ThrowIfArgIsNull(func, nameof(func));

            if (Check.IsNull(obj))
            {
                return default(TResult);
            }

            return func(obj);
        }

        #endregion

        #region ForNotNull

        /// <summary>
        /// Does nothing when either the target or the action is null, so it can be chained on a
        /// possibly null value.
        /// </summary>
        public static void ForNotNull<T>(this T obj, Action<T> action)
        {
            if (Check.IsNull(obj))
            {
                return;
            }

            if (Check.IsNull(action))
            {
                return;
            }

            action(obj);
        }

        #endregion

        #region CriticalAction

        /// <summary>
        /// Marks the action as a critical region, telling the host that an abort or unhandled
        /// exception here may affect other work in the application domain. The region is ended in
        /// finally even when the action throws.
        /// </summary>
        public static void CriticalAction(Action action)
        {
            if (Check.IsNull(action))
            {
                return;
            }

            Thread.BeginCriticalRegion();
            try
            {
                action();
            }
            finally
            {
                Thread.EndCriticalRegion();
            }
        }

        #endregion

        #region StoreException

        /// <summary>
        /// Collects failures into one variable. Starting from null, storing e1, then e2, then e3
        /// gives e1, then AggregateException(e1, e2), then
        /// AggregateException(AggregateException(e1, e2), e3), so later entries nest rather than
        /// flatten.
        /// </summary>
        public static void StoreException(ref Exception target, Exception thrownException)
        {
            if (Check.IsNull(thrownException))
            {
                return;
            }

            if (Check.IsNull(target))
            {
                target = thrownException;
                return;
            }

            target = new AggregateException(target, thrownException);
        }

        #endregion

        #region BusyWait

        public static bool BusyWait(TimeSpan maxWaitTime, Func<bool> checkFunc)
        {
            return BusyWait(maxWaitTime, checkFunc, 1);
        }

        /// <summary>
        /// Calls checkFunc before looking at the clock, so it runs at least once even with a zero
        /// maxWaitTime and returns true at once when the condition already holds. After each false
        /// result the elapsed time is compared strictly against maxWaitTime, so the total wait can
        /// exceed it by up to one sleep plus one check.
        /// </summary>
        public static bool BusyWait(TimeSpan maxWaitTime, Func<bool> checkFunc, int sleepTime)
        {
            Check.ThrowIfArgIsNull(checkFunc, nameof(checkFunc));

            var sw = Stopwatch.StartNew();
            while (!checkFunc())
            {
                if (sw.Elapsed > maxWaitTime)
                {
                    return false;
                }

                Thread.Sleep(sleepTime);
            }

            return true;
        }

        #endregion

        #region BusyWaitOrThrow

        public static void BusyWaitOrThrow(TimeSpan maxWaitTime, Func<bool> checkFunc)
        {
            BusyWaitOrThrow(maxWaitTime, checkFunc, 1);
        }

        public static void BusyWaitOrThrow(TimeSpan maxWaitTime, Func<bool> checkFunc, string errorMessage)
        {
            BusyWaitOrThrow(maxWaitTime, checkFunc, 1, errorMessage);
        }

        public static void BusyWaitOrThrow(TimeSpan maxWaitTime, Func<bool> checkFunc, int sleepTime)
        {
            BusyWaitOrThrow(maxWaitTime, checkFunc, sleepTime, null);
        }

        /// <summary>
        /// A null, empty or whitespace message falls back to TimeoutException's default message.
        /// </summary>
        public static void BusyWaitOrThrow(TimeSpan maxWaitTime, Func<bool> checkFunc, int sleepTime, string errorMessage)
        {
            var result = BusyWait(maxWaitTime, checkFunc, sleepTime);
            if (!result)
            {
                if (String.IsNullOrWhiteSpace(errorMessage))
                {
                    throw new TimeoutException();
                }
                else
                {
                    throw new TimeoutException(errorMessage);
                }
            }
        }

        #endregion

        #region FlagAction

        /// <summary>
        /// flag is a busy marker: 0 means free and any other value means an action is running.
        /// Exchange writes 1 and returns the old value, so only the caller that saw 0 runs the
        /// action and later resets the flag; the others return without waiting.
        /// </summary>
        public static void FlaggedAction(ref int flag, Action action)
        {
            if (Check.IsNull(action))
            {
                return;
            }

            // Seeded nonzero so the finally block leaves flag alone if Exchange never completed.
            var initFlagValue = int.MaxValue;
            try
            {
                initFlagValue = Interlocked.Exchange(ref flag, 1);
                if (initFlagValue != 0)
                {
                    return;
                }
                action();
            }
            finally
            {
                if (initFlagValue == 0)
                {
                    Interlocked.Exchange(ref flag, 0);
                }
            }
        }

        #endregion

        #region IncrementAction

        /// <summary>
        /// Keeps flag equal to the number of actions currently inside this helper, and the finally
        /// block lowers it again even when the action throws.
        /// </summary>
        public static void IncrementAction(ref int flag, Action action)
        {
            if (Check.IsNull(action))
            {
                return;
            }

            try
            {
                Interlocked.Increment(ref flag);
                action();
            }
            finally
            {
                Interlocked.Decrement(ref flag);
            }
        }

        #endregion

        #region FirstVisibleString

        /// <summary>
        /// Returns a if it has visible text, else b, else null when IsEmptyOrWhitespace holds for
        /// both.
        /// </summary>
        public static string FirstVisibleString(string a, string b)
        {
            if (!a.IsEmptyOrWhitespace())
            {
                return a;
            }

            if (!b.IsEmptyOrWhitespace())
            {
                return b;
            }

            return null;
        }

        #endregion
    }
}
