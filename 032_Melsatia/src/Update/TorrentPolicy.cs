/*
 * Torrent download policy whose cache is a Torrent subfolder of the base Cache folder. The folder
 * is created if missing, and any failure is ignored.
 */
using System;
using System.IO;

namespace Melsatia.Update
{
	public class TorrentPolicy:DownloadPolicy
	{
		private string m_cachePath;
		
		public TorrentPolicy(string subId):base(subId)
		{

			m_cachePath = Path.Combine(base.CachePath, "Torrent");
			if(!Directory.Exists(m_cachePath))
			{
                try
                {
				    Directory.CreateDirectory(m_cachePath);
                }
                catch (Exception)
                { }
			}
		}

		public override string CachePath
		{
			get{ return m_cachePath; }
		}	
	}
}
