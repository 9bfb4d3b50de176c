using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Drawing.Imaging;

using log4net.Appender;

using Melsatia.Utilities;
using Melsatia.Store;
using Melsatia.Globalization;
using Melsatia.Settings;
using Melsatia.WebServer.Requests.Handler;
using Melsatia.WebServer.Requests;

namespace Melsatia.WebServer
{
	/// <summary>
	/// Reads one request from a Connection, parses the request line, headers and any form body,
	/// then passes it to a handler chosen by request type.
	/// </summary>
	internal class WebRequest
	{
		private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(WebRequest)); 

        /// <summary>
        /// Caps the accumulated header bytes and the size of each read while the body is read.
        /// </summary>
        const int maxHeaderBytes = 32768;
        const string ERROR_HTML_TEMPLATE = "melsatiaerr.html";

        readonly string MELSATIA_TOKEN = Utils.MELSATIA_TOKEN;

		#region Instance Fields
		private Connection _conn;
		private byte[] _headerBytes;

		private int _startHeadersOffset; 
		private int _endHeadersOffset;

		private ArrayList _headerByteStrings;

		private byte[] _body = null;
		private string _verb = null;
		private string _url = null;
		private string _protocol = "HTTP/1.0";

		private string _requestType = null;
		private string _path = null;
		private string _queryString = null;
		private string _filePath = null;
		private QueryString _queryStringObject = null;
		private HttpHeaders _headers = null;
        private Resource rm = Resource.Instance.GetResource();

        private MelsatiaErrorRH _errorpageRH = null ; 
        #endregion

		#region Class methods
		public WebRequest(Connection c)
		{
			this._conn = c;
		}
		/*		
		 * reads a chunk of data from the port
		 */        
		private bool TryReadingEverything()
		{
			byte[] b = _conn.ReadRequestBytes(maxHeaderBytes); 
			if(b == null || b.Length == 0)
				return false;
			if(_headerBytes != null)
			{
				int newLength = b.Length + _headerBytes.Length;
				// Past the limit the buffer is dropped and reading stops; HandleRequest then sees
				// the header lines from the last pass, or none.
				if (newLength > maxHeaderBytes) { 
					_headerBytes = null;
					b = null;
					return false; 
				}
				byte[] newBytes = new byte[newLength]; 
				Buffer.BlockCopy(_headerBytes, 0, newBytes, 0, _headerBytes.Length);
				Buffer.BlockCopy(b, 0, newBytes, _headerBytes.Length, b.Length);
				_headerBytes = newBytes; 
			}else{
				_headerBytes = b; 
			}            
			// Offsets are reset because the whole buffer is parsed again from the start after each
			// append.
			_startHeadersOffset = -1;
			_endHeadersOffset = -1;
			_headerByteStrings = new ArrayList();
			ByteParser parser = new ByteParser(_headerBytes);
			while(true)
			{
				ByteString line = parser.ReadLine();
				if(line == null)
					break;                
				if(_startHeadersOffset < 0)
					_startHeadersOffset = parser.CurrentOffset;
				if(line.IsEmpty)
				{
                    // The blank line ends the headers; this offset is where body bytes begin in
                    // _headerBytes.
                    _endHeadersOffset = parser.CurrentOffset;
					break; 
				}
				_headerByteStrings.Add(line);
			}      
			return true;
		}
        


		private void ReadEverything()
        {
            // Loops until the blank line is seen; a failed read leaves _endHeadersOffset at -1.
            _headerBytes = null;
			do
            {
				if(!TryReadingEverything())
					return;                                
			}while(_endHeadersOffset < 0);           
		}

