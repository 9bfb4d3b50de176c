/*
 * Adds payload compression on top of PackageStore: addFile compresses bytes before passing them to
 * the base store, and getContent decompresses what the base store returns. Both paths share only
 * the compressionManager, which is chosen from compressionType when the store is opened. When that
 * manager is null (None or an unrecognised type), bytes pass through unchanged. addRawFile and
 * getRawContent skip compression, so a subclass can write and read its own packed layout and
 * compress its parts itself.
 */
using System;


using CompressionManager = Melsatia.PackageStore.Compression.CompressionManager;
using GZipCompressionManager = Melsatia.PackageStore.Compression.GZipCompressionManager;

namespace Melsatia.PackageStore.Compression {
    public class CompressedPackageStore : PackageStore {

		protected CompressionManager compressionManager;
        /// <summary>
        /// Storage format version that getPackageVersion reports for this store type.
        /// </summary>
        protected int b = 200;

        /// <summary>
		/// Constructs a compressed package store with specified compression and
		/// access mode.
        /// </summary>
		/// <param name="packageName">Name of the package (i.e. home.xanadoo)</param>
		/// <param name="packageType">Type of the package (i.e. xanadoo)</param>
		/// <param name="compressionType">Compression mode (i.e. gzip, none, or bz2).</param>
        /// <param name="accessMode">Mode of access </param>
        public CompressedPackageStore(String packageName, TYPE packageType,
			COMPRESSIONTYPE compressionType, ACCESS accessMode): 
			base(packageName, packageType, accessMode) {
			this.packageType = PACKAGETYPE.Compressed;
			// compressionType must be set before openRead or openWrite runs, because both build
			// the compression manager from it.
			this.compressionType = compressionType;
			if(accessMode==ACCESS.READ) {
				// Write, append and read-write take the same path, and only READ goes through
				// openRead; both methods just initialise the compression manager.
				openRead();				
			} else if(accessMode==ACCESS.WRITE) {
				openWrite();
			} else if(accessMode==ACCESS.APPEND) {
				openWrite();
			} else if(accessMode==ACCESS.READWRITE) {
				openWrite();
			}
		}

		private void initCompressionManager() {
			switch(compressionType) {
				case COMPRESSIONTYPE.None:
					compressionManager = null;
					break;
				case COMPRESSIONTYPE.GZip:
					compressionManager = new GZipCompressionManager();
					break;
				// Unknown types fall back to storing bytes uncompressed.
				default:
					compressionManager = null;
					break;
            }
        }

        protected void openWrite() {
			initCompressionManager();
        }

        public override string addFile(string contentTypeStr, byte[] content) {
			if(compressionManager!=null) {
				try {
					content = compressionManager.getCompressedBytes(content);
				} catch { 
					return WRITE_FAIL_MESSAGE;
				}
			}
			return base.addFile(contentTypeStr, content); 
		}

		protected string addRawFile(string contentTypeStr, byte[] content) {
			return base.addFile(contentTypeStr, content); 
		}

		public override string addDummyFile(string contentTypeStr, byte[] content, 
			string prevChunkId) {
			if(compressionManager!=null) {
				content = compressionManager.getCompressedBytes(content);
			}
			return base.addDummyFile(contentTypeStr, content, prevChunkId);
		}


        protected void openRead() {
			initCompressionManager();
        }

		/// <summary>
		/// Returns a package store content corresponding to the chunkid.
		/// </summary>
		/// <param name="id">The chunk id.</param>
		/// <returns></returns>
        public override PackageStoreContent getContent(string id) 
		{ 
			PackageStoreContent psc = base.getContent(id);
			if(compressionManager!=null && psc!=null) {
				try {
					psc.setContent(compressionManager.getUncompressedBytes(psc.getContent()));
				} catch { 
					// If decompression throws, the content is returned as it was read, still
					// compressed.
					return psc;
				}
			}
			return psc; 
		}

		public PackageStoreContent getRawContent(string id) {
			return base.getContent(id);
		}

		/// <summary>
		/// Returns the package storage format version.
		/// </summary>
		/// <returns></returns>
		public override int getPackageVersion() {
			return b;
		}
    }
}
