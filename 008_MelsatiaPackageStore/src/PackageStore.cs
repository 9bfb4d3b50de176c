using System;
using System.Text;
using System.IO;
using System.Collections;

namespace Melsatia.PackageStore
{

	/// <summary>
	/// This class <code> PackageStore </code> maintains binary package files that hold content chunks.
	/// Each chunk is identified by an id built from its fragment file, its offset and its length.
	/// This class mantains its data in the file but does not have to load all this data into the main memory.
	/// The data is kept in three kinds of files:
	/// Header file: Fixed number of elements
	/// Fragment files: There can be any number of them depending on the size of the package store.
	/// Meta info file: one chunk id per line.
	///
	/// File structure:
    /// FileName: Melsatia_Store_suffix_i  suffix based on the content type ("html" "images" "text")
	///    --Header File, fields in this order
	///      |-- magic number     ... 4 bytes
	///      |-- version          ... 4 bytes
	///      |-- packageSize      ... 8 bytes
	///      |-- numFiles         ... 4 bytes
	///      |-- fragCount        ... 4 bytes
	///      |-- packageType      ... 2 bytes (version 50 and above)
	///      |-- compressionType  ... 2 bytes (version 20 and above)
	///    --Chunk
	///      |-- checksum		  ... 2 bytes checksum "##", only before the first chunk of a fragment file
	///      |-- ContentType ... 4 bytes of length followed by the content type (older versions: 50 bytes)
	///      |-- content		  ... varied, is content to be added.
	///      |-- checksum		  ... 2 bytes checksum, which must be always "##"
	/// </summary>
	public class PackageStore : System.Collections.IEnumerable
	{

		System.Collections.IEnumerator packageStoreIterator;
		/// <summary>
		/// A enumeration of the <code>FILEMODE</code> of the data file of the package store.
		/// </summary>
		private enum MODE
		{
			/// <summary>
			/// This is the default mode with which the package store is created.
			/// </summary>
			OPEN_START,
			/// <summary>
			/// The data file has been opened for reading
			/// </summary>
			OPEN_READ,
			/// <summary>
			/// The data file has been opened for writing.
			/// </summary>
			OPEN_WRITE,
			/// <summary>
			/// The data file has been opened to append more data.
			/// </summary>
			OPEN_APPEND,
			/// <summary>
			/// This mode is a boundary condition check.
			/// </summary>
			OPEN_END,
			/// <summary>
			/// To be used when package store is created to add more data.
			/// </summary>
			OPEN_READWRITE
		}
		
		/// <summary>
		/// An Enumeration used to determine the Content access modes of the PackageStore
		/// </summary>
		public enum ACCESS
		{
			/// <summary>
			/// Only reads content from the specified package
			/// </summary>
			READ,
			/// <summary>
			/// Writes content to the specified package
			/// </summary>
			WRITE,
			/// <summary>
			/// Appends content to the specified package
			/// </summary>
			APPEND,
			/// <summary>
			/// Read and Write content to the specified package.
			/// </summary>
			READWRITE
		}

		/// <summary>
		/// An Enumeration for identifying the content type that has been stored in the ContentStore
		/// </summary>
		public enum TYPE
		{
			/// <summary>
			/// Nominates the content as Html content
			/// </summary>
			HTML,
			/// <summary>
			/// Nominates the content as Image Content
			/// </summary>
			IMAGES,
			/// <summary>
			/// Nominates the content as Text content
			/// </summary>
			TEXT
		}

        /// <summary>
        /// An Enumeration for identifying the type of package store
        /// </summary>
        public enum PACKAGETYPE
        {
            /// <summary>
            /// Nominates the package store as a raw package store
            /// </summary>
            Raw,

            /// <summary>
            /// Nominates the package store as a compressed package store
            /// </summary>
            Compressed,

            /// <summary>
            /// Nominates the package store as a split package store
            /// </summary>
            Split
        }

        /// <summary>
        /// An Enumeration for identifying the type of compression for a compressed package store
        /// </summary>
        public enum COMPRESSIONTYPE
        {
            /// <summary>
            /// Nominates the package store as having no compression
            /// </summary>
            None,

            /// <summary>
            /// Nominates the package store as having gzip compression
            /// </summary>
            GZip
        }

		
        public const string WRITE_FAIL_MESSAGE = "DEADF00DDEADF00D";

        private const string PACKAGE_FILE_NAME = "Melsatia_Store_";

        private const string PACKAGE_META_FILE_NAME = "Melsatia_Store_Metainfo_";

        private const string PACKAGE_HEADER_FILE_NAME = "Melsatia_Store_Header_";

        protected const int CONTENT_TYPE_LENGTH = 50;

        private const int MAX_STORE_FILE = Int32.MaxValue; // 2GB limit

        private const int MAGIC = 1431677610;

        private const int FRAG_ID_LENGTH = 2;

        private const int OFFSET_LENGTH = 8;

        private const int FILE_LENGTH = 8;

        private string suffix = null;

		private int PACKAGE_VERSION = 200;

		private long packageSize = 0;

		private int numFiles = 0;

		private int magic = MAGIC;

		private int fragCount = 0;

        /// <summary>
		/// File Handler for writing
		/// </summary>
        private FileStream writer;

		/// <summary>
		/// Meta info file handle
		/// </summary>
		private StreamWriter metaFP = null;
		
		/// <summary>
        /// File Handler for reading the file archived.
		/// </summary>
		protected FileStream[] readers;
		private String packageName;
		private MODE filemode = MODE.OPEN_START;

        protected COMPRESSIONTYPE compressionType = COMPRESSIONTYPE.None;

        protected PACKAGETYPE packageType = PACKAGETYPE.Raw;

        protected byte[] CHECKSUM = System.Text.Encoding.UTF8.GetBytes("##");

        protected int INT_SIZE = 4;

        private object readWriteLock = new object();

        private string strLargeFileChunkId = string.Empty;

