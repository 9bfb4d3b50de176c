using System;
using System.Net;

namespace DeviceClientCommunicator
{
	/// <summary>
	/// A link between the desktop and the device: SocketClass is the plain socket, HttpConnection
	/// frames each send with a header, LinkCryptography encrypts it.
	/// </summary>
	public interface IConnection
	{
		bool Connect(string hostname, int port);

		void Close();

		bool IsConnected { get; }

		IPAddress getRemoteIP { get; }

		int SendData(byte[] data, int offset, int length);

		byte[] ReceiveData(out int bytesRead);
	}

	/// <summary>
	/// Result of copying a package's files to a card or device.
	/// </summary>
	public enum downloadFileError
	{
		NONE,
		OUTOFSPACE,
		WRITE_ERROR
	}
}
