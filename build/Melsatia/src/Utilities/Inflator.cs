using System;
using System.IO;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using log4net;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Unpacks the archives packs and language packs come in: .tar and .tar.gz, through
	/// SharpZipLib.
	/// </summary>
	public class Inflator
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(Inflator));

		/// <summary>
		/// Unpacks a gzip-compressed tar archive into destFolder (created where missing).
		/// </summary>
		public bool UnTarGz(string filePath, string destFolder)
		{
			try
			{
				using (Stream file = File.OpenRead(filePath))
				using (Stream gzip = new GZipInputStream(file))
				{
					return Extract(gzip, destFolder);
				}
			}
			catch (Exception e)
			{
				LOG.Error("Could not unpack " + filePath, e);
				return false;
			}
		}

		/// <summary>
		/// Unpacks a tar archive into destFolder (created where missing).
		/// </summary>
		public bool UnTar(string filePath, string destFolder)
		{
			try
			{
				using (Stream file = File.OpenRead(filePath))
				{
					return Extract(file, destFolder);
				}
			}
			catch (Exception e)
			{
				LOG.Error("Could not unpack " + filePath, e);
				return false;
			}
		}

		private static bool Extract(Stream tar, string destFolder)
		{
			Directory.CreateDirectory(destFolder);
			using (TarArchive archive = TarArchive.CreateInputTarArchive(tar, System.Text.Encoding.UTF8))
			{
				archive.ExtractContents(destFolder);
			}
			return true;
		}
	}
}
