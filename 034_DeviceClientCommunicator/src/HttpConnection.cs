/*
 * Frames TCP traffic as HTTP-style messages. Each outgoing payload is preceded by a header string
 * built by HttpHeaders. Incoming bytes are split into header and body at the CR LF CR LF that ends
 * a header, and the body length comes from that header. ReceiveData keeps its parsing position in
 * fields between calls, so several messages read in one socket receive are returned one per call,
 * and a body split across receives is assembled over several calls. In buffered mode a whole body
 * comes back in a freshly sized array; in unbuffered mode each fragment comes back in one reused
 * array. Failures are reported as negative bytesRead values and close the connection.
 */
using System;
using System.Net.Sockets;
using log4net;

namespace DeviceClientCommunicator
{
	/// <summary>
	/// Summary description for HttpConnection.
	/// </summary>
	///
	/// If a header that signifies a content length is present , it extracts that, otherwise it simply assumes
	/// that that bit that follows the header is the entire content.
	/// If a number of headers follow them, it assumes that there is a set of headers with associated content
	/// follows all of them.....
	///
	public class HttpConnection : SocketClass, IConnection
	{
		/// <summary>
		/// Upper bound on header bytes accumulated for one message; once a header would grow past
		/// it, GetNextHeader sets partHeaderLength to -1.
		/// </summary>
		private const int MaxHeaderLength = 1000;

		/// <summary>
		/// partHeader collects header bytes, possibly across several receives, until the terminator
		/// is found.
		/// </summary>
		private	byte[] partHeader;
		/// <summary>
		/// Holds the whole body in buffered mode and is reallocated to ContentLength for every
		/// message.
		/// </summary>
		private byte[] tempBuffer;
		/// <summary>
		/// Reused for every unbuffered fragment, so its contents are only valid until the next
		/// ReceiveData call.
		/// </summary>
		private byte[] tempBuffer_unbuffered;

		protected bool isBuffered;
		/// <summary>
		/// In buffered mode a header declaring a larger body closes the connection; with the
		/// default of 60000, a declared length of 70000 fails with ERR_READ_FAILURE.
		/// </summary>
		protected int MaxContentLength = 60000;

		private int partHeaderLength;
		/// <summary>
		/// Index in the base receive buffer where unparsed bytes begin; ReceiveData and
		/// GetNextHeader both advance it.
		/// </summary>
		private int startofHeader;
		/// <summary>
		/// Number of bytes the last GetNextHeader call consumed starting at startofHeader,
		/// including the four terminator bytes when they were found.
		/// </summary>
		private int dataCopied;
		private int tempBufferOffset; 
		/// <summary>
		/// Count of valid bytes in buffer from the most recent socket receive.
		/// </summary>
		private int BytesInBufferArray;

		private long ContentLength;
		/// <summary>
		/// Body bytes still expected from later receives; zero when no body is pending.
		/// </summary>
		private long bytesLeft;
		/// <summary>
		/// True while buffer still holds bytes that have not been parsed, so the next loop pass
		/// parses them instead of receiving.
		/// </summary>
		private bool MoreDataPresent;
		public HttpConnection() : this(null)
		{
		}


		public HttpConnection(Socket s) : base(s)
		{
			partHeader = new byte[MAXBUFFERSIZE];
			tempBuffer_unbuffered = new byte[MAXBUFFERSIZE];
			ContentLength = tempBufferOffset = 0;
			partHeaderLength= 0;
			isBuffered = true;
			MoreDataPresent = false;
			tempBufferOffset = 0;
    	}
		
		
		/// <summary>
		/// Sends data to a connected socket.
		/// If no data is given, only the headers are sent.
		/// </summary>
		/// <param name="data">byte stream representing the array</param>
		/// <param name="offset">offset at which to </param>
		public virtual int SendData(string GetString, byte[] data, int offset, int length)
		{
			// With an empty GetString the header carries no path; otherwise the path is
			// host/GetString. length is also the content length declared in the header.
			string headerStr;
			if (GetString == string.Empty)
			{
				headerStr = HttpHeaders.CreateHeader(null, (this.host + this.port.ToString()),length);
			}
			else
			{
				headerStr = HttpHeaders.CreateHeader(this.host + "/" + GetString,
					(this.host),length);
			}

			// The header goes out on its own before the payload. If the socket reports zero or -1
			// bytes sent, the payload is not sent and -1 is returned.
			if (base.SendData(byteToStringConverter.GetBytes(headerStr),
					0, byteToStringConverter.GetByteCount(headerStr)) > 0)
			{
				// A null or empty array, or a zero length, sends only the header and returns 0;
				// otherwise the result is the byte count of the payload send.
				if((data == null) || (data.Length == 0) || length == 0)
				{
					return 0;
				}
				else				
					return base.SendData(data, offset, length);
			}
			else
				return -1;

		}
		
