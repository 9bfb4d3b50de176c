/*
 * Finds servers on the local network by broadcasting a UDP request and collecting replies for a
 * fixed wait. Discover opens and binds a socket and starts GetReply on a second thread. It then
 * sends the request through Broadcast, sleeps for WaitTime and calls Stop, which closes the socket
 * so the blocked receive ends. GetReply parses the two CRLF-terminated port numbers in each reply
 * with GetPort and adds one MUSObject per valid reply to the list Discover returns, so that list
 * and the socket are shared by both threads. BeginDiscover runs the same steps and passes the list
 * to a callback, wrapped in MUSListObject.
 */
namespace AutoDiscoveryService {
using System;
using System.Net;
using System.Net.Sockets; //For Socket and Protocol type
using System.Text; //For Encoding
using System.Threading;
using System.Collections;


public class AutoDiscoveryClient{
       
	private const int DefaultDaemonPort = 8010;
        /// <summary>
        /// Size of the receive buffer in bytes; Discover also uses this value as a 100 ms pause.
        /// </summary>
        private const int MaxBufferSize = 100;
       
        private Socket clientSock;
		
	private System.AsyncCallback _FoundMelsatiaCallback;
		
        /// <summary>
        /// How long Discover listens after broadcasting, in milliseconds; 10000 by default.
        /// </summary>
        protected uint waitTime;
        /// <summary>
        /// Length of the last datagram received; GetPort reads only up to it.
        /// </summary>
        protected int bytesRead; 
        private byte[] buffer;
		private byte[] tempBuffer;
		protected int _daemonPort, _listenPort;
        private bool stopRecv;
        private IPEndPoint ipBroadcastEndpoint;
        private EndPoint broadcastEndpoint;
        /// <summary>
        /// Scratch value shared by the key scanners: the length of the value found after a key.
        /// </summary>
        private int endOfLine;
        /// <summary>
        /// Filled by the receive thread and returned by Discover; each Discover call starts a fresh
        /// list.
        /// </summary>
        private ArrayList MUSList;
		
        public uint WaitTime{
            get{
                return waitTime;
            }
            set{
                waitTime=value;
            }
        }
		
	public int DaemonPort
	{
	    get
	    {
	        return _daemonPort;
	    }
	    set
	    {
	        _daemonPort = value;
	        ipBroadcastEndpoint.Port = value;
	    }
	}

	/// <summary>
	/// Where the request is sent: the broadcast address unless a setting points it at one host.
	/// </summary>
	public IPAddress BroadcastAddress
	{
	    set
	    {
	        ipBroadcastEndpoint.Address = value;
	    }
	}

	public int ListenToPort
	{
	    get
	    {
	        return _listenPort;
	    }
	    set
	    {
	        _listenPort = value;
	    }
	}
	
	public AsyncCallback FoundMelsatiaCallback 
	{
	    set
	    {
		_FoundMelsatiaCallback = value;
	    }
	}
        
	public AutoDiscoveryClient(){
	    _daemonPort = DefaultDaemonPort;
	    // Port 0 lets the system pick a free port at Bind; replies still arrive because the daemon
	    // answers the sender's own address.
	    _listenPort = 0;	
            waitTime = 10*1000;
	    _FoundMelsatiaCallback = null;
            // The broadcast endpoint starts from the default port; DaemonPort moves it.
            ipBroadcastEndpoint = new IPEndPoint(IPAddress.Broadcast, _daemonPort);
            stopRecv = false;
            buffer = new byte[MaxBufferSize];
        }
		
	public ArrayList Discover()
	{
	    MUSList = new ArrayList(0);
	    try{
                clientSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Without this the system refuses to send to the broadcast address.
                clientSock.EnableBroadcast = true;
                clientSock.Bind(new IPEndPoint(IPAddress.Any, _listenPort));
                stopRecv = false;

                // GetReply runs on its own thread so replies are collected while this thread
                // sleeps.
                Thread recvThread = new Thread(new ThreadStart(GetReply));
                recvThread.Start();

				// Pauses 100 ms, the value of MaxBufferSize, before sending.
				Thread.Sleep(MaxBufferSize);
                Broadcast();

				// Replies are only collected during this window; with the default WaitTime the
				// whole call blocks about 10.2 s (100 + 10000 + 100 ms).
				Thread.Sleep((int)waitTime);
                Stop();
                // A further 100 ms gives the receive thread time to leave its loop before the list
                // is returned.
                Thread.Sleep(MaxBufferSize);
				
	    }catch(Exception ec){
                Console.WriteLine("Exception occurs in Discover " + ec.Message);
                // Closing the socket also ends the receive thread.
                if(clientSock != null)
                    Stop();
	    }
	    // After an exception the list holds whatever was gathered before it, possibly nothing.
	    return MUSList;
	}
	
