namespace Melsatia.PackageStore.Compression
{
	using System;
	using System.Collections;
	using System.IO;
    using Melsatia.PackageStore;
	using IC = ICSharpCode.SharpZipLib;
	
	/// <summary>
	/// A byte range in the page: offset is its start and length its byte count.
	/// </summary>
	public class Marker
	{
		public Marker(int o, int l)
		{
			offset = o;
			length = l;
		}
		public int offset ;
		public int length ;
	}
	
	public class SplitPackageStore:CompressedPackageStore
	{
		protected int PACKAGE_VERSION = 500;
		
		/// <summary>
		/// Orders by offset, and on equal offsets puts the longer marker first. Equal markers also
		/// return 1, which the bubble sort uses only to swap.
		/// </summary>
		public static int compareMarkers(Marker m1, Marker m2)
		{
			if (m1.offset > m2.offset)
			{
				return 1;
			}
			else if (m1.offset == m2.offset)
			{
				if (m1.length <= m2.length)
				{
					return 1;
				}
				else
				{
					return - 1;
				}
			}
			else
			{
				return - 1;
			}
		}

		/// <summary>
		/// Sorts the markers, drops any marker contained in the one before it, and trims partial
		/// overlaps, leaving disjoint ascending ranges. Returns their total length.
		/// </summary>
		public int FilterMarkers(ArrayList markers)
		{
			sort(markers);

			Marker m1, m2;

			for (int i = 0; i < markers.Count - 1; i++)
			{
				m1 = (Marker) markers[i];
				m2 = (Marker) markers[i + 1];

				// The markers overlap when the last byte of m1 is at or after the start of m2.
				if (m1.offset + m1.length - 1 >= m2.offset)
				{
					if (m1.offset + m1.length - 1 >= m2.offset + m2.length - 1)
					{
						// merge two markers

						markers.RemoveAt(i + 1);
						// Steps back so the new neighbour at i+1 is compared with the same m1
						// again.
						i--;
					}
					else
					{
						// cut the overlapping part off the second marker
						m2.length = m2.offset + m2.length - 1 - (m1.offset + m1.length - 1);
						m2.offset = m1.offset + m1.length;

						markers.RemoveAt(i + 1);
						markers.Insert(i + 1, m2);
					}
				}
			}

			int total = 0;
			for (int i = 0; i < markers.Count; i++)
			{
				m1 = (Marker) markers[i];
				total += m1.length; // accumulate the length of excerpts
			}

			return total;
		}

		private static void print(ArrayList marker)
		{
			Marker curMarker;
			for(int i=0;i<marker.Count;i++)
			{
				curMarker = (Marker) marker[i];
				Console.WriteLine("{0}:{1}", curMarker.offset, curMarker.length);
			}
		}

		/// <summary>
		/// Bubble sort using compareMarkers; the lists are short.
		/// </summary>
		private static void
		sort(ArrayList markers)
		{
			for (int i = 0; i < markers.Count - 1; i++)
			{
				for (int j = markers.Count - 1; j > i; j--)
				{
					if (compareMarkers((Marker) markers[j - 1], (Marker) markers[j]) == 1)
					{
						// swap
						Marker tmp = (Marker) markers[j - 1];
						markers[j - 1] = markers[j];
						markers[j] = tmp;
					}
				}
			}
		}
		
		//Convert the headerMarkersList into an byte array of integers, into the results array.
		public void CopyHeaderBytes(ArrayList headerMarkersList, byte[] output, int offset)
		{
			for (int i = 0; i < headerMarkersList.Count; i++)
			{
				Marker marker = (Marker) headerMarkersList[i];
				offset = writeInt(marker.offset, output, offset);
				offset = writeInt(marker.length, output, offset);
			}
		}
		
