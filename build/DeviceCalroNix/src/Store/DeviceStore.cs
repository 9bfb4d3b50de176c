/*
 * Reads and rewrites the card's Store.xml and builds Package and Subscription objects from its
 * elements. Those lists are cached under storeLock, and every write goes through Save, which
 * clears the cache so the next read parses the file again. Paths are stored relative to the card
 * root: reads resolve them with Path.Combine, and writes strip the root with CardRelative.
 * initialize must run first, because it sets rootpath and storeId, and every path and each
 * subscription's store Guid depend on them. createMelsatiaFiles makes the file that initialize
 * later opens.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using Melsatia.Utilities;

namespace Melsatia.Store
{
	/// <summary>
	/// The store on one storage card: the card's MelsatiaStore folder and its Store.xml (the catalogue
	/// the desktop writes when it syncs to the card: a store element with the store and user ids, then
	/// package and subscription elements whose paths are relative to the card). The parsed lists are
	/// kept until ClearCache or a change.
	/// </summary>
	public class DeviceStore : IStore
	{
		/// <summary>
		/// Read from store/id in initialize; ReadSubscription turns it into a Guid, so it must hold
		/// a GUID string.
		/// </summary>
		private string storeId;
		public string userId;
		/// <summary>
		/// A null value means not yet parsed, or cleared by ClearCache or Save.
		/// </summary>
		private Package[] packages;
		private Subscription[] subscriptions;
		/// <summary>
		/// Guards both caches and every load-change-save sequence; Monitor locks are reentrant, so
		/// the nested calls to getPackages and getSubscriptions under it do not block.
		/// </summary>
		private object storeLock = new object();

		public DeviceStore()
		{
		}

		public string StoreId
		{
			get { return storeId; }
		}

		private string InfoFile
		{
			get { return Path.Combine(rootpath, DeviceConstants.MELSATIA_INFO); }
		}

		/// <summary>
		/// Opens the store of the card at storePath; throws when the card has no readable Store.xml.
		/// </summary>
		public override bool initialize(String storePath)
		{
			rootpath = storePath;
			homepath = Path.Combine(storePath, DeviceConstants.MELSATIA_ROOT_FOLDER);
			indexpath = Path.Combine(storePath, DeviceConstants.MELSATIA_INDEX_FOLDER);
			datapath = Path.Combine(storePath, DeviceConstants.MELSATIA_PAGE_FOLDER);
			gpsdatapath = Path.Combine(storePath, DeviceConstants.MELSATIA_GPS_FOLDER);
			deviceLogPath = Path.Combine(storePath, DeviceConstants.MELSATIA_DEVICEREAD_FILE);
			ProfilePath = Path.Combine(storePath, DeviceConstants.MELSATIA_USERPROFILE_FOLDER);

			// Looks for store under the document element, which matches the DataStore/store layout
			// createMelsatiaFiles writes; if it is missing, the cast yields null and the next line
			// throws.
			XmlElement store = (XmlElement)Load().DocumentElement.SelectSingleNode("store");
			storeId = store.SelectSingleNode("id").InnerText;
			// GetAttribute gives an empty string when the attribute is absent.
			userId = store.GetAttribute("userid");
			return true;
		}

		private XmlDocument Load()
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, the loader fetches no external DTDs or entities named in the file.
			doc.XmlResolver = null;
			doc.Load(InfoFile);
			return doc;
		}

		private void Save(XmlDocument doc)
		{
			doc.Save(InfoFile);
			// Writing the file then dropping the caches keeps the next getPackages or
			// getSubscriptions in step with the file.
			ClearCache();
		}

		public void ClearCache()
		{
			lock (storeLock)
			{
				packages = null;
				subscriptions = null;
			}
		}

		public override StoreType getStoreType()
		{
			return StoreType.StorageCard;
		}

		#region packages
		public override Package[] getPackages()
		{
			lock (storeLock)
			{
				// Parsed once per cache lifetime, and callers share the returned array itself. A
				// missing creationtime gives an empty string, which long.Parse rejects.
				if (packages == null)
				{
					ArrayList list = new ArrayList();
					foreach (XmlElement e in Load().DocumentElement.SelectNodes("package"))
					{
						Package p = new Package();
						p.Number = Text(e, "Number");
						// A relative entry is joined to the card root, for example root "\Storage
						// Card" and "Root\p1" give "\Storage Card\Root\p1"; Path.Combine leaves an
						// already rooted entry as it is.
						p.DataPath = Path.Combine(rootpath, Text(e, "datapath"));
						p.DependenciesPath = Path.Combine(rootpath, Text(e, "dependenciespath"));
						p.IndexPath = Path.Combine(rootpath, Text(e, "indexpath"));
						p.CreationTime = long.Parse(Text(e, "creationtime"));
						p.PackageSubscription = Text(e, "subscription");
						list.Add(p);
					}
					packages = (Package[])list.ToArray(typeof(Package));
				}
				return packages;
			}
		}

		public override Package getPackage(String packagenumber)
		{
			foreach (Package p in getPackages())
			{
				// Returns the first match from the cached list, or null when no package has that
				// number.
				if (p.Number == packagenumber)
					return p;
			}
			return null;
		}

		public override Package[] getPackagesBySubscription(string subID)
		{
			ArrayList list = new ArrayList();
			foreach (Package p in getPackages())
			{
				if (p.PackageSubscription == subID)
					list.Add(p);
			}
			// Gives an empty array when no package belongs to subID.
			return (Package[])list.ToArray(typeof(Package));
		}

		// A path as Store.xml keeps it: relative to the card.
		private string CardRelative(string path)
		{
			// Reverses the join in getPackages: "\Storage Card\Root\p1" loses the root and leading
			// slash and becomes "Root\p1". A path outside the root, or null, is returned
			// unchanged, and the prefix test is case-sensitive.
			if (path != null && path.StartsWith(rootpath))
				path = path.Substring(rootpath.Length).TrimStart('\\', '/');
			return path;
		}

		public bool AddPackage(Package package)
		{
			lock (storeLock)
			{
				// A package number already in the catalogue makes this return false and leaves the
				// file untouched.
				if (getPackage(package.Number) != null)
					return false;
				XmlDocument doc = Load();
				XmlElement e = doc.CreateElement("package");
				Add(e, "Number", package.Number);
				Add(e, "datapath", CardRelative(package.DataPath));
				Add(e, "dependenciespath", CardRelative(package.DependenciesPath));
				Add(e, "indexpath", CardRelative(package.IndexPath));
				Add(e, "creationtime", package.CreationTime.ToString());
				Add(e, "subscription", package.PackageSubscription);
				doc.DocumentElement.AppendChild(e);
				Save(doc);
				return true;
			}
		}

		public bool RemovePackage(string packageNumber)
		{
			lock (storeLock)
			{
				XmlDocument doc = Load();
				bool removed = false;
				// Removes every element with that number, so duplicates go too; the file is saved
				// only when something was removed.
				foreach (XmlElement e in doc.DocumentElement.SelectNodes("package"))
				{
					if (Text(e, "Number") == packageNumber)
					{
						doc.DocumentElement.RemoveChild(e);
						removed = true;
					}
				}
				if (removed)
					Save(doc);
				return removed;
			}
		}

		/// <summary>
		/// Package folders of the subscription that a download left unfinished: a folder under the
		/// page folder, not in the catalogue, holding the .incomplete marker with the subscription id.
		/// </summary>
		public ArrayList getIncompletePackages(string subId)
		{
			ArrayList list = new ArrayList();
			// A card with no page folder has no unfinished downloads, so the list is empty.
			if (!Directory.Exists(datapath))
				return list;
			foreach (DirectoryInfo dir in new DirectoryInfo(datapath).GetDirectories())
			{
				string marker = Path.Combine(dir.FullName, DeviceConstants.INCOMPLETE_FILE_NAME);
				// A folder counts only if it is not already catalogued, has the marker file, and
				// the marker holds exactly subId after trimming.
				if (getPackage(dir.Name) != null || !File.Exists(marker) || File.ReadAllText(marker).Trim() != subId)
					continue;
				Package p = new Package();
				p.Number = dir.Name;
				p.DataPath = dir.FullName;
				// DependenciesPath and CreationTime are left at their defaults because the folder
				// alone does not supply them.
				p.IndexPath = Path.Combine(indexpath, dir.Name);
				p.PackageSubscription = subId;
				p.IsHalfDownloadedPackage = true;
				list.Add(p);
			}
			return list;
		}

		public void removeHalfDownloadedPackage(string subId, Package package)
		{
			// Deletes the folder and everything in it, but only when the package belongs to subId
			// and its folder still exists.
			if (package.PackageSubscription == subId && Directory.Exists(package.DataPath))
				Directory.Delete(package.DataPath, true);
		}

		/// <summary>
		/// Drops catalogue entries of packages whose data folder is gone or whose subscription the
		/// store no longer has.
		/// </summary>
		public void removeOrphans()
		{
			// The loop walks the array fetched before it started; each RemovePackage clears the
			// cache but does not change that array, so the iteration finishes over the old
			// snapshot.
			foreach (Package p in getPackages())
			{
				if (!Directory.Exists(p.DataPath) || getSubscription(p.PackageSubscription) == null)
					RemovePackage(p.Number);
			}
		}
		#endregion

		#region subscriptions
		public override Subscription[] getSubscriptions()
		{
			lock (storeLock)
			{
				if (subscriptions == null)
				{
					ArrayList list = new ArrayList();
					foreach (XmlElement e in Load().DocumentElement.SelectNodes("subscription"))
						list.Add(ReadSubscription(e));
					subscriptions = (Subscription[])list.ToArray(typeof(Subscription));
				}
				return subscriptions;
			}
		}

		public override Subscription getSubscription(String subid)
		{
			foreach (Subscription s in getSubscriptions())
			{
				if (s.Id == subid)
					return s;
			}
			return null;
		}

		private Subscription ReadSubscription(XmlElement e)
		{
			// Only a Type equal to MySites' integer value makes a Site; any other value, or a
			// missing one, gives a plain Subscription.
			bool isSite = Text(e, "Type") == ((int)Subscription.SubscriptionType.MySites).ToString();
			Subscription s = isSite ? new Site() : new Subscription();
			// site is null for plain subscriptions and is used only in the isSite branch.
			Site site = s as Site;
			s.Id = Text(e, "id");
			s.Type = isSite ? Subscription.SubscriptionType.MySites : Subscription.SubscriptionType.Subscription;
			s.Name = Text(e, "Name");
			// Matches bool.ToString as written by AddSubscription, so only "True" reads as true.
			s.ImageCopyFlag = Text(e, "ImageCopyOption") == bool.TrueString;
			s.Size = Long(e, "Size");
			// The value is stored as ticks; a missing element gives 0 and so DateTime.MinValue.
			s.LastUpdatedTime = new DateTime(Long(e, "LastUpdateTime"));
			s.Description = Text(e, "Description");
			if (isSite)
			{
				site.SiteURL = Text(e, "SiteURL");
				site.SiteLinkLevel = (int)Long(e, "LinkLevel");
				site.SiteFilterType = (FILTER_TYPE)(int)Long(e, "DomainFilterOption");
				site.SitePageLimit = (int)Long(e, "PageLimit");
				site.UpdateTime = (int)Long(e, "UpdateTime");
				site.FileTypes = Text(e, "FileTypes");
				site.FileSize = (int)Long(e, "FileSize");
				site.SiteSizeLimit = Long(e, "SizeLimit");
				site.Tags = Text(e, "Tags");
			}
			else
			{
				s.Categories = Text(e, "Categories");
				s.UpdateserverUrl = Text(e, "UpdateserverUrl");
				s.RegistryUrl = Text(e, "RegistryUrl");
				s.Imageurl = Text(e, "Imageurl");
				s.Smallimageurl = Text(e, "Smallimageurl");
				s.Homepage = Text(e, "Homepage");
				s.Language = Text(e, "Language");
				s.Maxsize = Long(e, "Maxsize");
				s.Author = Text(e, "Author");
				s.Application = Text(e, "Application");
			}
			// Every subscription read from this card is tied to this store alone; new Guid throws
			// if storeId is not in GUID form.
			s.SubscribedStore = new Guid[] { new Guid(storeId) };
			return s;
		}

		public bool AddSubscription(Site s)
		{
			lock (storeLock)
			{
				if (getSubscription(s.Id) != null)
					return false;
				XmlDocument doc = Load();
				XmlElement e = doc.CreateElement("subscription");
				// The branch is chosen by Type, not by the object's class, so a Site whose Type is
				// Subscription writes the plain-subscription fields.
				bool isSite = s.Type == Subscription.SubscriptionType.MySites;
				Add(e, "id", s.Id);
				// Stored as the enum's integer, which is what ReadSubscription compares against.
				Add(e, "Type", ((int)s.Type).ToString());
				Add(e, "Name", s.Name);
				Add(e, "ImageCopyOption", s.ImageCopyFlag.ToString());
				Add(e, "Size", s.Size.ToString());
				// Ticks round-trip exactly through ReadSubscription's new DateTime(long).
				Add(e, "LastUpdateTime", s.LastUpdatedTime.Ticks.ToString());
				Add(e, "Description", s.Description);
				if (isSite)
				{
					Add(e, "SiteURL", s.SiteURL);
					Add(e, "LinkLevel", s.SiteLinkLevel.ToString());
					Add(e, "DomainFilterOption", ((int)s.SiteFilterType).ToString());
					Add(e, "PageLimit", s.SitePageLimit.ToString());
					Add(e, "UpdateTime", s.UpdateTime.ToString());
					Add(e, "FileTypes", s.FileTypes);
					Add(e, "FileSize", s.FileSize.ToString());
					Add(e, "SizeLimit", s.SiteSizeLimit.ToString());
					Add(e, "Tags", s.Tags);
				}
				else
				{
					Add(e, "Categories", s.Categories);
					Add(e, "UpdateserverUrl", s.UpdateserverUrl);
					Add(e, "RegistryUrl", s.RegistryUrl);
					Add(e, "Imageurl", s.Imageurl);
					Add(e, "Smallimageurl", s.Smallimageurl);
					Add(e, "Homepage", s.Homepage);
					Add(e, "Language", s.Language);
					Add(e, "Maxsize", s.Maxsize.ToString());
					Add(e, "Author", s.Author);
					Add(e, "Application", s.Application);
				}
				doc.DocumentElement.AppendChild(e);
				Save(doc);
				return true;
			}
		}

		/// <summary>
		/// Records when the subscription's content was last updated (a download brings the desktop's
		/// time).
		/// </summary>
		public void SetLastUpdateTime(string subId, long ticks)
		{
			lock (storeLock)
			{
				XmlDocument doc = Load();
				foreach (XmlElement e in doc.DocumentElement.SelectNodes("subscription"))
				{
					if (Text(e, "id") == subId)
						e.SelectSingleNode("LastUpdateTime").InnerText = ticks.ToString();
				}
				Save(doc);
			}
		}

		public bool RemoveSubscription(string subId)
		{
			lock (storeLock)
			{
				XmlDocument doc = Load();
				bool removed = false;
				// The packages of a removed subscription stay in the catalogue until removeOrphans
				// drops them.
				foreach (XmlElement e in doc.DocumentElement.SelectNodes("subscription"))
				{
					if (Text(e, "id") == subId)
					{
						doc.DocumentElement.RemoveChild(e);
						removed = true;
					}
				}
				if (removed)
					Save(doc);
				return removed;
			}
		}
		#endregion

		/// <summary>
		/// Makes a new store on the card at rootPath: its MelsatiaStore, Root and Index folders and a
		/// Store.xml with new store and user ids and the given storage figures. Returns the store id,
		/// or null when the files cannot be made.
		/// </summary>
		public static string createMelsatiaFiles(string rootPath, long availableStorage, long totalStorage)
		{
			try
			{
				// CreateDirectory also makes any missing parent folders and does nothing to
				// folders that already exist.
				Directory.CreateDirectory(Path.Combine(rootPath, DeviceConstants.MELSATIA_PAGE_FOLDER));
				Directory.CreateDirectory(Path.Combine(rootPath, DeviceConstants.MELSATIA_INDEX_FOLDER));
				string id = Guid.NewGuid().ToString();
				XmlDocument doc = new XmlDocument();
				doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, "yes"));
				XmlElement store = doc.CreateElement("store");
				store.SetAttribute("userid", Guid.NewGuid().ToString());
				Add(store, "name", new DirectoryInfo(rootPath).Name);
				Add(store, "lastupdatetime", "0");
				Add(store, "rootpath", DeviceConstants.MELSATIA_ROOT_FOLDER);
				Add(store, "availablestorage", availableStorage.ToString());
				// Allocated is the difference, for example total 1000 and available 400 give 600.
				Add(store, "allocatedstorage", (totalStorage - availableStorage).ToString());
				Add(store, "totalstorage", totalStorage.ToString());
				Add(store, "id", id);
				Add(store, "metadatapath", string.Empty);
				// The file starts with no package or subscription elements, so both lists begin
				// empty.
				doc.AppendChild(doc.CreateElement("DataStore")).AppendChild(store);
				doc.Save(Path.Combine(rootPath, DeviceConstants.MELSATIA_INFO));
				return id;
			}
			catch
			{
				// Any failure returns null, and folders made before the failure are left in place.
				return null;
			}
		}

		private static void Add(XmlElement parent, string name, string value)
		{
			// A null value is written as an empty element, so it reads back as an empty string,
			// not null.
			parent.AppendChild(parent.OwnerDocument.CreateElement(name)).InnerText = value == null ? string.Empty : value;
		}

		private static string Text(XmlElement e, string name)
		{
			XmlNode n = e.SelectSingleNode(name);
			// A missing element and an empty one both give an empty string.
			return n == null ? string.Empty : n.InnerText;
		}

		private static long Long(XmlElement e, string name)
		{
			string v = Text(e, name);
			// An empty or missing value gives 0; any other text that is not a number makes
			// long.Parse throw.
			return v == string.Empty ? 0 : long.Parse(v);
		}
	}
}
