/*
 * Keeps a set of long keys in one array, using open addressing with double hashing. The value 0
 * marks an empty slot and -1 marks a deleted one, so the keys 0 and -1 are kept as flags instead.
 * add, exists and delete all find their slot through getPosition. The Synchronized methods wrap
 * the plain ones in a lock on the instance, and the plain methods take no lock. Iteration uses a
 * cursor held in the object: call resetIter, then call next until it returns false, and read
 * getIterKey after each true.
 */
using System;
using System.Runtime.CompilerServices;

namespace Melsatia.Utilities
{
    public class HashSetLong
    {
        /// <summary>
        /// Each slot holds a key, 0 if it was never used, or -1 if its key was deleted; a probe
        /// stops at 0 but passes over -1.
        /// </summary>
        private long[] table;
        private int tableSize;
        private int numEntries;
        /// <summary>
        /// Counts each probe step past a slot that does not end the search in getPosition, over the
        /// object's whole life; clear does not reset it.
        /// </summary>
        public int numCollisions;
        private bool hasZero;
        private bool hasMinusOne;

        /// <summary>
        /// The values -2 and -1 are cursor states for the keys -1 and 0; from 0 up, it indexes
        /// table.
        /// </summary>
        private int iterPos;
        private long nextIterKey;

        public HashSetLong(int tableSize)
        {
            // The table length is whatever HashUtils.getNearestPrime returns for the requested
            // size, and it never grows afterwards.
            this.tableSize = HashUtils.getNearestPrime(tableSize);
            table = new long[this.tableSize];
            resetIter();
        }

        public long[] getKeySetSortedKey()
        {
            // Sized by numEntries, which counts the two flags as well as the table keys, so the
            // three sources fill the array exactly.
            long[] retset = new long[numEntries];
            int count = 0;
            for (int i = 0; i < table.Length; i++)
                if (table[i] != 0 && table[i] != -1L)
                    retset[count++] = table[i];
            if (hasZero)
                retset[count++] = 0;
            if (hasMinusOne)
                retset[count++] = -1L;

            // Sorting in ascending order puts -1 and 0 among the other keys; for example, {5, 0,
            // -1, -8} comes back as {-8, -1, 0, 5}.
            Array.Sort(retset);
            return retset;
        }

        // check if returns true if added to table
        public bool addSynchronized(long key)
        {

            HashSetLong obj = this;
            bool retVal = false;

            // Every Synchronized method locks on the instance itself, so these calls exclude each
            // other, but a plain add on another thread is not blocked.
            System.Threading.Monitor.Enter(obj);
            try
            {
                retVal = add(key);
            }
            finally
            {
                System.Threading.Monitor.Exit(obj);
            }

            return retVal;
        }

        //check if exists returns true if entry added
        public bool add(long key)
        {

            // The keys 0 and -1 cannot be stored in the table because they are its slot markers,
            // so they are tracked by flags; the result is true only when the flag was not already
            // set.
            if (key == 0)
            {
                bool tmp = hasZero;
                if (!hasZero)
                    numEntries++;
                hasZero = true;
                return !tmp;
            }
            else if (key == -1L)
            {
                bool tmp = hasMinusOne;
                if (!hasMinusOne)
                    numEntries++;
                hasMinusOne = true;
                return !tmp;
            }

            // With write set, getPosition returns the first tombstone it passed when the key is
            // absent, so deleted slots get reused; otherwise it returns the key's own slot or the
            // empty slot that ended the probe.
            int pos = getPosition(key, true);

            // An empty or tombstone slot means the key was absent, so it is counted and stored.
            if (table[pos] == 0 || table[pos]==-1L)
            {
                numEntries++;
                table[pos] = key;
                return true;
            }

            // Here the slot already holds this key, so the store leaves the set unchanged and
            // false reports that nothing was added.
            table[pos] = key;
            return false;

        }

        public bool existsSynchronized(long key)
        {
            bool retVal = false;
            HashSetLong obj = this;

            System.Threading.Monitor.Enter(obj);
            try
            {
                retVal = exists(key);
            }
            finally
            {
                System.Threading.Monitor.Exit(obj);
            }

            return retVal;
        }

        public bool exists(long key)
        {
            if (key == 0)
                return hasZero;
            else if (key == -1L)
                return hasMinusOne;

            // Without write, getPosition returns the key's slot, the empty slot that ended the
            // search, or -1 after probing every slot; comparing the slot with the key tells these
            // cases apart.
            int pos = getPosition(key, false);
            if (pos < 0 || pos >= table.Length)
                return false;

            if (table[pos] == key)
                return true;
            else
                return false;

        }

