/*
 * Holds the request data for one pack fetch as an IFetchInfo. URL, update service, fetch data,
 * fetch type, subscription id and fallback URLs are stored as given. Size limits, file type and
 * depth are fixed. RemotePackage keeps one of these for the package and one for its dependencies,
 * and reads FetchData.DownloadInfo.Destination from each to get its paths.
 */
using System;
using Melsatia.Core;
using SylaRio;
using Melsatia.Updater;

namespace Melsatia.Update
{
	/// <summary>
	/// Summary description for PackFetchInfo.
	/// </summary>
	internal class PackFetchInfo:IFetchInfo
	{
		private System.Uri m_url; 

		public Uri Url
		{
			get { return m_url; }
			set { m_url = value;}
		}
		private IUpdateService _updateService;

		public IUpdateService UpdateService
		{
			get { return _updateService; }
			set { _updateService = value;}
		}

		private IFetchData _fetchData;

		public IFetchData FetchData
		{
			get { return _fetchData; }
			set { _fetchData = value;}
		}

		private IFetchType _fetchType; 

		public IFetchType FetchType
		{
			get { return _fetchType; }
			set { _fetchType = value;}
		}

		private string _subscriptionId;

		public string SubscriptionId
		{
			get { return _subscriptionId; }
			set { _subscriptionId = value;}
		}

		/// <summary>
		/// Always reports -1 and drops any value assigned, as do TotalSizeLimit and CurrentDepth.
		/// </summary>
		public int FileSizeLimit
		{
			get { return -1; }
			set {  }
		}

		public long TotalSizeLimit
		{
			get { return -1; }
			set {  }
		}

		/// <summary>
		/// Always empty, and assignments are ignored.
		/// </summary>
		public string FileType
		{
			get { return string.Empty; }
			set {  }
		}

		private string[] _fallbackUrls;

		public string[] FallbackUrls
		{
			get { return _fallbackUrls; }
			set { _fallbackUrls = value;}
		}

		public int CurrentDepth
		{
			get { return -1; }
			set {  }
		}

		public PackFetchInfo()
		{
		}
	}
}
