/*
 * Static numeric, hashing and file helpers that share no state. getNearestPrime relies on isPrime
 * and passes it only odd values, the two getFNVHash overloads each start a fresh FNV1a64 at its
 * INIT value, and getUniqueCounts sorts its input and then compacts it in place.
 */
using System;
using System.IO;


namespace Melsatia.Utilities
{
	public class HashUtils
	{
		public HashUtils()
		{
		}

        /// <summary>
        /// Returns the smallest prime at or above number. An even start is bumped to odd and only
        /// odd candidates are tested; for example, 24 becomes 25, then 25 and 27 fail and 29 is
        /// returned.
        /// </summary>
        public static int getNearestPrime(int number)
        {
            if (number <= 2)
                return 2;

            if (number % 2 == 0)
                number++;

            for (int i = number; i >= 3; i += 2)
            {
                if (isPrime(i))
                    return i;
            }

            return 2;
        }

        /// <summary>
        /// Tries odd divisors from 3 up to floor(sqrt(i)) + 1 and never tries 2, so it expects odd
        /// i above 2, which is what getNearestPrime passes. For example, 25 gets end 6 and fails at
        /// j = 5.
        /// </summary>
        public static bool isPrime(int i)
        {
            int end = ((int)(Math.Sqrt((double)i))) + 1;
            
            for (int j = 3; j <= end; j += 2)
            {
                if (i % j == 0)
                    return false;
            }

            return true;
        }

        public static long getFNVHash(string str)
        {
            FNV1a64 fnv = new FNV1a64();

            byte[] data = System.Text.Encoding.UTF8.GetBytes(str);

            return fnv.fnv(data, 0, data.Length, FNV1a64.INIT);
        }

        public static long getFNVHash(byte[] str, int start, int len)
        {
            FNV1a64 fnv = new FNV1a64();

            return fnv.fnv(str, start, len, FNV1a64.INIT);
        }

        /// <summary>
        /// Binary search over the bits: each step tests whether the top 16, 8, 4 or 2 bits of what
        /// is left are zero, adds that width to n and shifts them out. n starts at 1, so the last
        /// step takes off the top bit. For example, i = 1 gives 31.
        /// </summary>
        public static int numberOfLeadingZeros(int i)
        {
            if (i == 0)
                return 32;

            int n = 1;
            if (((i >> 16) & 0xFFFF) == 0) { n += 16; i <<= 16; }
            if (((i >> 24) & 0xFF) == 0) { n += 8; i <<= 8; }
            if (((i >> 28) & 0xF) == 0) { n += 4; i <<= 4; }
            if (((i >> 30) & 0x3) == 0) { n += 2; i <<= 2; }
            n -= ((i >> 31) & 1);

            return n;
        }

        public static long fileSize(string fileName)
        {
            FileInfo info = new FileInfo(fileName);

            return info.Length;
        }

        public static string[] getStringArrayFromFile(string file)
        {
            System.Collections.ArrayList list = new System.Collections.ArrayList();

            string line = null;

            StreamReader sr = new StreamReader(file);
            
            while ((line = sr.ReadLine()) != null)
                list.Add(line);

            sr.Close();

            return (string[])list.ToArray(typeof(string));
        }

        /// <summary>
        /// Sorts the first num entries with compareClass, then writes one copy of each value to the
        /// front of data and its run length to the same index of counts, and returns how many there
        /// are; counts needs that much room. For example, sorted [1,1,2,3,3,3] leaves data
        /// [1,2,3,...] and counts [2,1,3] and returns 3.
        /// </summary>
        public static int getUniqueCounts(int[] data, int[] counts, int num)
        {
            if (num == 0 || data == null || data.Length == 0)
                return 0;

            Array.Sort(data, 0, num, new compareClass());

            int j = 1;
            int c = 1;

            for (int i = 1; i < num; i++)
            {
                if (data[i] != data[i - 1])
                {
                    counts[j - 1] = c;
                    
                    c = 0;

                    if (j != i)
                        data[j] = data[i];

                    j++;
                }

                c++;
            }

            counts[j - 1] = c;

            return j;
        }
	}
}