	protected void Broadcast(){
		// The request's character count equals its byte count because the text is ASCII.
		clientSock.SendTo(Encoding.ASCII.GetBytes(ProtocolConstants.Request[0]),
				0,
				ProtocolConstants.Request[0].Length,
				SocketFlags.None,
				ipBroadcastEndpoint);
	}
    
	protected void GetReply(){
        // Seeds the ref argument; ReceiveFrom replaces it with each sender's endpoint, which
        // supplies the server address.
        broadcastEndpoint = ipBroadcastEndpoint;
		while(!stopRecv){
            try{
				bytesRead = clientSock.ReceiveFrom(buffer, 
                        MaxBufferSize,
                        SocketFlags.None,
                        ref broadcastEndpoint);
                int offset, length;
                MUSObject currentObject = new MUSObject();
                    
                offset = 0;
                length = 0;
                // Worked reply "20600\r\n20300\r\n" (14 bytes): the first line ends at 5, giving
                // length 5 and MUSport 20600. The offset then moves past the CRLF to 7, and the
                // next line ends at 12, giving DeviceInfoPort 20300.
                if(GetPort(ref offset, ref length, ref currentObject.MUSport) == true){
                    offset += length + ProtocolConstants.EndOfLine.Length;
                    // For IPv4 endpoint text of the form address:port, the part before the colon
                    // is the address.
                    currentObject.ipAddress = broadcastEndpoint.ToString().Split(':')[0];
                    if(GetPort(ref offset, ref length, ref currentObject.DeviceInfoPort) == true){
						// Only replies with both ports parsed are added; all others are dropped
						// without notice.
						MUSList.Add(currentObject);
                    }
                }
           }catch(SocketException se){
                // 10040 is the Winsock code for a datagram longer than the buffer. That datagram
                // is skipped and receiving goes on; any other socket error ends the loop.
                if(se.ErrorCode == 10040){
                    Console.WriteLine("Toooo huge message!!!");
                    continue;
                }else{
                    Console.WriteLine("Socket error in get reply, " + se.Message);
		    break;
                }               
           }catch(Exception e){
                Console.WriteLine("Bad!!! exception in get reply, " + e.Message);
		break;
           }
        }
	}
		
	public void BeginDiscover()
	{
	    // Discover runs on the calling thread, so this blocks for the whole wait before the
	    // callback fires.
	    MUSListObject dropBox = new MUSListObject();
	    
	    dropBox.listOfServers = Discover();
	    
	    if(_FoundMelsatiaCallback != null)
	    {
		_FoundMelsatiaCallback( dropBox );
	    }
	    
	}
        /// <summary>
        /// Returns the index of the first ':' from offset up to, but not including, length, or -1.
        /// </summary>
        protected int GetField(int offset, int length){
                for(; offset < length; offset++)
                        if(buffer[offset] == ':'){
                                return offset;
			}
                return -1;
        }

        /// <summary>
        /// Returns the index of the '\r' of the first CRLF pair; stopping one short of length keeps
        /// offset+1 inside the data.
        /// </summary>
        protected int GetEndOfLine(int offset, int length){
               for(; offset < length - 1; offset++)
                        if(buffer[offset] == '\r' && buffer[offset+1] == '\n'){
                                return offset;
			}
                return -1;
        }

		/// <summary>
		/// Reads the number on the line beginning at start and leaves length set to the digits'
		/// length, so the caller skips length plus the two CRLF bytes to reach the next line. A
		/// missing CRLF makes length negative, and an empty line or a value outside 0–65535 fails
		/// in Convert.ToUInt16; both cases return false with port 0.
		/// </summary>
		protected bool GetPort(ref int start, ref int length, ref ushort port){
			length = GetEndOfLine(start, bytesRead) - start;
			port = 0;
			if(length < 0){
				return false;
			}
			try{
				port = Convert.ToUInt16( Encoding.ASCII.GetString(buffer, start, length) );
			}catch(Exception e){
                		Console.WriteLine("Error in get port " + e.Message);
				return false;
			}
			return true;
		}