		/// <summary>
		/// First checks if there is data being copied currently. If so continue to do so.
        /// Else look if full header has been recieved.
        ///
        /// If so look for headers for content length, if not then switch to buffered receive mode
        /// If a header has been recieved.. look for content length. If not reset and start reading
        /// again.
		/// </summary>
		public override byte[]	ReceiveData(out int bytesRead)
		{	
			// Each pass either parses buffered bytes (MoreDataPresent) or receives new bytes and
			// applies them to a pending body. It only exits by returning.
			while (true)
			{
				if (MoreDataPresent)
				{
					// GetNextHeader returns true only when a complete header has been found from
					// startofHeader. A partial header stays in partHeader, and control falls
					// through to receive more bytes.
					while (GetNextHeader(BytesInBufferArray))
					{
						if (partHeaderLength < 0)					
						{
							partHeaderLength = 0;
							Close();
							bytesRead = ERR_HEADER_TOO_LONG;
							return null;
						}

						// After the length is read from the accumulated header, startofHeader
						// moves past the consumed header bytes so that it points at the first body
						// byte.
						ContentLength = HttpHeaders.GetContentLength(partHeader, 0,
							partHeaderLength);
						partHeaderLength = 0;
						startofHeader += dataCopied;
						// A negative length discards this header, and the loop looks for another
						// header in the remaining bytes.
						if (ContentLength < 0)
						{
							partHeaderLength = 0;
							continue;
						}
						if (isBuffered)
						{
							if (ContentLength > MaxContentLength)
							{
								MoreDataPresent = false;
								Close();
								bytesRead = ERR_READ_FAILURE;
								return null;
							}
							tempBuffer = new byte[ContentLength];
							tempBufferOffset = 0;
						}

						// The whole body is already in this receive. Example: 500 bytes received,
						// header ends so startofHeader is 100, ContentLength 300. Bytes 100 to 399
						// are copied and startofHeader becomes 400, and MoreDataPresent stays true
						// so the next call parses the header at 400.
						if (ContentLength <= (BytesInBufferArray - startofHeader))
						{
							// Need to copy all the stuff..
							if (isBuffered)
							{
								Buffer.BlockCopy(buffer, startofHeader,
									tempBuffer, tempBufferOffset, (int)(ContentLength));
							}
							else
							{
								Buffer.BlockCopy(buffer, startofHeader,
									tempBuffer_unbuffered, 0, (int)(ContentLength));
							}
							if (ContentLength < (BytesInBufferArray - startofHeader))
							{
								MoreDataPresent = true;
                                startofHeader += (int)ContentLength;									
							}
							else
								MoreDataPresent = false;
								
							bytesRead = (int)ContentLength;

							if (isBuffered)
								return tempBuffer;
							else
								return tempBuffer_unbuffered;
						}

						//Copying a part and calling receive again for the next try..							
						MoreDataPresent = false;
						// Only part of the body is here. Example: 500 bytes received,
						// startofHeader 100, ContentLength 1000. The 400 available bytes are
						// copied now, and bytesLeft of 600 is filled by later receives.
						tempBufferOffset = BytesInBufferArray - startofHeader;
						bytesLeft = ContentLength - tempBufferOffset;

						if (isBuffered)
						{
							Buffer.BlockCopy(buffer, startofHeader,
								tempBuffer, 0, tempBufferOffset);
						}
						else
						{
							// Unbuffered mode hands back the partial fragment at once. When none
							// of the body is in this buffer yet, it breaks out to receive instead.
							if (tempBufferOffset > 0)
							{
								Buffer.BlockCopy(buffer, startofHeader,
									tempBuffer_unbuffered, 0, tempBufferOffset);
								bytesRead = tempBufferOffset;
								return tempBuffer_unbuffered;
							}
						}
						// Buffered mode leaves the partial body in tempBuffer and goes on to
						// receive the rest.
						break;
					}

					// Reached when GetNextHeader returned false; a header that overflowed
					// MaxHeaderLength is treated the same way as inside the loop.
					if (partHeaderLength < 0)					
					{
						partHeaderLength = 0;
						Close();
						bytesRead = ERR_HEADER_TOO_LONG;
						return null;
					}
					
					// The bytes are either used up or hold only an incomplete header, so the flag
					// is cleared to make the next pass read from the socket.
					if (MoreDataPresent)
					{
						MoreDataPresent = false;
					}
					continue;
				}

				// A new receive overwrites buffer from index 0, so parsing restarts there.
				startofHeader = 0;
				base.ReceiveData(out bytesRead);
				System.Console.WriteLine("Read {0} bytes", bytesRead);
				MoreDataPresent = true;
				BytesInBufferArray = bytesRead;
				// Zero bytes (peer closed) or a receive failure ends the connection.
				if (bytesRead <= 0) 
				{
					MoreDataPresent = false;
					bytesRead = ERR_READ_FAILURE;
					Close();
					return null;
				}
					
				// The whole receive belongs to the pending body. When no body is pending,
				// bytesLeft is 0 and neither branch applies, so the next pass parses these bytes
				// as a new header.
				if (bytesLeft >= BytesInBufferArray)
				{
					//need everything in the buffer.
					if (isBuffered)
					{
						Buffer.BlockCopy(buffer, 0, tempBuffer, tempBufferOffset, BytesInBufferArray);

					} 
					else
					{
						Buffer.BlockCopy(buffer, 0, tempBuffer_unbuffered, 0, BytesInBufferArray);
					}
					tempBufferOffset += BytesInBufferArray;
					bytesLeft -= BytesInBufferArray;						
					MoreDataPresent = false;
					// Buffered mode returns only once the full body has arrived; otherwise the
					// loop receives again.
					if (bytesLeft == 0 && isBuffered)
					{
						bytesRead = tempBufferOffset;							
						return tempBuffer;
					}
					if (!isBuffered)
					{
						// If content is one big blob in unbuffered mode and it is received in 
						// two different pkts.. then bytesread will be equal to ContentLength.. even if
						// the remote (receiving that data) read it one blob. It shouldnt matter since
						// the callers will not be dependant on the bytesread count if urs buffered.
						bytesRead = BytesInBufferArray;
						return tempBuffer_unbuffered;
					}
				}
				else if (bytesLeft > 0)
				{
					// The body ends inside this receive. Example: bytesLeft 200 and 500 bytes
					// received. The first 200 complete the body, startofHeader becomes 200, and
					// the next call parses the remaining 300 bytes as a header.
					if (bytesLeft < BytesInBufferArray)
					{
						// there may be more content which came after the buffer end.							
						if (isBuffered)
						{
							Buffer.BlockCopy(buffer, 0, tempBuffer, tempBufferOffset, (int)(bytesLeft));
						}
						else
						{
							Buffer.BlockCopy(buffer, 0, tempBuffer_unbuffered, 0, (int)(bytesLeft));
						}
						startofHeader = (int) bytesLeft;
						tempBufferOffset +=	(int)bytesLeft;
						// Buffered mode reports the full body length; unbuffered mode reports only
						// this last fragment.
						if (!isBuffered)
							bytesRead = (int)bytesLeft;
						else
							bytesRead = tempBufferOffset;
						bytesLeft = 0;
						// Resets the body counters so the next message starts from an empty state.
						tempBufferOffset = 0;		
						MoreDataPresent = true;
						if (isBuffered)
							return tempBuffer;
						else
							return tempBuffer_unbuffered;
					}
				}						
			}
		}    

