/*
 * Finds storage cards, reports their size and sorts them by whether they hold the store folder.
 * Every other method gets its cards from GetAllStorageCards. GetMelsatiaStorageCards also migrates
 * a card as it goes: it renames a folder with the old name to the current name and renames the
 * intermediate info file to Store.xml. Only then does it judge the card by whether Store.xml is
 * present. GetNonMelsatiaCards checks only the current folder name, so a card that still has the
 * old name is listed there.
 */
using System;
using System.IO;
using System.Collections;
using OpenNETCF.IO;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Storage card helpers
	/// </summary>
	public class CardUtils
	{
		private static OpenNETCF.Win32.RegistryKey registryKey;
		private static OpenNETCF.Win32.RegistryKey registryKeyNull;

		public CardUtils()
		{
		}

		public static DirectoryInfo[] GetAllStorageCards()
		{
			ArrayList cards = new ArrayList(StorageCard.GetStorageCards());
			return (DirectoryInfo[])cards.ToArray(typeof(DirectoryInfo));
		}

		/// <summary>
		/// Sums TotalBytes, the capacity of each card rather than its free space; with no cards the
		/// result is 0.
		/// </summary>
		public static long GetTotalSpace()
		{
			long total = 0;
			DirectoryInfo[] cards = GetAllStorageCards();
			foreach (DirectoryInfo card in cards)
			{
				total += StorageCard.GetDiskFreeSpace(card.FullName).TotalBytes;
			}
			return total;
		}

		public static long GetTotalSpace(string dirname)
		{
			return StorageCard.GetDiskFreeSpace(dirname).TotalBytes;
		}

		public static long GetFreeSpace(string dirname)
		{
			return StorageCard.GetDiskFreeSpace(dirname).TotalFreeBytes;
		}

		public static DirectoryInfo[] GetMelsatiaStorageCards()
		{
			DirectoryInfo[] cards = GetAllStorageCards();
			ArrayList melsatiaCards = new ArrayList();
			foreach (DirectoryInfo card in cards)
			{
				// GetDirectories returns a snapshot, so a folder renamed below never shows up
				// later in this loop; that is why Store.xml is checked right after the move.
				foreach (DirectoryInfo dir in card.GetDirectories())
				{
					if (dir.Name.Equals(DeviceConstants.MELSATIA_ROOT_FOLDER_OLD))
					{
						try
						{
							DirectoryInfo parent = dir.Parent;
							string oldPath = Path.Combine(parent.FullName, DeviceConstants.MELSATIA_ROOT_FOLDER_OLD);
							string newPath = Path.Combine(parent.FullName, DeviceConstants.MELSATIA_ROOT_FOLDER);
							// If the current folder already exists, the old one is left alone and
							// the current one is checked as its own entry.
							if (!Directory.Exists(newPath))
							{
								Directory.Move(oldPath, newPath);
								string infoFile = Path.Combine(newPath, DeviceConstants.MELSATIA_INFO_FILE);
								string intermediateFile = Path.Combine(newPath, DeviceConstants.MELSATIA_INFO_FILE_INTERMEDIATE);
								if (!File.Exists(infoFile) && File.Exists(intermediateFile))
								{
									File.Move(intermediateFile, infoFile);
								}
								DirectoryInfo newDir = new DirectoryInfo(newPath);
								FileInfo[] files = newDir.GetFiles(DeviceConstants.MELSATIA_INFO_FILE);
								if (files != null && files.Length > 0)
								{
									melsatiaCards.Add(card);
									// The break ends the scan of this card, so each card is added
									// at most once.
									break;
								}
							}
						}
						catch
						{
						}
					}
					else if (dir.Name.Equals(DeviceConstants.MELSATIA_ROOT_FOLDER))
					{
						FileInfo[] files = dir.GetFiles(DeviceConstants.MELSATIA_INFO_FILE);
						if (files != null && files.Length > 0)
						{
							melsatiaCards.Add(card);
							break;
						}
					}
				}
			}
			return (DirectoryInfo[])melsatiaCards.ToArray(typeof(DirectoryInfo));
		}

		/// <summary>
		/// A card with the store folder is excluded even if Store.xml is missing, so such a card is
		/// in neither this list nor GetMelsatiaStorageCards.
		/// </summary>
		public static DirectoryInfo[] GetNonMelsatiaCards()
		{
			DirectoryInfo[] cards = GetAllStorageCards();
			ArrayList otherCards = new ArrayList();
			bool found = false;
			foreach (DirectoryInfo card in cards)
			{
				found = false;
				foreach (DirectoryInfo dir in card.GetDirectories())
				{
					if (dir.Name.Equals(DeviceConstants.MELSATIA_ROOT_FOLDER))
					{
						found = true;
						break;
					}
				}
				if (!found)
				{
					otherCards.Add(card);
				}
			}
			return (DirectoryInfo[])otherCards.ToArray(typeof(DirectoryInfo));
		}
	}
}
