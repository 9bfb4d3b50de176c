/*
 * Small static helpers: an int comparer, an upward prime search, hashing through FNV1a64 seeded
 * with FNV1a64.INIT, a leading-zero count, file reading, and a sort-and-count of distinct values;
 * only getUniqueCounts uses compareClass.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

using Melsatia.Utilities;

namespace Melsatia.Utilities
{
	/// <summary>
	/// A compare class
	/// </summary>
	public class compareClass : System.Collections.IComparer
	{
		/// <summary>
		/// Unboxes both arguments as int, so anything but boxed ints throws InvalidCastException.
		/// </summary>
		public int Compare(object obj1, object obj2)
		{
			int x = (int)obj1;
			int y = (int)obj2;

			return x.CompareTo(y);
		}
	}

	/// <summary>
	/// A hash utils class
	/// </summary>
	public class HashUtils 
	{
		/// <summary>
		/// Returns nearest prime
		/// </summary>
		public static int getNearestPrime(int number)
		{
			// Searches upward over odd values starting at number, so 10 starts at 11; inputs of 2
			// or less give 2.
			if (number <=2)
				return 2;
			
			if (number % 2 == 0)
				number ++;

			for (int i = number; i >=3; i = i +2)
			{
				if (isPrime(i) == true)
					return i;
			}
			return 2;
		}

		public static bool isPrime(int i)
		{
			// Trial division by odd divisors from 3 up to sqrt(i)+1; for 9 the limit is 4 and 3
			// divides it, so false.
			int limit = (int)(Math.Sqrt(i) + 1);
			for (int j = 3; j <= limit; j += 2)
			{
				if ((i % j) == 0)
				{
					return false;
				}
			}
			return true;
		}

		public static long getFNVHash(string str)
		{
			FNV1a64 fnvHash = new FNV1a64();
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
			return fnvHash.fnv(bytes, 0, bytes.Length, FNV1a64.INIT);
		}

		public static long getFNVHash(byte[] str, int start, int len)
		{
			FNV1a64 fnvHash = new FNV1a64();
			return fnvHash.fnv(str, start, len, FNV1a64.INIT);
		}

		public static int numberOfLeadingZeros(int i)
		{
			if (i == 0)
				return 32;
			// Halving search: each test that finds the top 16, 8, 4 or 2 bits zero adds that count
			// and shifts them out; for i = 1, n goes 17, 25, 29, 31, then the top bit is 0, giving
			// 31.
			int n = 1;
			if ((int)((uint)i >> 16 & 65535) == 0)
			{
				n += 16;
				i <<= 16;
			}
			if ((int)((uint)i >> 24 & 255) == 0)
			{
				n += 8;
				i <<= 8;
			}
			if ((int)((uint)i >> 28 & 15) == 0)
			{
				n += 4;
				i <<= 4;
			}
			if ((int)((uint)i >> 30 & 3) == 0)
			{
				n += 2;
				i <<= 2;
			}
			n -= (int)((uint)i >> 31 & 1);
			return n;
		}

		public static long fileSize(string fileName)
		{
			System.IO.FileInfo fInfo = new System.IO.FileInfo(fileName);
			return fInfo.Length;
		}

		public static string[] getStringArrayFromFile(string file)
		{
			ArrayList list = new ArrayList();
			string line = null;
			System.IO.StreamReader infile = new System.IO.StreamReader(file);
			while ((line = infile.ReadLine()) != null)
			{
				list.Add(line);
			}
			infile.Close();
			string[] retValue = (string[])list.ToArray(typeof(string));
			return retValue;
		}

		/// <summary>
		/// Sorts the first num entries in place, moves each distinct value to the front of data and
		/// puts its run length at the same index of counts, so counts needs one slot per distinct
		/// value; {3,1,3} gives data {1,3,...}, counts {1,2}, returns 2.
		/// </summary>
		public static int getUniqueCounts(int[] data, int[] counts, int num)
		{
			if (num == 0 || data == null || data.Length == 0)
				return 0;

			// Sort data
			System.Array.Sort(data, 0, num,  new compareClass());

			// Determine unique (run end points) of data
			int iout = 1;

			int cnt = 1;
			for (int i = 1;i < num; i++)
			{
				if (data[i] != data[i-1])
				{
					counts[iout-1] = cnt;
					cnt = 0;
					if (iout != i)
						data[iout] = data[i];
					iout++;
				}
				cnt++;
			}
			counts[iout-1] = cnt;
			// Return number of endpoints
			return iout;
		}

	}
}