        public bool deleteSynchronized(long key)
        {
            bool retVal = false;
            HashSetLong obj = this;

            System.Threading.Monitor.Enter(obj);
            try
            {
                retVal = delete(key);
            }
            finally
            {
                System.Threading.Monitor.Exit(obj);
            }

            return retVal;
        }

        public bool delete(long key)
        {
            if (key == 0)
            {
                if (hasZero)
                    numEntries--;
                // For 0 and -1, returns true when the key was present, as table deletes do.
                bool tmp = hasZero;
                hasZero = false;
                return tmp;

            }
            else if (key == -1L)
            {
                if (hasMinusOne)
                    numEntries--;
                bool tmp = hasMinusOne;
                hasMinusOne = false;
                return tmp;

            }

            int pos = getPosition(key, false);
            // pos is -1 when every slot was probed without reaching the key or an empty slot.
            if (pos >= 0 && table[pos] == key)
            {
                numEntries--;
                // Writing -1 instead of 0 keeps later keys reachable: a key stored after colliding
                // here would be lost if its probe chain stopped at a fresh 0.
                table[pos] = -1L;
                return true;
            }

            return false;

        }

        public void clearSynchronized()
        {
            HashSetLong obj = this;
            System.Threading.Monitor.Enter(obj);
            try
            {
                clear();
            }
            finally
            {
                System.Threading.Monitor.Exit(obj);
            }
        }
        public void clear()
        {
            // Zeroing the array also wipes out tombstones, so probe chains start short again.
            Array.Clear(table, 0, table.Length);
            numEntries = 0;
            hasZero = false;
            hasMinusOne = false;
        }


        public int getSizeSynchronized()
        {
            int tmp;
            HashSetLong obj = this;

            System.Threading.Monitor.Enter(obj);
            try
            {
                tmp = numEntries;
            }
            finally
            {
                System.Threading.Monitor.Exit(obj);
            }

            return tmp;
        }
        public int getSize()
        {
            return numEntries;
        }

        public void resetIter()
        {
            // Starting at -2 makes next report -1 first, then 0, then the table keys in slot order
            // rather than sorted order.
            iterPos = -2;
        }

        public bool next()
        {

            if (iterPos == -2)
            {
                if (hasMinusOne)
                {
                    nextIterKey = -1L;
                    iterPos++;
                    return true;
                }
                iterPos++;
            }
            if (iterPos == -1)
            {
                if (hasZero)
                {
                    nextIterKey = 0;
                    iterPos++;
                    return true;
                }
                iterPos++;
            }


            while (iterPos < tableSize)
            {
                // nextIterKey is overwritten even for empty or deleted slots, so getIterKey is
                // meaningful only after next has returned true.
                nextIterKey = table[iterPos];
                if (nextIterKey != 0 && nextIterKey != -1L)
                {
                    iterPos++;
                    return true;
                }
                iterPos++;
            }

            return false;
        }

        public long getIterKey()
        {
            return nextIterKey;
        }

        private int getPosition(long key, bool write)
        {
            // Clearing the sign bit keeps both remainders non-negative when the key is negative.
            long k = key & 0x7fffffffffffffff;

            long m = k % tableSize;
            // The step lies between 1 and tableSize-1, so it is never zero. For example, with
            // tableSize 7 and key 10, m is 3 and n is 1 + 10 % 6 = 5, so the probe visits slots 3,
            // 1, 6, 4, 2, 0 and 5.
            long n = 1 + k % (tableSize - 1);

            int pos = 0;
            int pos_empty = -1;
            bool found = true;
            int final_pos = -1;

            while (pos < tableSize)
            {
                final_pos = (int)((m + pos * n) % tableSize);
                long nk = table[final_pos];

                if (nk == key)
                    break;

                if (nk == 0)
                {
                    found = false;
                    break;
                }

                // The first tombstone seen is remembered so that add can reuse it in preference to
                // the empty slot found later.
                if (pos_empty == -1 && nk == -1L)
                    pos_empty = final_pos;

                pos++;
                numCollisions++;
            }
            if (pos == tableSize)
                found = false;

            // The tombstone is returned only for a write whose key was not found.
            if (write && (!found && pos_empty != -1))
                return pos_empty;

            if (pos == tableSize)
                return -1;

            return final_pos;
        }



        public int getTableSize()
        {
            return tableSize;
        }




    }
}
