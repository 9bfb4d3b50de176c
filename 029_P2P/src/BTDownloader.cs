/*
 * Wraps a COM server reached by late binding. The constructor resolves a ProgID and creates the
 * object, and each public method forwards to a COM method of the same purpose through
 * Type.InvokeMember, rethrowing any failure as BTDownloaderException. One shared instance is
 * available through Instance. getStatAll asks the server for a count and then calls info for each
 * index, and BTDownloadInfo and SpewInfo turn the returned object arrays into typed fields.
 * SaveTorrent works on its own, downloading a torrent file over HTTP through the proxy from
 * application settings.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Melsatia;

namespace P2P
{
	/// <summary>
	/// Summary description for BTDownloader.
	/// </summary>
	public class BTDownloader
	{

		/// <summary>
		/// Late-bound COM object. Every call reaches it by method name through type rather than
		/// through a typed interface.
		/// </summary>
		private object	btdownloader;
		private Type	type;
		/// <summary>
		/// Created once in the constructor and only shown or hidden afterwards. The finalizer
		/// disposes it.
		/// </summary>
		private	BTStatusWindow	m_btStatusWindow;

		/// <summary>
		/// Shared instance returned by Instance. The constructor stays public, so an instance
		/// created directly is separate from this one.
		/// </summary>
		private static BTDownloader self;
		private static object syncRoot = new Object();
		public static BTDownloader Instance 
		{
			get 
			{
				if (self == null) 
				{
					// Double-checked locking: the second null test inside the lock stops two
					// threads that both saw null from each building a COM object and a status
					// window.
					lock (syncRoot) 
					{
						if (self == null)
							self = new BTDownloader();
					}
				}
				return self;
			}

		}

		public BTDownloader()
		{
			// Create the object
			type = Type.GetTypeFromProgID("Melsatia.BTDownloader");

			// GetTypeFromProgID returns null when the ProgID is not registered, so the constructor
			// fails here before CreateInstance is attempted.
			if (type == null)
			{
				throw(new BTDownloaderException("" +
					"COM Server Not Found"));
			}

			try 
			{
				btdownloader = Activator.CreateInstance(type);
			}
			catch (Exception e)
			{
				// When the caught exception wraps another, the inner exception's text is reported,
				// because it carries the underlying cause.
				throw(new BTDownloaderException("Exception while trying loca COM server:\n" +
					(e.InnerException != null ? e.InnerException : e).ToString() + "\n\nCOM Server Not Registered?"));
			}

			m_btStatusWindow = new BTStatusWindow();
		}
		/// <summary>
		/// Shuts the COM server down and disposes the window when the object is collected. Every
		/// exception is swallowed so that nothing escapes the finalizer.
		/// </summary>
		~BTDownloader()
		{
			try 
			{
				type.InvokeMember("shutdown",System.Reflection.BindingFlags.InvokeMethod,
					null, btdownloader, null);
				m_btStatusWindow.Dispose();
			}
			catch 
			{
			}
		}

		//
		// Set the download directory, needed by COM
		// Server
		//
		public void init(string path, bool reseed)
		{
			// The list becomes the object[] that InvokeMember passes as the COM method's
			// arguments, in order.
			ArrayList	al  = new ArrayList();
			al.Add(path);

			try 
			{
				type.InvokeMember("setDataDir",System.Reflection.BindingFlags.InvokeMethod,
								  null, btdownloader, al.ToArray());
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("setDataDir Call failed: " + e.Message));
			}

			// Reseeding runs only after setDataDir returned normally, because a failed setDataDir
			// throws first.
			if (reseed)
			{
				try 
				{
					type.InvokeMember("seedCompletedFiles",System.Reflection.BindingFlags.InvokeMethod,
						null, btdownloader, null);
				}
				catch (Exception e)
				{
					throw(new BTDownloaderException("seedCompletedFiles Call failed: " + e.Message));
				}
			}
		}

		public void stopSeedingFiles()
		{
			try 
			{
				type.InvokeMember("stopSeedingFiles", System.Reflection.BindingFlags.InvokeMethod,
					null, btdownloader, null);
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("stopSeedingFiles Call failed: " + e.Message));
			}
		}

		public BTDownloadInfo[] getStatAll()
		{
			object	rtn;

			try 
			{
				rtn = type.InvokeMember("getStatAll",System.Reflection.BindingFlags.InvokeMethod,
											  null, btdownloader, null);
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("setDataDir Call failed: " + e.Message));
			}

			// The result is read as a download count, and each index from 0 to count-1 is fetched
			// by info. For example, 3 gives status calls for ids 0, 1 and 2, and 0 gives an empty
			// array.
			int num_items = int.Parse(rtn.ToString());
			BTDownloadInfo[] downloadList = new BTDownloadInfo[num_items];
		
			for (int i= 0;i<num_items;i++)
			{
				downloadList[i] = info(i);
			}

			return downloadList;
		}


		public int getTorrent(string torrent, string saveas)
		{
			ArrayList	al  = new ArrayList();
			int result;

			al.Add(torrent);
			al.Add(saveas);
			object	rtn;

			try 
			{
				// add takes the torrent and the save path as arguments. Its result is converted to
				// int through its string form.
				rtn = type.InvokeMember("add",System.Reflection.BindingFlags.InvokeMethod,
					null, btdownloader, al.ToArray());
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("add Call failed: " + e.Message));
			}

			try 
			{
				// A result that is not an integer is reported together with its text.
				result = int.Parse(rtn.ToString());
			}
			catch 
			{
				throw (new BTDownloaderException("Could not parse integer." +
					rtn.ToString()));
			}

			return result;
		}

		public int getTorrent(string torrent)
		{
			//Default save dir: use the internal bittorrent Value
			return getTorrent(torrent, "");
		}


		/// <summary>
		/// Asks status for one id and parses the reply. The two separate catches tell a COM failure
		/// apart from a parse failure in the message.
		/// </summary>
		public BTDownloadInfo info(int id)
		{
			ArrayList	al  = new ArrayList();
			BTDownloadInfo	res;

			al.Add(id);
			object	rtn;

			try 
			{
				rtn = type.InvokeMember("status",System.Reflection.BindingFlags.InvokeMethod,
					null, btdownloader, al.ToArray());
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("status Call failed:" + e.Message));
			}
			
			try 
			{
				res = new BTDownloadInfo(rtn);
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("status: parsing failed:" + e.Message));
			}

			return res;
		}

		public void shutdown()
		{
			try 
			{
				type.InvokeMember("shutdown",System.Reflection.BindingFlags.InvokeMethod,
					null, btdownloader, null);
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("Failure while shutting down: " + e.Message));
			}
		}

		public void showDownloadInfo(bool v)
		{
			if (v)
			{
				m_btStatusWindow.Show();
			}
			else
			{
				m_btStatusWindow.Hide();
			}
		}
			
		/// <summary>
		/// Removes a torrent by the numeric id used in status, whereas remove_file identifies it by
		/// file name.
		/// </summary>
		public void remove(int id)
		{
			ArrayList	al  = new ArrayList();

			al.Add(id);

			try 
			{
				type.InvokeMember("remove",System.Reflection.BindingFlags.InvokeMethod,
					null, btdownloader, al.ToArray());
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("Failure while removing torrent # : "
					+ id + ":" + e.Message));
			}
		}

		public void remove_file(string filename)
		{
			ArrayList	al  = new ArrayList();

			al.Add(filename);

			try 
			{
				type.InvokeMember("remove_file",System.Reflection.BindingFlags.InvokeMethod,
					null, btdownloader, al.ToArray());
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("Faliure while removing file : "
					+ filename + " : " + e.Message));
			}
		}

		/// <summary>
		/// Gets the proxy
		/// </summary>
		/// <returns></returns>
		private	System.Net.WebProxy GetProxy()
		{
			
			System.Net.WebProxy	proxy = null;
			try
			{
				// Any failure reading the settings is ignored, so the method always falls through
				// to the null check below.
				Melsatia.Settings.MelsatiaAppSettings	appsettings = Melsatia.Settings.MelsatiaAppSettings.Instance;
				if (appsettings != null)
				{
					proxy = appsettings.Proxy;
				}
			}
			catch 
			{
				//Don't let anything stop us from getting a proxy object here
			}

			// With no configured proxy, an empty WebProxy is used.
			if (proxy == null)
			{
				proxy = new System.Net.WebProxy();
			}

			return proxy;
		}

		public void SaveTorrent(string torrentUrl, string destination)
		{
			byte[] responseBytes;
			System.IO.FileStream torrentFileStream = null;
			System.Net.WebResponse response = null;

			string torrentFullFileName = System.IO.Path.Combine(destination, System.IO.Path.GetFileName(torrentUrl.Substring(torrentUrl.LastIndexOf('/') + 1)));

			try
			{
				System.Net.WebRequest request = System.Net.WebRequest.Create(torrentUrl);
				request.Proxy = GetProxy();

				response = request.GetResponse();
				System.IO.Stream responseStream = response.GetResponseStream();

				torrentFileStream = new System.IO.FileStream(torrentFullFileName, System.IO.FileMode.Create);

				responseBytes = new byte[8192];

				long contentLength = response.ContentLength;
				long bytesRead = 0;
				int currentBytesRead = 0;

				// ContentLength is -1 when the length is unknown, and then the loop reads until
				// the stream ends. With a known length, reads are capped at the remainder; 10000
				// bytes arrive as reads of 8192 and then 1808.
				while (contentLength < 0 || bytesRead < contentLength)
				{
					int toRead = responseBytes.Length;
					if (contentLength >= 0 && contentLength - bytesRead < toRead)
					{
						toRead = (int) (contentLength - bytesRead);
					}
					currentBytesRead = responseStream.Read(responseBytes, 0, toRead);
					if (currentBytesRead <= 0)
					{
						if (contentLength < 0)
						{
							break;
						}
						// A known length that ends early counts as an error rather than a short
						// file.
						throw new System.IO.IOException("error downloading torrent");
					}
					torrentFileStream.Write(responseBytes, 0, currentBytesRead);
					bytesRead += currentBytesRead;
				}
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("SaveTorrent failed: " + e.Message));
			}
			finally
			{
				// Closes the response, and with it its stream, and the file on every path,
				// including failure.
				if (response != null)
					response.Close();
				if (torrentFileStream != null)
					torrentFileStream.Close();
			}
		}
	}
	
	/// <summary>
	/// Exceptions
	/// </summary>
	public class BTDownloaderException : Exception
	{
		/// <summary>
		/// The single exception type that every failure in this wrapper is reported as.
		/// </summary>
		public BTDownloaderException(string msg) : base(msg) {}
	}

	/// <summary>
	/// Download info object....
	/// </summary>
	public class BTDownloadInfo
	{

		public	string	file;
		public	long	totalsize;
		public	long	gotbytes;
		public	int		drate;
		public	int		urate;
		public	int		peers;
		public	int		eta;
		public	int		uploaded;
		public	SpewInfo[]	spew;

		/// <summary>
		/// True when the status reply carried an empty file name.
		/// </summary>
		public bool IsNull
		{
			get
			{
				if (file.Length > 0)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Expects an object[] of nine items: file, total size, bytes got, download rate, upload
		/// rate, peers, eta, uploaded, and a two-dimensional peer table at index 8.
		/// </summary>
		public BTDownloadInfo(object obj) 
		{

			try 
			{
				object[] rtn = (object[]) obj;

				file		= rtn[0].ToString();
				totalsize	= long.Parse(rtn[1].ToString());
				gotbytes	= long.Parse(rtn[2].ToString());
				drate		= int.Parse(rtn[3].ToString());
				urate		= int.Parse(rtn[4].ToString());
				peers		= int.Parse(rtn[5].ToString());
				eta			= int.Parse(rtn[6].ToString());
				uploaded	= int.Parse(rtn[7].ToString());
				object[,] rtn2 = rtn[8] as object[,];
				// A missing or non-2D peer table gives an empty spew rather than null.
				if (rtn2 == null)
				{
					spew = new SpewInfo[0];
				}
				else
				{
					// Length of a 2D array counts every cell, so dividing by the five columns
					// gives the rows. For example, 15 cells give 3 peers.
					spew = new SpewInfo[rtn2.Length / 5];

					// get the peers
					
					for (int i= 0;i<rtn2.Length / 5;i ++)
					{
						spew[i] = new SpewInfo(rtn2[i,0], rtn2[i,1], rtn2[i,2],rtn2[i,3],rtn2[i,4], file);
					}
				}
			}
			catch (Exception e)
			{
				throw(new BTDownloaderException("Could not parse returned data: "
					+ e.Message));
			}
		}
	}

	/// <summary>
	/// One peer row of a download. Columns come in the order peer, uploaded bytes, upload rate,
	/// download bytes, download rate.
	/// </summary>
	public class SpewInfo
	{
		string			m_Peer;
		int				m_Downloadbytes;
		float			m_DownloadRate;
		int				m_Uploadedbytes;
		float			m_UploadRate;
		string			m_FileName;

		public SpewInfo(object obj0, object obj1, object obj2, object obj3, object obj4, string fileName)
		{
			m_Peer = obj0.ToString();
			m_Uploadedbytes = int.Parse(obj1.ToString());
			// Rates are parsed as decimal and then narrowed to float. Convert.ToDecimal reads the
			// string with the current culture.
			m_UploadRate = Convert.ToSingle(Convert.ToDecimal(obj2.ToString()));
			m_Downloadbytes = int.Parse(obj3.ToString());
			m_DownloadRate = Convert.ToSingle(Convert.ToDecimal(obj4.ToString()));
			m_FileName = fileName;
		}

		public String Peer
		{
			get
			{
				return m_Peer;
			}
		}

		public int DownloadBytes
		{
			get
			{
				return m_Downloadbytes;
			}
		}

		public float DownloadRate
		{
			get
			{
				return m_DownloadRate;
			}
		}

		public int UploadedBytes
		{
			get
			{
				return m_Uploadedbytes;
			}
		}

		public float UploadedRate
		{
			get
			{
				return m_UploadRate;
			}
		}

		public string FileName
		{
			get
			{
				return m_FileName;
			}
		}
	}
}
