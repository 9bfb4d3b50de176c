using System;
using System.Reflection;
using log4net;
using P2P;

namespace Melsatia.Update.Torrent
{
	/// <summary>
	/// The client's side of the BitTorrent downloader (029 BTDownloader): what it seeds.
	/// </summary>
	public class TorrentManager
	{
		private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Stops seeding the named files. Without a BitTorrent server nothing is seeded, so there
		/// is nothing to stop; a file the server fails to drop is logged and the rest go on.
		/// </summary>
		public static void StopSeeding(string[] fileNames)
		{
			BTDownloader downloader;
			try
			{
				downloader = BTDownloader.Instance;
			}
			catch (Exception e)
			{
				LOG.Info("No BitTorrent server, nothing to stop seeding: " + e.Message);
				return;
			}

			foreach (string fileName in fileNames)
			{
				try
				{
					downloader.remove_file(fileName);
					LOG.Info("Stopped seeding " + fileName);
				}
				catch (BTDownloaderException e)
				{
					LOG.Error("Could not stop seeding " + fileName, e);
				}
			}
		}
	}
}
