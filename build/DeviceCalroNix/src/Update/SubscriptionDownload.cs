using System;
using System.Collections;
using System.IO;
using DeviceClientCommunicator;
using Melsatia.Store;
using Melsatia.Utilities;
using QuaraNix;
using WrapperServices;
using log4net;
using Package = Melsatia.Store.Package;

namespace Melsatia.Update
{
	/// <summary>
	/// One sync job of the desktop (subscription id, store id, its last update ticks, one a line):
	/// over a connection of its own to the desktop's file server (035 HandleRequests, ApiList.FileDownloader codes) it asks for
	/// the subscription's packages, and copies each package the card lacks, pages and index, into
	/// the card's page and index folders; the package joins the store's catalogue when all its
	/// files are in. The desktop hears of the start, the progress and the end through
	/// Device2ClientWrapper.
	/// </summary>
	public class SubscriptionDownload
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(SubscriptionDownload));
		// The folders a desktop package keeps its pages and its index in, beside each other in the
		// folder named after the package.
		private static readonly string DATA_FOLDER = "PackageStore";
		private static readonly string INDEX_FOLDER = "Index";

		private string subId;
		private string storeId;
		private long lastUpdate;
		private LinkCryptography conn;
		private long completed;

		public SubscriptionDownload(string job)
		{
			string[] fields = job.Split(new string[] { OwnMarshaller.DELIMITER }, StringSplitOptions.None);
			subId = fields[0];
			storeId = fields.Length > 1 ? fields[1] : string.Empty;
			lastUpdate = fields.Length > 2 ? long.Parse(fields[2]) : 0;
		}

		public string SubscriptionId
		{
			get { return subId; }
		}

		public void Run()
		{
			DeviceStore store = DeviceStoreManager.Instance.getDeviceStore(storeId, true);
			if (store == null)
				store = DeviceStoreManager.Instance.getDeviceStore(storeId, false);
			Subscription sub = store == null ? null : store.getSubscription(subId);
			string name = sub == null ? subId : sub.Name;
			string storeName = store == null ? storeId : store.Name;
			bool success = false, outOfSpace = false, someException = false;
			try
			{
				conn = sub == null ? null : DesktopLink.Instance.OpenConnection();
				if (conn != null)
				{
					ArrayList missing = MissingPackages(store);
					long total = 0;
					foreach (string[] p in missing)
						total += long.Parse(p[2]);
					Device2ClientWrapper.Instance.doNotifyDownloadStarted(name, total.ToString(), storeName);
					if (total > CardUtils.GetFreeSpace(store.RootPath))
						outOfSpace = true;
					else
					{
						success = true;
						foreach (string[] p in missing)
						{
							if (!CopyPackage(store, p[1], long.Parse(p[0]), name))
							{
								success = false;
								break;
							}
						}
						if (success)
						{
							// The subscription is as new as the desktop's now.
							store.SetLastUpdateTime(subId, lastUpdate);
							UpdateManager.Instance.reloadPackagesOnWebServer("a," + store.StoreId + "," + subId);
						}
					}
				}
			}
			catch (Exception e)
			{
				LOG.Error("Download of " + subId + " failed", e);
				success = false;
				someException = true;
			}
			if (conn != null)
				conn.Close();
			// The desktop reads the first flag as the download's success.
			Device2ClientWrapper.Instance.doNotifyDownloadFinished(name, storeName, success, outOfSpace, someException);
		}

		/// <summary>
		/// The desktop's packages of the subscription (creation time, number, size) that the store
		/// does not hold.
		/// </summary>
		private ArrayList MissingPackages(DeviceStore store)
		{
			ArrayList missing = new ArrayList();
			string[] reply = Request((int)ApiList.FileDownloader.getPackageList, subId);
			for (int i = 1; i + 2 < reply.Length; i += 3)
			{
				if (store.getPackage(reply[i + 1]) == null)
					missing.Add(new string[] { reply[i], reply[i + 1], reply[i + 2] });
			}
			return missing;
		}

		private bool CopyPackage(DeviceStore store, string number, long creationTime, string name)
		{
			string data = Path.Combine(store.RootPath, Path.Combine(DeviceConstants.MELSATIA_PAGE_FOLDER, number));
			string index = Path.Combine(store.RootPath, Path.Combine(DeviceConstants.MELSATIA_INDEX_FOLDER, number));
			Directory.CreateDirectory(data);
			Directory.CreateDirectory(index);
			// Marks the package as half downloaded until it is in the catalogue.
			string marker = Path.Combine(data, DeviceConstants.INCOMPLETE_FILE_NAME);
			File.WriteAllText(marker, subId);
			if (!CopyFiles((int)ApiList.FileDownloader.getPackageStoreList, number, DATA_FOLDER, data, name)
				|| !CopyFiles((int)ApiList.FileDownloader.getIndexList, number, INDEX_FOLDER, index, name))
				return false;

			Package package = new Package();
			package.Number = number;
			package.DataPath = data;
			package.DependenciesPath = data;
			package.IndexPath = index;
			package.CreationTime = creationTime;
			package.PackageSubscription = subId;
			store.AddPackage(package);
			File.Delete(marker);
			return true;
		}

		/// <summary>
		/// Lists the files of one folder of the package (list request) and fetches each into dest.
		/// </summary>
		private bool CopyFiles(int listRequest, string number, string folder, string dest, string name)
		{
			string[] reply = Request(listRequest, number);
			for (int i = 1; i + 1 < reply.Length; i += 2)
			{
				long size = long.Parse(reply[i + 1]);
				if (!Fetch(number + "\\" + folder + "\\" + reply[i], Path.Combine(dest, reply[i]), size))
					return false;
				completed += size;
				Device2ClientWrapper.Instance.progressBar(name, completed.ToString());
			}
			return true;
		}

		/// <summary>
		/// Sends a request with one argument and returns the lines of the reply.
		/// </summary>
		private string[] Request(int action, string argument)
		{
			conn.SendData(action + OwnMarshaller.DELIMITER + argument + OwnMarshaller.DELIMITER);
			int bytesRead;
			byte[] buffer = conn.ReceiveData(out bytesRead);
			if (buffer == null || bytesRead < 1)
				throw new IOException("The desktop closed the download connection");
			return OwnMarshaller.ENCODER.GetString(buffer, 0, bytesRead).Split(new string[] { OwnMarshaller.DELIMITER }, StringSplitOptions.None);
		}

		/// <summary>
		/// Fetches one file: the reply's header gives its length, the content follows in pieces. A
		/// file the desktop does not have comes back empty, so the length must be the listed one.
		/// </summary>
		private bool Fetch(string requestFile, string dest, long size)
		{
			conn.SendData((int)ApiList.FileDownloader.getFile + OwnMarshaller.DELIMITER + requestFile + OwnMarshaller.DELIMITER);
			conn.Buffered = false;
			try
			{
				using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
				{
					int bytesRead;
					byte[] piece = conn.ReceiveData(out bytesRead);
					long received = 0;
					while (piece != null && bytesRead >= 0)
					{
						fs.Write(piece, 0, bytesRead);
						received += bytesRead;
						if (received >= conn.GetContentLength)
							return received == size;
						piece = conn.ReceiveData(out bytesRead);
					}
				}
			}
			finally
			{
				conn.Buffered = true;
			}
			return false;
		}
	}
}
