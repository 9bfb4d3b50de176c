/*
 * Wraps a listening IPv4 TCP socket. ListenToPort binds to all local addresses and starts
 * listening, AcceptNewConnection blocks until the next client arrives, and Close shuts the socket
 * down. Failures are logged and reported as false or null instead of exceptions.
 */
using System;
using System.Net;
using System.Net.Sockets;
using log4net;

namespace DeviceClientCommunicator
{
	/// <summary>
	/// Summary description for ServerSocketClass.
	/// </summary>
	public class ServerSocketClass
	{
		private Socket serverSocket;
		private int _serverBacklog;

		private static readonly ILog LOG = LogManager.GetLogger(typeof(ServerSocketClass));

		
		/// <summary>
		/// Read only by ListenToPort, so a change only takes effect if made before listening
		/// starts; the default is 10.
		/// </summary>
		public int ServerBacklog
		{
			set
			{
				_serverBacklog =value;
			}
			get
			{
				return _serverBacklog;
			}
		}
		
		public ServerSocketClass()
		{
			serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
				ProtocolType.Tcp);
			_serverBacklog = 10;			
		}

		public EndPoint localEndpoint
		{
			get
			{
				return serverSocket.LocalEndPoint;
			}
		}
		
		public bool ListenToPort(int port)
		{
			try
			{
				serverSocket.Bind(new IPEndPoint(IPAddress.Any, port));
                serverSocket.Listen(_serverBacklog);
				return true;
			}
			catch (Exception e)
			{
				LOG.Error("Error binding to port ", e);
			}
			return false;
		}
		
		public Socket AcceptNewConnection()
		{
			try
			{
                // Blocks until a client connects. If Close is called from another thread
                // meanwhile, Accept throws, which is logged and returns null.
                return serverSocket.Accept();
			}
			catch (Exception e)
			{
				LOG.Error("Error accepting new connection ", e);
			}
			return null;
		}
		public void Close()
		{
			try
			{
			// Shutdown can throw on a listening socket; that is ignored, and Close always runs.
			serverSocket.Shutdown(SocketShutdown.Both);
			}
			catch
			{
			}
			finally
			{
			serverSocket.Close();
			}
		}
	}
}
