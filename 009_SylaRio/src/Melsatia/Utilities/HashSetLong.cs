/*
 * An open-addressed set of long keys, stored in an array whose size comes from
 * HashUtils.getNearestPrime and probed by double hashing. A slot value of 0 means never used and
 * -1 means deleted, so the keys 0 and -1 are kept in two flags instead of the table. add, exists
 * and delete all locate slots through getPosition, and each Synchronized variant wraps its call in
 * lock(this). A separate cursor (resetIter, next, getIterKey) walks the flags and then the slots.
 * compareClass is an IComparer for boxed ints.
 */
using System;

namespace Melsatia.Utilities
{
	public class HashSetLong {
		long[] table;
		int tableSize;
		int numEntries = 0;
		/// <summary>
		/// Counts every probe step that misses, across all calls. Nothing resets it, not even
		/// clear.
		/// </summary>
		public int numCollisions = 0;

		bool hasZero = false;
		bool hasMinusOne = false;
		int iterPos = 0;
		long nextIterKey;

		public HashSetLong(int tableSize) {
			this.tableSize = HashUtils.getNearestPrime(tableSize);
			table = new long[this.tableSize];
			resetIter();
		}

		/// <summary>
		/// The array length equals numEntries because every stored key is counted exactly once,
		/// whether it sits in a slot or a flag.
		/// </summary>
		public long[] getKeySetSortedKey() {
			long[] tmp = new long[numEntries];
			int pos = 0;
			for(int i = 0; i < table.Length; i++) {
				if(table[i] != 0L && table[i] != -1L){
					tmp[pos++] = table[i];			
				}			
			}
			if(hasZero)
				tmp[pos++] = 0L;
			if(hasMinusOne)
				tmp[pos++] = -1L;
			System.Array.Sort(tmp);
			return tmp;		
		}

		public bool addSynchronized(long key) {
			lock(this) {
				return add(key);
			}
		}

		/// <summary>
		/// Returns true only when the key is newly added.
		/// </summary>
		public bool add(long key) {
			if(key == 0) {
				if(!hasZero)
					numEntries++;
				bool tmp = hasZero;
				hasZero = true;
				return !tmp;
			}
			if(key == -1) {
				if(!hasMinusOne)
					numEntries++;
				bool tmp = hasMinusOne;
				hasMinusOne = true;
				return !tmp;
			}

			int p = getPosition(key, true);
			// A 0 slot is fresh and a -1 slot is a reused tombstone; either way the key is new.
			// Any other value means getPosition found the key itself, so the write changes
			// nothing.
			if(table[p] == 0L || table[p] == -1) {
				numEntries++;
				table[p] = key;
				return true;
			} else {
				table[p] = key;
				return false;
			}
		}

		public bool existsSynchronized(long key) {
			lock(this) {
				return exists(key);
			}
		}

		public bool exists(long key) {
			if(key == 0) {
				return hasZero;
			}
			if(key == -1) {
				return hasMinusOne;
			}

			int p = getPosition(key, false);
			// getPosition returns -1 after probing every slot without finding the key or an empty
			// slot.
			if(p < 0 || p >= table.Length)
				return false;
			else
				return table[p] == key;
		} 

		public bool deleteSynchronized(long key) {
			lock(this) {
				return delete(key);
			}
		}

		/// <summary>
		/// Returns true when the key was removed.
		/// </summary>
		public bool delete(long key) {
			if(key == 0) {
				if(hasZero)
					numEntries--;
				bool tmp = hasZero;
				hasZero = false;
				return tmp;
			}
			if(key == -1) {
				if(hasMinusOne)
					numEntries--;
				bool tmp = hasMinusOne;
				hasMinusOne = false;
				return tmp;
			}


			int p = getPosition(key, false);
			// The slot is marked -1 rather than 0 so later probes step over it instead of
			// stopping. Keys placed further along the same chain stay reachable.
			if(p >= 0 && table[p] == key) {
				numEntries--;
				table[p] = -1;
				return true;
			} else {
				return false;
			}
		}

		public void clearSynchronized() {
			lock(this) {
				clear();
			}
		}

		public void clear() {
			// Zeroing the table also discards tombstones, so probe chains start clean.
			Array.Clear(table, 0, table.Length);
			numEntries = 0;
			hasZero = false;
			hasMinusOne = false;
		}

		public int getSizeSynchronized() {
			lock(this) {
				return numEntries;
			}
		}

		public int getSize() {
			return numEntries;
		}

		/// <summary>
		/// Positions -2 and -1 stand for the -1 and 0 flags; 0 to tableSize-1 index the array.
		/// </summary>
		public void resetIter() {
			iterPos = -2;
		}

		/// <summary>
		/// Yields -1 first, then 0, then table keys in slot order. Each key is stored in
		/// nextIterKey for getIterKey, and false is returned once the array is exhausted.
		/// </summary>
		public bool next() {
			if(iterPos == -2) {
				if(hasMinusOne) {
					nextIterKey = -1;
					iterPos++;
					return true;
				} else {
					iterPos++;
				}
			}
			if(iterPos == -1) {
				if(hasZero) {
					nextIterKey = 0;
					iterPos++;
					return true;
				} else {
					iterPos++;
				}
			}
			while(iterPos < tableSize) {
				nextIterKey = table[iterPos];
				if(nextIterKey != 0L && nextIterKey != -1L){
					iterPos++;
					return true;
				}	
				iterPos++;
			}	
			return false;
		}

		public long getIterKey() {
			return nextIterKey;
		}

		/// <summary>
		/// Example: with tableSize 7 and key 10, p1 = 3 and p2 = 1 + 10 % 6 = 5, so the probe
		/// visits slots 3, 1, 6, 4 and so on. When tableSize is prime, any step from 1 to
		/// tableSize-1 reaches every slot within tableSize probes.
		/// </summary>
		int getPosition(long key, bool write) {
			// Clearing the sign bit keeps k, and so both remainders, non-negative.
			long k = key & 0x7FFFFFFFFFFFFFFFL;
			long p1 = k % tableSize;
			long p2 = 1 + k % (tableSize - 1);
			int i = 0;
			long v;
			int r = -1;

			bool found = true;

			int ri = -1;
			while(i < tableSize) {
				r = (int)((p1 + i * p2) % tableSize);	

				v = table[r];
				if(v == key)
					break;
				if(v == 0L) {
					found = false;
					break;
				}
				// The first tombstone seen is remembered so an insert can reuse it. Probing
				// continues anyway, in case the key is stored further along.
				if(ri == -1 && v == -1)
					ri = r;	
				i++;
				numCollisions++;
			}
			if(i == tableSize)
				found = false;

			// For a write of a missing key, returns the first tombstone. After a full scan
			// otherwise, returns -1. Otherwise returns r, which is either the slot holding the key
			// or the empty slot that ended the search.
			if(write && !found && ri != -1)
				return ri;
			else if(i == tableSize)
				return -1;
			return r;
		}

		public int getTableSize() {
			return tableSize;
		}
	}
	
	/// <summary>
	/// Casts both arguments to int, so any other boxed type throws InvalidCastException.
	/// </summary>
	public class compareClass : System.Collections.IComparer {
		public int Compare( Object obj1, Object obj2 ) {
			int x = (int)obj1;
			int y = (int)obj2;
			return(x.CompareTo(y));
		}
	}
}
