/*
 * Sorts the device's storage cards into those holding a "Melsatia" folder with a store.xml file
 * and those with no "Melsatia" folder at all, and finds a store package by number. Both card
 * filters start from GetAllStorageCards, which copies the OpenNETCF card list into a typed
 * DirectoryInfo array.
 */
using System;
using System.Collections;
using System.IO;
using OpenNETCF.Win32;
using OpenNETCF.IO;

namespace Melsatia.Util 
{
	public class Utils
	{
		private static RegistryKey registryKey;
		private static RegistryKey registryKeyNull;

		public Utils()
		{
		}


		public static DirectoryInfo[] GetAllStorageCards()
		{
			ArrayList rtn = new ArrayList(StorageCard.GetStorageCards());
			return (DirectoryInfo[])rtn.ToArray(typeof(DirectoryInfo));
		}

		public static DirectoryInfo[] GetMelsatiaStorageCards()
		{	
			DirectoryInfo[] files = GetAllStorageCards();
			ArrayList rtn = new ArrayList();
			FileInfo[] packages;

			foreach(DirectoryInfo storageCard in files)
			{
				
				DirectoryInfo[] directories = storageCard.GetDirectories();

				foreach(DirectoryInfo folder in directories)
				{
					// The name match is exact and case-sensitive, so a folder named "melsatia" is
					// not counted.
					if (folder.Name.Equals("Melsatia"))
					{
						packages = folder.GetFiles("store.xml");
						if (packages!=null && packages.Length>0)
						{
							rtn.Add(storageCard);
							// Stops scanning this card's folders, so each card is added at most
							// once.
							break;
						}
						
					}
				}
				
			}

			// Cards whose "Melsatia" folder lacks store.xml are left out here, yet
			// GetNonMelsatiaCards also skips them because it only checks the folder name, so such
			// a card appears in neither list.
			return (DirectoryInfo[])rtn.ToArray(System.Type.GetType("System.IO.DirectoryInfo"));
		}

		public static DirectoryInfo[] GetNonMelsatiaCards()
		{
			DirectoryInfo[] files = GetAllStorageCards();
			ArrayList rtn = new ArrayList();
		
			int found = 0;
			foreach(DirectoryInfo file in files)
			{
				// Reset for each card, so a match on an earlier card doesn't mark later ones.
				found = 0;
				DirectoryInfo[] directories = file.GetDirectories();

				foreach(DirectoryInfo folder in directories)
				{
					if (folder.Name.Equals("Melsatia"))
					{
						found = 1;
						break;
					}
					
				}

				if (found == 0)
				{
					rtn.Add(file);
				}
				
			}

			return (DirectoryInfo[])rtn.ToArray(System.Type.GetType("System.IO.DirectoryInfo"));
		}

		/// Gets the first package from a name
		public static Melsatia.Store.Package GetPackageByName( string name)
		{
			Melsatia.Store.Package[] p = Melsatia.Store.DeviceStoreManager.Instance.Packages;
			for(int i = 0; i < p.Length; i++){
				// Returns the first match in store order, so with duplicate numbers later packages
				// are never reached.
				if(p[i].Number == name){
					return p[i];
				}
			}
			// Also reached when the store holds no packages.
			throw new Exception("Package not found");
		}
	}

}
