using System.Net;
using System.Net.Sockets;
using System.Text;
using Melsatia.Settings;
using System.IO;
using Melsatia.Utilities;
using System;
using System.Globalization;
using OpenNETCF.IO;

namespace Melsatia.WebServer
{
    /*
         * An incoming socket connection from a browser.  Since HTTP/1.1 supports
         * multiple, pipelined requests from a browser over a single connection,
         * there may  be more than one request present at a time.  This class
         * handles reading requests from a browser one HTTP header at a time, passing
         * each reader to a WebRequest to handle.  Each request creates one
         * of these objects when a request is first  received, and this object may
         * live across several requests from the same browser if the browser is
         * configured to pipeline its requests.
         */
    public class Connection
    {
        private Socket _incomingSocket;
        private WebServer _server;

        /// <summary>
        /// Largest number of file bytes sent in one Send call, 65536.
        /// </summary>
        private const int MAX_CHUNK_SIZE = 64 * 1024;

        private static object bufferLock = new object();
        /// <summary>
        /// One buffer shared by all connections, created on first file response and never freed.
        /// </summary>
        private static byte[] buffer;

        // cached version string
        private static readonly string VersionString = "v0.1";

        public static readonly string HTMLCONTENTTYPE = "text/html; charset=utf-8";
        public static readonly string TEXTCONTENTTYPE = "text/plain; charset=utf-8";
        public static readonly string EXTERNAL_CONTENT_TYPE = "text/html; charset=" + Utils.GetDefaultEncoding();
        public static readonly string JSCONTENTTYPE = "text/javascript; charset=" + Utils.GetDefaultEncoding();
        public static readonly string IMGCONTENTTYPE = "image/jpeg;";
        public static readonly string XMLCONTENTTYPE = "text/xml; charset=utf-8";

        public Connection(WebServer server, Socket incomingSocket)
        {
            this._incomingSocket = incomingSocket;
            this._server = server;
        }

        public WebServer WebServer
        {
            get { return _server; }
        }

        public void ProcessRequest()
        {
            // create our object that will handle requests and get it started
            WebRequest r = new WebRequest(this);
            r.HandleRequest();
        }

        public bool Connected
        {
            get { return _incomingSocket.Connected; }
        }

        public void close()
        {
            try
            {
                _incomingSocket.Shutdown(SocketShutdown.Both);
                _incomingSocket.Close();
            }
            catch
            {
            }
            finally
            {
                _incomingSocket = null;
            }
        }

        /*
             * Reads some bytes of an incoming request from the browser.  Never waits
             * for more bytes to become available, but returns whatever bytes were
             * immediately available.  Will return null if:
             * - no  bytes of the incoming request are avaliable (means there are no more
             *   requests on this connection)
             * - actual connection was closed by client, or some other unrecoverable error
             *   occurred.
             * - some  reasonable timeout has expired without any bytes being available.
             * In any of the above cases the connection itself will be closed.
             */
        public byte[] ReadRequestBytes(int maxBytes)
        {
            try
            {
                // Waits up to about 10.1 seconds in total; zero means there is nothing to read, so
                // the caller treats it as the end of requests.
                if (WaitForRequestBytes() == 0)
                    return null;

                int availBytes = _incomingSocket.Available;
                // Caps the read at maxBytes, so any remaining bytes are left for the next call.
                if (availBytes > maxBytes)
                    availBytes = maxBytes;

                int realBytes = 0;
                byte[] buf = new byte[availBytes];

                // Since available says there's some, and since there's only
                // one thread reading from the socket at a time, we don't
                // have to worry about the number of available bytes changing.
                if (availBytes > 0)
                    realBytes = _incomingSocket.Receive(buf, 0, availBytes, SocketFlags.None);

                if (realBytes < availBytes)
                {
                    // This shouldn't happen, but just in case...
                    if (realBytes > 0)
                    {
                        byte[] subset = new byte[realBytes];
                        Buffer.BlockCopy(buf, 0, subset, 0, realBytes);
                        buf = subset;
                    }
                    else
                        return null;
                }

                return buf;
            }
            catch
            {
                return null;
            }
        }

