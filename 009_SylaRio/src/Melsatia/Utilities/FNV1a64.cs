/*
 * Hashes byte ranges into a 64-bit value. Each byte is XORed into the running seed, which is then
 * multiplied using shifts and adds. Overloads chain two ranges, or two ranges around a delimiter
 * byte, in one pass. The caller supplies the seed, so a returned hash can be passed back in as the
 * seed to extend it.
 */
namespace Melsatia.Utilities
{
	public class FNV1a64 {
		/// <summary>
		/// Static, but assigned only inside the constructor, so it stays 0 until an instance has
		/// been created.
		/// </summary>
		public static long INIT;

		public FNV1a64() { 
			INIT = unchecked((long)0xcbf29ce484222325L);
		}

		public long fnv(byte[] buf, int offset, int len, long seed) {
			for(int i = offset; i < offset + len; i++) {
				seed = seed ^ buf[i];
				// seed plus the shifted terms equals seed × (2^40 + 435), since 1+2+16+32+128+256
				// = 435. Overflow wraps under C#'s default unchecked context.
				seed += (seed << 1) + (seed << 4) + (seed << 5) + (seed << 7) + (seed << 8) + (seed << 40);
			}
			return seed;
		}

		/// <summary>
		/// Gives the same result as hashing offset1..offset1+len1 and then passing that result as
		/// the seed for offset2..offset2+len2 of the same buffer.
		/// </summary>
		public long fnv(byte[] buf, int offset1, int len1, int offset2, int len2, long seed) {	
			for(int i = offset1; i < offset1 + len1; i++) {
				seed = seed ^ buf[i];			
				seed += (seed << 1) + (seed << 4) + (seed << 5) + (seed << 7) + (seed << 8) + (seed << 40);
			}
			for(int i = offset2; i < offset2 + len2; i++) {
				seed = seed ^ buf[i];			
				seed += (seed << 1) + (seed << 4) + (seed << 5) + (seed << 7) + (seed << 8) + (seed << 40);
			}
			return seed;
		}
		
		public long fnv(byte[] buf1, int offset1, int len1, byte[] buf2, int offset2, int len2, long seed) {	
			for(int i = offset1; i < offset1 + len1; i++) {
				seed = seed ^ buf1[i];			
				seed += (seed << 1) + (seed << 4) + (seed << 5) + (seed << 7) + (seed << 8) + (seed << 40);
			}
			for(int i = offset2; i < offset2 + len2; i++) {
				seed = seed ^ buf2[i];			
				seed += (seed << 1) + (seed << 4) + (seed << 5) + (seed << 7) + (seed << 8) + (seed << 40);
			}
			return seed;
		}
		
		
		protected long fnv(byte[] buf1, int offset1, int len1, byte[] buf2, int offset2, int len2, byte delim, long seed) {	

			for(int i = offset1; i < offset1 + len1; i++) {
				seed = seed ^ buf1[i];			
				seed += (seed << 1) + (seed << 4) + (seed << 5) + (seed << 7) + (seed << 8) + (seed << 40);
			}
			// The delimiter is mixed in as one extra byte between the two ranges, exactly as if it
			// sat there in the data.
			seed = seed ^ delim;			
			seed += (seed << 1) + (seed << 4) + (seed << 5) + (seed << 7) + (seed << 8) + (seed << 40);
			for(int i = offset2; i < offset2 + len2; i++) {
				seed = seed ^ buf2[i];			
				seed += (seed << 1) + (seed << 4) + (seed << 5) + (seed << 7) + (seed << 8) + (seed << 40);
			}
			return seed;
		}
	}
}
