/*
 * Provides shared state and buffer-parsing helpers for the authentication handshake. Fields hold
 * the own id, shared secret, remote id, salts, derived keys and the last received buffer. Helpers
 * read that buffer in place, with bytesRead as its valid length. timeOut runs on a separate thread
 * during a handshake and closes the connection if progress stalls. AsyncObject is the IAsyncResult
 * handed to connection callbacks; it carries the connection as AsyncState and the remote id beside
 * it.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using log4net;

namespace DeviceClientCommunicator
{
	/// <summary>
	/// Summary description for AsyncObject.
	/// </summary>
	public class AsyncObject : IAsyncResult
	{
		/// <summary>
		/// AsyncState stores the value cast to IConnection, so assigning any other type throws
		/// InvalidCastException.
		/// </summary>
		private IConnection conn;
		public String remoteId;
		public object AsyncState
		{
			get
			{
				return conn;
			}
			set
			{
				conn = (IConnection)value;
			}
		}
		/// <summary>
		/// No wait handle is provided, and IsCompleted is always true, so the object is only ever
		/// handed over in completed form.
		/// </summary>
		public System.Threading.WaitHandle AsyncWaitHandle
		{
			get
			{
				return null;
			}
			set
			{
			}
		}
		public bool CompletedSynchronously
		{
			get
			{
				return false;
			}
			set
			{
			}
		}
		public bool IsCompleted
		{
			get
			{
				return true;
			}
			set
			{
			}
		}
	}

	public abstract class MUSBaseClass
	{
		/***********************************************************************
		 * Properties
		 **********************************************************************/
		#region Properties

		private int maxTime = 1000;
		/// <summary>
		/// Milliseconds slept per watchdog tick in timeOut.
		/// </summary>
		protected int MaxTime
		{
			get
			{
				return maxTime;
			}
			set
			{
				maxTime = value;
			}
		}

		protected const int MaxBufferSize  = 1000;

		protected const int OK = 100;

		protected const int BAD= -1;

		protected string ownId;
		protected String sharedSecret;
		/// <summary>
		/// Raw bytes sent by the peer before the first CR LF of its hello message.
		/// </summary>
		protected byte[] remoteId; // Remote's guid

		/// <summary>
		/// Sixteen bytes, the size of a Guid byte array.
		/// </summary>
		protected byte[] remoteSalt;
		
		protected bool isAuthenticated;
		
		protected bool encryptLink;
				
		protected LinkCryptography conn;

		/// <summary>
		/// bytesRead and buffer are filled by each ReceiveData call and are read by all the parsing
		/// helpers.
		/// </summary>
		protected int bytesRead;

		protected byte[] buffer;
		/// <summary>
		/// Watchdog tick budget that timeOut counts down; the handshake resets it to 100 after each
		/// successful step.
		/// </summary>
		protected int sockUsage;
		protected byte[] 	ownKey;
		protected byte[]	remoteKey;

		/// <summary>
		/// The final handshake message must equal one of these byte strings exactly.
		/// </summary>
		protected byte[] EncryptedLinkRequired = Encoding.UTF8.GetBytes("EncryptedIsOk");
		protected byte[] DontEncryptLink = Encoding.UTF8.GetBytes("DontEncrypt");
		#endregion Properties

		/***********************************************************************
		 * Constructors/Destructors.
		 **********************************************************************/
		#region constructor
		protected MUSBaseClass()
		{
			remoteSalt = new byte[16];
			encryptLink = false;
		}
		#endregion constructor

		
		/***********************************************************************
		 * Public Methods.
		 **********************************************************************/
		#region public methods
		public string OwnId
		{
			get
			{
				return ownId;
			}
			set
			{
				ownId = value;
			}
		}
		
		public byte[] RemoteId
		{
			get
			{
				return remoteId;
			}
		}

		public byte[] RemoteSalt
		{
			get 
			{
				return remoteSalt;
			}
			set
			{
				remoteSalt = value;
			}
		}

		public string SharedSecret
		{
			get
			{
				return sharedSecret;
			}
			set
			{
				sharedSecret = value;
			}
		}

		public bool EncryptLink
		{
			get
			{
				return encryptLink;
			}
			set
			{
				encryptLink = value;
			}
		}
		#endregion public methods

		#region private methods

		/// <summary>
		/// Sleeps MaxTime per tick until sockUsage reaches zero or authentication succeeds. With
		/// 100 ticks of 1000 ms, this allows about 100 seconds since the last reset. If
		/// authentication has not succeeded by then, conn is closed. All exceptions are swallowed.
		/// </summary>
		protected void timeOut()
		{
			try
			{
				while ((sockUsage > 0) && (!isAuthenticated))
				{
					sockUsage--;
					System.Threading.Thread.Sleep(MaxTime);
				}
				if (!isAuthenticated)
				{
					conn.Close();
				}
			}
			catch {}

		}
		
		/// <summary>
		/// Parses the identifier of the field of the guid identification packet.
		/// Parses the remote id and fills in the remote id id the vars local to this class.
		/// </summary>
		/// <param name="ownIdInBytes">fields that have to be matched.</param>
		/// <returns>If the operation was succeful or not</returns>
		protected bool parseFieldsGuid(byte[] ownIdInBytes)
		{
			// Succeeds only if the buffer begins with every byte of ownIdInBytes. The two bytes
			// after the id are skipped, and the rest is taken as the salt.
			int next = EqualUpto(0, ownIdInBytes);

			return 
				((next!=ownIdInBytes.Length)?false:getSolitaryGUID(next+2));
				
		}
		
		/// <summary>
		/// matches the beginning of a buffer.
		/// </summary>
		/// <param name="start">the from which matching has to be done</param>
		/// <param name="otherBuffer">buffer with which matching has to be done</param>
		/// <returns>the next position from where the matching was not succeful</returns>
		protected int EqualUpto(int start, byte[] otherBuffer)
		{
			// Compares bytes from start while both the received data and otherBuffer last.
			// Example: otherBuffer "abc" against buffer "abx" returns 2.
			for (; (start<bytesRead)&&(start<otherBuffer.Length); start++)
			{
				if (buffer[start] != otherBuffer[start])
					break;
			}
			return start;
		}
		
		/// <summary>
		/// Parses the sent buffer from the start and fills in the remote id and remote salt.
		/// </summary>
		/// <param name="start">the position from which parsing is to be done</param>
		protected void parseForRemoteStuff(int start)
		{
			// Copies bytes from index 0 up to the first CR LF after start. Example: "dev1" CR LF
			// plus 16 salt bytes, 22 in all, gives a 4-byte remoteId and a salt read from index 6.
			// Without a CR LF, remoteId stays null and no salt is read.
			remoteId = null;
			int tempVar = start;
			for ( ; tempVar < bytesRead-1; tempVar ++ )
			{
				if ((buffer[tempVar]==13)&&(buffer[tempVar+1]==10)&&(tempVar>start))
				{
					remoteId = new byte[tempVar];
					Buffer.BlockCopy(buffer, 0, remoteId, 0, tempVar);
					break;
				}
			}
			if ((tempVar+2) < bytesRead)
				getSolitaryGUID(tempVar+2);
		}
		
		/// <summary>
		/// Copies the remaining bytes to the remoteSalt buffer.
		/// </summary>
		/// <param name="start">the position of the buffer from which copying is to be done</param>
		/// <returns>If the copying was succesful or not.</returns>
		protected bool getSolitaryGUID(int start)
		{
			// Copies all bytes from start to the end of the data into remoteSalt. More than 16
			// bytes makes the copy throw, which is logged, and true is still returned. Fewer than
			// 16 leaves earlier salt bytes in the tail.
			if (start < bytesRead)
			{
				try
				{
					Buffer.BlockCopy(buffer, start, remoteSalt, 0, (bytesRead - start));
				}
				catch
				{
					Console.WriteLine("Incorrect size of remoteSalt");					
				}
				return true;
			}
			return false;
		}

		#endregion private methods

		protected static readonly ILog LOG = LogManager.GetLogger(typeof(MUSBaseClass));
	}
}
