/*
 * Extension methods that run a delegate under a ReaderWriterLockSlim and release the lock
 * afterwards, handing back the delegate's result through a captured local. ReadOnly takes the
 * shared read lock, while Read and TryRead take the upgradeable read lock. Write and TryWrite take
 * the exclusive write lock. All of them pass through TryCallInLock, which tries to enter within a
 * timeout, runs the delegate only if it entered, and exits in finally. The OrThrow helpers turn a
 * timeout into LockTimeoutExpiredException, whereas the Try methods return false.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Calmezo.Connector.Threading
{
    /// <summary>
    /// Thrown by the non-Try overloads when the lock cannot be entered within the timeout; the
    /// message names the lock kind.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    public class LockTimeoutExpiredException : ApplicationException
    {
        public LockTimeoutExpiredException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public static class ReaderWriterLockSlimExtensions
    {
        /// <summary>
        /// Used by every overload without a timeout argument, including the plain TryWrite.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = 10.Seconds();
        /// <summary>
        /// A zero-length timeout, passed by TryReadFast and TryWriteFast so the lock is tried once
        /// without waiting.
        /// </summary>
        private static readonly TimeSpan NoTimeout = 0.Milliseconds();

        [DebuggerStepThrough]
        public static T ReadOnly<T>(this ReaderWriterLockSlim self, Func<T> readFunc)
        {
            return self.ReadOnly(readFunc, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static T ReadOnly<T>(this ReaderWriterLockSlim self, Func<T> readFunc, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(readFunc, nameof(readFunc));

            var result = default(T);
            CallInReadLockOrThrow(
                self,
                () => result = readFunc(),
                timeout
            );
            return result;
        }

        [DebuggerStepThrough]
        public static TResult ReadOnly<TArg0, TResult>(this ReaderWriterLockSlim self, Func<TArg0, TResult> readFunc, TArg0 arg0)
        {
            return self.ReadOnly(readFunc, arg0, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static TResult ReadOnly<TArg0, TResult>(this ReaderWriterLockSlim self, Func<TArg0, TResult> readFunc, TArg0 arg0, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(readFunc, nameof(readFunc));

            var result = default(TResult);
            CallInReadLockOrThrow(
                self,
                () => result = readFunc(arg0),
                timeout
            );
            return result;
        }

        [DebuggerStepThrough]
        public static void ReadOnly(this ReaderWriterLockSlim self, Action readAction)
        {
            self.ReadOnly(readAction, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static void ReadOnly(this ReaderWriterLockSlim self, Action readAction, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(readAction, nameof(readAction));
            CallInReadLockOrThrow(self, () => readAction(), timeout);
        }

        [DebuggerStepThrough]
        public static void ReadOnly<TArg0>(this ReaderWriterLockSlim self, Action<TArg0> readAction, TArg0 arg0)
        {
            self.ReadOnly(readAction, arg0, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static void ReadOnly<TArg0>(this ReaderWriterLockSlim self, Action<TArg0> readAction, TArg0 arg0, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(readAction, nameof(readAction));
            CallInReadLockOrThrow(self, () => readAction(arg0), timeout);
        }

        [DebuggerStepThrough]
        public static T Read<T>(this ReaderWriterLockSlim self, Func<T> readFunc)
        {
            return self.Read(readFunc, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static T Read<T>(this ReaderWriterLockSlim self, Func<T> readFunc, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(readFunc, nameof(readFunc));

            var result = default(T);
            CallInUpgradableReadLockOrThrow(
                self,
                () => result = readFunc(),
                timeout
            );
            return result;
        }

        [DebuggerStepThrough]
        public static void Read(this ReaderWriterLockSlim self, Action readAction)
        {
            self.Read(readAction, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static void Read(this ReaderWriterLockSlim self, Action readAction, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(readAction, nameof(readAction));
            CallInUpgradableReadLockOrThrow(self, () => readAction(), timeout);
        }

        [DebuggerStepThrough]
        public static bool TryReadFast(this ReaderWriterLockSlim self, Action readAction)
        {
            return self.TryRead(readAction, NoTimeout);
        }

        [DebuggerStepThrough]
        public static bool TryRead(this ReaderWriterLockSlim self, Action readAction, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(readAction, nameof(readAction));
            return TryCallInUpgradableReadLock(self, () => readAction(), timeout);
        }


        [DebuggerStepThrough]
        public static void Write(this ReaderWriterLockSlim self, Action writeAction)
        {
            self.Write(writeAction, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static void Write(this ReaderWriterLockSlim self, Action writeAction, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(writeAction, nameof(writeAction));
            CallInWriteLockOrThrow(self, () => writeAction(), timeout);
        }

        [DebuggerStepThrough]
        public static T Write<T>(this ReaderWriterLockSlim self, Func<T> writeFunc)
        {
            return self.Write(writeFunc, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static T Write<T>(this ReaderWriterLockSlim self, Func<T> writeFunc, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(writeFunc, nameof(writeFunc));

            var result = default(T);
            CallInWriteLockOrThrow(
                self,
                () => result = writeFunc(),
                timeout
            );
            return result;
        }

        [DebuggerStepThrough]
        public static TResult Write<TArg0, TResult>(this ReaderWriterLockSlim self, Func<TArg0, TResult> writeFunc, TArg0 arg0)
        {
            return self.Write(writeFunc, arg0, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static TResult Write<TArg0, TResult>(this ReaderWriterLockSlim self, Func<TArg0, TResult> writeFunc, TArg0 arg0, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(writeFunc, nameof(writeFunc));

            var result = default(TResult);
            CallInWriteLockOrThrow(
                self,
                () => result = writeFunc(arg0),
                timeout
            );

            return result;
        }

        [DebuggerStepThrough]
        public static TResult Write<TArg0, TArg1, TResult>(this ReaderWriterLockSlim self, Func<TArg0, TArg1, TResult> writeFunc, TArg0 arg0, TArg1 arg1)
        {
            return self.Write(writeFunc, arg0, arg1, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static TResult Write<TArg0, TArg1, TResult>(this ReaderWriterLockSlim self, Func<TArg0, TArg1, TResult> writeFunc, TArg0 arg0, TArg1 arg1, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(writeFunc, nameof(writeFunc));

            var result = default(TResult);
            CallInWriteLockOrThrow(
                self,
                () => result = writeFunc(arg0, arg1),
                timeout
            );

            return result;
        }

        [DebuggerStepThrough]
        public static void Write<TArg0>(this ReaderWriterLockSlim self, Action<TArg0> writeAction, TArg0 arg0)
        {
            self.Write(writeAction, arg0, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static void Write<TArg0>(this ReaderWriterLockSlim self, Action<TArg0> writeAction, TArg0 arg0, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(writeAction, nameof(writeAction));
            CallInWriteLockOrThrow(self, () => writeAction(arg0), timeout);
        }

        [DebuggerStepThrough]
        public static void Write<TArg0, TArg1>(this ReaderWriterLockSlim self, Action<TArg0, TArg1> writeAction, TArg0 arg0, TArg1 arg1)
        {
            self.Write(writeAction, arg0, arg1, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static void Write<TArg0, TArg1>(this ReaderWriterLockSlim self, Action<TArg0, TArg1> writeAction, TArg0 arg0, TArg1 arg1, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(writeAction, nameof(writeAction));
            CallInWriteLockOrThrow(self, () => writeAction(arg0, arg1), timeout);
        }

        [DebuggerStepThrough]
        public static bool TryWrite(this ReaderWriterLockSlim self, Action writeAction)
        {
            return self.TryWrite(writeAction, DefaultTimeout);
        }

        [DebuggerStepThrough]
        public static bool TryWrite(this ReaderWriterLockSlim self, Action writeAction, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(writeAction, nameof(writeAction));
            return TryCallInWriteLock(self, () => writeAction(), timeout);
        }

        [DebuggerStepThrough]
        public static bool TryWriteFast(this ReaderWriterLockSlim self, Action writeAction)
        {
            return self.TryWrite(writeAction, NoTimeout);
        }

        #region Double and Tripple checks

        public static bool DoubleCheckedAction(this ReaderWriterLockSlim self, Func<bool> checkFunc, Action action)
        {
            return self.DoubleCheckedAction(checkFunc, action, DefaultTimeout);
        }

        /// <summary>
        /// Runs action only when checkFunc holds both before locking and again inside the
        /// upgradeable read lock, and returns whether it ran. The unlocked first test avoids taking
        /// the lock when the condition is already false. The second test catches a change made
        /// before the lock was entered, since no other Read or writer can enter while it is held. A
        /// lock timeout throws rather than returning false.
        /// </summary>
        public static bool DoubleCheckedAction(this ReaderWriterLockSlim self, Func<bool> checkFunc, Action action, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(self, nameof(self));
            Check.ThrowIfArgIsNull(checkFunc, nameof(checkFunc));
            Check.ThrowIfArgIsNull(action, nameof(action));

            if (!checkFunc())
            {
                return false;
            }

            return self.
                Read(
                    () =>
                    {
                        if (!checkFunc())
                        {
                            return false;
                        }

                        action();

                        return true;
                    },
                    timeout
                );
        }

        public static bool TripleCheckedAction(this ReaderWriterLockSlim self, Func<bool> checkFunc, Action action)
        {
            return self.TripleCheckedAction(checkFunc, action, DefaultTimeout);
        }

        /// <summary>
        /// Adds a third test after upgrading to the write lock, so action runs with no readers
        /// present. Each lock waits up to its own timeout, so a call can wait almost twice timeout,
        /// and a timeout at either step throws. Returns false if any of the three tests fails.
        /// </summary>
        public static bool TripleCheckedAction(this ReaderWriterLockSlim self, Func<bool> checkFunc, Action action, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(self, nameof(self));
            Check.ThrowIfArgIsNull(checkFunc, nameof(checkFunc));
            Check.ThrowIfArgIsNull(action, nameof(action));

            if (!checkFunc())
            {
                return false;
            }

            return self.
                Read(
                    () =>
                    {
                        if (!checkFunc())
                        {
                            return false;
                        }

                        // Entering the write lock while this thread holds the upgradeable read
                        // lock is the upgrade path; it waits for ReadOnly readers to leave.
                        return self.
                        Write(
                            () =>
                            {
                                if (!checkFunc())
                                {
                                    return false;
                                }

                                action();

                                return true;
                            },
                            timeout
                        );
                    },
                    timeout
                );
        }

        #endregion

        #region Implementations

        /// <summary>
        /// Exceptions from action pass through unchanged; only a failed lock entry becomes
        /// LockTimeoutExpiredException.
        /// </summary>
        private static void CallInReadLockOrThrow(ReaderWriterLockSlim self, Action action, TimeSpan timeout)
        {
            var isExecuted = TryCallInReadLock(self, action, timeout);
            if (!isExecuted)
            {
                throw new LockTimeoutExpiredException("Timeout expired for Read lock.");
            }
        }

        private static bool TryCallInReadLock(ReaderWriterLockSlim self, Action action, TimeSpan timeout)
        {
            return TryCallInLock(self, TryEnterReadLock, ExitReadLock, action, timeout);
        }


        private static void CallInUpgradableReadLockOrThrow(ReaderWriterLockSlim self, Action action, TimeSpan timeout)
        {
            var isExecuted = TryCallInUpgradableReadLock(self, action, timeout);
            if (!isExecuted)
            {
                throw new LockTimeoutExpiredException("Timeout expired for UpgradableRead lock.");
            }
        }

        private static bool TryCallInUpgradableReadLock(ReaderWriterLockSlim self, Action action, TimeSpan timeout)
        {
            return TryCallInLock(self, TryEnterUpgradableReadLock, ExitUpgradeableReadLock, action, timeout);
        }

        private static void CallInWriteLockOrThrow(ReaderWriterLockSlim self, Action action, TimeSpan timeout)
        {
            var isExecuted = TryCallInWriteLock(self, action, timeout);
            if (!isExecuted)
            {
                throw new LockTimeoutExpiredException("Timeout expired for Write lock.");
            }
        }

        private static bool TryCallInWriteLock(ReaderWriterLockSlim self, Action action, TimeSpan timeout)
        {
            return TryCallInLock(self, TryEnterWriteLock, ExitWriteLock, action, timeout);
        }

        /// <summary>
        /// General form of the OrThrow helpers with a caller-chosen message; the fixed-message
        /// helpers above repeat its logic per lock kind.
        /// </summary>
        private static void CallInLockOrThrow(ReaderWriterLockSlim self, Func<ReaderWriterLockSlim, TimeSpan, bool> tryEnterLockFunc, Action<ReaderWriterLockSlim> exitLockFunc, string timeoutMessage, Action action, TimeSpan timeout)
        {
            var isExecuted = TryCallInLock(self, tryEnterLockFunc, exitLockFunc, action, timeout);
            if (!isExecuted)
            {
                throw new LockTimeoutExpiredException(timeoutMessage);
            }
        }

        /// <summary>
        /// Shared core of every overload. lockEntered records whether this thread actually took the
        /// lock, so finally exits only a lock it entered, since exiting one not held throws
        /// SynchronizationLockException. isExecuted turns true only after action returns normally,
        /// so a timeout yields false while an exception from action propagates with the lock
        /// already released.
        /// </summary>
        private static bool TryCallInLock(ReaderWriterLockSlim self, Func<ReaderWriterLockSlim, TimeSpan, bool> tryEnterLockFunc, Action<ReaderWriterLockSlim> exitLockFunc, Action action, TimeSpan timeout)
        {
            Check.ThrowIfArgIsNull(self, nameof(self));
            Check.ThrowIfArgIsNull(tryEnterLockFunc, nameof(tryEnterLockFunc));
            Check.ThrowIfArgIsNull(exitLockFunc, nameof(exitLockFunc));
            Check.ThrowIfArgIsNull(action, nameof(action));

            var isExecuted = false;
            var lockEntered = false;
            try
            {
                // Entry and exit run as critical regions, so the host treats an interruption while
                // the lock state changes as affecting the whole application domain.
                Helpers.CriticalAction(
                    () =>
                    {
                        lockEntered = tryEnterLockFunc(self, timeout);
                    }
               );
                if (lockEntered)
                {
                    action();
                    isExecuted = true;
                }
            }
            finally
            {
                Helpers.CriticalAction(
                    () =>
                    {
                        if (lockEntered)
                        {
                            exitLockFunc(self);
                        }
                    }
                );
            }

            return isExecuted;
        }

        /// <summary>
        /// These wrappers adapt the instance methods to the delegate shapes TryCallInLock expects,
        /// one enter and exit pair per lock kind.
        /// </summary>
        private static bool TryEnterReadLock(ReaderWriterLockSlim locker, TimeSpan timeout)
        {
            return locker.TryEnterReadLock(timeout);
        }

        private static void ExitReadLock(ReaderWriterLockSlim locker)
        {
            locker.ExitReadLock();
        }

        private static bool TryEnterUpgradableReadLock(ReaderWriterLockSlim locker, TimeSpan timeout)
        {
            return locker.TryEnterUpgradeableReadLock(timeout);
        }

        private static void ExitUpgradeableReadLock(ReaderWriterLockSlim locker)
        {
            locker.ExitUpgradeableReadLock();
        }

        private static bool TryEnterWriteLock(ReaderWriterLockSlim locker, TimeSpan timeout)
        {
            return locker.TryEnterWriteLock(timeout);
        }

        private static void ExitWriteLock(ReaderWriterLockSlim locker)
        {
            locker.ExitWriteLock();
        }

        #endregion
    }
}
