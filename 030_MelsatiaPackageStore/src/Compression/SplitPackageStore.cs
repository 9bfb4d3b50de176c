/*
 * Stores HTML pages split into three parts: a header of (offset, length) pairs marking where
 * excerpt text sits in the page, the excerpt bytes themselves, and the page with those bytes cut
 * out. On add, excerpt strings are found in the page bytes, sorted and de-overlapped by
 * FilterMarkers, then written into the header and cut out by SplitExtractedTextHtml. The three
 * parts are compressed separately when a compression manager is set, and packed behind two length
 * ints. getContent reverses this through reGenerateHtmlFile, while getExtractedTextContent reads
 * back only the excerpt part. Content types without "text/html" skip the split and are stored raw,
 * compressed if possible.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;


using Melsatia.PackageStore.Compression;

namespace Melsatia.PackageStore.Compression {
	
	/// <summary>
	/// One excerpt located in the full page: offset is its first byte position and length its byte
	/// count.
	/// </summary>
	public class Marker {
		public int offset;  //start position
		public int length;  //length of the marker
		public Marker(int o, int l) {
			offset = o;
			length = l;
		}
	}

	public class SplitPackageStore : CompressedPackageStore {
		protected int PACKAGE_VERSION = 500;
		/// <summary>
		/// Returns 1 when m1 belongs after m2, so sort swaps them; it never returns 0. At equal
		/// offsets the longer marker goes first, so for (10,5) and (10,8) the order becomes
		/// (10,8),(10,5) and FilterMarkers then drops (10,5) as contained.
		/// </summary>
		public static int compareMarkers(Marker m1, Marker m2) {
			if(m1.offset>m2.offset) {
				return 1;
			} else if(m1.offset==m2.offset) {
				if(m1.length<=m2.length) {
					return 1;
				} else {
					return -1;
				}
			} else {
				return -1;
			}
		}

		/// <summary>
		/// Removing overlaps in markers found by matching excerpts
		/// </summary>
		/// <returns>length of overall excerpts found</returns>
		public int FilterMarkers(ArrayList a) {
			// Sorting lets each marker be checked only against its next neighbour; the caller's
			// list is reordered and edited in place.
			sort(a);
			Marker m1, m2;
			for(int i=0; i<a.Count-1; i++) {
				m1 = (Marker) a[i];
				m2 = (Marker) a[i+1];
				// Ends are inclusive, offset+length-1: m1 (10,5) ends at 14, so an m2 starting at
				// 12 overlaps it.
				if(( m1.offset + m1.length-1 ) >= m2.offset)  /*m1 comps m2*/
				{
					if(( m1.offset + m1.length-1 ) >= (m2.offset + m2.length-1))
					{
				     	// m2 lies wholly inside m1, so it is dropped, and i-- makes the same m1
				     	// meet its new neighbour.
				     	a.RemoveAt(i+1);
				     	i--;
					}
				    else
				    {
				    	// Trims m2 to begin just after m1: with m1 (10,5) ending at 14 and m2
				    	// (12,6) ending at 17, m2 becomes (15,3). The Marker object itself is
				    	// changed, so the caller's instance sees the new values.
				    	m2.length = (m2.offset+m2.length-1) - (m1.offset+m1.length-1);
				    	m2.offset = (m1.offset+m1.length);
				    	a.RemoveAt(i+1);
				    	a.Insert(i+1, m2);
				    }
				}
			}
			
			// The sum of the kept lengths is the byte size of the extracted text, used to size the
			// output arrays.
			int count=0;
			for(int i=0;i<a.Count;i++) {
				m1 = (Marker) a[i];
				count += m1.length;
			}
			return count;
		}
		private static void print(ArrayList a) {
			for(int i=0; i<a.Count; i++) {
				Marker m = (Marker) a[i];
				Console.WriteLine("{0}:{1}", m.offset, m.length);
			}
		}
		/// <summary>
		/// Bubble sort using compareMarkers, O(n²); each pass carries the smallest remaining marker
		/// down to position i.
		/// </summary>
		private static void sort(ArrayList a) {
			for(int i=0; i<a.Count-1; i++) {
				for(int j=a.Count-1; j>i; j--) {
					if(compareMarkers((Marker) a[j-1], (Marker) a[j]) ==1) {
						Marker tmp = (Marker) a[j-1];
						a[j-1] = a[j];
						a[j] = tmp;
					}
				}
			}
		}

		/// <summary>
		/// Stuffs the header of extractedtext+html file
		/// assumes arraylist is sorted in offset
		/// </summary>
		public void CopyHeaderBytes(ArrayList headerMarkersList, byte[] output, int offset) {
			// Each marker becomes two ints, offset then length, so output needs room for Count
			// pairs; writeInt returns the advanced position.
			for(int i=0; i<headerMarkersList.Count; i++) {
				Marker m = (Marker)headerMarkersList[i];
				offset = writeInt(m.offset, output, offset);
				offset = writeInt(m.length, output, offset);
			}
		}
		public void SplitExtractedTextHtml(ArrayList headerMarkersList, byte[] fullHtmlBytes, 
			byte[] extractedTextBytes, byte[] htmlContentBytes) 
		{
			// hOffset and eOffset are write positions in the two outputs, and prevM is the first
			// byte after the previous marker in the full page.
			int eOffset=0;
			int hOffset=0;
			int prevM=0,fullOffset=0;
			try {
				for(int i=0; i<headerMarkersList.Count; i++) {
					Marker m = (Marker)headerMarkersList[i];
					// Requires sorted, non-overlapping markers. For markers (3,2),(8,1) on a
					// 10-byte page, bytes 0-2, 5-7 and 9 go to the HTML part and 3-4 and 8 go to
					// the text part.
					Array.Copy(fullHtmlBytes, prevM, htmlContentBytes, hOffset, 
						m.offset-prevM);
					Array.Copy(fullHtmlBytes, m.offset, extractedTextBytes, eOffset,
						m.length);
					hOffset += m.offset-prevM;
					eOffset += m.length;
					prevM = m.offset+m.length;
				}
				// Copies the tail after the last marker, whose length is whatever the HTML array,
				// sized page length minus excerpt total, still lacks.
				if(hOffset < htmlContentBytes.Length) {
					Array.Copy(fullHtmlBytes, prevM, htmlContentBytes, hOffset, 
						htmlContentBytes.Length-hOffset);
				}
			} catch(Exception e) {
				// Errors are only printed, so the output arrays may be left partly filled.
				Console.WriteLine(e.ToString());
			}
		}
		
		public static int indexOf(byte[] source, byte[] pattern) {
			return indexOf(source, pattern, 0);
		}
		public static int indexOf(byte[] source, byte[] pattern, int startPos) {
			// A negative start is clamped to 0; a failure such as a null array is printed and ends
			// in -1.
			if(startPos<0) {
				startPos = 0;
			}
			try {
				// Only tries start positions where the whole pattern still fits.
				while(startPos < (source.Length-pattern.Length+1)) {
					int i = startPos;
					int j;
					for(j=0; j<pattern.Length && i<source.Length; j++,i++) {
						if(pattern[j]!=source[i]) {
							break;
						}
					}
					// Every pattern byte matched at startPos.
					if(j==pattern.Length) {
						return startPos;
					}
					startPos++;
				}
			} catch(Exception e) {
				Console.WriteLine("In IndexOf!@!!!!!!!!!!!!!");
				Console.WriteLine(e.ToString());
			}
			return -1;
		}

		public SplitPackageStore(String packageName, 
			TYPE packageType, 
			COMPRESSIONTYPE compressionType,
			ACCESS accessMode) : 
			base(packageName, packageType, compressionType,
			accessMode) {
			// Marks the store as the split type.
			this.packageType = PACKAGETYPE.Split;
		}

		public override int getPackageVersion() {
			return PACKAGE_VERSION;
		}

		public override string addFile(string contentTypeStr, 
			byte[] psContentBytes) 
		{
			// add based on ContentType if the content is to be indexed
			if(contentTypeStr.ToLower().IndexOf("text/html")==-1) {
				// added for non html files
				if(compressionManager!=null) {
					psContentBytes = compressionManager.getCompressedBytes(psContentBytes);
				}
				return addRawFile(contentTypeStr, psContentBytes);
			}

			// The page is written to a fixed file name in the working directory, overwritten on
			// each call, and that name is passed to the parser.
			FileStream fs = new FileStream("__tmpHTML__", FileMode.Create);
			fs.Write(psContentBytes,0,psContentBytes.Length);
			fs.Flush();
			fs.Close();
		_HTMLParser.HTMLParser hParser = new _HTMLParser.HTMLParser();
		// If Init does not report success, id is returned still empty and nothing is stored.
		string id = "";

		try {
		    ArrayList excerpts;
		    unsafe
		    {
			string s1 = "__tmpHTML__";

			byte[] bArray = System.Text.Encoding.ASCII.GetBytes(s1);

			fixed (byte* pfile = bArray)
			{
			    // Start of the fixed block


				if(hParser.Init("__tmpHTML__",
				    pfile, new Uri("http://wiki.apache.org/nutch/index.html"),
				    false, "utf8", true) == _HTMLParser.TWErrorCode.success)
				{
					// This list stays empty, so the split finds no markers: the header and text
					// come out empty and the whole page becomes the HTML part.
					excerpts = new ArrayList();
					byte[][] header = new byte[1][];
					byte[][] extractedText = new byte[1][];
					byte[][] htmlContent = new byte[1][];
					if (getNewDataFormatSorted(psContentBytes,
						excerpts, header, extractedText, htmlContent, Encoding.GetEncoding("utf8")) == 0)
						throw new PackageStoreException("The page could not be split");
					id = addFile(contentTypeStr, header[0], extractedText[0],
						htmlContent[0]);
				}
			} // end of fixed
		      }
		} catch(Exception e) {
			// On any failure the page is stored whole as the HTML part, with an empty header and
			// text, so getContent can still rebuild it.
			Console.WriteLine(e.ToString());
			id = addFile(contentTypeStr, new byte[0], new byte[0],
				psContentBytes);		
		}
			return id;
		}
		public override string addFile(string contentTypeStr, byte[] psContentBytes, 
			ArrayList excerpts, Encoding enc) 
		{
			// add based on ContentType if the content is to be indexed
			if(contentTypeStr.ToLower().IndexOf("text/html")==-1) {
				// added for non html files
				if(compressionManager!=null) {
					psContentBytes = compressionManager.getCompressedBytes(psContentBytes);
				}
				return addRawFile(contentTypeStr, psContentBytes);
			}
			string id = "";
			try {
				byte[][] header = new byte[1][];
				byte[][] extractedText = new byte[1][];
				byte[][] htmlContent = new byte[1][];
				// A return of 0 means the split hit an exception.
				if (getNewDataFormatSorted(psContentBytes,
					excerpts, header, extractedText, htmlContent, enc) == 0)
					throw new PackageStoreException("The page could not be split");

				id = addFile(contentTypeStr, header[0], extractedText[0],
					htmlContent[0]);
			} catch(Exception e) {
				Console.WriteLine(e.ToString());
				id = addFile(contentTypeStr, new byte[0], new byte[0],
					psContentBytes);		
			}

			return id;
		}

		/// <summary>
		/// gets the extracted content and NEW _htmlfile (w/o extracted text)
		/// stores with the sorted order of extracted text in the header 
		/// </summary>
		public int getNewDataFormatSorted(byte[] html, ArrayList excerpts,
			byte[][] eHeaderBytes, byte[][] extractedTextBytes, byte[][] htmlContentBytes, Encoding enc) 
		{
			int htmlOffset = 2*INT_SIZE;
			int offset=0;
			int index = -1;
			int count=0;
			ArrayList markers = new ArrayList();

			try
			{
				// Each element must be a string, or the cast throws and the split returns 0.
				foreach(string excerpt in excerpts) {
					// Excerpts are encoded like the page so that byte offsets line up.
					byte[] bExcerpt = enc.GetBytes(excerpt);
					if(excerpt.Equals("")){
						continue;
					}
					// Searching on from the previous match lets repeated excerpts map to
					// successive occurrences; if that fails, the search restarts from the page
					// start.
					index=indexOf(html, bExcerpt, offset);
					if(index==-1) {
						index= indexOf(html , bExcerpt);
					}
					if(index==-1) {
						continue;
					}
					markers.Add(new Marker(index,bExcerpt.Length));
					offset = index+bExcerpt.Length;
					// The previous match ended at the last byte, so the search stops.
					if(offset==html.Length) {
						break;
					}
				}
				// filter sorted maraker list
				count = FilterMarkers(markers);
				// The header needs two ints per kept marker.
				htmlOffset = markers.Count*2*INT_SIZE;
				eHeaderBytes[0] = new byte[htmlOffset];
				// add data to the output byte arrays
				CopyHeaderBytes(markers, eHeaderBytes[0], 0);
				extractedTextBytes[0] = new byte[count];
				htmlContentBytes[0] = new byte[html.Length-count];
				SplitExtractedTextHtml(markers, html, extractedTextBytes[0], 
					htmlContentBytes[0]);
				// This is the length of the one-slot outer array, so success returns 1.
				return eHeaderBytes.Length;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			return 0;
		}

		/*
		 * Layout
		 * <header length(int)><extracted text length(int)><header><extracted text><rest of the html>
		 * 
		 * */
		public string addFile(string contentTypeStr, byte[] header, 
			byte[] extractedText, byte[] remHtmlContent) 
		{
			// Each part is compressed on its own, so readers must decompress each on its own.
			if(compressionManager!=null) {
				remHtmlContent = compressionManager.getCompressedBytes(remHtmlContent);
				extractedText = compressionManager.getCompressedBytes(extractedText);
				header = compressionManager.getCompressedBytes(header);
			}
			int intSize = 4;
			// Two length ints plus the parts: an 8-byte header, 5 text bytes and 100 HTML bytes
			// give 121.
			int outSize = intSize*2+header.Length+extractedText.Length+remHtmlContent.Length;
			byte[] outByte = new byte[outSize];
			int offset=0;
			//write eHeader length
			offset = writeInt(header.Length, outByte, offset);
			//write eText length
			offset = writeInt(extractedText.Length, outByte, offset);
			//write eHeader
			Array.Copy(header, 0, outByte, offset, header.Length);
			offset += header.Length;
			//write eText
			Array.Copy(extractedText, 0, outByte, offset, extractedText.Length);
			offset += extractedText.Length;
			//write remHtml
			Array.Copy(remHtmlContent, 0, outByte, offset, remHtmlContent.Length);
			return addRawFile(contentTypeStr, outByte);
		}


		/// to fetch, first get the extractedText and then append it with the rest
		/// of the content to get the complete original content and return it 
		/// this is not efficient as extracted text is available but keeping it like that
		/// for now
		public override PackageStoreContent getContent(string id) {
			PackageStoreContent esc = getRawContent(id);
			if(esc.getContentType().ToLower().IndexOf("text/html")==-1) {
				// added added for non html files
				if(compressionManager!=null) {
					esc.setContent(compressionManager.getUncompressedBytes(esc.getContent()));
				}
				return esc;
			}

			byte[] content = esc.getContent();
			int offset=0;
			int intSize=4;
			// The content must hold at least the two length ints.
			if(content.Length < 2*intSize) {
				throw new PackageStoreException("Invalid content layout for chunkid: "+id);
			}
			int hLength = readInt(content, offset);
			offset += intSize;
			int eLength = readInt(content, offset);
			offset += intSize;
			// Checks both lengths so the copies below stay within the content.
			if(hLength<0 || eLength<0 || hLength>content.Length-offset ||
				eLength>content.Length-offset-hLength) {
				throw new PackageStoreException("Invalid content layout for chunkid: "+id);
			}
			byte[] header = new byte[hLength];
			Array.Copy(content, offset, header, 0, hLength);
			offset+= hLength;
			byte[] eText= new byte[eLength];
			Array.Copy(content, offset, eText, 0, eLength);
			offset+= eLength;
			// Everything after the header and text is the remaining HTML.
			byte[] rHtml = new byte[content.Length-2*intSize-hLength-eLength];
			Array.Copy(content, offset, rHtml, 0, rHtml.Length);

			if(compressionManager!=null) {
				eText = compressionManager.getUncompressedBytes(eText);
				rHtml = compressionManager.getUncompressedBytes(rHtml);
				header = compressionManager.getUncompressedBytes(header);
			}
			rHtml = reGenerateHtmlFile(rHtml, eText, header);			
			esc.setContent(rHtml);
			return esc;
		}

		public byte[] reGenerateHtmlFile(byte[] htmlContent, 
			byte[] extractedTextBytes, byte[] header) {
			int intSize = 4;
			// Adding the cut-out bytes back gives the original page length.
			byte[] output = new byte[htmlContent.Length+extractedTextBytes.Length];
			int i=0;
			int offset=0;
			int hOffset, eOffset;
			int prevOffset=0;
			int eTextOffset=0;
			// Reads the header as 8-byte offset/length pairs until it is used up.
			while(i!=header.Length) {
				hOffset = readInt(header, i);
				i+=intSize;
				eOffset = readInt(header, i);
				i+=intSize;
				// hOffset is the marker's position in the original page and offset the output
				// position, so hOffset-offset is the HTML gap before it. With markers (3,2),(8,1):
				// 3 HTML bytes, 2 text bytes, then 8-5=3 HTML bytes, then 1 text byte, then the
				// tail.
				Array.Copy(htmlContent, prevOffset, output, offset, hOffset-offset);
				prevOffset+=(hOffset-offset);
				offset+=(hOffset-offset);
				Array.Copy(extractedTextBytes, eTextOffset, output, offset, eOffset);
				eTextOffset+=eOffset;
				offset+=eOffset;
			}
			if(prevOffset<htmlContent.Length) {
				Array.Copy(htmlContent, prevOffset, output, offset, 
					htmlContent.Length-prevOffset);
			}
			return output;
		}

		/// <summary>
		/// gets the extracted text file only
		/// assumes flag disambiguation is already done
		/// </summary>
		public override byte[] getExtractedTextContent(string id) {
			// The id encodes the fragment, the byte offset and the stored length.
			int fragID = PackageStore.getFragID(id);
			long offset = PackageStore.getOffset(id);
			int length = PackageStore.getLength(id);
			// The stored record has a checksum before and after it, so reading starts one checksum
			// early.
			byte[] bytes = new byte[length+2*CHECKSUM.Length];
			int read=-1;
			try
			{
				// Locking the fragment's reader keeps concurrent seek and read pairs from mixing.
				lock(readers[fragID]) {
					readers[fragID].Seek(offset-CHECKSUM.Length,SeekOrigin.Begin);
					read = SupportClass.ReadInput(readers[fragID],bytes,0,bytes.Length);
				
					if(!VerifyChecksum(bytes))
					{
						Console.WriteLine("Checksum mismatch Error : Invalid chunkid :{0}",id);
						return null;
					}
					// Removing both checksums leaves the count to compare with the stored length.
					read -= 2*CHECKSUM.Length;
				}
			}
			catch (IOException)
			{
				return null;
			}
			if(read!=length)
				return null;
			// The 50 bytes after the leading checksum hold the content type.
			string contentType = new string(Encoding.UTF8.GetChars(bytes), CHECKSUM.Length,50);
			//added for non html files
			if(contentType.ToLower().IndexOf("text/html")==-1) {
				byte[] psContentBytes = new byte[bytes.Length-50-2*CHECKSUM.Length];
				Array.Copy(bytes, CHECKSUM.Length+50, psContentBytes, 0, psContentBytes.Length);
				// added for non html files
				if(compressionManager!=null) {
					psContentBytes = compressionManager.getUncompressedBytes(psContentBytes);
				}
				return psContentBytes;
			}
			int intSize = 4;
			int offsetInBytes = 50+CHECKSUM.Length;
			// The data ends where the trailing checksum begins.
			int dataEnd = bytes.Length-CHECKSUM.Length;
			if(dataEnd-offsetInBytes < 2*intSize) {
				return null;
			}
			//fetch headerLength
			int hLength = readInt(bytes, offsetInBytes);
			offsetInBytes += intSize;
			//fetch extText length
			int eLength = readInt(bytes, offsetInBytes);
			offsetInBytes += intSize;
			if(hLength<0 || eLength<0 || hLength>dataEnd-offsetInBytes ||
				eLength>dataEnd-offsetInBytes-hLength) {
				return null;
			}
			//dont touch header
			offsetInBytes += hLength;
			byte[] eText = new byte[eLength];
			Array.Copy(bytes, offsetInBytes, eText, 0, eLength);
			
			//decopmress if there's compression
			if(compressionManager!=null) {
				eText = compressionManager.getUncompressedBytes(eText);
			}
			return eText;
		}
	}
}
