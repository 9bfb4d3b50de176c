using System;
using System.Collections;
using System.IO;
using System.Threading;
using Melsatia.Settings;

namespace Melsatia.SystemInfo
{
	/// <summary>
	/// A memory card put into a slot. Sizes are in megabytes; DriveID is the card's root folder.
	/// </summary>
	public class MediaArrivalEventArgs : EventArgs
	{
		private string deviceId;
		private string driveId;
		private long totalSpace;
		private long availableSpace;
		private long usedSpace;

		public MediaArrivalEventArgs(string deviceId, string driveId, long totalSpace, long availableSpace, long usedSpace)
		{
			this.deviceId = deviceId;
			this.driveId = driveId;
			this.totalSpace = totalSpace;
			this.availableSpace = availableSpace;
			this.usedSpace = usedSpace;
		}

		public string DeviceID { get { return deviceId; } }
		public string DriveID { get { return driveId; } }
		public long TotalSpace { get { return totalSpace; } }
		public long AvailableSpace { get { return availableSpace; } }
		public long UsedSpace { get { return usedSpace; } }
	}

	/// <summary>
	/// A memory card taken out; DriveID is the root folder it had, as StorageCard names it.
	/// </summary>
	public class MediaRemovalEventArgs : EventArgs
	{
		private string driveId;

		public MediaRemovalEventArgs(string driveId)
		{
			this.driveId = driveId;
		}

		public string DriveID { get { return driveId; } }
	}

	public delegate void MediaArrivalEventHandler(object sender, MediaArrivalEventArgs e);
	public delegate void MediaRemovalEventHandler(object sender, MediaRemovalEventArgs e);

	/// <summary>
	/// The memory cards in the machine's card slots: each subfolder of the folder Config.xml names
	/// (memorycardroot) is one card. A background timer looks at the folder every half second and
	/// raises MediaArrival for a new subfolder and MediaRemoval for one that went.
	/// </summary>
	public partial class StorageMediaDetection
	{
		private const long MB = 1024 * 1024;
		private Timer cardWatch;
		private Hashtable cardsSeen = new Hashtable();

		public event MediaArrivalEventHandler MediaArrival;
		public event MediaRemovalEventHandler MediaRemoval;

		private static string[] CardFolders()
		{
			string root = MelsatiaSettings.Instance.MemoryCardRoot;
			if (root.Length == 0 || !Directory.Exists(root))
				return new string[0];
			return Directory.GetDirectories(root);
		}

		private static ArrayList ListCardFolders()
		{
			ArrayList cards = new ArrayList();
			foreach (string card in CardFolders())
			{
				long free = Utilities.Utils.GetFreeStorage(card);
				cards.Add(new StorageMediaInfo(card, free, free + Utilities.Utils.GetFolderSize(card)));
			}
			return cards;
		}

		/// <summary>
		/// Starts watching the card slots; cards already there arrive at the first look.
		/// </summary>
		public void StartDetection()
		{
			lock (_syncRoot)
			{
				if (cardWatch != null)
					return;
				cardWatch = new Timer(new TimerCallback(LookForCards), null, Timeout.Infinite, Timeout.Infinite);
				cardWatch.Change(0, Timeout.Infinite);
			}
		}

		private void LookForCards(object state)
		{
			try
			{
				Hashtable now = new Hashtable();
				foreach (string card in CardFolders())
					now[card] = card;
				foreach (string card in new ArrayList(cardsSeen.Keys))
				{
					if (!now.Contains(card))
					{
						cardsSeen.Remove(card);
						if (MediaRemoval != null)
							MediaRemoval(this, new MediaRemovalEventArgs(card + '\\'));
					}
				}
				foreach (string card in now.Keys)
				{
					if (!cardsSeen.Contains(card))
					{
						cardsSeen[card] = card;
						long free = Utilities.Utils.GetFreeStorage(card) / MB;
						long used = Utilities.Utils.GetFolderSize(card) / MB;
						if (MediaArrival != null)
							MediaArrival(this, new MediaArrivalEventArgs(Path.GetFileName(card), card, free + used, free, used));
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				lock (_syncRoot)
				{
					// The next look is armed only after the handlers return, so they never overlap.
					if (cardWatch != null)
						cardWatch.Change(500, Timeout.Infinite);
				}
			}
		}
	}
}
