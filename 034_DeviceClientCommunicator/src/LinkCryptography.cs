/*
 * Wraps an HTTP connection so outgoing bytes are encrypted before sending and received bytes
 * decrypted afterwards whenever isEncrypted is true. Setting isEncrypted true first creates the
 * cipher object, and SetKeys works only after that.
 */
using System.Net.Sockets;
using Melsatia;

namespace DeviceClientCommunicator
{
	/// <summary>
	/// Summary description for LinkCryptography.
	/// </summary>
	public class LinkCryptography : HttpConnection, IConnection
	{
		private CryptoService cryptoService;
		private bool _isEncrypted;
		public bool isEncrypted
		{
			set
			{
				_isEncrypted = value;
				// The cipher is created once, so turning encryption off and on keeps earlier keys.
				if (_isEncrypted && cryptoService == null)
				{
					// Each link keeps its own keys and cipher state.
					cryptoService = new CryptoService();
				}
			}
			get
			{
				return _isEncrypted;
			}
		}
		public LinkCryptography() : this(null)
		{
		}

		public LinkCryptography(Socket s) : base(s)
		{
			cryptoService = null;
		}

		public override int SendData(byte[] data, int offset, int length)
		{
			return SendData(string.Empty, data, offset, length);
		}
		
		public override int SendData(string Get, byte[] data, int offset, int length)
		{
			if (_isEncrypted)
			{
				// Encrypt takes the array by ref and may replace it, yet offset and length pass on
				// unchanged.
				cryptoService.Encrypt(ref data);
			}
			return base.SendData(Get, data, offset, length);
		}

		public int SendData(string data)
		{
			if (data == null)
			{
				// A null string sends a null buffer of length zero.
				return SendData(null, 0, 0);
			}
			else
			{
				return SendData(byteToStringConverter.GetBytes(data), 0, 
					byteToStringConverter.GetByteCount(data));
			}
		}

		public override byte[] ReceiveData(out int bytesRead)
		{
			byte[] buffer = base.ReceiveData(out bytesRead);
			if (_isEncrypted)
			{
				// Only the bytesRead bytes actually received are decrypted.
				cryptoService.Decrypt(ref buffer, bytesRead);
			}
			return buffer;
		}

		public bool SetKeys(byte[] EncryptKey, byte[] DecryptKey)
		{
			// False means encryption was never enabled, so no cipher exists to hold keys.
			if (cryptoService == null)
				return false;
			else
			{
				cryptoService.EncryptionKey = EncryptKey;
				cryptoService.DecryptionKey = DecryptKey;
				return true;
			}			
		}
	}
}
