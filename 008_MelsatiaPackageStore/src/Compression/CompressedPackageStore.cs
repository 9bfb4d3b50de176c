/*
 * Wraps the base package store so item bytes are compressed on add and decompressed on read, with
 * the codec chosen from the compression type. The constructor records that type and calls openRead
 * or openWrite, each of which only builds the compression manager. A null manager makes every path
 * pass bytes through unchanged. addRawFile and getRawContent skip the codec, so a subclass can
 * store and read its own layout.
 */
namespace Melsatia.PackageStore.Compression
{
	using System;
	using IC = ICSharpCode.SharpZipLib.GZip;

	public class CompressedPackageStore:PackageStore
	{
		protected int compressedPackageVersion = 200;
		protected CompressionManager compressionManager = null;
		
		public CompressedPackageStore(string packageName, PackageStore.TYPE packageType, PackageStore.COMPRESSIONTYPE compressionType, PackageStore.ACCESS accessMode):base(packageName, packageType, accessMode)
		{
			this.packageType = PackageStore.PACKAGETYPE.Compressed;
            this.compressionType = compressionType;
            // WRITE, APPEND and READWRITE all take the write path. A mode outside these four
            // builds no manager, so content is stored and returned uncompressed.
            if ((int)accessMode == (int)PackageStore.ACCESS.READ)
            {
                openRead();
            }
            else if (accessMode == PackageStore.ACCESS.WRITE)
            {
                openWrite();
            }
            else if (accessMode == PackageStore.ACCESS.APPEND)
            {
                openWrite();
            }
            else if (accessMode == PackageStore.ACCESS.READWRITE)
            {
                openWrite();
            }
		}
		
		
		private void 
		initCompressionManager()
		{
			// None and any unlisted type both leave the manager null, so only GZip turns
			// compression on.
			switch (compressionType)
			{
				
				case PackageStore.COMPRESSIONTYPE.None: 
					compressionManager = null;
					break;
				
				
				case PackageStore.COMPRESSIONTYPE.GZip: 
					compressionManager = new GZipCompressionManager();
					break;
				
				
				default: 
					compressionManager = null;
					break;
				
			}
		}
		
		protected void openWrite()
		{
			initCompressionManager();
		}
		
		// override regular PackageStore method
		public  override System.String addFile(System.String contentTypeStr, byte[] content)
		{
			if (compressionManager != null)
			{
				try
				{
					content = compressionManager.getCompressedBytes(content);
				}
				catch
				{
					// If compression fails, nothing is written and the caller gets
					// WRITE_FAIL_MESSAGE instead of an exception.
					return WRITE_FAIL_MESSAGE;
				}
			}
			return base.addFile(contentTypeStr, content);
		}
		
		protected System.String addRawFile(System.String contentTypeStr, byte[] content)
		{
			return base.addFile(contentTypeStr, content);
		}
		
		//  override regular PackageStore method
		public override System.String addDummyFile(System.String contentTypeStr, byte[] content, System.String prevChunkId)
		{
			if (compressionManager != null)
			{
				// Unlike addFile, this method does not catch a compression exception, so it
				// reaches the caller.
				content = compressionManager.getCompressedBytes(content);
			}
			
			return base.addDummyFile(contentTypeStr, content, prevChunkId);
		}

        protected void
        openRead()
        {
            initCompressionManager();
        }
		
		public  override PackageStoreContent getContent(System.String id)
		{
			PackageStoreContent content = base.getContent(id);
			if (compressionManager != null && content != null)
			{
				// If decompression throws, setContent is never reached, so the caller gets the
				// stored, still-compressed bytes.
				try
				{
					content.setContent(compressionManager.getUncompressedBytes(content.getContent()));
				}
				catch
				{
                    // don't do a thing
                    // pass on the compressed content to the caller.
					return content;
				}
			}
			
			return content;
		}
		
		public PackageStoreContent getRawContent(System.String id)
		{
			return base.getContent(id);
		}
		
		public override int getPackageVersion()
		{
			return compressedPackageVersion;
		}
	}
}
