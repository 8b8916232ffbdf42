/*
 * An enumerator that holds an upgradeable read lock on a shared ReaderWriterLockSlim from
 * construction until Dispose, passing movement and Current through to the wrapped enumerator.
 * Callers must dispose it, as foreach does, or the lock stays held and writers block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Calmezo.Connector.Collections
{
	public sealed class ThreadSafeEnumerator<T> : IEnumerator<T>
	{
		ReaderWriterLockSlim locker;
		IEnumerator<T> enumerator;

		public ThreadSafeEnumerator(ReaderWriterLockSlim rwLocker, IEnumerator<T> collectionEnumerator)
		{
			Check.ThrowIfArgIsNull(rwLocker, "rwLocker");
			Check.ThrowIfArgIsNull(collectionEnumerator, "collectionEnumerator");

			// Setting here then in try, because of expected compiler bug
			locker = rwLocker;

			try
			{
				locker.EnterUpgradeableReadLock();
			}
			catch
			{
				locker = rwLocker;
				throw;
			}

			enumerator = collectionEnumerator;
		}

		public T Current
		{
			get
			{
				return enumerator.Current;
			}
		}

		object System.Collections.IEnumerator.Current
		{
			get
			{
				return Current;
			}
		}

		public void Dispose()
		{
			var localLocker = locker;
			
			if (localLocker.IsNull())
			{
				return;
			}

			// The null check is repeated under lock(this) so two concurrent Dispose calls exit the
			// lock only once; setting locker to null marks it released.
			lock (this)
			{
				localLocker = locker;
				
				if (localLocker.IsNull())
				{
					return;
				}

				localLocker.ExitUpgradeableReadLock();

				locker = null;
			}
		}

		public bool MoveNext()
		{
			return enumerator.MoveNext();
		}

		public void Reset()
		{
			enumerator.Reset();
		}
	}
}