		/// <summary>
		/// Markers must be sorted and disjoint. Bytes inside markers go to extractedTextBytes and
		/// all other bytes go to htmlContentBytes, both in order.
		/// </summary>
		public void SplitExtractedTextHtml(ArrayList headerMarkersList, byte[] fullHtmlBytes, byte[] extractedTextBytes, byte[] htmlContentBytes)
		{
			int extractPos = 0; // extracted position pointer
			int htmlPos = 0; // html content position pointer
			int prevCopyPos = 0; //the position pointer to just after the previous extract
			try
			{
				for (int i = 0; i < headerMarkersList.Count ; i++)
				{
					Marker mark = (Marker) headerMarkersList[i];
					System.Array.Copy(fullHtmlBytes, prevCopyPos, htmlContentBytes, htmlPos, (mark.offset - prevCopyPos));
					System.Array.Copy(fullHtmlBytes, mark.offset, extractedTextBytes, extractPos, mark.length);
					// htmlPos gives the number of markup bytes copied so far, so markers store
					// offsets in the full page and not in the markup.
					htmlPos += (mark.offset - prevCopyPos);
					extractPos += mark.length;
					prevCopyPos = mark.offset + mark.length;
				}
				// last bytes of data
				if (htmlPos < htmlContentBytes.Length)
				{
					System.Array.Copy(fullHtmlBytes, prevCopyPos, htmlContentBytes, htmlPos, (htmlContentBytes.Length - htmlPos));
				}
			}
			catch (System.Exception ex)
			{
				// Exceptions are printed and swallowed, so the output arrays may be left partly
				// filled.
				Console.WriteLine(ex.ToString());
			}
		}
		
		public static int indexOf(byte[] source, byte[] pattern)
		{
			return indexOf(source, pattern, 0);
		}
		
		
		/// <summary>
		/// Naive byte search from startPos; returns the first match index or -1. An empty pattern
		/// matches at startPos.
		/// </summary>
		public static int indexOf(byte[] source, byte[] pattern, int startPos)
		{
			if (startPos < 0)
				startPos = 0;
			try
			{
				// The last possible start is source.Length - pattern.Length, where the pattern
				// ends exactly at the end of the source.
				for (; startPos < source.Length - pattern.Length + 1; startPos++)
				{
					int iSourcePos = startPos;
					
					int iPatternPos;
					
					for (iPatternPos = 0; (iPatternPos < pattern.Length) && (iSourcePos < source.Length); iPatternPos++, iSourcePos++)
					{
						if (pattern[iPatternPos] != source[iSourcePos])
						{
							break;
						}
					}
					if (iPatternPos == pattern.Length)
						return startPos;
				}
			}
			catch (System.Exception ex)
			{
				Console.WriteLine("In IndexOf!@!!!!!!!!!!!!!");
                Console.WriteLine(ex.ToString());
			}
			return - 1;
		}

		public SplitPackageStore(System.String packageName, PackageStore.TYPE packageType, PackageStore.COMPRESSIONTYPE compressionType, PackageStore.ACCESS accessMode) : base(packageName, packageType, compressionType, accessMode)
		{
			this.packageType = PackageStore.PACKAGETYPE.Split;
		}

		public override int getPackageVersion()
		{
			return PACKAGE_VERSION;
		}
		
		
		/*
		* To generate a new data format i.e. if there is any wordsjust before and after
		* the any extracted text it has to be left un-extracted, since synthesis doesn’t happen
		* across different sentences this wont be an issue.
		*/
		
