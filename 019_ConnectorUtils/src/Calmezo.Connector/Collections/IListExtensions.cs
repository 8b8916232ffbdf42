/*
 * In-place quicksort for any IList<T>: the short overloads fill in the full index range 0..Count-1
 * and Comparer<T>.Default, then all reach the four-argument version, which partitions around the
 * middle element and recurses on both sides.
 */
using System.Collections.Generic;


namespace Calmezo.Connector.Collections
{
	public static class IListExtensions
	{
		public static void Quicksort<T>(this IList<T> self)
		{
			var zero = 0;
			var high = self.Count - 1;

			Quicksort(self, zero, high);
		}

		public static void Quicksort<T>(this IList<T> self, IComparer<T> comparer)
		{
			var zero = 0;
			var high = self.Count - 1;

			Quicksort(self, zero, high, comparer);
		}

		public static void Quicksort<T>(this IList<T> self, int left, int right)
		{
			var comparer = Comparer<T>.Default;

			Quicksort(self, left, right, comparer);
		}

		public static void Quicksort<T>(this IList<T> self, int left, int right, IComparer<T> comparer)
		{
			// Ranges of zero or one element are already sorted; this also covers an empty list,
			// where right is -1.
			if (right <= left)
			{
				return;
			}

			int i = left;
			int j = right;
			var pivot = self[(left + right) / 2];

			while (i <= j)
			{
				while (comparer.Compare(self[i], pivot) < 0)
				{
					i++;
				}

				while (comparer.Compare(self[j], pivot) > 0)
				{
					j--;
				}

				if (i <= j)
				{
					// -> swap i and j

					var buffer = self[i];
					self[i] = self[j];
					self[j] = buffer;

					i++;
					j--;
				}
			}

			// Trace [3,1,2]: pivot 1, one swap gives [1,3,2] with i=1 and j=0, so only the range
			// 1..2 recurses and it ends as [1,2,3].
			if (left < j)
			{
				// -> recursively sort lesser values
				Quicksort(self, left, j, comparer);
			}

			if (i < right)
			{
				// -> recursively sort greater values
				Quicksort(self, i, right, comparer);
			}
		}

	}
}
