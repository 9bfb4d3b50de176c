/*
 * Links a fetch to the package key and subpart it belongs to, so the fetched data can be matched
 * back to its package.
 */
using log4net;
using SylaRio;
using Melsatia.Store;
using Melsatia.Updater;

namespace Melsatia.Update
{
	/// <summary>
	/// Summary description for PackFetchObject.
	/// </summary>
	internal class PackFetchObject: IFetchData
	{
		/// <summary>
		/// The constructor does not set this, so it stays null until assigned.
		/// </summary>
		private IDownloadInfo _downloadInfo;

		public IDownloadInfo DownloadInfo
		{
			get { return _downloadInfo; }
			set { _downloadInfo = value;}
		}

		private PackageKey key;
		private PackageSubPart subpart;

		internal PackageKey Key
		{
			get
			{
				return this.key;
			}
		}

		internal PackageSubPart SubPart
		{
			get
			{
				return this.subpart;
			}
		}


		/// <summary>
		/// Key and subpart have no setters and are fixed here.
		/// </summary>
		internal PackFetchObject(PackageKey key, PackageSubPart subpart)
		{
			this.key = key;
			this.subpart = subpart;
		}
	}
}
