/*
 * Base TCP connection class. It wraps either a socket it creates for outgoing connections or one
 * already accepted by a server. Raw bytes move through a single fixed receive buffer that
 * subclasses read directly. Every ReceiveData call overwrites that buffer, so callers must use the
 * returned array before receiving again. Errors are logged or printed and reported as -1, 0 or
 * null instead of exceptions.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using log4net;


namespace DeviceClientCommunicator
{
	/// <summary>
	/// Summary description for SocketClass.
	/// </summary>
	public class SocketClass : IConnection
	{
		/***************************************************************************
		 * Private and Protected data members
		 **************************************************************************/
		#region Private and Protected members
		protected const int MAXBUFFERSIZE = 30000;

		/// <summary>
		/// Replaced by a new socket whenever a connect attempt in the multi-address path fails.
		/// </summary>
		private Socket clientSocket;
		
		protected byte[] buffer;
		// Endpoints where connectins are destined for.
		// This is for the client end.. Server has access to.. but not host..
		protected string host;	
		/// <summary>
		/// host and port are set only by Connect, so an accepted connection keeps null and 0 for
		/// them.
		/// </summary>
		protected int port;
		protected UTF8Encoding byteToStringConverter;
		/// <summary>
		/// True when the instance was built around an already accepted socket.
		/// </summary>
		protected bool isServerSocket;
		protected IPAddress remoteAddress;


		#endregion Private and Protected members

		#region constructors

		public SocketClass() : this(null)
		{
		}

		public SocketClass(Socket s)
		{
			if (s == null)
			{
				clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				isServerSocket = false;
			}
			else
			{ 
				clientSocket = s;
				isServerSocket = true;
				// Takes the endpoint text before the first colon, which gives the address for IPv4
				// "address:port" forms.
				remoteAddress = IPAddress.Parse(s.RemoteEndPoint.ToString().Split(':')[0]);					
			}
			buffer = new byte[MAXBUFFERSIZE];
			byteToStringConverter = new UTF8Encoding();
		}

		#endregion constructors

		
		/***********************************************************************
		 * Public Methods
		 **********************************************************************/
		#region public methods
		/// <summary>
		/// Connects to a remote host
		/// </summary>
		/// <param name="hostname">Name of host to connect to</param>
		/// <param name="port">port at hte host to connet</param>
		/// <returns>returns boolean value depending on whether connection succeds or fails.</returns>
		public bool Connect(string hostname, int port)
		{
			// CHECK IF IS CONNECTED ALRADY, if so stop, if not connected ok..
			if (clientSocket.Connected)
				return false;
			this.host = hostname;
			this.port = port;
			try
			{	
				// The name "ppp_peer" is resolved through DNS and each returned address is tried
				// in turn until one connects. Any other host name must be a literal IP address;
				// otherwise Parse throws, and the catch returns false.
				if (hostname == "ppp_peer")
				{
					// there is no way to estimate at what index the peer will fall back on..
					IPHostEntry h = Dns.GetHostByName(hostname);
					int tempVar = 0;
					for ( ; tempVar < h.AddressList.Length; tempVar++)
					{
						remoteAddress = h.AddressList[tempVar];
						try
						{
							clientSocket.Connect(new IPEndPoint(remoteAddress, port));
						}
						catch (SocketException e)
						{
							LOG.Warn("Could not connect to " + remoteAddress, e);
							// The failed socket is closed and replaced before the next address is
							// tried.
							clientSocket.Close();
							clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
						}
						if(clientSocket.Connected)
							break;
					}
				}
				else
				{
					remoteAddress = IPAddress.Parse(hostname);
					clientSocket.Connect(new IPEndPoint(remoteAddress, port));
				}
				if (!clientSocket.Connected)
				{
					LOG.Error("Could not connect to " + hostname);
					return false;
				}
				return true;
			}
			catch(Exception e)
			{
				LOG.Error("Error in Connect() " + hostname, e);
			}
			return false;
		}



		/// <summary>
		/// Closes the socket if it is still connected.
        /// Exceptions thrown during shutdown are ignored.
		/// </summary>
		public void Close()
		{
            // Only a connected socket is shut down and closed; a socket that never connected is
            // left as is.
            if (clientSocket.Connected)
            {
                try
                {
                    clientSocket.Shutdown(SocketShutdown.Both);
                    clientSocket.Close();
                }
                catch(Exception e)
                {
                    Console.WriteLine("Exception in SocketClass.Close " + e.Message);
                }
            }
		}

		public bool IsConnected
		{
			get
			{
				return clientSocket.Connected;
			}
			// The setter ignores its value; the state always comes from the socket.
			set
			{
			}
		}

		public IPAddress getRemoteIP
		{
			get
			{
				return remoteAddress;
			}
		}

		/// <summary>
		/// Sends data to a connected socket
		/// </summary>
		/// <param name="data">byte stream representing the array</param>
		/// <param name="offset">offset at which to </param>
		public virtual int SendData(byte[] data, int offset, int length)
		{
			try
			{
				// An unconnected socket returns -1; otherwise the result is the byte count that
				// Send accepted.
				if (clientSocket.Connected)
					return clientSocket.Send(data, offset, length, SocketFlags.None);				
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception thrown in SocketClass.SendData " + e.Message);
			}
			return -1;
		}

		public virtual byte[] ReceiveData(out int bytesRead)
		{
			try
			{
				if (clientSocket.Connected)
				{
					// Reads at most MAXBUFFERSIZE (30000) bytes into the shared buffer; 0 means
					// the peer closed the connection.
					bytesRead = clientSocket.Receive(buffer, 0 , MAXBUFFERSIZE, SocketFlags.None);
					return buffer;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Error in recv data " + e.Message);
			}
			// Both the not-connected case and an exception end here with 0 bytes and a null
			// result.
			bytesRead = 0;
			return null;
		}
		
		#endregion public methods

		private static readonly ILog LOG = LogManager.GetLogger(typeof(SocketClass));
	}
}