        //----------------------------------------------------------------------------
        /// <summary>
        /// Gets the names of all files contained within this Package Store
        /// </summary>
        public System.Collections.ArrayList AllFileIDs
        {
            get
            {
                //- whip through meta file
                StringBuilder _buffer = new StringBuilder(packageName);
                string metaFile = _buffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_META_FILE_NAME).Append(suffix).ToString();
                StreamReader br;
                System.Collections.ArrayList result = new System.Collections.ArrayList();

                try
                {

                    br = new StreamReader(metaFile);
                    // Peek returns -1 at the end of the file; a line starting with a NUL character
                    // also returns 0 and ends the scan early.
                    while (br.Peek() > 0)
                    {
                        result.Add(br.ReadLine());
                    }
                    br.Close();
                }
                catch (System.IO.IOException e)
                {
                }

                return result;

            }
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Gets the count of the chunks or fragments stored in the package store
        /// </summary>
        public int FragCount
        {
            get
            {
                return fragCount;
            }
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Gets the count of the number of files stored within the package store
        /// </summary>
        public int NumFiles
        {
            get
            {
                return numFiles;
            }
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Gets the size of the package store
        /// </summary>
        public long PackageSize
        {
            get
            {
                return packageSize;
            }
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Creates the package store object  to access the contents of the file given.
        /// </summary>
        /// <param name="packageName">name of the packageName on the local device</param>
        /// <param name="contentType">content Type inside the packageName file </param>
        /// <param name="pType">package store type, either raw, compressed, or split package store</param>
        /// <param name="compressionType">compresssion type of package store; used with a compressed package store</param>
        /// <param name="accessMode">READ-only, WRITE-only, READWRITE either mode will throw an  exception
        /// if an error occurs and then stored in the filed err. mode is opened for writing</param>
        /// <returns>package store object</returns>
        /// <exception cref="PackageStoreException">This is raised when the files are not readable or writable.</exception>
        public static PackageStore CreatePackageStore(string packageName,
                                                        PackageStore.TYPE contentType,
                                                        PackageStore.PACKAGETYPE pType,
                                                        PackageStore.COMPRESSIONTYPE compressionType,
                                                        PackageStore.ACCESS accessMode)
        {
            PackageStore ret;

            switch (pType)
            {
                case PackageStore.PACKAGETYPE.Raw:
                    ret = new PackageStore(packageName, contentType, accessMode);
                    break;

                case PackageStore.PACKAGETYPE.Compressed:
                    ret = new Compression.CompressedPackageStore(packageName, contentType, compressionType, accessMode);
                    break;
                default:
                    ret = new PackageStore(packageName, contentType, accessMode);
                    break;
            }

            // A subclass may set its own package or compression type in its constructor; a
            // mismatch with the request is rejected here.
            if (pType != ret.packageType)
            {
                throw new PackageStoreException("Package Store Type specified is not valid.");
            }

            if (compressionType != ret.compressionType)
            {
                throw new PackageStoreException("Compression Type specified is not valid.");
            }

            return ret;
        }

        public static PackageStore CreatePackageStore(string packageName, PackageStore.TYPE contentType, PackageStore.ACCESS accessMode)
        {
            PackageStore.COMPRESSIONTYPE compType = PackageStore.COMPRESSIONTYPE.None;
            PackageStore.PACKAGETYPE pkgType = PackageStore.PACKAGETYPE.Raw;

            // Read, append and read-write access take the package and compression type from an
            // existing header; write access, or a missing header, creates a raw, uncompressed store.
            if (accessMode == PackageStore.ACCESS.READ)
            {
                if (GetPackageHeader(packageName, contentType, out pkgType, out compType) == false)
                {
                    throw new PackageStoreException("Corrupt package store header");
                }
            }
            else if (accessMode == PackageStore.ACCESS.APPEND || accessMode == PackageStore.ACCESS.READWRITE)
            {
                if (GetPackageHeader(packageName, contentType, out pkgType, out compType) == false)
                {
                    compType = PackageStore.COMPRESSIONTYPE.None;
                    pkgType = PackageStore.PACKAGETYPE.Raw;
                }
            }

            return CreatePackageStore(packageName, contentType, pkgType, compType, accessMode);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Deletes the specified package store
        /// </summary>
        /// <param name="packageName">package name of the package store to delete</param>
        /// <param name="packageType">type of package store to delete- Image, Html or text</param>
        public static void DeletePackageStore(string packageName, PackageStore.TYPE packageType)
        {
            string suffix = packageType.ToString().ToLower();

            string metaFile = new StringBuilder(packageName).Append(Path.DirectorySeparatorChar).Append(PACKAGE_META_FILE_NAME).Append(suffix).ToString();
            StringBuilder _tmpBuffer = new StringBuilder(packageName);
            string headerFile = _tmpBuffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_HEADER_FILE_NAME).Append(suffix).ToString();

            if (System.IO.File.Exists(headerFile))
            {
                System.IO.File.Delete(headerFile);
            }

            if (System.IO.File.Exists(metaFile))
            {
                System.IO.File.Delete(metaFile);
            }

            int fragcount = 0;
            string pkgFile = new StringBuilder(packageName).Append(Path.DirectorySeparatorChar).Append(PACKAGE_FILE_NAME).Append(suffix).Append("_").Append(fragcount).ToString();
            // Fragment files are deleted in order from 0 until one is missing, so files after a
            // gap are left on disk.
            while (System.IO.File.Exists(pkgFile))
            {
                System.IO.File.Delete(pkgFile);
                fragcount++;
                pkgFile = new StringBuilder(packageName).Append(Path.DirectorySeparatorChar).Append(PACKAGE_FILE_NAME).Append(suffix).Append("_").Append(fragcount).ToString();
            }

        }

        //----------------------------------------------------------------------------
        private static bool GetPackageHeader(string packageName, PackageStore.TYPE contentType,
                                                out PackageStore.PACKAGETYPE pkgType, out PackageStore.COMPRESSIONTYPE compressionType)
        {
            compressionType = PackageStore.COMPRESSIONTYPE.None;
            pkgType = PackageStore.PACKAGETYPE.Raw;

            StringBuilder _buffer = new StringBuilder(packageName);
            string lFilename = _buffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_HEADER_FILE_NAME).Append(contentType.ToString().ToLower()).ToString();
            FileStream file = null;
            try
            {
                file = SupportClass.RandomAccessFileSupport.CreateRandomAccessFile(lFilename, "r", CONTENT_TYPE_LENGTH);
                if (file == null)
                {
                    return false;
                }

                BinaryReader headerReader = new BinaryReader(file);
                headerReader.BaseStream.Position = file.Position;
                // The first int is read in native order and compared with MAGIC; if it does not
                // match, every later field is byte-reversed.
                int lMagic = headerReader.ReadInt32();
                int lPackageVersion = ReadInt(lMagic, headerReader);
                long lPackageSize = ReadLong(lMagic, headerReader);
                int lNumFiles = ReadInt(lMagic, headerReader);
                int lFragCount = ReadInt(lMagic, headerReader);

                pkgType = PackageStore.PACKAGETYPE.Raw;

                // As in readHeader, the package type field is present only from version 50 on, and
                // that cutoff is taken from CONTENT_TYPE_LENGTH.
                if (lPackageVersion >= CONTENT_TYPE_LENGTH)
                {
                    pkgType = (PackageStore.PACKAGETYPE)ReadShortInt(lMagic, headerReader);
                }

                if (lPackageVersion >= 20)
                {
                    compressionType = (PackageStore.COMPRESSIONTYPE)ReadShortInt(lMagic, headerReader);

                    // set compressed type for older packages
                    if ((compressionType != PackageStore.COMPRESSIONTYPE.None) &&
                        (pkgType == PackageStore.PACKAGETYPE.Raw))
                    {
                        pkgType = PackageStore.PACKAGETYPE.Compressed;
                    }
                }
                else
                {
                    compressionType = PackageStore.COMPRESSIONTYPE.None;
                }

                file.Close();

            }
            catch (System.IO.FileNotFoundException e)
            {
                return false;
            }
            catch (System.IO.IOException e)
            {
                return false;
            }
            file = null;

            return true;
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Constructor. Creates the package store object  to access the contents of the file given.
        /// </summary>
        /// <param name="packageName">name of the packageName on the local device</param>
        /// <param name="packageType">content Type inside the packageName file </param>
        /// <param name="accessMode">READ-only, WRITE-only, READWRITE either mode will throw an  exception
        /// if an error occurs and then stored in the filed err. mode is opened for writing</param>
        /// <exception cref="PackageStoreException">This is raised when the files are not readable or writable.</exception>
		public PackageStore(string packageName, PackageStore.TYPE packageType, PackageStore.ACCESS accessMode)
		{
			this.packageName = packageName;
            suffix = packageType.ToString().ToLower();
            this.packageType = PackageStore.PACKAGETYPE.Raw;

			if (accessMode == PackageStore.ACCESS.READ)
			{
				openRead();
			}
			else if (accessMode == PackageStore.ACCESS.WRITE)
			{
				openWrite();
			}
			else if (accessMode == PackageStore.ACCESS.APPEND)
			{
				openAppend();
			}
			else if (accessMode == PackageStore.ACCESS.READWRITE)
			{
				openReadWrite();
			}
		}

		/// <summary>
		/// This function opens the required files for writing.
		/// </summary>
		/// <exception cref="PackageStoreException">When the required files are not available to be opened for writing.</exception>
		protected virtual void openWrite()
		{
			try
			{
                StringBuilder _buffer = new StringBuilder(packageName);
                string lFilename = _buffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_FILE_NAME).Append(suffix).Append("_").Append(fragCount).ToString();

                if (filemode == MODE.OPEN_READWRITE)
                {
                    // In read-write mode the existing file is opened without truncating it. Other
                    // modes use the "rw" random access file and switch to OPEN_WRITE.
                    writer = new FileStream(lFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
                else
                {
                    writer = SupportClass.RandomAccessFileSupport.CreateRandomAccessFile(lFilename, "rw");
                    filemode = MODE.OPEN_WRITE;
                }

				//- next one now
				fragCount++;
				
				//- open metainfo file
				if (metaFP == null)
				{
                    StringBuilder _buffer1 = new StringBuilder(packageName);
                    string metaFile = _buffer1.Append(Path.DirectorySeparatorChar).Append(PACKAGE_META_FILE_NAME).Append(suffix).ToString();
					// In write mode the meta file is truncated, so existing ids are lost.
					// Read-write and append modes open it for appending instead.
					metaFP = new StreamWriter(metaFile, false);
				}
			}
			catch (System.IO.IOException e)
			{
				throw new PackageStoreException("Packagestore is corrupt.");
			}
		}
		
		/// <summary>
		/// This function opens the required files for reading and writing.
		/// </summary>
		/// <exception cref="PackageStoreException">When the required files are not readable or writable.</exception>
		protected virtual void openReadWrite()
		{
			//- read pkgheader first
			if (!readHeader())
			{

				filemode = MODE.OPEN_READWRITE;
				openWrite();
			}
			else
			{
				try
				{
                    string lIndex = fragCount.ToString();
                    // A header fragCount of 1 and of 0 both point to fragment file 0; otherwise
                    // the file named by fragCount itself is opened.
                    if (fragCount == 1)
                    {
                        lIndex = "0";
                    }

                    StringBuilder _buffer = new StringBuilder(packageName);
                    string lFilename = _buffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_FILE_NAME).Append(suffix).Append("_").Append(lIndex).ToString();

                    writer = new FileStream(lFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
					
                    filemode = MODE.OPEN_READWRITE;
					
					//- open metainfo file
					if (metaFP == null)
					{
                        StringBuilder _buffer1 = new StringBuilder(packageName);
                        string metaFile = _buffer1.Append(Path.DirectorySeparatorChar).Append(PACKAGE_META_FILE_NAME).Append(suffix).ToString();
						metaFP = new StreamWriter(metaFile, true);
					}
				}
				catch (System.IO.IOException e)
				{
					throw new PackageStoreException("Packagestore is corrupt.");
				}
			}


			try
			{

                // Every fragment file listed in the header must exist, or the store is rejected as
                // corrupt.
                int fragsToopen = fragCount;

				readers = new FileStream[fragsToopen];
				for (int i = 0; i < fragCount; i++)
				{
                    StringBuilder _buffer = new StringBuilder(packageName);
                    string lFilename = _buffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_FILE_NAME).Append(suffix).Append("_").Append(i).ToString();
					FileInfo fil = new FileInfo(lFilename);
                    if (!System.IO.File.Exists(fil.FullName))
					{
                        throw new PackageStoreException("Packagestore is corrupt.");
					}

					try
					{
                        // The last fragment is read through the writer itself instead of a second
                        // handle on the same file.
                        if (i == fragCount - 1)
                        // last file must be opened for read/write this way to be compatible with compact framework
                        {
                            readers[i] = writer;
                        }
                        else
                        {
                            readers[i] = new FileStream(lFilename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                        }
					}
					catch (System.IO.IOException e)
					{
						throw new PackageStoreException("Packagestore is corrupt.");
					}
				}
				filemode = MODE.OPEN_READWRITE;
			}
			catch (System.IO.IOException e)
			{
				throw new PackageStoreException("Packagestore is corrupt.");
			}
		}

		
		/// <summary>
		/// This function opens the required files for appending.
		/// </summary>
		/// <exception cref="PackageStoreException">When the required files are not available to be opened for appending.</exception>
		protected virtual void openAppend()
		{
			//- read pkgheader first
			if (!readHeader())
			{
				openWrite();
				return ;
			}
			try
			{
                string lIndex = fragCount.ToString();
                if (fragCount == 1)
                {
                    lIndex = "0";
                }

                StringBuilder _buffer = new StringBuilder(packageName);
                string lFilename = _buffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_FILE_NAME).Append(suffix).Append("_").Append(lIndex).ToString();

                writer = SupportClass.RandomAccessFileSupport.CreateRandomAccessFile(lFilename,"a");
				filemode = MODE.OPEN_APPEND;
				
				//- open metainfo file
				if (metaFP == null)
				{
                    StringBuilder _buffer1 = new StringBuilder(packageName);
                    string metaFile = _buffer1.Append(Path.DirectorySeparatorChar).Append(PACKAGE_META_FILE_NAME).Append(suffix).ToString();
					metaFP = new StreamWriter(metaFile, true);
				}
			}
			catch (System.IO.IOException e)
			{
				throw new PackageStoreException("Packagestore is corrupt.");
			}
		}

		/// <summary>
		/// This function closes the files opened, during the creation of package store then.
		/// No operations can be performed after this function is called. 
		/// </summary>
		/// <returns>True on success and false on failure.</returns>
		public virtual bool close()
		{
			bool result = true;
			
			//- close file handlers based on current file mode
			if (filemode == MODE.OPEN_WRITE || filemode == MODE.OPEN_APPEND || filemode == MODE.OPEN_READWRITE)
			{
				// The header is what a later read checks, so it is written with the final counts.
				result = writeHeader();
				writer.Close();
				writer = null;
				metaFP.Flush();
				metaFP.Close();
				metaFP = null;
			}
			if (filemode == MODE.OPEN_READ)
			{
                for (int i = 0; i < fragCount; i++)
				{
					readers[i].Close();
				}
				readers = null;
			}
            else if (filemode == MODE.OPEN_READWRITE)
            {
                // The last reader is the writer, which was already closed above, so it is skipped
                // here.
                for (int i = 0; i < (fragCount - 1); i++)
                {
                    readers[i].Close();
                }
                readers = null;
            }
 
			//- now revert back all changes in this package store
			filemode = MODE.OPEN_START;
			// After close the version is 0, so a store reused without reopening would take the old
			// fixed-length type path.
			PACKAGE_VERSION = 0;
			packageSize = 0;
			numFiles = 0;
			fragCount = 0;
            compressionType = PackageStore.COMPRESSIONTYPE.None;
						
			//- return true for sucess
			return result;
		}

		/// <summary>
		/// This procedure writes the package header in the order readHeader reads it, in native
		/// order with MAGIC first.
		/// </summary>
		/// <returns>True on success and false on failure.</returns>
		protected virtual bool writeHeader()
		{
            StringBuilder _buffer = new StringBuilder(packageName);
            string lFilename = _buffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_HEADER_FILE_NAME).Append(suffix).ToString();
            try
            {
                BinaryWriter headerWriter = new BinaryWriter(new FileStream(lFilename, FileMode.Create, FileAccess.Write));
                headerWriter.Write(MAGIC);
                headerWriter.Write(PACKAGE_VERSION);
                headerWriter.Write(packageSize);
                headerWriter.Write(numFiles);
                headerWriter.Write(fragCount);
                if (PACKAGE_VERSION >= CONTENT_TYPE_LENGTH)
                {
                    headerWriter.Write((short)packageType);
                }
                if (PACKAGE_VERSION >= 20)
                {
                    headerWriter.Write((short)compressionType);
                }
                headerWriter.Close();
            }
            catch (System.IO.IOException e)
            {
                return false;
            }
            return true;
		}

        //----------------------------------------------------------------------------
        /// <summary>
        /// Flushes all buffered writes to the package file.
        /// </summary>
        public bool flush()
        {

            //- flush file handlers based on current file mode
            if (filemode == MODE.OPEN_WRITE || filemode == MODE.OPEN_APPEND || filemode == MODE.OPEN_READWRITE)
            {

                writer.Flush();
                metaFP.Flush();
            }
            //- return true for sucess
            return true;
        }

		
		/// <summary>
		/// This procedure is an internal private method to read the pakage header. Different endian formats 
		/// on various platform cause this flip.
		/// </summary>
		/// <returns>True on success and false on failure.</returns>
		protected virtual bool readHeader()
		{

            StringBuilder _buffer = new StringBuilder(packageName);
            string lFilename = _buffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_HEADER_FILE_NAME).Append(suffix).ToString();
            FileStream file = null;
            try
            {
                file = SupportClass.RandomAccessFileSupport.CreateRandomAccessFile(lFilename, "r", CONTENT_TYPE_LENGTH);
                if (file == null)
                {
                    return false;
                }

                BinaryReader headerReader = new BinaryReader(file);
                headerReader.BaseStream.Position = file.Position;
                magic = headerReader.ReadInt32();
                PACKAGE_VERSION = ReadInt(magic, headerReader);
                packageSize = ReadLong(magic, headerReader);
                numFiles = ReadInt(magic, headerReader);
                fragCount = ReadInt(magic, headerReader);

                packageType = PackageStore.PACKAGETYPE.Raw;

                // The version is compared with CONTENT_TYPE_LENGTH, which is 50, matching the
                // version 50 cutoff for the package type field in the header.
                if (PACKAGE_VERSION >= CONTENT_TYPE_LENGTH)
                {
                    packageType = (PackageStore.PACKAGETYPE)ReadShortInt(magic, headerReader);
                }

                if (PACKAGE_VERSION >= 20)
                {
                    compressionType = (PackageStore.COMPRESSIONTYPE)ReadShortInt(magic, headerReader);

                    // set compressed type for older packages
                    if ((compressionType != PackageStore.COMPRESSIONTYPE.None) &&
                        (packageType == PackageStore.PACKAGETYPE.Raw))
                    {
                        packageType = PackageStore.PACKAGETYPE.Compressed;
                    }
                }
                else
                {
                    compressionType = PackageStore.COMPRESSIONTYPE.None;
                    // Stores older than version 20 have no "##" markers. The empty CHECKSUM turns
                    // the checksum checks into passes and removes the offsets from every read.
                    CHECKSUM = new byte[0];
                }

                file.Close();

            }
            catch (System.IO.FileNotFoundException e)
            {
                return false;
            }
            catch (System.Exception e)
            {
                return false;
            }
            file = null;
            return true;
		}

		
		/// <summary>
		/// This procedure adds the file content into this package, prefixed by its content type
		/// and followed by the checksum.
		/// </summary>
		/// <param name="contentTypeStr">contentType of the file(Text, TextHtml, Image)</param>
        /// <param name="content">File Contents to be added.</param>
		/// <returns>identifier for content on success and WRITE_FAIL_MESSAGE on failure.</returns>
		public virtual string addFile(string contentTypeStr, byte[] content)
		{
            lock (readWriteLock)
            {
                byte[] contentType = System.Text.Encoding.UTF8.GetBytes(contentTypeStr);
                byte[] cTypeBuf = new byte[INT_SIZE + contentType.Length];
                writeInt(contentType.Length, cTypeBuf, 0);
                Array.Copy(contentType, 0, cTypeBuf, INT_SIZE, contentType.Length);

                //- numBytes we write now..., initialise to zero
                long prevOffset = -1;
                int length = cTypeBuf.Length + content.Length;
                bool writtenCheckSum = false;

                try
                {

                    // In read-write mode the writer may also be shared as the last reader, and a
                    // read moves its position, so the writer is moved back to the end before every
                    // write.
                    if (filemode == MODE.OPEN_READWRITE)    // for a new stream, we don't want to seek to the end of the file
                    {
                        writer.Position = writer.Seek(0, System.IO.SeekOrigin.End); // last file opened is the writer
                    }

                    // This may close the current fragment and open the next one, so prevOffset and
                    // the fragment index must be taken after this call.
                    CheckFragLimit(length);

                    // A new fragment file starts with one "##" so that every chunk has a marker
                    // before it; this checksum is counted once more in packageSize.
                    if (writer.Position == 0)
                    {
                        SupportClass.RandomAccessFileSupport.WriteRandomFile(CHECKSUM, writer);
                        writtenCheckSum = true;
                    }

                    prevOffset = writer.Position;

                    SupportClass.RandomAccessFileSupport.WriteRandomFile(cTypeBuf, writer);
                    SupportClass.RandomAccessFileSupport.WriteRandomFile(content, writer);
                    SupportClass.RandomAccessFileSupport.WriteRandomFile(CHECKSUM, writer);
                }
                catch (System.IO.IOException e)
                {
                    return WRITE_FAIL_MESSAGE;
                }


                // fragCount is one past the index of the file now being written, because openWrite
                // increments it after opening.
                string resultFileID = getResultFileID(fragCount - 1, prevOffset, length);

                //- record the identifier of the new content in the meta info file
                try
                {
                    metaFP.WriteLine(resultFileID);
                }
                catch (System.IO.IOException e)
                {
                    return WRITE_FAIL_MESSAGE;
                }
                // The counters are updated only after the id has been written to the meta file; an
                // earlier failure leaves them unchanged even though bytes may already be in the
                // fragment file.
                numFiles++;
                packageSize += length;
                // Example: on an empty file, a 10 byte chunk adds 10 plus 4 for two "##" markers;
                // a later chunk in the same file adds 10 plus 2.
                packageSize += (writtenCheckSum ? 2 * CHECKSUM.Length : CHECKSUM.Length);
                return resultFileID;
            }
		}

        public string OpenLargeFile(string contentType, int totalLength)
        {
            lock(readWriteLock)
            {

                // Only one large file may be open at a time. The rest of the check refuses stores
                // that are both non-raw and compressed, since pieces are written unchanged.
                if ((strLargeFileChunkId != string.Empty) || // only allow one opened large file
                    ((packageType != PackageStore.PACKAGETYPE.Raw) && // not for compressed packages
                     (compressionType != PackageStore.COMPRESSIONTYPE.None)))
                {
                    return WRITE_FAIL_MESSAGE;
                }

                byte[] cType = System.Text.Encoding.UTF8.GetBytes(contentType);
                byte[] cTypeBuf = new byte[INT_SIZE + cType.Length];
                writeInt(cType.Length, cTypeBuf, 0);
                Array.Copy(cType, 0, cTypeBuf, INT_SIZE, cType.Length);
                
                //- numBytes we write now..., initialise to zero
                long prevOffset = -1;
                // The length written into the id is declared up front. AppendToLargeFile does not
                // count bytes, so the pieces together must equal totalLength, or the id will not
                // match the data on disk.
                int length = cTypeBuf.Length + totalLength;
                bool writtenCheckSum = false;

                try
                {

                    if (filemode == MODE.OPEN_READWRITE)    // for a new stream, we don't want to seek to the end of the file
                    {
                        writer.Position = writer.Seek(0, System.IO.SeekOrigin.End); // last file opened is the writer
                    }

                    CheckFragLimit(length);

                    if (writer.Position == 0)
                    {
                        SupportClass.RandomAccessFileSupport.WriteRandomFile(CHECKSUM, writer);
                        writtenCheckSum = true;
                    }

                    prevOffset = writer.Position;

                    SupportClass.RandomAccessFileSupport.WriteRandomFile(cTypeBuf, writer);
                }
                catch
                {
                    return WRITE_FAIL_MESSAGE;
                }

                // The size and file count are counted when the large file is opened, but the id
                // reaches the meta file only in CloseLargeFile.
                packageSize += (writtenCheckSum ? 2 * CHECKSUM.Length : CHECKSUM.Length);
                packageSize += length;

                numFiles++;

                strLargeFileChunkId = getResultFileID(fragCount - 1, prevOffset, length);

                return strLargeFileChunkId;
            }
        }

        public bool AppendToLargeFile(string chunkId, byte[] content)
        {
            lock (readWriteLock)
            {
                bool result = false;
                // Appends go straight to the writer's current position, so nothing else may write
                // to the store between OpenLargeFile and CloseLargeFile.
                if (chunkId == strLargeFileChunkId)
                {
                    try
                    {
                        SupportClass.RandomAccessFileSupport.WriteRandomFile(content, writer);
                        result = true;
                    }
                    catch
                    {
                    }
                }
                return result;
            }
        }

        public void CloseLargeFile(string chunkId)
        {
            lock (readWriteLock)
            {

                if (chunkId != strLargeFileChunkId) return;
                try
                {
                    // The trailing checksum and the meta entry are written only here; a large file
                    // that is never closed leaves a chunk with no end marker and no index entry.
                    SupportClass.RandomAccessFileSupport.WriteRandomFile(CHECKSUM, writer);
                    metaFP.WriteLine(chunkId);
                }
                catch
                {
                }

                // The open id is cleared even when writing the checksum or meta line fails.
                strLargeFileChunkId = string.Empty;
            }
        }

        //----------------------------------------------------------------------------
        private void CheckFragLimit(long length)
        {
            // Example: with the writer at 2,147,483,000, a 700 byte chunk plus a 2 byte checksum
            // passes Int32.MaxValue, so a new fragment file is started.
            if (writer.Position + length + CHECKSUM.Length > MAX_STORE_FILE)
            {
                // In read-write mode the old writer is also a reader, so it stays open and keeps
                // serving reads from that fragment.
                if (filemode != MODE.OPEN_READWRITE)
                {
                    writer.Close();
                    writer = null;
                    filemode = MODE.OPEN_START;
                }

                openWrite();  // explicitly call open write here because dervied packagestores may need some internal state

                // ensure readers array is correct size- OS may not allow files to read and write at same time
                if ((filemode == MODE.OPEN_READWRITE) &&
                    (fragCount > readers.Length))
                {
                    FileStream[] newReaders = new FileStream[fragCount];
                    readers.CopyTo(newReaders, 0);
                    readers = null;
                    readers = newReaders;

                    // last file must be opened for read/write this way to be compatible with compact framework
                    try
                    {
                        readers[fragCount - 1] = writer;
                    }
                    catch (System.IO.IOException e)
                    {
                        throw new PackageStoreException("Packagestore is corrupt.");
                    }
                }
            }
        }

		/// <summary>
		/// This procedure adds the file content into this package, prefixed by its content type
		/// and followed by the checksum.
		/// </summary>
		/// <param name="contentTypeStr">contentType of the file(Text, TextHtml, Image)</param>
		/// <param name="psContentBytes">File Contents to be added.</param>
        /// <param name="excerpts">contains ranked excerpts of text content</param>
        /// <param name="enc">Encoding type used to parse string e.g. UTF8, Unicode</param>
		/// <returns>identifier for content on success and WRITE_FAIL_MESSAGE on failure.</returns>
		public virtual string addFile(string contentTypeStr, byte[] psContentBytes, ArrayList excerpts, Encoding enc)
		{
            return addFile(contentTypeStr, psContentBytes);
		}

        /// <summary>
        /// Adds a dummy file for testing chunk ids.
        /// </summary>
        /// <param name="contentTypeStr"></param>
        /// <param name="content"></param>
        /// <param name="prevChunkId"></param>
        /// <returns></returns>
        public virtual string addDummyFile(string contentTypeStr, byte[] content, string prevChunkId)
        {
            byte[] contentType = System.Text.Encoding.UTF8.GetBytes(contentTypeStr);

            int cTypeLen = INT_SIZE + contentType.Length;
            

            int newfragCnt;
            long newOffset;
            // An empty previous id starts at fragment 1, just after the leading checksum.
            // Otherwise the next offset is the previous offset plus its length, with no gap left
            // for the trailing checksum.
            if (prevChunkId.Equals(""))
            {
                newfragCnt = 1;
                newOffset = 0;
                newOffset += this.CHECKSUM.Length;
            }
            else
            {
                newfragCnt = getFragID(prevChunkId) + 1;
                newOffset = getOffset(prevChunkId) + getLength(prevChunkId);
            }


            int length = cTypeLen + content.Length;
            // This uses the same roll-over limit as CheckFragLimit, but nothing is written.
            if (newOffset + length + CHECKSUM.Length > MAX_STORE_FILE)
            {
                newfragCnt++;
                newOffset = 0;
                newOffset += this.CHECKSUM.Length;
            }

            string resultFileID = getResultFileID(newfragCnt - 1, newOffset, length);
            return resultFileID;

        }


		/// <summary>
		/// This procedure opens the file for reading.
		/// </summary>
		/// <exception cref="PackageStoreException">If the files cannot be opened for reading.</exception>
		protected virtual void openRead()
		{
			if (!readHeader())
			{
                throw new PackageStoreException("Packagestore is corrupt.");
			}
			
			readers = new FileStream[fragCount];
			for (int i = 0; i < fragCount; i++)
			{
                StringBuilder _buffer = new StringBuilder(packageName);
                string lFilename = _buffer.Append(Path.DirectorySeparatorChar).Append(PACKAGE_FILE_NAME).Append(suffix).Append("_").Append(i).ToString();
				FileInfo fil = new FileInfo(lFilename);
                if (!System.IO.File.Exists(fil.FullName))
				{
                    throw new PackageStoreException("Packagestore is corrupt.");
				}
				
				try
				{
                    readers[i] = SupportClass.RandomAccessFileSupport.CreateRandomAccessFile(lFilename, "r");
				}
				catch (System.IO.IOException e)
				{
                    throw new PackageStoreException("Packagestore is corrupt.");
				}
			}
			
			filemode = MODE.OPEN_READ;
		}
				
		/// <summary>
		/// This procedure reads a part of the content stored under the given identifier.
		/// </summary>
		/// <param name="id">id of the file is file pointer in the package</param>
		/// <param name="offset">offset of the part within the stored chunk</param>
		/// <param name="length">number of bytes to read</param>
		/// <returns>file content on success and null on failure.</returns>
		/// <exception cref="PackageStoreException">If reading of the files fail</exception>
		public virtual PackageStoreContent getContent(string id, long offset, long length)
        {
            // Compressed chunks cannot be read in parts, so offset and length are ignored and the
            // whole chunk is returned.
            if (packageType != PackageStore.PACKAGETYPE.Raw && compressionType != PackageStore.COMPRESSIONTYPE.None)
                return getContent(id);

            lock (readWriteLock)
            {

                int fid = getFragID(id);
                long p = getOffset(id) + offset;
                long tBytes = getLength(id);
                // The offset and length are checked against the reader's file length before any
                // buffer is sized from them, so an id that points past the end of a fragment file
                // returns null instead of reading short.
                if (!IsChunkInFile(fid, getOffset(id), tBytes) || offset < 0 || length < 0)
                {
                    return null;
                }
                bool head = offset == 0;
                bool tail = false;
                // A request that runs past the end of the chunk is clipped to the remaining bytes,
                // and the read then also takes in the trailing checksum. Example: chunk length
                // 100, offset 90, length 50 becomes length 10 with tail set.
                if (length >= tBytes - offset)
                {

                    length = tBytes - offset;
                    // Reached when offset equals or passes the chunk length, so there is nothing
                    // left to read.
                    if (length < 1) return null;
                    tail = true;
                }

                int ckHead = head ? this.CHECKSUM.Length : 0;
                int ckTail = tail ? this.CHECKSUM.Length : 0;

                byte[] buff = new byte[length + ckHead + ckTail];

                //- numBytes we read initialised to zero
                int numBytes = -1;

                try
                {
                    lock (readers[fid])
                    {
                        // A part starting at offset 0 seeks back over the leading checksum so the
                        // marker is read into the buffer along with the data.
                        readers[fid].Seek(p - ckHead, System.IO.SeekOrigin.Begin);
                        numBytes = SupportClass.ReadInput(readers[fid], buff, 0, buff.Length);

                        // The opening and closing "##" markers are checked only when the part
                        // reaches that end of the chunk; a middle part carries neither marker and
                        // is returned without any check.
                        if ((head && tail && !VerifyChecksum(buff)) || // if both checksums are present then verify
                           (head && !VerifyHash(buff, 0)) ||
                           (tail && !VerifyHash(buff, buff.Length - ckTail))
                           )
                        {
                            return null;
                        }

                        numBytes -= ckHead + ckTail;
                    }
                }
                catch (System.IO.IOException e)
                {
                    return null;
                }

                if (numBytes != length)
                {
                    return null;
                }

                string content_type = string.Empty;


                int readoffset = -1;
                int diff = 0;
                if (head)
                {
                    // The version is compared with CONTENT_TYPE_LENGTH, which is 50, so version 50
                    // and above use the length-prefixed type while older stores use a fixed 50
                    // byte type field.
                    if (PACKAGE_VERSION >= CONTENT_TYPE_LENGTH)
                    {
                        if (length < INT_SIZE)
                        {
                            return null;
                        }
                        int rdLen = readInt(buff, ckHead);
                        // A type length that is negative or larger than the data read means the
                        // bytes are not a valid prefix, so null is returned before any slicing.
                        if (rdLen < 0 || rdLen > length - INT_SIZE)
                        {
                            return null;
                        }
                        diff = rdLen + INT_SIZE;
                        content_type = new string(System.Text.Encoding.UTF8.GetChars(buff, ckHead + INT_SIZE, rdLen));
                        // For a head part, DataLength is the chunk length minus the content type
                        // prefix. Example: chunk length 120 with a 10 byte type gives diff 14 and
                        // DataLength 106.
                        readoffset = (int)getLength(id) - diff;
                    }
                    else
                    {
                        if (length < CONTENT_TYPE_LENGTH)
                        {
                            return null;
                        }
                        diff = CONTENT_TYPE_LENGTH;
                        content_type = new string(System.Text.Encoding.UTF8.GetChars(buff, ckHead, CONTENT_TYPE_LENGTH));
                        readoffset = (int)getLength(id) - diff;
                    }
                }

                byte[] contentbuf;

                // copy chunk only if it belongs to multiple chunks
                if (head || tail)
                {
                    contentbuf = new byte[buff.Length - diff - ckHead - ckTail];
                    Array.Copy(buff, ckHead + diff, contentbuf, 0, contentbuf.Length);
                }
                else
                {
                    // A middle part has no markers or prefix to strip, so the read buffer is
                    // returned as it is.
                    contentbuf = buff;
                }

                PackageStoreContent content = new PackageStoreContent(id, content_type.Trim(), contentbuf);
                // Only a head part sets these two values; for any other part DataLength stays -1
                // and DataOffset stays 0.
                content.DataLength = readoffset;  // this value is invalid if not head
                content.DataOffset = diff;  // this value is invalid if not head

                return content;
            }

        }

        //----------------------------------------------------------------------------
        public virtual PackageStoreContent getContent(string id)
        {
            lock (readWriteLock)
            {
                int fid = getFragID(id);
                long p = getOffset(id);
                int tBytes = getLength(id);

                if (!IsChunkInFile(fid, p, tBytes))
                {
                    return null;
                }

                // The buffer holds the chunk plus one checksum before and one after. A chunk
                // always has a marker in front: either the file's leading "##" or the trailing
                // "##" of the chunk before it.
                byte[] buff = new byte[tBytes + 2 * CHECKSUM.Length];
                //- numBytes we read initialised to zero
                int numBytes = -1;

                try
                {
                    lock (readers[fid])
                    {
                        // The seek goes back by one checksum length so that the leading marker is
                        // read into the buffer.
                        readers[fid].Seek(p - CHECKSUM.Length, System.IO.SeekOrigin.Begin);
                        numBytes = SupportClass.ReadInput(readers[fid], buff, 0, buff.Length);

                        if (!VerifyChecksum(buff))
                        {
                            Console.WriteLine("Checksum mismatch Error : Invalid chunkid :{0}", id);
                            return null;
                        }

                        numBytes -= 2 * CHECKSUM.Length;
                    }
                }
                catch (System.IO.IOException e)
                {
                    return null;
                }

                // A short read, for example a truncated fragment file, is reported as a failure
                // rather than returning partial content.
                if (numBytes != tBytes)
                {
                    return null;
                }

                String content_type;
                byte[] buffer;

                if (PACKAGE_VERSION >= CONTENT_TYPE_LENGTH)
                {
                    if (tBytes < INT_SIZE)
                    {
                        return null;
                    }
                    int content_type_length = readInt(buff, CHECKSUM.Length);
                    if (content_type_length < 0 || content_type_length > tBytes - INT_SIZE)
                    {
                        return null;
                    }
                    content_type = new string(System.Text.Encoding.UTF8.GetChars(buff, CHECKSUM.Length + INT_SIZE, content_type_length));
                    // The content is what remains after taking off the two markers, the 4 byte
                    // length and the type bytes. Example: tBytes 110 with a 6 byte type gives a
                    // buffer of 114 bytes and content of 100.
                    buffer = new byte[buff.Length - content_type_length - INT_SIZE - 2 * CHECKSUM.Length];
                    Array.Copy(buff, CHECKSUM.Length + INT_SIZE + content_type_length, buffer, 0, buffer.Length);
                }
                else
                {
                    if (tBytes < CONTENT_TYPE_LENGTH)
                    {
                        return null;
                    }
                    content_type = new string(System.Text.Encoding.UTF8.GetChars(buff, CHECKSUM.Length, CONTENT_TYPE_LENGTH));
                    buffer = new byte[buff.Length - CONTENT_TYPE_LENGTH - 2 * CHECKSUM.Length];
                    Array.Copy(buff, CHECKSUM.Length + CONTENT_TYPE_LENGTH, buffer, 0, buffer.Length);
                }

                PackageStoreContent psc = new PackageStoreContent(id, content_type.Trim(), buffer);
                return psc;
            }
        }


		/// <summary>
		/// This procedure creates the unique identifier for a content chunk: the fragment index,
		/// the offset and the length, each as zero padded hex.
		/// </summary>
		/// <param name="fragCount">index of the fragment file holding the chunk</param>
		/// <param name="curOffset">offset of the fragment</param>
		/// <param name="length">integer containing length of the file</param>
		/// <returns>unique id for file</returns>
		private string getResultFileID(int fragCount, long curOffset, int length)
		{
            // Index n gives n zeros of padding. The table covers at most 7, enough for the 8-digit
            // fields; values longer than their field are not truncated, which would shift the
            // fixed positions.
            string[] zeroPaddedString = new string[]{
                                            "", // since we get right into switch our strings will only have 7 "0"'s
                                            "0",
                                            "00",
                                            "000",
                                            "0000",
                                            "00000",
                                            "000000",
                                            "0000000"
                                        };
			
			string _resStr = null;
			
			//- result string fragCount
			string resBuf0 = System.Convert.ToString(fragCount, 16);
			if (resBuf0.Length < FRAG_ID_LENGTH)
			{
				int diff = FRAG_ID_LENGTH - resBuf0.Length;
                _resStr = new System.Text.StringBuilder(zeroPaddedString[diff]).Append(resBuf0).ToString();
				resBuf0 = _resStr;
			}
			
			//- result string buffer for cur file offset
			string resBuf1 = System.Convert.ToString(curOffset, 16);
			if (resBuf1.Length < OFFSET_LENGTH)
			{
				int diff = OFFSET_LENGTH - resBuf1.Length;
                _resStr = new System.Text.StringBuilder(zeroPaddedString[diff]).Append(resBuf1).ToString();
				resBuf1 = _resStr;
			}
			
			
			//- result string buffer for cur file length
			string resBuf2 = System.Convert.ToString(length, 16);
			if (resBuf2.Length < FILE_LENGTH)
			{
				int diff = FILE_LENGTH - resBuf2.Length;
                _resStr = new System.Text.StringBuilder(zeroPaddedString[diff]).Append(resBuf2).ToString();
				resBuf2 = _resStr;
			}
			
			//- join the three parts into the identifier
			string resultFileID = new System.Text.StringBuilder(resBuf0).Append(resBuf1).Append(resBuf2).ToString();

            // clear out strings
			resBuf0 = null;
			resBuf1 = null;
			resBuf2 = null;
            _resStr = null;

			//- return the id for the new file being added
			return resultFileID;
		}
		
		/// <summary>
		/// This procedure calculates the fragID from the id.
		/// </summary>
		/// <param name="id">identifier to get the fragid</param>
		/// <returns>fragment id.</returns>
		public static int getFragID(string id)
		{
            // The id is parsed by fixed positions: 2 hex digits for the fragment, 8 for the
            // offset, and the rest for the length. Example: "01000000020000000a" is fragment 1,
            // offset 2, length 10.
            string fBuffer = id.Substring(0, FRAG_ID_LENGTH);
			int fragId = System.Convert.ToInt32(fBuffer, 16);
			return fragId;
		}
		
		
		/// <summary>
		/// This procedure calculates the offset from the id.
		/// </summary>
		/// <param name="id">identifier to get the offset.</param>
		/// <returns>offset.</returns>
		public static long getOffset(string id)
		{
			string sBuffer = id.Substring(FRAG_ID_LENGTH, OFFSET_LENGTH);
			long offset = System.Convert.ToInt64(sBuffer, 16);
			return offset;
		}
		
		/// <summary>
		/// This procedure calculates the length of the content.
		/// </summary>
		/// <param name="id">identifier to get the length of the contnent.</param>
		/// <returns>length of the content</returns>
		public static int getLength(string id)
		{
            string fBuffer = id.Substring(FRAG_ID_LENGTH + OFFSET_LENGTH);
			int length = System.Convert.ToInt32(fBuffer, 16);
			return length;
		}


        //----------------------------------------------------------------------------
        private bool IsChunkInFile(int fid, long chunkOffset, long chunkLength)
        {
            if (readers == null || fid < 0 || fid >= readers.Length || readers[fid] == null)
            {
                return false;
            }
            // A chunk cannot start before the file's leading "##".
            if (chunkOffset < CHECKSUM.Length || chunkLength < 0)
            {
                return false;
            }
            // A chunk must end at least one checksum length before the end of the file, so its
            // trailing marker can be read.
            return chunkOffset + chunkLength + CHECKSUM.Length <= readers[fid].Length;
        }

        //----------------------------------------------------------------------------
        public PackageStore.COMPRESSIONTYPE getCompressionType()
        {
            return compressionType;
        }

		//----------------------------------------------------------------------------
		/// <summary>
		/// This procedure gets the package version from package header
		/// </summary>
		/// <returns> package version</returns>
		public virtual int getPackageVersion()
		{
			return PACKAGE_VERSION;
		}


        //----------------------------------------------------------------------------
        /// <summary>
        /// read  a short int given the magic number for endianness
        /// </summary>
        private static int ReadShortInt(int magic, BinaryReader reader)
        {
            if (magic != MAGIC)
            {
                return SupportClass.ReverseByteOrder(reader.ReadInt16());
            }
            else
            {
                return reader.ReadInt16();
            }

        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// read an int given the magic number for endianness
        /// </summary>
        private static int ReadInt(int magic, BinaryReader reader)
        {
            if (magic != MAGIC)
            {
                return SupportClass.ReverseByteOrder(reader.ReadInt32());
            }
            else
            {
                return reader.ReadInt32();
            }

        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// read a long given the magic number for endianness
        /// </summary>
        private static long ReadLong(int magic, BinaryReader reader)
        {
            if (magic != MAGIC)
            {
                return SupportClass.ReverseByteOrder(reader.ReadInt64());
            }
            else
            {
                return reader.ReadInt64();
            }
        }

        //----------------------------------------------------------------------------
        public string PrintHeaderInfo()
        {
            StringBuilder _prBuffer = new StringBuilder();
            _prBuffer.Append("magic=").Append(magic).Append(" PackageVersion=").Append(PACKAGE_VERSION);
            _prBuffer.Append(" packageSize=").Append(packageSize).Append(" numFiles=").Append(numFiles);
            _prBuffer.Append(" fragcount=").Append(fragCount);
            _prBuffer.Append(" compressionType=").Append(compressionType);

            return _prBuffer.ToString();
        }


        //----------------------------------------------------------------------------
        protected bool VerifyChecksum(byte[] data)
        {
            if (CHECKSUM.Length == 0)
            {
                return true;
            }

            // Both the first and the last CHECKSUM.Length bytes must equal the marker.
            if (data.Length < 2 * CHECKSUM.Length)
            {
                return false;
            }
            int i = 0;
            int p = data.Length - CHECKSUM.Length;
            for (; i < CHECKSUM.Length; i++)
            {
                if (CHECKSUM[i] != data[i] || CHECKSUM[i] != data[p + i])
                {
                    return false;
                }
            }

            return true;
        }

        //----------------------------------------------------------------------------
        protected bool VerifyHash(byte[] data, int offset)
        {

            if (CHECKSUM.Length == 0)
            {
                return true;
            }

            if (data.Length < offset + CHECKSUM.Length)
            {
                return false;
            }

            for (int i = 0; i < CHECKSUM.Length; i++)
            {
                if (CHECKSUM[i] != data[offset + i])
                {
                    return false;
                }
            }

            return true;
        }



        public virtual byte[] getExtractedTextContent(string id)
        {
            return null;
        }

        /// <summary>
        /// Writes the value least significant byte first, whatever the platform's endianness;
        /// readInt reads in the same order.
        /// </summary>
        protected int writeInt(int data, byte[] buffer, int writeOffset)
        {
            for (int i = 0; i < INT_SIZE; i++)
            {
                buffer[writeOffset + i] = (byte)(data & 0xFF);
                data >>= 8;
            }
            writeOffset += INT_SIZE;

            return writeOffset;
        }


        protected int readInt(byte[] buffer, int readOffset)
        {
            int multiplier = 0;
            for (int i = INT_SIZE - 1; i >= 0; i--)
            {
                multiplier <<= 8;
                multiplier |= buffer[readOffset + i] & 0xFF;
            }
            readOffset += INT_SIZE;

            return multiplier;
        }

        //----------------------------------------------------------------------------
        public System.Collections.IEnumerator GetEnumerator()
        {
            packageStoreIterator = new PackageStoreIterator(this);
            return packageStoreIterator;
        }
	}
}