        /*
             * Waits up to a reasonable period of time for any bytes to become available
             * from the browser.  If no bytes become avaliable in that time, returns
             * 0.
             */
        private int WaitForRequestBytes()
        {
            int nAvail = 0;

            try
            {
                nAvail = _incomingSocket.Available;
                if (nAvail == 0)
                {
                    // A short 0.1 second poll first, then a longer 10 second poll only while the
                    // socket still reports connected.
                    _incomingSocket.Poll(100000, SelectMode.SelectRead);
                    if ((_incomingSocket.Available == 0) && _incomingSocket.Connected)
                        _incomingSocket.Poll(10 * 1000000, SelectMode.SelectRead);
                }
                nAvail = _incomingSocket.Available;
            }
            catch
            {
            }

            return nAvail;
        }

        public void WriteBody(byte[] data, int offset, int length)
        {
            _incomingSocket.Send(data, offset, length, SocketFlags.None);
        }

        public void WriteHeaders(int statusCode, string contentType, string extraHeaders)
        {
            // Passing -1 leaves out Content-Length and keepAlive false adds Connection: Close, so
            // the body ends when the socket closes.
            string headers = MakeResponseHeaders(statusCode, contentType, extraHeaders, -1, false);
            _incomingSocket.Send(Encoding.UTF8.GetBytes(headers));
        }

        public void Write100Continue()
        {
            // A 100 response with keepAlive true keeps the socket open for the request body that
            // follows.
            WriteEntireResponseFromString(100, HTMLCONTENTTYPE, null, true);
        }

        public void WriteEntireResponseFromBytes(int statusCode, string contentType, string extraHeaders,byte[] body, bool keepAlive)
        {
            try
            {
                int n = (body == null) ? 0 : body.Length;
                string headers = MakeResponseHeaders(statusCode, contentType, extraHeaders, n, keepAlive);
                _incomingSocket.Send(Encoding.UTF8.GetBytes(headers));
                if (body != null)
                    _incomingSocket.Send(body);
            }
            finally
            {
                // Per the HTTP 1.1 spec, if Content-Length or Chunked not specified, the server must close
                // the connection after the response is written.
                if (!keepAlive)
                    close();
            }
        }

        /// <summary>
        /// Streams a response in parts: headers are sent only when writeHeaders is set, and the
        /// socket is kept open while waitForMore is set.
        /// </summary>
        public void WriteResponsePieceFromBytes(int statusCode, string contentType, string extraHeaders, 
            byte[] body, bool keepAlive, bool writeHeaders, bool waitForMore, int contentLength)
        {
            try
            {
                if (writeHeaders)
                {
                    string headers = MakeResponseHeaders(statusCode, contentType, extraHeaders, contentLength, keepAlive);
                    _incomingSocket.Send(Encoding.UTF8.GetBytes(headers));
                }

                _incomingSocket.Send(body);
            }
            finally
            {
                // Per the HTTP 1.1 spec, if Content-Length or Chunked not specified, the server must close
                // the connection after the response is written.
                if (!waitForMore && !keepAlive)
                    close();
            }
        }

        public void WriteEntireResponseFromBytes(int statusCode, string contentType, byte[] body, bool keepAlive)
        {
            WriteEntireResponseFromBytes(statusCode, contentType, string.Empty, body, keepAlive);
        }

        public void WriteEntireResponseFromString(int statusCode, string contentType,
            string extraHeaders, string body, bool keepAlive)
        {
            try
            {
                Encoding encoding = Utils.GetEncoding(contentType);
                // Content-Length counts bytes in the content type's encoding, not characters; for
                // example "é" in UTF-8 counts as 2.
                int n = (body == null) ? 0 : encoding.GetByteCount(body);
                string headers = MakeResponseHeaders(statusCode, contentType, extraHeaders, n, keepAlive);
                // Headers and body go out in one Send, both encoded with the body's encoding.
                _incomingSocket.Send(encoding.GetBytes(headers + body));
            }
            finally
            {
                // Per the HTTP 1.1 spec, if Content-Length or Chunked not specified, the server must close
                // the connection after the response is written.
                if (!keepAlive)
                    close();
            }
        }

