/*
 * Answers discovery requests. StartDaemon binds a UDP socket on ListenToPort, at interfaceAddress
 * if one is set, and loops, replying to each datagram that exactly matches the request with the
 * MUS port and the device-info port, each followed by CRLF. The call blocks its caller until
 * StopDaemon, run from another thread, sets stopServer and closes the socket, so the pending
 * receive fails and the loop ends. Ports must be set before StartDaemon because the reply text is
 * built once.
 */
namespace AutoDiscoveryService {
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;


public class AutoDiscoveryDaemon{

    private const int MaxBufferSize = 100;
    private Socket serverSock;
    protected int _listenToPort;
    protected bool stopServer;
    protected IPAddress _interfaceAddress;
    protected ushort _MUSport;
    protected ushort _DeviceInfoPort;
	
	public int ListenToPort
	{
	    get
	    {
	        return _listenToPort;
	    }
	    set
	    {
	        _listenToPort = value;
	    }
	}
	
	public IPAddress interfaceAddress
	{
	    get
	    {
	        return _interfaceAddress;
	    }
	    set
	    {
	        _interfaceAddress = value;
	    }
	}

	public ushort MUSPort
	{
	    get
	    {
	        return _MUSport;
	    }
	    set
	    {
	        _MUSport = value;
	    }
	}
	
	public ushort DeviceInfoPort
	{
	    get
	    {
	        return _DeviceInfoPort;
	    }
	    set
	    {
	        _DeviceInfoPort = value;
	    }
	}
    
    public AutoDiscoveryDaemon(){
		// Defaults that apply unless the properties are changed before StartDaemon.
		_listenToPort = 20500;
        _MUSport = 20600;
        _DeviceInfoPort = 20300;
        _interfaceAddress = null;
        stopServer = false;
    }
    
    public void StartDaemon(){
        serverSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Binding uses the interface address when one is set, otherwise any address.
        {
	    try{
    		IPHostEntry hostEntries;
            bool foundOne;
            int i;

			// The host lookup only decides whether to print a warning when no address other than
			// loopback exists; binding goes ahead either way. If the lookup throws, the outer
			// catch logs it and the daemon returns without binding.
			hostEntries = Dns.GetHostByName(Dns.GetHostName());
			foundOne = false;
			
			for( i = 0; i < hostEntries.AddressList.Length; i++){
				if( !hostEntries.AddressList[i].Equals(IPAddress.Loopback)){
					foundOne = true;
					break;
				}
			}
			
			if(foundOne == false){
				Console.WriteLine("No external iface found");
			}

			int bufferLength;
			byte[] buffer = new byte[MaxBufferSize];
			string masterString;
            // With the default ports the reply is "20600\r\n20300\r\n", which the client reads
            // line by line.
            masterString = _MUSport + ProtocolConstants.EndOfLine + _DeviceInfoPort + ProtocolConstants.EndOfLine;
			byte[] serverString = Encoding.ASCII.GetBytes(masterString);
			EndPoint clientEndpoint;
			clientEndpoint = new IPEndPoint(_interfaceAddress ?? IPAddress.Any, _listenToPort);
			serverSock.Bind(clientEndpoint);
			
			while(!stopServer){
				try{
					// ReceiveFrom overwrites clientEndpoint with the sender's endpoint, so SendTo
					// answers whoever asked.
					bufferLength = serverSock.ReceiveFrom(buffer,
                                                              MaxBufferSize,
							      SocketFlags.None,
							      ref clientEndpoint);
					if(bufferLength > 0){
						string recvString = Encoding.ASCII.GetString(buffer, 0, bufferLength);
						Console.WriteLine("recvd " + recvString);
						// Only an exact match counts: extra or missing bytes, including the
						// trailing CRLF, get no reply.
						if(recvString == ProtocolConstants.Request[0]){
							serverSock.SendTo(serverString,
									serverString.Length,
									SocketFlags.None,
									clientEndpoint);
							Console.WriteLine("Address {0}", clientEndpoint.ToString());
						}
					}else{
                                		continue;
					}
                   		}catch(SocketException e){
                       			// Socket errors other than a stop request are at most logged, and
                       			// the loop keeps receiving.
                       			if(stopServer){
                            		Console.WriteLine("Stopping server, on explicit kill");
                            		break;
                       			}
					else if(e.ErrorCode == 10040){
        					Console.WriteLine("Tooooo huge message");
        		       		}
				}
            		}//while
	    }catch(Exception e){
		Console.WriteLine("Error in start daemon " + e.Message);
	    }
        }
    }
    
    public void StopDaemon(){
        stopServer = true;
        serverSock.Close();
    }
}
}
