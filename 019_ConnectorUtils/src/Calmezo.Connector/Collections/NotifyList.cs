/*
 * A list wrapper that raises CollectionChanged after each mutation it overrides. Every public
 * change calls a protected Internal hook that performs the base change, then builds event args
 * describing it, so subclasses can alter storage without rebuilding the notifications. A counter
 * suppresses events while above zero; SilentAction runs an action through Helpers.IncrementAction
 * with that counter and by default ends with one Reset that bypasses suppression.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using Calmezo.Connector;


namespace Calmezo.Connector.Collections
{
	public class NotifyList<T> : WrappedList<T>, INotifyCollectionChanged
	{
		int isCollectionChangedSuppressed;

		public NotifyList() { }

		public NotifyList(IList<T> innerList)
			: base(innerList) { }

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public bool IsCollectionChangedSuppressed
		{
			get
			{
				return isCollectionChangedSuppressed > 0;
			}
		}

		public override T this[int index]
		{
			get
			{
				return base[index];
			}
			set
			{
				// The old item is read before the write so the Replace event can carry both
				// values.
				var oldItem = this[index];

				SetItemInternal(index, value);

				var args = new NotifyCollectionChangedEventArgs(
					NotifyCollectionChangedAction.Replace,
					newItem: value,
					oldItem: oldItem,
					index: index);
				OnCollectionChanged(args);
			}
		}

		public override void Add(T item)
		{
			AddInternal(item);

			// The reported index Count - 1 assumes AddInternal appended the item at the end.
			var args = new NotifyCollectionChangedEventArgs(
				NotifyCollectionChangedAction.Add,
				changedItem: item,
				index: Count - 1);
			OnCollectionChanged(args);
		}

		public override void Clear()
		{
			ClearInternal();

			// Clear reports Reset because the removed items are not listed in the event.
			var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
			OnCollectionChanged(args);
		}

		public override void Insert(int index, T item)
		{
			InsertInternal(index, item);

			var args = new NotifyCollectionChangedEventArgs(
				NotifyCollectionChangedAction.Add,
				item, index);
			OnCollectionChanged(args);
		}

		public override bool Remove(T item)
		{
			// The index is taken before removal, since afterwards the item can no longer be found;
			// a missing item returns false with no event.
			var index = IndexOf(item);
			if (index < 0)
			{
				return false;
			}
			
			var isOk = RemoveInternal(item);

			if(isOk)
			{
				var args = new NotifyCollectionChangedEventArgs(
					NotifyCollectionChangedAction.Remove,
					item, index);

				OnCollectionChanged(args);
			}
			
			return isOk;
		}

		public override void RemoveAt(int index)
		{
			var item = this[index];

			RemoveAtInternal(index, item);

			var args = new NotifyCollectionChangedEventArgs(
				NotifyCollectionChangedAction.Remove,
				item, index);
			OnCollectionChanged(args);
		}

		public virtual void SilentAction(System.Action action)
		{
			SilentAction(action, true);
		}

		public virtual void SilentAction(System.Action action, bool forceNotifyReset)
		{
			Helpers.IncrementAction(ref isCollectionChangedSuppressed, action);

			if (forceNotifyReset)
			{
				var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
				// The forced path skips the suppression check, so this Reset is raised even while
				// suppression is still active.
				OnCollectionChangedForce(args);
			}
		}

		protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			if (IsCollectionChangedSuppressed)
			{
				return;
			}

			OnCollectionChangedForce(args);
		}

		protected virtual void OnCollectionChangedForce(NotifyCollectionChangedEventArgs args)
		{
			// Handlers receive this list as the sender.
			CollectionChanged.ForNotNull(x => x(this, args));
		}

		protected virtual void AddInternal(T item)
		{
			base.Add(item);
		}
		
		protected virtual void ClearInternal()
		{
			base.Clear();
		}
		
		protected virtual void InsertInternal(int index, T item)
		{
			base.Insert(index, item);
		}

		protected virtual bool RemoveInternal(T item)
		{
			return base.Remove(item);
		}
		
		protected virtual void RemoveAtInternal(int index, T item)
		{
			base.RemoveAt(index);
		}

		protected virtual void SetItemInternal(int index, T value)
		{
			base[index] = value;
		}
	}
}