		//added enc for string conversion
		public int getNewDataFormatSorted(byte[] html, ArrayList excerpts, byte[][] eHeaderBytes, byte[][] extractedTextBytes, byte[][] htmlContentBytes, System.Text.Encoding enc)
		{
			int start = 2 * INT_SIZE;
			int prevStopPos = 0;
			int stopPos = - 1;
				
			int length = 0;
				
			ArrayList markerList = new ArrayList();

			try
			{
				foreach (string excerpt in excerpts)
				{
					byte[] excerptBytes = enc.GetBytes(excerpt);
					// Empty excerpts are skipped, since they would match anywhere.
					if (! excerpt.Equals(""))
					{
						// Searches from the end of the previous match so repeated phrases map to
						// successive occurrences in the page.
						stopPos = indexOf(html, excerptBytes, prevStopPos);
				
						if (stopPos == - 1)
						{
							//backtrack
							stopPos = indexOf(html, excerptBytes, 0);
						}
						if (stopPos != - 1)
						{
					
							markerList.Add(new Marker(stopPos, excerptBytes.Length));
	
							prevStopPos = stopPos + excerptBytes.Length;
							// Stops once a match reaches the end of the page, because no later
							// excerpt can be found after it.
							if (prevStopPos == html.Length)
							{
								break;
							}
						}
					}
				}
			
			
				length = FilterMarkers(markerList);

				// Each marker takes 8 bytes; 3 markers give a 24-byte header.
				start = markerList.Count * 2 * INT_SIZE;
			
				eHeaderBytes[0] = new byte[start];
			
				CopyHeaderBytes(markerList, eHeaderBytes[0], 0);
			
				extractedTextBytes[0] = new byte[length];
				// The markup holds every byte outside the markers; this only works because
				// FilterMarkers made them disjoint.
				htmlContentBytes[0] = new byte[html.Length - length];

				SplitExtractedTextHtml(markerList, html, extractedTextBytes[0], htmlContentBytes[0]);
				// Returns the length of eHeaderBytes, not a byte count; any nonzero value means
				// success.
				return eHeaderBytes.Length;
			}
			catch (System.Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			return 0;
		}
		
		//Added new function, so that we can add the file with 3 different byte array values and store it accordingly!
		public System.String addFile(System.String contentTypeStr, byte[] header, byte[] extractedText, byte[] remHtmlContent)
		{

			// Sections are compressed before their lengths are written, so the stored lengths are
			// compressed sizes.
			if (compressionManager != null)
			{
				remHtmlContent = compressionManager.getCompressedBytes(remHtmlContent); // compress the content
				extractedText = compressionManager.getCompressedBytes(extractedText); // compress the content
				header = compressionManager.getCompressedBytes(header); // compress header too
			}

			int intSize = 4; // sizeof(int)
			int totalSize = (2 * intSize) + header.Length + extractedText.Length + remHtmlContent.Length;

			//Dump everything into 1 byte array and then call the original function
			byte[] dumpContent = new byte[totalSize];
			int position = 0;
			// write 4 bytes for the length of header
			position = writeInt(header.Length, dumpContent, position);
		
			// write 4 bytes for the length of extracted text
			position = writeInt(extractedText.Length, dumpContent, position);
		
			// write header
			System.Array.Copy(header, 0, dumpContent, position, header.Length);
			position += header.Length;
		
			// write extracted text(All the important text)
			System.Array.Copy(extractedText, 0, dumpContent, position, extractedText.Length);
			position += extractedText.Length;
		
			// write html content without extracted text
			System.Array.Copy(remHtmlContent, 0, dumpContent, position, remHtmlContent.Length);

			//Still calling the originalFunction without any compression or any extra handling!
			return addRawFile(contentTypeStr, dumpContent);
		}
		
		public override PackageStoreContent getContent(System.String id)
		{
			PackageStoreContent rawContent = getRawContent(id);
		    
		
			// Non-HTML items are stored as one compressed block, while HTML items use the split
			// layout.
			if (rawContent.getContentType().ToLower().IndexOf("text/html") == -1)
			{
				if (compressionManager != null)
				{
					rawContent.setContent(compressionManager.getUncompressedBytes(rawContent.getContent()));
				}
		    
				// if non html content then just return the byte array. (old non-extraction framework)
				return rawContent;
			}
		
			byte[] composedContent = rawContent.getContent();
		
			int start;
			int len1;
			int len2;
		
			int intSize = 4;

			start = 0;
		
			// read 4 bytes for the length of header
			len1 = readInt(composedContent, start);
				
			start += intSize;
		
			// read 4 bytes for the length of extracted text
			len2 = readInt(composedContent, start);
				
			start += intSize;

			// The sum is done in long so two large lengths cannot overflow and pass the check.
			if (len1 < 0 || len2 < 0 || (long) len1 + len2 > composedContent.Length - start)
			{
				throw new PackageStoreException("Invalid section lengths in content " + id);
			}
		
			byte[] headerBytes = new byte[len1];
			// get header
			System.Array.Copy(composedContent, start, headerBytes, 0, len1);
		
			start += len1;
		
			byte[] extractedTextContent = new byte[len2];
			// get extracted text content
			System.Array.Copy(composedContent, start, extractedTextContent, 0, len2);

			start += len2;
		
			// The markup takes whatever bytes remain after both length fields and both sections.
			byte[] htmlContent = new byte[composedContent.Length - (2 * intSize) - len1 - len2];
		
			// get html content
			System.Array.Copy(composedContent, start, htmlContent, 0, htmlContent.Length);
		
			if (compressionManager != null)
			{
				extractedTextContent = compressionManager.getUncompressedBytes(extractedTextContent); // decompress the extracted content
				htmlContent = compressionManager.getUncompressedBytes(htmlContent); // decompress the html content
				headerBytes = compressionManager.getUncompressedBytes(headerBytes); // decompress the header too.
			}
		
			// reassemble the original html
			htmlContent = reGenerateHtmlFile(htmlContent, extractedTextContent, headerBytes);
			rawContent.setContent(htmlContent);
		
			return rawContent;
		}
	
		
		/*
		* Function to regenerate the original html file from htmlContent and
		* excerptText. This is used for back compatibility, i.e after extraction earlier existing applications
		* can use the modified PackageStorecode
		*/
		public byte[] reGenerateHtmlFile(byte[] htmlContent, byte[] extractedTextBytes, byte[] header)
		{
			int intSize = 4;
			byte[] htmlPlusExtracted = new byte[htmlContent.Length + extractedTextBytes.Length];
			int pos = 0;
			int htmlPos = 0;
			int extractedPos = 0;
			int writePos = 0;
			int intSkip;
			int markerLength;
			while (pos != header.Length)
			{
				intSkip = readInt(header, pos);
				pos += intSize;
				markerLength = readInt(header, pos);
				pos += intSize;
				// copy in blocks
				System.Array.Copy(htmlContent, htmlPos, htmlPlusExtracted, writePos, (intSkip - writePos));
				htmlPos += (intSkip - writePos);
				writePos += (intSkip - writePos);
			
				System.Array.Copy(extractedTextBytes, extractedPos, htmlPlusExtracted, writePos, markerLength);
				extractedPos += markerLength;
				writePos += markerLength;
			}
			if (htmlPos < htmlContent.Length)
			{
				System.Array.Copy(htmlContent, htmlPos, htmlPlusExtracted, writePos, (htmlContent.Length - htmlPos));
			}
			return htmlPlusExtracted;
		}

		/// <summary>
		/// Reads only the extracted text of an item straight from its fragment file, verifying the
		/// checksum on each side of the record. Returns null on read error, checksum mismatch,
		/// short read or bad lengths.
		/// </summary>
		public override byte[] getExtractedTextContent(System.String id)
		
		{
			int fragIdInt = getFragID(id);

			// read the length of the given item
			long iter = getOffset(id);
			int iLen = getLength(id);

			// create the proper length array
			byte[] lenByteArray = new byte[iLen + (2 * CHECKSUM.Length)];

			// try opening the file we need
            int lengthRead = -1;
            try
            {
                // Locking the fragment reader keeps the seek and the read together when other
                // threads use the same reader.
                lock (readers[fragIdInt])
                {
                    // lets find the file data
                    readers[fragIdInt].Seek(iter - CHECKSUM.Length, System.IO.SeekOrigin.Begin);
					/* this piece of code verifies that the data retrieved is correct */
					lengthRead = SupportClass.ReadInput(readers[fragIdInt], lenByteArray, 0, lenByteArray.Length);

					if (!this.VerifyChecksum(lenByteArray))
					{
						Console.WriteLine("Checksum mismatch Error : Invalid chunkid :{0}", id);
						return null;
					}
					
					//Correcting to remove 2*checksum from returned length
					lengthRead -= 2 * CHECKSUM.Length;

				}

            }

            catch (System.IO.IOException)
            {
                return null;
            }

            if (lengthRead != iLen)
            {
                return null;
            }

			// Reads the first 50 bytes of the payload as the content-type field, decoded as UTF-8.
			string contentType = new String(System.Text.Encoding.UTF8.GetChars(lenByteArray), CHECKSUM.Length, 50);

			if (contentType.ToLower().IndexOf("text/html") == -1)
			{
				// Non-HTML payload is everything between the type field and the trailing checksum.
				byte[] temp = new byte[lenByteArray.Length - 50 - (2 * CHECKSUM.Length)];

				System.Array.Copy(lenByteArray, (CHECKSUM.Length + 50), temp, 0, temp.Length);

				if (compressionManager != null)
				{
					temp = compressionManager.getUncompressedBytes(temp); // decompress the content
				}

				return temp;
			}

			int pos = (50 + CHECKSUM.Length); // checksum at the begining, content type

			int intSkip = 4;
			int len1 = readInt(lenByteArray, pos);
			pos += intSkip;
			int len2 = readInt(lenByteArray, pos);
			pos += intSkip;

			if (len1 < 0 || len2 < 0 || (long) len1 + len2 > lenByteArray.Length - pos)
			{
				return null;
			}

			// Skips the header section, which is not needed to return the text.
			pos += len1;
			// get extracted text content
			byte[] extractedTextContent = new byte[len2];
			System.Array.Copy(lenByteArray, pos, extractedTextContent, 0, len2);

			if (compressionManager != null)
			{
				extractedTextContent = compressionManager.getUncompressedBytes(extractedTextContent); // decompress the content
			}
			return extractedTextContent;
		}
	}
}