		/// <summary>
		/// Returns raw socket bytes without header parsing and without touching the parsing fields.
		/// </summary>
		public virtual byte[] UnbufferedReceiveData(out int bytesRead)
        {
            return base.ReceiveData(out bytesRead);
        }

		/// <summary>
		/// Scans from startofHeader for CR LF CR LF and appends the scanned bytes, including the
		/// terminator, to partHeader. Example: startofHeader 0 and terminator at index 96 gives
		/// dataCopied 100. If no terminator is found, all remaining bytes are appended and false is
		/// returned.
		/// </summary>
		private bool GetNextHeader(int length)
		{
			bool foundFullHeader = false;
			int currentIndex = startofHeader;
			// Stopping at length-3 keeps the four-byte comparison inside the received bytes.
			for (; currentIndex < length-3; currentIndex++)
			{
				if ((buffer[currentIndex]   == 13) &&
					(buffer[currentIndex+1] == 10) && 
					(buffer[currentIndex+2] == 13) && 
					(buffer[currentIndex+3] == 10))
				{
					foundFullHeader = true;
					break;
				}
			}
			if (foundFullHeader)
				dataCopied = (currentIndex - startofHeader) + 4;
			else
				dataCopied = length - startofHeader;
			// When the total would exceed MaxHeaderLength, nothing is copied and partHeaderLength
			// becomes -1. Callers detect that value and close the connection with
			// ERR_HEADER_TOO_LONG.
			if ( partHeaderLength + dataCopied > MaxHeaderLength)
			{
				partHeaderLength = -1;				
				foundFullHeader = false;
			}
			else
			{
				Buffer.BlockCopy(buffer, startofHeader, partHeader, partHeaderLength,
					dataCopied) ;
				partHeaderLength += dataCopied;
			}
			return foundFullHeader;
		}

