using System.Net;
using System.Net.Sockets;
using System.Threading;
using System;
using System.Diagnostics;
using System.Text;

namespace WelraRio
{
	/// <summary>
	/// Summary description for SocketServer. 
	/// This chap will be listening for request from the client(/UI)
	/// </summary>
	internal class SocketServer
	{
		private Socket m_mainSocket; 		
		private Socket m_workerSocket; 		
		public AsyncCallback pfnWorkerCallBack ; 
		private const int MAX_CLIENTS = 10;
		
		/// <summary>
		/// This will be the synchronizing event to communicate with the client
		/// </summary>
		private AutoResetEvent m_connectionEvent  = null;

		
		public string IPtext;
		public string PortStr;
		
		public class SocketPacket
		{
			public System.Net.Sockets.Socket m_currentSocket;
			/// <summary>
			/// A one-byte buffer, so each receive callback handles a single byte.
			/// </summary>
			public byte[] dataBuffer = new byte[1];
		}

		private string szData;


		/// <summary>
		/// Constructor
		/// </summary>
		public SocketServer( AutoResetEvent connectionEvent)
		{
			IPtext = GetIP();
			this.m_connectionEvent = connectionEvent;
		}
		                 
		/// <summary>
		/// Starts listening for the client.
		/// </summary>
		public void Initialize()
		{
			// Blocks for as long as the accept loop in StartListen runs.
			try
			{
				StartListen();
			}
			catch (SocketException) 
			{

			}
		}

		private void StartListen()
		{
			try
			{
				m_mainSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);

				int iCommPort = Melsatia.Settings.MelsatiaSettings.Instance.DeviceCommPort;

				// Socket operations require local endpoint to create the listening socket
				//
				IPAddress endPointIP   = IPAddress.Parse( IPtext );
				// Binds on all local interfaces, not just the address in IPtext.
				IPEndPoint endPoint  = new IPEndPoint(IPAddress.Any,iCommPort);

				// Associate socket to end point
				//
				m_mainSocket.Bind(endPoint);

				// Read back from the bound socket, so this is the port actually in use. With a
				// configured port of 0, it is the one the system picked.
				PortStr = ((IPEndPoint)m_mainSocket.LocalEndPoint).Port.ToString();

	
				// Listen to client requests made to end point:
				// Setting backlog to 1 as we will be having 
				// just one client to entertain
				m_mainSocket.Listen(1);

				// Each accepted connection replaces the previous one and then signals the event.
				// The loop ends only through a SocketException.
				while( true )
				{
					// Accept client request, by blocking the socket
					Socket workerSocket = m_mainSocket.Accept();
					HandleRequest(workerSocket);
					m_connectionEvent.Set();
				}

			}
			catch(SocketException)
			{
				// The event is also signalled on failure, so a thread waiting on it is not left
				// blocked.
				m_connectionEvent.Set();
			}
		}

		private void HandleRequest(Socket workerSocket)
		{
			// Only one client is held at a time; the old connection is closed before the new one
			// is stored.
			lock (this)
			{
				CloseDeviceConnection();
				m_workerSocket = workerSocket;
			}
		}

		public void ResetHandleRequest()
		{
			m_workerSocket = null;
		}
		
		public void CloseDeviceConnection()
		{			
			if (m_workerSocket != null)
			{
				// Shut down communications on the client connection
				try
				{
					m_workerSocket.Shutdown(SocketShutdown.Both);
				}
				catch (SocketException)
				{
				}

				m_workerSocket.Close();
			}
			this.ResetHandleRequest();
		}

		/// <summary>
		/// This the call back function which will be invoked when a client
		/// connects to the listening socket
		/// </summary>
		/// <param name="asyn"></param>
		public void OnClientConnect(IAsyncResult asyn)
		{				
			try
			{
				// Here we complete/end the BeginAccept() asynchronous call
				// by calling EndAccept() - which returns the reference to
				// a new Socket object
				m_workerSocket = m_mainSocket.EndAccept (asyn);						

				// Let the worker Socket do the further processing for the 
				// just connected client
				// Once the client is connected, wait and receive the messages...					
				WaitForData(m_workerSocket);

				// Since the main Socket is now free, it can go back and wait for
				// other clients who are attempting to connect			
				m_mainSocket.BeginAccept(new AsyncCallback (OnClientConnect), null);
			}
			catch(ObjectDisposedException)
			{							
				Debugger.Log(0,"1","\n OnClientConnection: Socket has been closed\n");				
			}			
			catch(SocketException)
			{

			}
		}

		public void WaitForData(System.Net.Sockets.Socket soc)
		{
			try
			{
				// The callback is created once and reused for every later receive.
				if  ( pfnWorkerCallBack == null )
				{
					// Specify the call back function which is to be 
					// invoked when there is any write activity by the 
					// connected client
					pfnWorkerCallBack = new AsyncCallback (OnDataReceived);
				}
				SocketPacket theSocPkt = new SocketPacket();
				theSocPkt.m_currentSocket = soc;

				// Start receiving any data written by the connected client
				// asynchronously
				soc.BeginReceive (theSocPkt.dataBuffer, 0,theSocPkt.dataBuffer.Length,SocketFlags.None, pfnWorkerCallBack, theSocPkt);
			}
			catch(SocketException)
			{

			}
		}

