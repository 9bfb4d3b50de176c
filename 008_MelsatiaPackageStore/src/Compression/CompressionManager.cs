/*
 * Declares the pair of byte-array compress and decompress calls that package stores make.
 */
namespace Melsatia.PackageStore.Compression
{
	public abstract class CompressionManager
	{
		public abstract byte[] getCompressedBytes(byte[] uncompressedData );

		public abstract byte[] getUncompressedBytes(byte[] compressedData);
		
	}
}
