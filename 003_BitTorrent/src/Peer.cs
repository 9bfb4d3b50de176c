namespace BitTorrent
{
	/// <summary>
	/// Represents a single remote peer downloading a torrent from this
	/// client.
	/// </summary>
	public class Peer
	{
		string _ip;
		double _uploadRate;
		double _downloadRate;
		bool _uploadChoked;
		bool _uploadInterested;
		bool _downloadChoked;
		bool _downloadInterested;
		bool _downloadSnubbed;
		bool _isComplete;
		bool _isLocal;
		/// <summary>
		/// This flag is never set in the constructor, so it stays false.
		/// </summary>
		bool _isHTTP;

		/// <summary>
		/// The values are copied from the connection at construction, so a Peer does not change
		/// after it is built.
		/// </summary>
		public Peer (Connection connection)
		{
			_ip = connection.IpAddress;
			_uploadRate = connection.upload.Rate;
			_downloadRate = connection.download.Rate;
			_uploadChoked = connection.upload.IsChoked;
			_uploadInterested = connection.upload.IsInterested;
			_downloadChoked = connection.download.IsChoked;
			_downloadInterested = connection.download.IsInterested;
			_downloadSnubbed = connection.download.IsSnubbed;
			_isComplete = connection.download.IsComplete;
			_isLocal = connection.is_locally_initiated ();
		}

		/// <summary>
		/// The ip address of the remote peer.
		/// </summary>
		public string Ip
		{
			get { return _ip; }
		}

		/// <summary>
		/// The upload rate of the remote peer.
		/// </summary>
		public double UploadRate
		{
			get 
			{
				// A choked direction reports a rate of zero, whatever rate the connection last
				// measured.
				if (_uploadChoked) return 0;
				return _uploadRate; 
			}
		}

		/// <summary>
		/// The download rate of the remote peer.
		/// </summary>
		public double DownloadRate
		{
			get 
			{
				// This mirrors UploadRate: when the client is choking the peer, the download rate
				// is reported as zero.
				if (_downloadChoked) return 0;
				return _downloadRate; 
			}
		}

		/// <summary>
		/// Represents whether the remote peer is choking the client.
		/// </summary>
		public bool UploadChoked
		{
			get { return _uploadChoked; }
		}

		/// <summary>
		/// Represents whether the remote peer is interested in downloading
		/// from the client.
		/// </summary>
		public bool UploadInterested
		{
			get { return _uploadInterested; }
		}
	
		/// <summary>
		/// Represents whether the client is choking the remote peer.
		/// </summary>
		public bool DownloadChoked
		{
			get { return _downloadChoked; }
		}

		/// <summary>
		/// Represents whether the client is interested in downloading from
		/// the remote peer.
		/// </summary>
		public bool DownloadInterested
		{
			get { return _downloadInterested; }
		}

		/// <summary>
		/// Represents whether the remote peer is snubbing the client.
		/// </summary>
		public bool DownloadSnubbed
		{
			get { return _downloadSnubbed; }
		}

		/// <summary>
		/// Represents whether the client has completely downloaded the torrent.
		/// </summary>
		public bool IsComplete
		{
			get { return _isComplete; }
		}
		
		/// <summary>
		/// Represents whether the client initiated the connection.
		/// </summary>
		public bool IsLocal
		{
			get { return _isLocal; }
		}
	}
}
