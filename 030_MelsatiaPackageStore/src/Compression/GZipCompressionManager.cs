/*
 * Implements CompressionManager with SharpZipLib gzip streams, working on whole byte arrays in
 * memory.
 */
using System;

using ICSharpCode.SharpZipLib.GZip;
using System.IO;

namespace Melsatia.PackageStore.Compression
{
	/// <summary>
	/// GZip compression manager used within package store.
	/// </summary>
	public class GZipCompressionManager:CompressionManager
	{
		public GZipCompressionManager(){}

		/// <summary>
		/// Returns the compressed bytes from the input uncompressed bytes.
		/// </summary>
		/// <param name="uncompressedData"></param>
		/// <returns></returns>
		public override byte[] getCompressedBytes(byte[] uncompressedData) {
			// Create the streams and byte arrays needed
			byte[] compressedData;
			MemoryStream outStream=new MemoryStream();
			// Use the GZipOutputStream to write to the output stream
			Stream gzoStream=new GZipOutputStream(outStream);
			gzoStream.Write(uncompressedData, 0, uncompressedData.Length);
			gzoStream.Flush();
			// The gzip stream is closed before ToArray so the compressed output is finished,
			// trailer included; ToArray still works after a MemoryStream is closed.
			gzoStream.Close();
			// Get the now compressed data
			compressedData=outStream.ToArray();
			outStream.Close();
			// Return the data
			return compressedData;
			
		}

		/// <summary>
		/// Returns the uncompressed bytes form the input compressed bytes.
		/// </summary>
		/// <param name="compressedData"></param>
		/// <returns></returns>
		public override byte[] getUncompressedBytes(byte[] compressedData) {
			// Create the streams and byte arrays needed
			byte[] uncompressedData;
			// Input that is not valid gzip data makes the gzip stream throw;
			// CompressedPackageStore.getContent catches that.
			MemoryStream inStream=new MemoryStream(compressedData, 0, compressedData.Length);
			Stream gzipStream=new GZipInputStream(inStream);
			MemoryStream outStream=new MemoryStream();
			
			// Output is collected in 4096-byte blocks until Read returns 0, so the uncompressed
			// size need not be known in advance.
			int BLOCK_SIZE=4096;
			int size;
			byte[] writeData=new Byte[BLOCK_SIZE];
			while(true) {
				size=gzipStream.Read(writeData, 0, BLOCK_SIZE);
				if(size>0) {
					outStream.Write(writeData, 0, size);
				} else {
					break;
				}
			}
			uncompressedData=outStream.ToArray();
			gzipStream.Close();
			inStream.Close();
			outStream.Close();
			return uncompressedData;
		}
	}
}