        private void ParseRequestLine()
        {
			// Request line: verb, url and an optional protocol. With fewer than two or more than
			// three parts nothing is set, _requestType stays null and a 400 follows.
			if(_headerByteStrings.Count == 0)
				return;
			ByteString[] parts = ((ByteString)_headerByteStrings[0]).Split(' ');
			if(parts == null || parts.Length < 2 || parts.Length > 3)
				return;
			_verb = parts[0].GetString();
			ByteString url = parts[1];
			_url = url.GetString();
			if(parts.Length == 3)
				_protocol = parts[2].GetString();
			else
				_protocol = "HTTP/1.0";
			int i = _url.IndexOf('?');
			// A '?' at index 0 is not treated as a query separator.
			if(i > 0)
			{
				_path = _url.Substring(0, i);
				_queryString = _url.Substring(i + 1);
				_queryStringObject = QueryString.Create(_queryString);
			}
			else
			{
				_queryStringObject = QueryString.Create(string.Empty);
				_path = _url;
			}
			if(_path.IndexOf('%') >= 0)
				_path = UrlUtility.UrlDecode(_path);
			if(_path.Length > MELSATIA_TOKEN.Length + 1)
			{
				int j = _path.IndexOf('/', MELSATIA_TOKEN.Length + 1);
                if (j >= 0)
				{                    
					_requestType = _path.Substring(0, j).ToLower();
					int lastSlashIndex = _path.LastIndexOf('/');
					int dotCharIndex = _path.LastIndexOf('.');
					// The file name is kept only when the last dot falls in the final segment.
					if(dotCharIndex > lastSlashIndex)
						_filePath = _path.Substring(lastSlashIndex + 1);
					return;
				}
			}
			// Short paths, or paths with no further slash, use the whole lowercased path as the
			// type.
			_requestType = _path.ToLower();

        }

		private void ParsePostedContent()
        {
            int conLength = 0;
            string contentLen;

            contentLen = _headers.GetValue(HttpHeaderConstants.GetKnownResponseHeaderName(HttpHeaderConstants.HttpResponseHeader.ContentLength));
            if (contentLen != null)
            {
                try
                {
                    // An unparsable length stays 0, so no body is read.
                    conLength = int.Parse(contentLen);
                }
                catch { }
            }
            if ((_headerBytes.Length) >= _endHeadersOffset)
				_body = ReadHttpBody(conLength);
        }
		/// <summary>
		/// Uses body bytes already buffered after the headers, then reads the rest in chunks of at
		/// most maxHeaderBytes. A null read ends the loop early, so the body can be shorter than
		/// declared. Any exception returns null.
		/// </summary>
		private byte[] ReadHttpBody(int contentLength)
        {
            byte[] buff = null;
			byte[] memBuff = null;
            int bytesToRead = contentLength;
            int bytesToCopy = 0;
            if (contentLength < 1)
            {
                if (contentLength < 0)
                    LOG.ErrorFormat("Content Length: {0}, Path: {1}, Query: {2}", contentLength, _path, _queryString);
                return null;
            }
			try
			{
				MemoryStream bodyStream = new MemoryStream();
				bytesToCopy = _headerBytes.Length - _endHeadersOffset;
				if(bytesToCopy > 0)
				{
					// Buffered bytes beyond Content-Length are ignored.
					if(bytesToCopy > contentLength)
						bytesToCopy = contentLength;
					bodyStream.Write(_headerBytes, _endHeadersOffset, bytesToCopy); 
					bytesToRead = bytesToRead - bytesToCopy;
				}
				if(bytesToRead > 0)
				{
					do
					{
						buff = _conn.ReadRequestBytes(Math.Min(bytesToRead, maxHeaderBytes));
						if(buff != null)
						{
							// Bytes beyond the declared length are discarded.
							int bytesReceived = Math.Min(buff.Length, bytesToRead);
							bodyStream.Write(buff, 0, bytesReceived); 
							bytesToRead = bytesToRead - bytesReceived;
						}
					}while(buff != null && bytesToRead > 0); 
				}
				memBuff = bodyStream.ToArray();
			}
			catch (Exception e)
			{
				// eat all exceptions for the purpose of reading the body of an http request
				memBuff = null; 
			}
            return memBuff;
        }