        /// <summary>
        /// Finds the first "port: " key and returns the number after it, up to the CRLF, with
        /// dataCopied set to the value's length. A key with an empty or unterminated value is
        /// passed over and the scan goes on; -1 is returned when no usable key is found.
        /// </summary>
        protected int GetPort(int offset, int length, out int dataCopied){
            dataCopied = -1;
			// The bound keeps all six key bytes inside the data.
			for(; offset < length - 5; offset++){
				if(buffer[offset] == 'p' && buffer[offset+1] == 'o' && buffer[offset+2] == 'r' && buffer[offset+3] == 't' && buffer[offset+4] == ':' && buffer[offset+5] == ' '){
	                		endOfLine = GetEndOfLine(offset+6, length) - (offset + 6);
        	        		if(endOfLine > 0){
						string portString;
						portString = Encoding.ASCII.GetString(buffer, offset + 6, endOfLine);
						try{
                    					dataCopied = endOfLine;
							int ret = Convert.ToInt32(portString);
							return ret;
						}catch(Exception){
                    					Console.WriteLine("Exception in GetPort");
							return -1;
						}
					}
				}
			}
				
			return -1;
    	}

	/// <summary>
	/// Same scan for "salt: ", except that the first match with an empty or unterminated value ends
	/// the search. Returns String.Empty and dataCopied -1 when nothing is found.
	/// </summary>
	protected string GetSalt( int offset, int length, out int dataCopied){
		for(; offset < length - 5; offset++){
			if( buffer[offset] == 's' && buffer[offset+1] == 'a' && buffer[offset+2] == 'l' && buffer[offset+3] == 't' && buffer[offset+4] == ':' && buffer[offset+5] == ' '){
				endOfLine = GetEndOfLine(offset+6, length) - (offset + 6);
				if( endOfLine <= 0){
					break;
				}
				dataCopied = endOfLine;
				string retStr = Encoding.ASCII.GetString(buffer, offset+6, endOfLine);
				return retStr;
			}
		}//for
		dataCopied = -1;
		return String.Empty;
	}

	/// <summary>
	/// Works like GetSalt for the ten-byte "clientid: " key, so the bound is length minus 9.
	/// </summary>
	protected string GetClientId( int offset, int length, out int dataCopied){
		for(; offset < length - 9; offset++){
			if( buffer[offset] == 'c' && buffer[offset+1] == 'l' && buffer[offset+2] == 'i' && buffer[offset+3] == 'e' && buffer[offset+4] == 'n' && buffer[offset+5] == 't' && buffer[offset+6] == 'i' && buffer[offset+7] == 'd' && buffer[offset+8] == ':' && buffer[offset+9] == ' '){
				endOfLine = GetEndOfLine(offset+10, length) - (offset + 10);
				if( endOfLine <= 0){
					break;
				}
				dataCopied = endOfLine;
				string retStr = Encoding.ASCII.GetString(buffer, offset+10, endOfLine);
				return retStr;
			}
		}//for
		dataCopied = -1;
		return String.Empty;
	}


        /// <summary>
        /// Setting the flag before closing means a receive loop that wakes up sees it should stop.
        /// </summary>
        public void Stop(){
            stopRecv = true;
            clientSock.Close();
        }
	}//class

/// <summary>
/// One discovered server: its address and the two ports from its reply.
/// </summary>
public class MUSObject
{
	public ushort MUSport;
	public ushort DeviceInfoPort;
	public string ipAddress;
}

/// <summary>
/// Lets the result list travel through an AsyncCallback. It always reports itself complete, has no
/// wait handle, and returns the list as AsyncState.
/// </summary>
public class MUSListObject : IAsyncResult
{
    public ArrayList listOfServers;
    
    object IAsyncResult.AsyncState
    {
	get { return listOfServers; }
    }

    WaitHandle IAsyncResult.AsyncWaitHandle
    {
	get { return null; }
    }

    bool IAsyncResult.CompletedSynchronously
    {
	get { return false; }
    }

    bool IAsyncResult.IsCompleted
    {
	get { return true; } 
    }
}



}
