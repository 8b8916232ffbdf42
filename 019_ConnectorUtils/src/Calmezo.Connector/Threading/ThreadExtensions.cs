/*
 * Runs an action with the calling thread's UI culture temporarily replaced, restoring the previous
 * culture in finally even when the action throws. Only CurrentUICulture changes, which selects
 * resources; CurrentCulture, which drives number and date formatting, is left alone.
 */
using System;
using System.Globalization;
using System.Threading;

namespace Calmezo.Connector.Threading
{
    public static class ThreadExtensions
    {
        /// <summary>
        /// Created once and reused by every EnUsUICultureAction call.
        /// </summary>
        private static readonly CultureInfo EnUsCulture = new CultureInfo("en-US");

        public static void UICultureAction(CultureInfo culture, Action action)
        {
            Check.ThrowIfArgIsNull(culture, nameof(culture));
            Check.ThrowIfArgIsNull(action, nameof(action));

            var currentThread = Thread.CurrentThread;
            var initialUICulture = currentThread.CurrentUICulture;
            try
            {
                currentThread.CurrentUICulture = culture;
                action();
            }
            finally
            {
                currentThread.CurrentUICulture = initialUICulture;
            }
        }

        public static void InvariantUICultureAction(Action action)
        {
            UICultureAction(CultureInfo.InvariantCulture, action);
        }

        public static void EnUsUICultureAction(Action action)
        {
            UICultureAction(EnUsCulture, action);
        }
    }
}
