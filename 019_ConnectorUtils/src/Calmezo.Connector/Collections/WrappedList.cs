/*
 * Forwards every IList<T> member to a list given at construction, or to a new List<T> by default.
 * All public members are virtual, so a subclass can intercept a single operation such as Add while
 * the inner list keeps the data.
 */
using System.Collections;
using System.Collections.Generic;

namespace Calmezo.Connector.Collections
{
	public class WrappedList<T> : IList<T>
	{
		/// <summary>
		/// The list is not copied, so changes made through the wrapper show in the passed list, and
		/// the other way round.
		/// </summary>
		readonly IList<T> innerList;

		public WrappedList()
			: this(new List<T>()) { }

		public WrappedList(IList<T> innerList)
		{
			Check.ThrowIfArgIsNull(innerList, nameof(innerList));
			this.innerList = innerList;
		}

		public virtual int Count => innerList.Count;

		public virtual bool IsReadOnly => innerList.IsReadOnly;

		public virtual T this[int index]
		{
			get { return innerList[index]; }
			set { innerList[index] = value; }
		}

		public virtual void Add(T item) => innerList.Add(item);

		public virtual void Clear() => innerList.Clear();

		public virtual bool Contains(T item) => innerList.Contains(item);

		public virtual void CopyTo(T[] array, int arrayIndex) => innerList.CopyTo(array, arrayIndex);

		public virtual IEnumerator<T> GetEnumerator() => innerList.GetEnumerator();

		public virtual int IndexOf(T item) => innerList.IndexOf(item);

		public virtual void Insert(int index, T item) => innerList.Insert(index, item);

		public virtual bool Remove(T item) => innerList.Remove(item);

		public virtual void RemoveAt(int index) => innerList.RemoveAt(index);

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