        protected void ParseHttpBody()
        {
            if (_body == null)
                return;

            ByteString bs = new ByteString(_body, 0, _body.Length);
            string type = _headers.GetValue("Content-Type");

            if (type != null)
            {
                // Only an exact match merges the form, so a type with a charset suffix is not
                // merged. Posted fields join the URL query, so handlers read both from one object.
                if (type.Equals("application/x-www-form-urlencoded"))
                {
                    QueryString postQs = QueryString.Create(bs.GetString());
                    this._queryStringObject.Add(postQs);
                }
            }
        }



        public void HandleRequest()
        {
            this.ReadEverything();
            if (this._headerByteStrings == null || this._headerBytes == null)
            {
                this._conn.WriteErrorAndClose(400, HttpHeaderConstants.GetStatusDescription(400), null);
                return;
            }
            this._headers = new HttpHeaders(_headerByteStrings);
            _headers.ParseHeaders();
            this.ParseRequestLine();

            if (_requestType == null)
            {
                _headerBytes = null;
                _headerByteStrings = null;
                _conn.WriteErrorAndClose(400);
                return;
            }

            
            ParsePostedContent();
            ParseHttpBody();
            // Raw buffers are released before the handler runs.
            _headerByteStrings = null;
            _headerBytes = null;

            if (_filePath != null && _filePath != string.Empty)
            {
                // The handler also receives the file name as "filePath".
                this._queryStringObject.Add("filePath", this._filePath);
                if (this._filePath == "favicon.ico")
                {
                    if (_requestType == null || _requestType == string.Empty)
                        _requestType = MELSATIA_TOKEN + "/image";
                }
            }

          

            // Except for "/", requests must start with the token or get a blank page. The token is
            // then stripped from the type and the path, and any type under "/rewrite" goes to one
            // handler.
            if(!this._requestType.Equals("/"))
            {
                if(!this._requestType.StartsWith(MELSATIA_TOKEN))
                {
                    _conn.WriteBlankPage();
                    return;
                }
                this._requestType = this._requestType.Substring(MELSATIA_TOKEN.Length);
                if (this._requestType.StartsWith("/rewrite"))
                {
                    _requestType = "/rewrite";
                }
                this._path = this._path.Substring(MELSATIA_TOKEN.Length);
            }

            IRequestHandler rh = this._requestType != null ? RequestManager.GetHandler(_requestType) : null;
            try
            {
                if(rh != null)
                {
                    // SendResponse runs only when Process returns true; Clear runs either way.
                    if (rh.Process(_queryStringObject, _headers, _url, _path, _requestType))
                        rh.SendResponse(this._conn);
                    rh.Clear();
                }
                else
                {
                    if (_errorpageRH == null)
                        _errorpageRH = new MelsatiaErrorRH();
                    // An unknown type gets a localized error page with status 200.
                    string strHTML = _errorpageRH.GetErrorPage(200, rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture), 
                        rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture));
                    _conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, strHTML, false);
                    
                }

               
            }
            catch (SocketException se)
            {
                // Socket errors only release the handler; nothing is written back.
                if (rh != null)
                    rh.Clear();
                // silent exception as this has to be thrown only when there is 
                // Not SocketException

            }
            catch (Exception e)
            {
                if (rh != null)
                    rh.Clear();
                if (e is OutOfMemoryException)
                {
                    // On out of memory the store cache and searchers are cleared and a collection
                    // is forced before the error page is built.
#if DEVICE
                    DeviceStoreManager.Instance.ClearCache();
#endif
                    GC.Collect();
                    SubscriptionBUI.Instance.ClearSearchers();
                    LOG.Error("OUT OF MEMORY in WebRequest: CLEANUP DONE");
                }
                LOG.Error("Webrequest exception", e);
                // Sent with status 200 and an empty content type.
                _conn.WriteEntireResponseFromString(200, string.Empty, new MelsatiaErrorRH().GetErrorPage(200, rm.GetString("CannotProceedHeader", Resource.Instance.CurrentCulture), 
                    rm.GetString("CannotProceed", Resource.Instance.CurrentCulture)), false);
            }
        }
	}
}
#endregion
