using System;
using System.Security.Cryptography;
using System.Text;

namespace DeviceClientCommunicator
{
	/// <summary>
	/// The device's end of the link: connects to the desktop's MUSServer and runs the other half of
	/// its handshake. Own id and salt go out and the server's come back; both sides derive their keys
	/// from the shared secret KeyManager holds for the other's id; a challenge each way proves the
	/// keys; last, encrypted with the new keys, the client says whether the link stays encrypted.
	/// </summary>
	public class MUSClient : MUSBaseClass
	{
		private SHA1 hasher;

		public MUSClient() : base()
		{
		}

		/// <summary>
		/// The authenticated connection to the server at hostname:port, or null when it cannot be
		/// reached or the handshake fails.
		/// </summary>
		public IConnection ConnectToServer(string hostname, int port, out string remoteid)
		{
			remoteid = string.Empty;
			conn = new LinkCryptography();
			if (!conn.Connect(hostname, port))
			{
				return null;
			}
			try
			{
				if (AuthenticateServer(out remoteid))
				{
					return conn;
				}
			}
			catch (Exception e)
			{
				LOG.Error("Handshake with " + hostname + " failed", e);
			}
			sockUsage = 0;
			conn.Close();
			return null;
		}

		protected bool AuthenticateServer(out string outRemoteid)
		{
			outRemoteid = String.Empty;
			isAuthenticated = false;
			// As on the server, a handshake that stalls has its connection closed.
			System.Threading.Thread t1 = new System.Threading.Thread(new System.Threading.ThreadStart(timeOut));
			t1.IsBackground = true;
			sockUsage = 100;
			t1.Start();
			byte[] ownSaltBytes = Guid.NewGuid().ToByteArray();

			if (!Send(Encoding.UTF8.GetBytes(ownId), ownSaltBytes))
				return false;

			// The server's id and salt.
			buffer = conn.ReceiveData(out bytesRead);
			if (bytesRead < 1)
				return false;
			parseForRemoteStuff(0);
			if (remoteId == null)
				return false;
			outRemoteid = Encoding.UTF8.GetString(remoteId, 0, remoteId.Length);

			sharedSecret = KeyManager.Instance.GetKey(remoteId);
			if ((sharedSecret == null) || (sharedSecret == String.Empty))
			{
				LOG.Error("No key for " + outRemoteid);
				return false;
			}
			hasher = new SHA1CryptoServiceProvider();
			byte[] secret = Encoding.UTF8.GetBytes(sharedSecret);
			byte[] ownIdBytes = Encoding.UTF8.GetBytes(ownId);
			ownKey = Hash(secret, ownIdBytes, remoteId, ownSaltBytes, remoteSalt);
			remoteKey = Hash(secret, remoteId, ownIdBytes, remoteSalt, ownSaltBytes);

			// The server answers a fresh salt with the hash of it and its key, then sends its own.
			byte[] challenge = Guid.NewGuid().ToByteArray();
			if (conn.SendData(challenge, 0, challenge.Length) < 0)
				return false;
			buffer = conn.ReceiveData(out bytesRead);
			if (bytesRead < 1)
				return false;
			byte[] remoteKeyHash = Hash(challenge, remoteKey);
			if (EqualUpto(0, remoteKeyHash) != remoteKeyHash.Length || !getSolitaryGUID(remoteKeyHash.Length + 2))
				return false;
			byte[] ownKeyHash = Hash(remoteSalt, ownKey);
			if (conn.SendData(ownKeyHash, 0, ownKeyHash.Length) < 0)
				return false;

			conn.isEncrypted = true;
			conn.SetKeys(ownKey, remoteKey);
			// Sent encrypted; the bytes are copied because encryption works in place.
			byte[] choice = (byte[])(encryptLink ? EncryptedLinkRequired : DontEncryptLink).Clone();
			if (conn.SendData(choice, 0, choice.Length) < 0)
				return false;
			conn.isEncrypted = encryptLink;

			isAuthenticated = true;
			return isAuthenticated;
		}

		/// <summary>
		/// Sends first, CRLF, second in one piece (the id lines of the handshake).
		/// </summary>
		private bool Send(byte[] first, byte[] second)
		{
			byte[] data = new byte[first.Length + second.Length + 2];
			Buffer.BlockCopy(first, 0, data, 0, first.Length);
			data[first.Length] = 13;
			data[first.Length + 1] = 10;
			Buffer.BlockCopy(second, 0, data, first.Length + 2, second.Length);
			return conn.SendData(data, 0, data.Length) >= 0;
		}

		private byte[] Hash(params byte[][] parts)
		{
			int length = 0;
			foreach (byte[] part in parts)
				length += part.Length;
			byte[] all = new byte[length];
			length = 0;
			foreach (byte[] part in parts)
			{
				Buffer.BlockCopy(part, 0, all, length, part.Length);
				length += part.Length;
			}
			return hasher.ComputeHash(all);
		}
	}
}