        public void WriteResponsePieceFromString(int statusCode, string contentType, 
            string extraHeaders, string body, bool keepAlive, bool writeHeaders, bool waitForMore, int contentLength)
        {
            try
            {
                Encoding encoding = Utils.GetEncoding(contentType);

                if (writeHeaders)
                {
                    string headers = MakeResponseHeaders(statusCode, contentType, extraHeaders, contentLength, keepAlive);
                    // Headers here are always UTF-8 while the body uses the content type's
                    // encoding.
                    _incomingSocket.Send(Encoding.UTF8.GetBytes(headers));
                }

                _incomingSocket.Send(encoding.GetBytes(body));
            }
            finally
            {
                // Per the HTTP 1.1 spec, if Content-Length or Chunked not specified, the server must close
                // the connection after the response is written.
                if (!waitForMore && !keepAlive )
                    close();
            }
        }

        public void WriteEntireResponseFromString(int statusCode, string contentType, string body, bool keepAlive)
        {
            WriteEntireResponseFromString(statusCode, contentType, string.Empty, body, keepAlive);
        }

        public void WriteEntireResponseFromString(int statusCode, string contentType, string body)
        {
            WriteEntireResponseFromString(statusCode, contentType, body, false);
        }

        public void WriteRedirect(string path)
        {
            string headers = "Location: " + path + "\r\n";
            // A redirect always closes the connection after sending.
            WriteEntireResponseFromString(302, HTMLCONTENTTYPE, headers, "", false);
        }

        public void WriteEntireResponseFromFile(string fileName, bool keepAlive)
        {
            if (!File.Exists(fileName))
            {
                WriteErrorAndClose(404);
                return;
            }

            // Creating the shared buffer under bufferLock ensures only one instance is ever made.
            lock (bufferLock)
            {
                if (buffer == null)
                    buffer = new byte[MAX_CHUNK_SIZE];
            }

            bool bErrorFree = false;
            FileStream inFile = null;
            try
            {
                inFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Content-Length comes from the file size at open time, and files of 2 GB or more
                // overflow the int cast.
                int numBytes = (int) inFile.Length;

                string extraHeader = string.Empty;
                // Set the cache time for images and icons to 24 hours.
                if (fileName.EndsWith("gif") || fileName.EndsWith("jpg"))
                {
                    // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/wceall5/html/wce50lrfsystemnetwebheadersclasssetexpirestopic.asp
                    // The complest caching is not supported. The headers that have been enabled are 'Date' and
                    // 'Expires'.
                    extraHeader = "Expires: " + DateTime.Now.AddDays(1).ToUniversalTime().ToString("R",
                        DateTimeFormatInfo.InvariantInfo) +"\r\n";
                }

                string headers = MakeResponseHeaders(200, MakeContentTypeHeader(fileName), extraHeader, numBytes, keepAlive);
                _incomingSocket.Send(Encoding.UTF8.GetBytes(headers));

                int totalBytesRead = 0;
                int numBytesRead = 0;
                int bytesRemaining = 0;
                int bytesToSend = ((numBytes < MAX_CHUNK_SIZE) ? numBytes : MAX_CHUNK_SIZE);
                while (totalBytesRead < numBytes)
                {
                    // The buffer is locked while each chunk is read and sent, so connections that
                    // send files at the same time take turns chunk by chunk.
                    lock (buffer)
                    {
                        numBytesRead = inFile.Read(buffer, 0, bytesToSend);
                        if (numBytesRead > 0)
                        {
                            _incomingSocket.Send(buffer, 0, numBytesRead, SocketFlags.None);
                            totalBytesRead += numBytesRead;
                        }
                        else
                        {
                            bErrorFree = true;
                            break;
                        }
                    }

                    // A short read means end of file, so the loop stops even if fewer bytes than
                    // Content-Length were sent.
                    if (numBytesRead < bytesToSend)
                    {
                        // Already reached end of file
                        bErrorFree = true;
                        break;
                    }
                    
                    bytesRemaining = numBytes - totalBytesRead;
                    bytesToSend = ((bytesRemaining < MAX_CHUNK_SIZE) ? bytesRemaining : MAX_CHUNK_SIZE);
                }
                    
                inFile.Close();
                bErrorFree = true;
            }
            finally
            {
                // Per the HTTP 1.1 spec, if Content-Length or Chunked not specified, the server must close
                // the connection after the response is written.
            
                if (!keepAlive || !bErrorFree)
                    close();

                if (inFile != null)
                    inFile.Close();
            }
        }

