/*
 * A list wrapper that guards every overridden member with one ReaderWriterLockSlim, routing reads
 * through the ReadOnly or Read helpers and changes through Write, each delegating to the
 * same-named lock extensions. The public ReadOnly, Read and Write methods let callers group
 * several operations under the list's own lock. Enumeration hands the lock to a
 * ThreadSafeEnumerator, which keeps it until disposed.
 */
using System.Collections.Generic;
using System.Threading;
using Calmezo.Connector.Threading;

namespace Calmezo.Connector.Collections
{
	public class ThreadSafeList<T> : WrappedList<T>
	{
		/// <summary>
		/// SupportsRecursion lets a thread that already holds the lock enter it again, as when a
		/// caller's grouped Write action calls Add.
		/// </summary>
		readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		public ThreadSafeList() { }

		public ThreadSafeList(IList<T> innerList)
			: base(innerList) {}

		public override int Count
		{
			get
			{
				return this.ReadOnly(() => base.Count);
			}
		}

		public override bool IsReadOnly
		{
			get
			{
				return this.ReadOnly(() => base.IsReadOnly);
			}
		}

		public override T this[int index]
		{
			get
			{
				return this.ReadOnly(() => base[index]);
			}
			set
			{
				this.Write(() => base[index] = value);
			}
		}

		public void ReadOnly(System.Action readAction)
		{
			locker.ReadOnly(readAction);
		}

		public TResult ReadOnly<TResult>(System.Func<TResult> readFunc)
		{
			return locker.ReadOnly(readFunc);
		}

		public void Read(System.Action readAction)
		{
			locker.Read(readAction);
		}

		public TResult Read<TResult>(System.Func<TResult> readFunc)
		{
			return locker.Read(readFunc);
		}

		public void Write(System.Action writeAction)
		{
			locker.Write(writeAction);
		}

		public TResult Write<TResult>(System.Func<TResult> writeFunc)
		{
			return locker.Write(writeFunc);
		}

		public override void Add(T item)
		{
			Write(() => base.Add(item));
		}

		public override void Clear()
		{
			Write(() => base.Clear());
		}

		public override bool Contains(T item)
		{
			return this.ReadOnly(() => base.Contains(item));
		}

		public override void CopyTo(T[] array, int arrayIndex)
		{
			ReadOnly(() => base.CopyTo(array, arrayIndex));
		}

		public override IEnumerator<T> GetEnumerator()
		{
			// The returned enumerator takes its own upgradeable read lock, so writes from other
			// threads wait until it is disposed.
			return this.Read(() =>
			{
				var innerEnumerator = base.GetEnumerator();
				return 
					/////
					new ThreadSafeEnumerator<T>(locker, innerEnumerator);
			});
		}

		public override int IndexOf(T item)
		{
			return this.ReadOnly(() => base.IndexOf(item));
		}

		public override void Insert(int index, T item)
		{
			Write(() => base.Insert(index, item));
		}

		public override bool Remove(T item)
		{
			return this.Write(() => base.Remove(item));
		}

		public override void RemoveAt(int index)
		{
			Write(() => base.RemoveAt(index));
		}
	}
}
