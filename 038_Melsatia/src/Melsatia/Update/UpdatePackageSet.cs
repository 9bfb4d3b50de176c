/*
 * Stores values keyed by PackageKey in a SortedList ordered by PackageComparer, and adds set
 * operators that combine two sets. Each operator starts from an empty set or a copy of the left
 * operand, then walks the keys of one side, so neither operand is changed. Every key must be a
 * PackageKey because the comparer rejects anything else, and a key can be added only once.
 */
using System;
using System.Collections;

using log4net;

using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.XMLStore;


namespace Melsatia.Update
{
	public class PackageSet : IEnumerable
	{
		/// <summary>
		/// Kept sorted by PackageComparer, so index 0 holds the smallest key and Count - 1 holds
		/// the largest; the getters below depend on this.
		/// </summary>
		protected SortedList m_sortedList;

		public void Remove(PackageKey key)
		{
			m_sortedList.Remove(key);
		}

		public PackageSet()
		{
			m_sortedList = new SortedList(new PackageComparer());
		}

		public PackageSet(PackageSet x)
		{
			if (x.m_sortedList.Count > 0)
			{
				// Copies x's entries into a new list, so later changes to this set leave x
				// untouched.
				m_sortedList = new SortedList(x.m_sortedList, new PackageComparer());
			}
			else
			{
				m_sortedList = new SortedList(new PackageComparer());
			}
		}

		public void Add(PackageKey x, object value)
		{
			// SortedList.Add throws ArgumentException if the key is already present, which is why
			// the operators check ContainsKey first.
			m_sortedList.Add(x, value);
		}

		public void Add(object[] x, object value)
		{
			m_sortedList.Add(new PackageKey(x), value);
		}

		/// <summary>
		/// Intersection: keeps the keys found in both sets, with x's values, e.g. keys {1,2} &amp;
		/// {2,3} gives {2}.
		/// </summary>
		public static PackageSet operator &(PackageSet x, PackageSet y)
		{
			PackageSet result = new PackageSet();
			foreach (PackageKey key in x.Keys)
			{
				if (y.m_sortedList.ContainsKey(key))
				{
					result.Add(key, x[key]);
				}
			}
			return result;
		}

		/// <summary>
		/// Union: for shared keys x's value wins, so {1:a,2:b} | {2:c,3:d} gives {1:a,2:b,3:d}.
		/// </summary>
		public static PackageSet operator |(PackageSet x, PackageSet y)
		{
			PackageSet result = new PackageSet(x);

			foreach (PackageKey key in y.Keys)
			{
				if (!x.ContainsKey(key))
				{
					result.Add(key, y[key]);
				}
			}
			return result;
		}

		public static PackageSet operator -(PackageSet x, PackageSet y)
		{
			PackageSet result = new PackageSet(x);
			foreach (PackageKey key in y.Keys)
			{
				if (x.ContainsKey(key))
				{
					result.Remove(key);
				}
			}
			return result;
		}

		/// <summary>
		/// Checks keys against the growing result rather than x; since result starts as a copy of
		/// x, this yields the same entries as the | operator.
		/// </summary>
		public static PackageSet operator +(PackageSet x, PackageSet y)
		{
			PackageSet result = new PackageSet(x);
			foreach (PackageKey key in y.Keys)
			{
				if (!result.ContainsKey(key))
				{
					result.Add(key, y[key]);
				}
			}
			return result;
		}

		public object this[PackageKey pk]
		{
			// Returns null for a missing key instead of throwing.
			get { return m_sortedList[pk]; }
		}

		public object GetByIndex(int index)
		{
			return m_sortedList.GetByIndex(index);
		}

		/// <summary>
		/// This getter and the three after it return null on an empty set instead of throwing.
		/// </summary>
		public PackageKey GetSmallestKey()
		{
			if (m_sortedList.Count > 0)
			{
				return (PackageKey)m_sortedList.GetKey(0);
			}
			else
			{
				return null;
			}
		}

		public object GetSmallest()
		{
			if (m_sortedList.Count > 0)
			{
				return m_sortedList.GetByIndex(0);
			}
			else
			{
				return null;
			}
		}

		public PackageKey GetLargestKey()
		{
			if (m_sortedList.Count > 0)
			{
				return (PackageKey)m_sortedList.GetKey(m_sortedList.Count - 1);
			}
			else
			{
				return null;
			}
		}

		public object GetLargest()
		{
			if (m_sortedList.Count > 0)
			{
				return m_sortedList.GetByIndex(m_sortedList.Count - 1);
			}
			else
			{
				return null;
			}
		}

		public void Clear()
		{
			m_sortedList.Clear();
		}

		/// <summary>
		/// Yields DictionaryEntry items in key order, not bare values.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return m_sortedList.GetEnumerator();
		}

		public ICollection Keys
		{
			get
			{
				return m_sortedList.Keys;
			}
		}

		public ICollection Values
		{
			get
			{
				return m_sortedList.Values;
			}
		}

		public int Count
		{
			get
			{
				return m_sortedList.Count;
			}
		}

		public bool ContainsKey(PackageKey pk)
		{
			return m_sortedList.ContainsKey(pk);
		}
	}

	/// <summary>
	/// For comparing two objects of type PackageKey
	/// </summary>
	public class PackageComparer: IComparer 
	{
		/// <summary>
		/// Compares two objects of type PackageKey
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public int Compare(Object x, Object y)
		{
            PackageKey akey = x as PackageKey;
            PackageKey bkey = y as PackageKey;

            if (akey != null && bkey != null)
                return akey.CompareTo(bkey);

            // Thrown when either argument is not a PackageKey, so the SortedList call that used
            // the comparer fails.
            throw new InvalidOperationException();
		}
	}
}
