/*
 * Null-safe raising of EventHandler delegates, where a null delegate means no subscribers and the
 * call does nothing.
 */
using System;
using System.Threading.Tasks;

namespace Calmezo.Connector
{
    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Completed task handed back by RaiseAsync when there is nothing to invoke.
        /// </summary>
        private static readonly Task CompletedTask = Task.FromResult(true);

        public static void Raise(this EventHandler self, object sender, EventArgs args)
        {
            if (Check.IsNull(self)) { return; }
            self(sender, args);
        }

        public static Task RaiseAsync(this EventHandler self, object sender, EventArgs args)
        {
            if (Check.IsNull(self)) { return CompletedTask; }
            // Handlers run on the thread pool, and an exception thrown by a handler surfaces
            // through the returned task rather than at the call site.
            return Task.Run(() => self(sender, args));
        }

        public static void Raise<TEventArgs>(this EventHandler<TEventArgs> self, object sender, TEventArgs args) where TEventArgs : EventArgs
        {
            if (Check.IsNull(self)) { return; }
            self(sender, args);
        }
    }
}