        public void WriteBlankPage()
        {
            WriteEntireResponseFromString(200, HTMLCONTENTTYPE, string.Empty, false);
        }

        /// <summary>
        /// The status code only picks the error page content; the response itself is always sent as
        /// 200 and the connection is closed.
        /// </summary>
        public void WriteErrorAndClose(int statusCode, string message, HttpHeaders headers)
        {
            if (headers != null)
            {
                try
                {
                    // Check for referer where '127.0.0.1' or 'localhost' and where the port == melsatia port.
                    // If true, return a blank page instead of the error page.
                    string referer = headers.GetValue("Referer");
                    if (referer != null && referer.Length > 0)
                    {
                        Uri refererUri = new Uri(referer);
                        // Host excludes the port, which is compared separately below.
                        if (refererUri.Host.Equals("127.0.0.1") || refererUri.Host.Equals("localhost"))
                        {
                            if (refererUri.Port == MelsatiaSettings.Instance.Port)
                            {
                                WriteBlankPage();
                                return;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Any exception or no where then display the error page.
            MelsatiaErrorRH errorPage = new MelsatiaErrorRH();
            string htmlPage = errorPage.GetErrorPage(statusCode, message);
            WriteEntireResponseFromString(200, HTMLCONTENTTYPE, htmlPage, false);
        }

        public void WriteErrorAndClose(int statusCode)
        {
            WriteErrorAndClose(statusCode, null, null);
        }

        /// <summary>
        /// Builds the status line and headers, ending with the blank line that separates them from
        /// the body.
        /// </summary>
        private static string MakeResponseHeaders(int statusCode, string contentType, string moreHeaders, int contentLength, bool keepAlive)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("HTTP/1.1 " + statusCode + " " + HttpHeaderConstants.GetStatusDescription(statusCode) + "\r\n");
            sb.Append("Server: " + "Melsatia-Server/" + VersionString + "\r\n");                        
            sb.Append("Date: " + DateTime.Now.ToUniversalTime().ToString("R", DateTimeFormatInfo.InvariantInfo) + "\r\n");

            // A negative length leaves out Content-Length.
            if (contentLength >= 0)
                sb.Append("Content-Length: " + contentLength + "\r\n");

            if (contentType != null && contentType != string.Empty)
                sb.Append("Content-Type: ").Append(contentType).Append("\r\n");

            if (moreHeaders != null && moreHeaders != string.Empty)
                sb.Append(moreHeaders);

            if (!keepAlive)
                sb.Append("Connection: Close\r\n");

            sb.Append("\r\n");

            return sb.ToString();
        }

        private static string MakeContentTypeHeader(string fileName)
        {
            // Files without an extension are served as HTML; an extension not listed is served as
            // application/octet-stream, and matching is case-sensitive.
            string contentType = "text/html;";

            int dot = fileName.LastIndexOf('.');
            if (dot >= 0)
            {
                switch (fileName.Substring(dot))
                {
                    case ".js":
                        contentType = "application/x-javascript";
                        break;
                    case ".gif":
                        contentType = "image/gif";
                        break;
                    case ".jpg":
                        contentType = "image/jpeg";
                        break;
                    case ".htm":
                        contentType = "text/html; charset=utf-8";
                        break;
                    case ".html":
                        contentType = "text/html; charset=utf-8";
                        break;
                    case ".css":
                        contentType = "text/css";
                        break;
                    case ".xml":
                        contentType = "text/xml; charset=utf-8";
                        break;
                    default:
                        contentType = "application/octet-stream";
                        break;
                }
            }

            return contentType;
        }
    }
}