		/// <summary>
		/// This is the call back function invoked by the socket
		/// </summary>
		/// <param name="asyn"></param>
		public void OnDataReceived(IAsyncResult asyn)
		{
			try
			{
				SocketPacket theSockId = (SocketPacket)asyn.AsyncState;
				
				int iRx  = 0;

				// Complete the BeginReceive() asynchronous call by EndReceive() method which
				// will return the number of characters written to the stream by the client
				iRx = theSockId.m_currentSocket.EndReceive (asyn);

				if (iRx == 0)
				{
					return;
				}

				char[] chars = new char[iRx];
				
				// Extract the characters as a buffer
				System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
				d.GetChars(theSockId.dataBuffer, 0, iRx, chars, 0);

				string szTest = new string(chars);

				szData += szTest;					

				// Received text builds up until it ends with "</Response>", and is then dropped.
				if (szData.EndsWith("</Response>"))
				{
					szData = string.Empty;
				}

				// Continue the waiting for data on the Socket
				WaitForData(theSockId.m_currentSocket );
			}
			catch (ObjectDisposedException)
			{
				System.Diagnostics.Debugger.Log(0,"1","\nOnDataReceived: Socket has been closed\n");
			}
			catch(SocketException)
			{

			}
		}

		public void SendMsg(string sendText)
		{
			try
			{
				// Convert the string to send to bytes
				byte[] sendThis ;
				 
				sendThis=System.Text.Encoding.UTF8.GetBytes(sendText);
				
				lock (this)
				{
				if (m_workerSocket !=null)
				{
					if (m_workerSocket.Connected)
					{
						// Send the bytes
                        m_workerSocket.Send(sendThis);
					}
				}	
				}
			}
			catch(SocketException) 
			{

			}
		}

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		public string SynchronousSendMsg(string sendText)
		{
			string response = string.Empty;
			
			// Serializes whole request/reply exchanges, so a reply from the shared worker socket
			// cannot be read by a different caller.
			lock (this)
			{
			try
			{
			
				// Convert the string to send to bytes
				object sndObj   = sendText + "\n"+"\n";
				byte[] sendThis = System.Text.Encoding.UTF8.GetBytes(sndObj.ToString());
                log.Info("Sending request: " + sendText);
			 
				if (m_workerSocket !=null)
				{
					if (m_workerSocket.Connected)
					{
						// Send the bytes
						m_workerSocket.Send(sendThis);					     
						Byte[] buffer = new Byte[4096];


						// A reply may be larger than the buffer or arrive in several segments, so
						// receiving goes on until the bytes so far form a whole XML document or the
						// socket closes.
						System.IO.MemoryStream received = new System.IO.MemoryStream();
						int bytes;
						do
						{
							bytes = m_workerSocket.Receive(buffer, SocketFlags.None);
							received.Write(buffer, 0, Math.Max(bytes, 0));
							response = Encoding.UTF8.GetString(received.ToArray());
						}
						while (bytes > 0 && !IsWholeXml(response));

                        if (response.Length > 0)
                        {
                            log.Info("Received response: " + response);
                        } else log.Error("Received zero or less bytes: " + bytes.ToString()); 
                            

                        // With zero bytes received, response is still empty, LoadXml throws, and
                        // the catch below keeps the result empty.
                        try
                        {
                            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                            xmlDoc.LoadXml(response);
                            
                            System.Xml.XmlElement xmlNode = xmlDoc.DocumentElement;
                            // If the root element has no children, Item(0) is null and the next
                            // line throws; that is caught as a parse failure.
                            System.Xml.XmlNode omXmlNode = xmlNode.ChildNodes.Item(0);
                            
                            // The match is exact and case-sensitive; only the root's first child
                            // is checked.
                            if (omXmlNode.InnerText.Equals("Invalid"))
                            {
                                log.Error("Invalid request for...." + sendText);                                
                                response = String.Empty;
                            }
                      
						}
                        catch (System.Exception ex)
                        {
                            log.Error("Could not parse response for...." + sendText, ex);
                            response = String.Empty;
                        }
                    }
                    else
                    {
                        log.Error("Socket NOT connected.");                    
                    }
                }
				else
				{
                    log.Error("Socket is NULL.");                    
				}	
			}
			catch(SocketException se)
			{						
				log.Error("Device Communication", se);
			}

			}

			// Empty on every failure: no socket, not connected, socket error, unparsable reply or
			// an "Invalid" marker.
			return response;
		}
		



		private static bool IsWholeXml(string text)
		{
			try
			{
				new System.Xml.XmlDocument().LoadXml(text);
				return true;
			}
			catch (System.Xml.XmlException)
			{
				return false;
			}
		}

		private void StopListen()
		{
			this.CloseSockets();
		}


        /// <summary>
        /// Get the Local IP Address
        /// </summary>
        /// <returns>Returns the Device IP</returns>
		private string GetIP()
		{			
			string strHostName = Dns.GetHostName();

			IPHostEntry iphostentry = Dns.GetHostByName(strHostName);

			string strIPLocal = "";
			// Takes the first address of the host; the result is empty when the host has none.
			foreach(IPAddress ipaddress in iphostentry.AddressList)
			{
				strIPLocal = ipaddress.ToString();
				return strIPLocal;
			}

			return strIPLocal;
		}


        /// <summary>
        /// Close the connections.
        /// </summary>
		public void CloseConnection()
		{
			this.CloseSockets();
		}

		private void CloseSockets()
		{
			// Close the main socket
			if (m_mainSocket != null)
			{
				m_mainSocket.Close();
			}

			// Close the workerSocket
			if (m_workerSocket != null)
			{
				m_workerSocket.Close();
				// Cleared so that senders see "Socket is NULL" rather than a closed socket.
				m_workerSocket = null;
			}
		}
	}
}
