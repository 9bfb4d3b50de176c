/*
 * Accepts TCP clients and runs a mutual challenge handshake before handing a connection out. The
 * client sends its id and salt, and the server answers with its own id and salt. The server then
 * looks up the client's shared secret in KeyManager and derives two SHA-1 keys from the secret,
 * both ids and both salts. Each side proves it holds its key by hashing a fresh salt from the
 * other side. Encryption is then switched on, and the client's last message decides whether it
 * stays on. Handshake state lives in inherited fields, so one instance runs one handshake at a
 * time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;


namespace DeviceClientCommunicator
{

	/// <summary>
	/// Summary description for MUSServer.
	/// </summary>
	public class MUSServer : MUSBaseClass
	{
		
		/***********************************************************************
		 * Private and protected data members.
		 **********************************************************************/
		#region Private and Protected members.
		private ServerSocketClass serverSocket;

		/// <summary>
		/// Set by Close; both accept loops check it before each iteration.
		/// </summary>
		private bool _stopServer;

		private AsyncCallback _ConnCallback;

		private SHA1 hasher;

		/// <summary>
		/// The default comes from the settings singleton and can be changed through Port before
		/// StartListeningForConnections.
		/// </summary>
		protected int _port = Melsatia.Settings.MelsatiaSettings.Instance.DeviceDownloadPort;

		#endregion Private and Protected members.
		
		#region Constructors and destructors
		public MUSServer() : base()
		{
			serverSocket = new ServerSocketClass();
			_stopServer = false;
		}
		#endregion Constructors and destructors

		/***********************************************************************
		 * Properties.
		 **********************************************************************/
		#region Properties
		public string ipAddress
		{
			get
			{
				// Reads the bound endpoint, so it is only meaningful after ListenToPort has
				// succeeded.
				return IPAddress.Parse(((IPEndPoint)serverSocket.localEndpoint).Address.ToString()).ToString();
			}
		}

		public bool StartListeningForConnections()
		{
			return serverSocket.ListenToPort(_port);
		}

        /// <summary>
        /// Accepts clients until one authenticates. Connections that fail the handshake are closed
        /// and the loop accepts again. Returns null when stopped or after any exception.
        /// </summary>
        public IConnection WaitForConnection(out string remoteid)
        {
            remoteid = string.Empty;
            try
            {
                while (!_stopServer)
                {
                    conn = new LinkCryptography(serverSocket.AcceptNewConnection());
                    if (conn == null)
                    {
                        return null;
                    }
                    if (AuthenticateClient(out remoteid))
                    {
                        return conn;
                    }
                    else
                    {
                        Console.WriteLine("Bad connection, closing");
                        conn.Close();
                    }
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Exception caught in WaitForConn; " + e.Message);
            }
            return null;
        }

		
		/// <summary>
		/// Waits for the next connection and then invokes the asynchronous callback that was set.
		/// </summary>
		public void AsyncWaitForConnection()
		{
			// Loops until Close, passing every WaitForConnection result to the callback, including
			// null ones. It returns at once if no callback has been set.
			IConnection c;
			string remoteid = string.Empty;
			while (!_stopServer)
			{				
				c = WaitForConnection(out remoteid);
				AsyncObject ac = new AsyncObject();
				ac.remoteId = remoteid;
				ac.AsyncState = c;
                if (_ConnCallback != null)
                {
                    _ConnCallback.Invoke(ac);
                }
                else
                {
                    // callback not set...
                    return;
                }
			}
		}

		public int Port
		{
			get
			{
				return _port;
			}
			set
			{
				_port = value;
			}
		}
		
		public void Close()
		{
			// The flag is set before the socket is closed, so a blocked Accept that then fails
			// ends the loops instead of retrying.
			_stopServer = true;
			serverSocket.Close();
		}
		
		public AsyncCallback ConnCallback
		{
			get
			{
				return _ConnCallback;
			}
			set
			{
				_ConnCallback = value;
			}
		}
		#endregion Properties
		
		#region Protected Methods
		/// <summary>
		/// Each step either aborts the watchdog thread and returns false or moves to the next step.
		/// Only the last step sets isAuthenticated.
		/// </summary>
		protected bool AuthenticateClient(out string outRemoteid)
		{
			outRemoteid = String.Empty;
			isAuthenticated = false;
			
			System.Threading.Thread t1 = new System.Threading.Thread(new ThreadStart(timeOut));
			t1.IsBackground = true;

			isAuthenticated = false;

			byte[] ownIdInBytes = System.Text.Encoding.UTF8.GetBytes(ownId);
			Guid guid = Guid.NewGuid();
			byte[] ownSaltBytes = guid.ToByteArray();
			
			sockUsage = 100;

			t1.Start();
			
			// Step one: the client sends its id, CR LF, then its salt.
			buffer = conn.ReceiveData(out bytesRead);			


			if (bytesRead < 1)
			{
				t1.Abort();
				return false;
			}

			parseForRemoteStuff(0);
		
			if ((remoteSalt != null)&&(remoteId!=null))
			{
                outRemoteid = System.Text.Encoding.UTF8.GetString(remoteId, 0, remoteId.Length);
				sockUsage = 100;
			}
			else
			{
				t1.Abort();
				return false;
			}

			// Reply with own id and salt.
			byte[] sendOwnId = new byte[ownIdInBytes.Length + ownSaltBytes.Length + 2];
			Buffer.BlockCopy(ownIdInBytes, 0, sendOwnId, 0, ownIdInBytes.Length);
			sendOwnId[ownIdInBytes.Length] = 13;
			sendOwnId[ownIdInBytes.Length + 1] = 10;
			Buffer.BlockCopy(ownSaltBytes, 0, sendOwnId, (ownIdInBytes.Length + 2), ownSaltBytes.Length);
			if (conn.SendData(sendOwnId, 0, sendOwnId.Length) < 0)
			{
				t1.Abort();
				return false;
			}
			
			// A missing or empty key for the client id rejects the client.
			sharedSecret = KeyManager.Instance.GetKey(remoteId);
			if ((sharedSecret == null) || (sharedSecret == String.Empty))
			{
				Console.WriteLine("User has not set key/ cant find key");
				t1.Abort();
				return false;
			}			
			
			hasher = new SHA1CryptoServiceProvider();
			// Keys are derived from both first-round salts and must exist before the proofs below
			// are built.
			GenerateKeys(ownSaltBytes);

			buffer = conn.ReceiveData(out bytesRead);
			if (bytesRead < 1)
			{
				t1.Abort();
				return false;
			}

			// Step three: the client sends only a new salt, which replaces remoteSalt and serves
			// as the challenge the server must answer.
			if (!getSolitaryGUID(0))
			{
				t1.Abort();
				return false;		
			}


			sockUsage = 100;
			// Server proof: SHA-1 over the client's challenge salt followed by ownKey. It is a
			// 20-byte digest, then CR LF, then a new server salt as the counter-challenge, 38
			// bytes in all.
			int lenc = remoteSalt.Length + ownKey.Length;
			sendOwnId = new byte[lenc];
			System.Buffer.BlockCopy(remoteSalt, 0, sendOwnId, 0, remoteSalt.Length);
			System.Buffer.BlockCopy(ownKey, 0, sendOwnId, remoteSalt.Length, ownKey.Length);
			
			guid = Guid.NewGuid();
			ownSaltBytes = guid.ToByteArray();

			byte[] ownKeyHash = hasher.ComputeHash(sendOwnId);
			sendOwnId = new byte[ownKeyHash.Length + ownSaltBytes.Length + 2];
            System.Buffer.BlockCopy(ownKeyHash, 0, sendOwnId, 0, ownKeyHash.Length);
			sendOwnId[ownKeyHash.Length] = 13;
			sendOwnId[ownKeyHash.Length + 1] = 10;
            System.Buffer.BlockCopy(ownSaltBytes, 0, sendOwnId, ownKeyHash.Length + 2, ownSaltBytes.Length);

			if (conn.SendData(sendOwnId, 0, sendOwnId.Length) < 0)
			{
				t1.Abort();
				return false;
			}

			buffer = conn.ReceiveData(out bytesRead);
			if (bytesRead < 1)
			{
				t1.Abort();
				return false;
			}

			// Expected client proof: SHA-1 over the server's counter-challenge followed by
			// remoteKey. All 20 leading bytes of the reply must match.
			sendOwnId = new byte[ownSaltBytes.Length + remoteKey.Length];
			System.Buffer.BlockCopy(ownSaltBytes, 0, sendOwnId, 0 , ownSaltBytes.Length);
            System.Buffer.BlockCopy(remoteKey, 0, sendOwnId, ownSaltBytes.Length, remoteKey.Length);
			byte[] remoteKeyHash = hasher.ComputeHash(sendOwnId);
			
			if (EqualUpto(0,remoteKeyHash) != remoteKeyHash.Length)
			{
				t1.Abort();
				return false;
			}

			sockUsage = 100;

			// Encryption starts before the next receive, so the final message is decrypted. ownKey
			// becomes the encryption key and remoteKey the decryption key.
			conn.isEncrypted = true;
			conn.SetKeys(ownKey, remoteKey);

			
			buffer = conn.ReceiveData(out bytesRead);

			if (bytesRead < 1)
			{
				t1.Abort();
				return false;
			}

			// 1 keeps the link encrypted, 0 switches encryption off, and -1 (any other message)
			// rejects the client.
			int encryptLink = doEncryptLink();
			if (encryptLink == 0)
				conn.isEncrypted = false;
			else if (encryptLink == -1)
			{
				t1.Abort();
				return false;
			}

			isAuthenticated = true;
			t1.Abort();

			return isAuthenticated;
			
		}

		/// <summary>
		/// ownKey is SHA-1 of secret, ownId, remoteId, own salt and remote salt. remoteKey hashes
		/// the same parts with the ids and salts in swapped order, so the two keys differ. Both
		/// layouts have the same total length, so the reused buffer is fully overwritten.
		/// </summary>
		protected void GenerateKeys(byte[] ownSaltBytes)
		{
			byte[] keys = new byte[System.Text.Encoding.UTF8.GetByteCount(sharedSecret) + System.Text.Encoding.UTF8.GetByteCount(ownId) + remoteId.Length + ownSaltBytes.Length + remoteSalt.Length];

			// The UTF-8 writes take character counts, while the running offsets advance by UTF-8
			// byte counts.
			System.Text.Encoding.UTF8.GetBytes(sharedSecret, 0, sharedSecret.Length, keys, 0);
			int runlen = System.Text.Encoding.UTF8.GetByteCount(sharedSecret);
			System.Text.Encoding.UTF8.GetBytes(ownId, 0, ownId.Length, keys,runlen);
			runlen+=System.Text.Encoding.UTF8.GetByteCount(ownId);
			System.Buffer.BlockCopy(remoteId, 0, keys, runlen, remoteId.Length);
			runlen+=remoteId.Length;
			System.Buffer.BlockCopy(ownSaltBytes, 0, keys, runlen, ownSaltBytes.Length);
			runlen+=ownSaltBytes.Length;
			System.Buffer.BlockCopy(remoteSalt, 0, keys, runlen, remoteSalt.Length);
			runlen+=remoteSalt.Length;
			ownKey = hasher.ComputeHash(keys);

			runlen = System.Text.Encoding.UTF8.GetByteCount(sharedSecret);
			System.Buffer.BlockCopy(remoteId, 0, keys, runlen, remoteId.Length);
			runlen += remoteId.Length;
			System.Text.Encoding.UTF8.GetBytes(ownId, 0, ownId.Length, keys,runlen);
			runlen+=System.Text.Encoding.UTF8.GetByteCount(ownId);
			System.Buffer.BlockCopy(remoteSalt, 0, keys, runlen, remoteSalt.Length);
			runlen+=remoteSalt.Length;
			System.Buffer.BlockCopy(ownSaltBytes, 0, keys, runlen, ownSaltBytes.Length);
			runlen+=ownSaltBytes.Length;

			remoteKey = hasher.ComputeHash(keys);
		}
		
		/// <summary>
		/// Both the length and the content of the received data must match one of the two byte
		/// strings exactly.
		/// </summary>
		protected int doEncryptLink()
		{
			if (bytesRead == EncryptedLinkRequired.Length)
			{
				if (EqualUpto(0, EncryptedLinkRequired) == EncryptedLinkRequired.Length)
				{
					return 1;
				}
			}
			else if (bytesRead == DontEncryptLink.Length)
			{
				if (EqualUpto(0, DontEncryptLink) == DontEncryptLink.Length)
				{
						return 0;				
				}
			}
			return -1;
		}


		#endregion Protected Methods
	}
}