		public int SetMaxContentLength
		{
			set
			{
				MaxContentLength = value;
			}
			get
			{
				return MaxContentLength;
			}
		}

		/// <summary>
		/// The setter ignores its value; the getter reports the length parsed from the most recent
		/// header.
		/// </summary>
		public long GetContentLength
		{
			set
			{
			}
			get
			{
				return ContentLength;
			}
		}
		
		public long GetBytesLeft
		{
			set
			{
			}
			get
			{
				return bytesLeft;
			}
		}

		/// <summary>
		/// Selects tempBuffer or tempBuffer_unbuffered as the body target. It defaults to true from
		/// the constructor.
		/// </summary>
		public bool Buffered
		{
			set
			{
				isBuffered = value;
			}
			get
			{
				return isBuffered;
			}
		}

		/// <summary>
		/// Sends data while buffer is being in-lined in the http header.
		/// </summary>
		/// <param name="data">data to be sent</param>
		/// <param name="offset">offset of the data to be sent</param>
		/// <param name="length">length of the data from offset to be sent</param>
		/// <param name="ContentLength">length of the content to be sent</param>
		public int SendData(byte[] data, int offset , int length, 
			long ContentLength)
		{
			
			// Passing -1 as ContentLength skips the header, so further chunks of a body whose
			// length was announced earlier go out as raw bytes. Returns the payload send result,
			// or 0 when length is 0.
			if (ContentLength != -1)
			{
				string headerStr = HttpHeaders.CreateHeader(null, (host + port.ToString()),ContentLength);
				base.SendData(byteToStringConverter.GetBytes(headerStr), 0,							
					byteToStringConverter.GetByteCount(headerStr));
			}
			if (length > 0)					
				return base.SendData(data, offset, length);		
			return 0;
		}			

		/// <summary>
		/// These negative values are returned through bytesRead of ReceiveData.
		/// </summary>
		private static readonly int ERR_HEADER_TOO_LONG = -3;
		private static readonly int ERR_READ_FAILURE = -1;
	}
}
