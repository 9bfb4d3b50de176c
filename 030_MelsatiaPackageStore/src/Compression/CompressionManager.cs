namespace Melsatia.PackageStore.Compression {
	/// <summary>
	/// Base abstract class for all compression managers used within
    /// package store.
	/// </summary>
	public abstract class CompressionManager {
		/// <summary>
		/// Returns the compressed bytes from the input uncompressed bytes.
		/// </summary>
		/// <param name="uncompressedData">Input uncompressed data.</param>
		/// <returns></returns>
		public abstract byte[] getCompressedBytes(byte[] uncompressedData);

		/// <summary>
		/// Returns the uncompressed bytes form the input compressed bytes.
		/// </summary>
		/// <param name="compressedData">Input compressed data.</param>
		/// <returns></returns>
        public abstract byte[] getUncompressedBytes(byte[] compressedData);
        
	}
}
