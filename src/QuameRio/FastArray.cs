using System;

namespace QuameRio
{
	/// <summary>
	/// Growable array with an explicit element count.
	///
	/// <para>
	/// The backing array grows by doubling; items are compared by reference
	/// when removed.
	/// </para>
	/// </summary>
	public struct FastArray<T>
	{
		/// <summary>
		/// Because this is a struct, a copy gets its own Count but shares Items until one of the
		/// copies reallocates.
		/// </summary>
		public T[] Items;
		public int Count;

		/// <summary>
		/// Adds an item to the end of the array and updates the count.
		/// </summary>
		public void Add(T item)
		{
			// A Count of zero always allocates a fresh one-slot array, so after Clear the old
			// array is dropped rather than reused.
			if (Count == 0)
			{
				Items = new T[1];
			}
			else if (Count == Items.Length)
			{
				// Capacity grows 1, 10, 20, 40 and so on. The second add jumps straight from one
				// slot to ten.
				if (Items.Length == 1)
				{
					var ret = new T[10];
					ret[0] = Items [0];
					Items = ret;
				} else
				{
					var ret = new T[Items.Length * 2];
					Array.Copy(Items, ret, Items.Length);
					Items = ret;
				}
			}

			Items[Count++] = item;
		}

		/// <summary>
		/// Removes an item from the array, shifting items after it forward if
		/// required. Does nothing if not found.
		/// </summary>
		public void Remove(T t)
		{
			for (int i = 0; i < Count; i++)
			{
				// Only the first match is removed. Later items shift down one place and keep their
				// order. The slot just past the new Count still holds its old reference.
				if ((object)Items [i] == (object)t) {
					Count--;
					if (i != Count)
						Array.Copy (Items, i + 1, Items, i, Count - i);
					return;
				}
			}
		}

		/// <summary>
		/// Clears the items from the array by setting the count to zero.
		///
		/// <para>
		/// Unlike C# collections, this does not set the items to null but only sets
		/// the count to zero, so the items will continue to be reachable after the
		/// function returns through the items field.
		/// </para>
		/// </summary>
		public void Clear()
		{
			Count = 0;
		}

		/// <summary>
		/// Clears the items from the array by setting the count to zero and
		/// sets the items array to null.
		/// </summary>
		public void Free()
		{
			Count = 0;
			Items = null;
		}
	}
}
