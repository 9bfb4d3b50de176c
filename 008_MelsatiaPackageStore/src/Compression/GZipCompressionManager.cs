namespace Melsatia.PackageStore.Compression
{
	using System.IO;

	using IC = ICSharpCode.SharpZipLib.GZip;

	
	
	/// <summary> * Reference: http://www.icsharpcode.net/opensource/sharpziplib/Download.aspx
	/// * http://www.icsharpcode.net/opensource/sharpziplib/ForumNoLogin/thread.aspx?id=37&PageIndex=2
	/// </summary>
	public class GZipCompressionManager : CompressionManager
	{
		public override byte[] getCompressedBytes(byte[] uncompressedData)
		{
			byte[] result = null;
			
			MemoryStream byteOutput = new MemoryStream();

			IC.GZipOutputStream compressor = new IC.GZipOutputStream(byteOutput);
			compressor.Write(uncompressedData, 0, uncompressedData.Length);
			compressor.Flush();
			// Close writes the GZip trailer, so ToArray must come after it or the output is
			// truncated.
			compressor.Close();
			
			result = byteOutput.ToArray();
			byteOutput.Close();
			
			return result;
		}
		
		public override byte[] getUncompressedBytes(byte[] compressedData)
		{
			byte[] y = null;
			

			// create a stream for the compressed byte array.
			var newIn = new MemoryStream(compressedData, 0, compressedData.Length);

			// open the stream in a Gunzip stream to decompress as it's reads.
			Stream newInput = new IC.GZipInputStream(newIn);
			
			//now get a byte array out of the input
			MemoryStream newByteStream = new MemoryStream();
			
			// Reads in 4 KB blocks until Read returns 0, since one Read may return fewer bytes
			// than remain.
			int bufferSize = (1024 * 4);
			int count;
			byte[] buffer = new byte[bufferSize];
			while ((count = newInput.Read(buffer, 0, bufferSize)) > 0)
			{
				newByteStream.Write(buffer, 0, count);
			}

			y = newByteStream.ToArray();

			newInput.Close();
			newIn.Close();
			newByteStream.Close();
			return y;
		}
	}
}
