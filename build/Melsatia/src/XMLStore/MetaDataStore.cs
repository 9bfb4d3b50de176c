/*
 * Reads and writes the app's metadata tables through one MelsatiaDB: app settings, users, stores,
 * subscriptions with their subscribed-store child rows, categories and packages. Every public call
 * takes the shared static lock before touching the tables. A lookup scans all non-deleted rows of
 * an entity and compares one column's text, ignoring case, so results come back in table order and
 * a null column matches every row. Reads turn rows into model objects through the Text, Long, Int
 * and Bool helpers, which fall back to a default when a column is missing, null or unparsable.
 * Writes go through Put, which deletes the rows holding the same key value (with their children)
 * before adding the new row, while Delete also accepts the changes and commits the database.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;

using log4net;

using Melsatia.Database;
using Melsatia.MySites;
using Melsatia.Settings;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Users;
using Melsatia.Utilities;

namespace Melsatia.XMLStore
{
	/// <summary>
	/// The data layer over MelsatiaDB (db.xml loaded with db.xsd): stores, the stores a
	/// subscription is subscribed to, subscriptions, packages, users, app settings and categories.
	/// Rows are built by the *DataBaseObject classes and read back into the model objects here.
	/// Lookups compare column values row by row, so no value is put into a filter expression.
	/// </summary>
	public class MetaDataStore
	{
		private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static MetaDataStore _self = null;
		/// <summary>
		/// _syncRoot guards both the creation of the singleton and every table access in the
		/// instance methods; being static, it is shared by every instance.
		/// </summary>
		private static object _syncRoot = new object();

		private readonly MelsatiaDB db;

		/// <summary>
		/// Other code in the assembly may build an instance over any MelsatiaDB; such an instance
		/// still shares the static lock with the singleton.
		/// </summary>
		internal MetaDataStore(MelsatiaDB db)
		{
			this.db = db;
		}

		public static MetaDataStore Instance
		{
			get
			{
				// Creation happens under the lock, so concurrent first calls build only one
				// instance, always over MelsatiaDB.Instance.
				lock (_syncRoot)
				{
					if (_self == null)
						_self = new MetaDataStore(MelsatiaDB.Instance);
					return _self;
				}
			}
		}

		#region Rows

		/// <summary>
		/// Returns null both for a column the table lacks and for a DBNull value, so every reader
		/// below treats the two alike as unset.
		/// </summary>
		private static string Text(DataRow row, string column)
		{
			if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
				return null;
			return row[column].ToString();
		}

		/// <summary>
		/// long.TryParse fails on null and on non-numeric text, so a missing, null or malformed
		/// value such as "12a" gives defaultValue.
		/// </summary>
		private static long Long(DataRow row, string column, long defaultValue)
		{
			long value;
			return long.TryParse(Text(row, column), out value) ? value : defaultValue;
		}

		private static int Int(DataRow row, string column, int defaultValue)
		{
			int value;
			return int.TryParse(Text(row, column), out value) ? value : defaultValue;
		}

		/// <summary>
		/// Accepts yes/true/1 and no/false/0 after trimming and lower-casing, so " Yes " reads as
		/// true; anything else, such as "y", keeps defaultValue.
		/// </summary>
		private static bool Bool(DataRow row, string column, bool defaultValue)
		{
			string text = Text(row, column);
			if (text == null)
				return defaultValue;
			text = text.Trim().ToLower();
			if (text == "yes" || text == "true" || text == "1")
				return true;
			if (text == "no" || text == "false" || text == "0")
				return false;
			return defaultValue;
		}

		/// <summary>
		/// The column holds a tick count; a missing or unparsable value gives zero ticks, which is
		/// DateTime.MinValue. A negative count or one above DateTime.MaxValue.Ticks makes the
		/// constructor throw ArgumentOutOfRangeException.
		/// </summary>
		private static DateTime Ticks(DataRow row, string column)
		{
			return new DateTime(Long(row, column, DateTime.MinValue.Ticks));
		}

		/// <summary>
		/// The rows of an entity whose column holds the value (all rows for a null column).
		/// </summary>
		private DataRow[] Rows(MelsatiaEntity entity, string column, string value)
		{
			ArrayList list = new ArrayList();
			// A table the database does not return gives an empty array, not null.
			DataTable table = db.GetTable(entity);
			if (table != null)
			{
				foreach (DataRow row in table.Rows)
				{
					// Rows marked deleted but not yet accepted stay in the table, and reading
					// their current values would throw, so they are skipped.
					if (row.RowState == DataRowState.Deleted)
						continue;
					// The column text is compared ignoring case, so "ABC" matches "abc". A null
					// value matches only rows whose column is missing or DBNull, because Text
					// gives null for both.
					if (column == null || string.Equals(Text(row, column), value, StringComparison.OrdinalIgnoreCase))
						list.Add(row);
				}
			}
			return (DataRow[])list.ToArray(typeof(DataRow));
		}

		/// <summary>
		/// The first match in table order, or null; when several rows match, the others are
		/// ignored.
		/// </summary>
		private DataRow Row(MelsatiaEntity entity, string column, string value)
		{
			DataRow[] rows = Rows(entity, column, value);
			return rows.Length > 0 ? rows[0] : null;
		}

		/// <summary>
		/// Converts every row with the given converter, keeping order and length; an empty input
		/// gives an empty array.
		/// </summary>
		private static T[] Map<T>(Converter<DataRow, T> convert, DataRow[] rows)
		{
			return Array.ConvertAll(rows, convert);
		}

		/// <summary>
		/// Marks the row and the rows nested in it (a subscription's stores) deleted.
		/// </summary>
		private static void DeleteWithChildren(DataRow row)
		{
			// Only direct child rows are deleted, one level below the row.
			foreach (DataRelation rel in row.Table.ChildRelations)
				foreach (DataRow child in row.GetChildRows(rel))
					child.Delete();
			row.Delete();
		}

		private bool Delete(DataRow[] rows)
		{
			// An empty match deletes nothing and returns false, which DeleteEntity, DeleteStore,
			// DeleteSubscription and DeletePackage pass back as not found.
			if (rows.Length == 0)
				return false;
			foreach (DataRow row in rows)
				DeleteWithChildren(row);
			// AcceptChanges on the whole DataSet removes the deleted rows from their tables, and
			// accepts any other pending edits, before db.Commit runs.
			rows[0].Table.DataSet.AcceptChanges();
			db.Commit();
			return true;
		}

		/// <summary>
		/// Adds the row; a stored row with the same value in the column (any row for a null
		/// column) is replaced, or kept and false returned when replace is false.
		/// </summary>
		private bool Put(MelsatiaEntity entity, string column, string value, DataRow row, bool replace)
		{
			// Example: adding user "ann" while a row named "ANN" exists returns false when replace
			// is false. When replace is true, the old row and its children are marked deleted and
			// the new row is added. With a null column every row matches, which keeps an entity
			// such as appsettings to one row.
			DataRow[] old = Rows(entity, column, value);
			if (old.Length > 0 && !replace)
				return false;
			foreach (DataRow r in old)
				DeleteWithChildren(r);
			// The result is whatever db.AddRow reports. The rows deleted above are not accepted
			// here, so Rows keeps skipping them until a later AcceptChanges.
			return db.AddRow(row, entity);
		}

		public bool DeleteEntity(MelsatiaEntity entity, string key, string value)
		{
			lock (_syncRoot)
			{
				// Matches every row whose key column equals value (all rows when key is null),
				// deletes them with their child rows and commits; returns false when nothing
				// matched.
				return Delete(Rows(entity, key, value));
			}
		}

		#endregion

		#region App settings

		public MelsatiaAppSettingArgs GetMelsatiaAppSettings()
		{
			// Starts from the defaults of a new MelsatiaAppSettingArgs. Each typed column present
			// in the row overrides its field, and a missing or unparsable column keeps the
			// default.
			MelsatiaAppSettingArgs args = new MelsatiaAppSettingArgs();
			DataRow row;
			lock (_syncRoot)
			{
				// Settings live in a single row, and the first row of the table is used. Only the
				// lookup is locked; the field reads below work on the row outside the lock.
				row = Row(MelsatiaEntity.appsettings, null, null);
			}
			if (row == null)
				return args;

			// Unlike the typed fields, these text fields become null when their column is missing,
			// replacing any default. DataPath below is the one text field that keeps its default.
			args.ProxyHost = Text(row, "ProxyHost");
			args.ProxyPassword = Text(row, "ProxyPassword");
			args.ProxyUserName = Text(row, "ProxyUserName");
			args.ProxyPort = Int(row, "ProxyPort", args.ProxyPort);
			args.NoProxyList = Text(row, "NoProxyList");
			args.LaunchMelsatia = Bool(row, "LaunchMelsatia", args.LaunchMelsatia);
			args.StartMelsatia = Bool(row, "StartMelsatia", args.StartMelsatia);
			args.UpdateGranularity = Int(row, "UpdateGranularity", args.UpdateGranularity);
			args.MySitesUpdateGranularity = Int(row, "MySitesUpdateGranularity", args.MySitesUpdateGranularity);
			args.ShowPopupForCapturePage = Bool(row, "ShowPopupForCapturePage", args.ShowPopupForCapturePage);
			if (Text(row, "DataPath") != null)
				args.DataPath = Text(row, "DataPath");
			args.ShowMelsatiaAlert = Bool(row, "ShowMelsatiaAlert", args.ShowMelsatiaAlert);
			args.LastMessageId = Long(row, "LastMessageId", args.LastMessageId);
			args.ShowMelsatiaContentBrowseFolder = Bool(row, "ShowMelsatiaContentBrowseFolder", args.ShowMelsatiaContentBrowseFolder);
			args.ShowMelsatiaBrowserButtonHelp = Bool(row, "ShowMelsatiaBrowserButtonHelp", args.ShowMelsatiaBrowserButtonHelp);
			args.Language = Text(row, "Language");
			args.LanguageCultureInfo = Text(row, "LanguageCultureInfo");
			args.LanguageDefualtEncoding = Text(row, "LanguageDefualtEncoding");
			// Only the culture is ever set (MelsatiaConfiguration.SetLanguage, the preferences page);
			// the language and its default encoding, which LanguageOptions reads, follow from it.
			if (args.LanguageCultureInfo != null && args.LanguageCultureInfo.Length >= 2)
			{
				// For a culture of "fr-FR", Language becomes "fr". A culture shorter than two
				// characters leaves the stored Language and encoding as read above.
				args.Language = args.LanguageCultureInfo.Substring(0, 2).ToLower();
				args.LanguageDefualtEncoding = Utils.GetDefualtLanguageEncoding(args.LanguageCultureInfo);
			}
			// P2PState is stored as the enum member's name. Enum.IsDefined checks names
			// case-sensitively, and a name that is not in P2PStateEnum keeps the default instead
			// of letting Enum.Parse throw.
			string p2p = Text(row, "P2PState");
			if (p2p != null && Enum.IsDefined(typeof(P2PStateEnum), p2p))
				args.P2PState = (P2PStateEnum)Enum.Parse(typeof(P2PStateEnum), p2p);
			args.ShowManageContentBalloonPopups = Bool(row, "ShowManageContentBalloonPopups", args.ShowManageContentBalloonPopups);
			args.ShowDeviceConnectBalloonPopup = Bool(row, "ShowDeviceConnectBalloonPopup", args.ShowDeviceConnectBalloonPopup);
			args.ShowNewFeaturePopup = Bool(row, "ShowNewFeaturePopup", args.ShowNewFeaturePopup);
			args.ShowWelcomePopup = Bool(row, "ShowWelcomePopup", args.ShowWelcomePopup);
			args.FirefoxExtension = Bool(row, "FirefoxExtension", args.FirefoxExtension);
			return args;
		}

		/// <summary>
		/// Replaces the stored settings and hands them to MelsatiaAppSettings.Instance.
		/// </summary>
		public bool SetMelsatiaAppSettings(MelsatiaAppSettingArgs args)
		{
			if (args == null)
				return false;
			try
			{
				lock (_syncRoot)
				{
					// Put with a null column replaces every stored settings row, so at most the
					// new row remains.
					Put(MelsatiaEntity.appsettings, null, null, new SettingsDataBaseObject(args).GetRow(), true);
				}
				// The in-memory settings change only after the row is stored. If storing throws,
				// they keep their old values; if Set throws, the row is already stored and false
				// is still returned.
				MelsatiaAppSettings.Instance.Set(args);
				return true;
			}
			catch (Exception e)
			{
				LOG.Error("Could not save the app settings", e);
				return false;
			}
		}

		#endregion

		#region Users

		/// <summary>
		/// The Active column is read into RememberMeAsActiveUser and Email into EmailID, and
		/// missing flags read as false. The stored password text becomes its UTF-8 bytes, or null
		/// when absent.
		/// </summary>
		private static User ToUser(DataRow row)
		{
			User user = new User();
			user.Name = Text(row, "Name");
			user.EmailID = Text(row, "Email");
			user.ZipCode = Text(row, "ZipCode");
			user.Country = Text(row, "Country");
			user.Language = Text(row, "Language");
			string password = Text(row, "Password");
			user.Password = password != null ? System.Text.Encoding.UTF8.GetBytes(password) : null;
			user.RememberMeAsActiveUser = Bool(row, "Active", false);
			user.Registered = Bool(row, "Registered", false);
			return user;
		}


		/// <summary>
		/// The active user, else the first one; null when there is none.
		/// </summary>
		public User GetTheUser()
		{
			lock (_syncRoot)
			{
				// Active is matched as the text "yes", ignoring case. A row storing "true" or "1",
				// which Bool would read as true, is not found here, and the lookup falls through
				// to the first user.
				DataRow row = Row(MelsatiaEntity.user, "Active", "yes");
				if (row == null)
					row = Row(MelsatiaEntity.user, null, null);
				return row != null ? ToUser(row) : null;
			}
		}

		public User GetUser(string userName)
		{
			lock (_syncRoot)
			{
				// Names match ignoring case, so "Ann" finds a user stored as "ann".
				DataRow row = Row(MelsatiaEntity.user, "Name", userName);
				return row != null ? ToUser(row) : null;
			}
		}

		public User[] GetAllUsers()
		{
			lock (_syncRoot)
			{
				return Map<User>(ToUser, Rows(MelsatiaEntity.user, null, null));
			}
		}

		public bool AddUser(User user)
		{
			// A user without a name is refused. An existing user with the same name, ignoring
			// case, is kept and false is returned.
			if (user == null || user.Name == null)
				return false;
			lock (_syncRoot)
			{
				return Put(MelsatiaEntity.user, "Name", user.Name, new UserDataBaseObject(user).GetRow(), false);
			}
		}

		/// <summary>
		/// Replaces the user of the same name, or adds it.
		/// </summary>
		public bool UpdateUser(User user)
		{
			if (user == null || user.Name == null)
				return false;
			lock (_syncRoot)
			{
				return Put(MelsatiaEntity.user, "Name", user.Name, new UserDataBaseObject(user).GetRow(), true);
			}
		}

		#endregion

		#region Stores

		/// <summary>
		/// The id column must hold Guid text, or the Guid constructor throws. Storage sizes default
		/// to 0, a missing storeType defaults to StorageCard, and LastUpdateTime is a tick count.
		/// </summary>
		private static IStore ToStore(DataRow row)
		{
			MelsatiaLocalStore store = new MelsatiaLocalStore();
			store.Id = new Guid(Text(row, "id"));
			store.UserName = Text(row, "UserName");
			store.Name = Text(row, "Name");
			store.RootPath = Text(row, "RootPath");
			store.LastUpdateTime = Ticks(row, "LastUpdateTime");
			store.AllocatedStorage = Long(row, "AllocatedStorage", 0);
			store.AvailableStorage = Long(row, "AvailableStorage", 0);
			store.TotalStorage = Long(row, "TotalStorage", 0);
			store.MetaDataPath = Text(row, "metadatapath");
			store.setStoreType((StoreType)Int(row, "storeType", (int)StoreType.StorageCard));
			return store;
		}


		public IStore GetStore(Guid storeId)
		{
			lock (_syncRoot)
			{
				// Guid.ToString gives the lower-case hyphenated form; the case-insensitive match
				// also finds ids stored in upper case.
				DataRow row = Row(MelsatiaEntity.store, "id", storeId.ToString());
				return row != null ? ToStore(row) : null;
			}
		}

		/// <summary>
		/// The store of type Local, or null when none was added yet.
		/// </summary>
		public IStore GetLocalStore()
		{
			lock (_syncRoot)
			{
				// storeType is stored as the enum's integer, so the lookup compares against that
				// number's text; the first Local store in table order is returned.
				DataRow row = Row(MelsatiaEntity.store, "storeType", ((int)StoreType.Local).ToString());
				return row != null ? ToStore(row) : null;
			}
		}

		public IStore[] GetAllStores()
		{
			lock (_syncRoot)
			{
				return Map<IStore>(ToStore, Rows(MelsatiaEntity.store, null, null));
			}
		}

		public IStore[] GetUserStores(string userName)
		{
			lock (_syncRoot)
			{
				return Map<IStore>(ToStore, Rows(MelsatiaEntity.store, "UserName", userName));
			}
		}

		/// <summary>
		/// The stores a subscription is subscribed to.
		/// </summary>
		public IStore[] GetSubscriptionStores(string subscriptionId)
		{
			// Keeps the subscription's store order and skips ids that no longer have a store row.
			ArrayList stores = new ArrayList();
			Subscription sub = GetSubscription(subscriptionId);
			if (sub != null)
			{
				foreach (Guid id in sub.SubscribedStore)
				{
					IStore store = GetStore(id);
					if (store != null)
						stores.Add(store);
				}
			}
			return (IStore[])stores.ToArray(typeof(IStore));
		}

		/// <summary>
		/// Stores are keyed on their id text; when replace is false, an existing store is kept and
		/// false is returned.
		/// </summary>
		private bool PutStore(string id, DataRow row, bool replace)
		{
			lock (_syncRoot)
			{
				return Put(MelsatiaEntity.store, "id", id, row, replace);
			}
		}

		public bool AddStore(IStore store)
		{
			return PutStore(store.Id.ToString(), new StoreDataBaseObject(store).GetRow(), false);
		}

		/// <summary>
		/// Builds the same kind of store row as the IStore overload, but from a card's CardInfo
		/// through GetRowFromCardInfo, keyed on the card's storeid text.
		/// </summary>
		public bool AddStore(DeviceManager.CardInfo cInfo)
		{
			return PutStore(cInfo.storeid, new StoreDataBaseObject(cInfo).GetRowFromCardInfo(), false);
		}

		public bool UpdateStore(IStore store)
		{
			return PutStore(store.Id.ToString(), new StoreDataBaseObject(store).GetRow(), true);
		}

		public bool UpdateStore(DeviceManager.CardInfo cInfo)
		{
			return PutStore(cInfo.storeid, new StoreDataBaseObject(cInfo).GetRowFromCardInfo(), true);
		}

		/// <summary>
		/// Removes the store and every subscription's link to it.
		/// </summary>
		public bool DeleteStore(Guid storeId)
		{
			lock (_syncRoot)
			{
				ArrayList rows = new ArrayList(Rows(MelsatiaEntity.store, "id", storeId.ToString()));
				// Link rows are found across all subscriptions by the store id in
				// SubscribedStore_Text, so every subscription loses the store in the same commit.
				// The result is false only when neither a store row nor a link matched.
				rows.AddRange(Rows(MelsatiaEntity.SubscribedStore, "SubscribedStore_Text", storeId.ToString()));
				return Delete((DataRow[])rows.ToArray(typeof(DataRow)));
			}
		}

		#endregion

		#region Subscriptions

		/// <summary>
		/// The Type column picks the object: a MySites row becomes a Site with the crawl fields,
		/// and any other row becomes a plain Subscription with the feed fields. The common fields
		/// are then read into either one.
		/// </summary>
		private static Subscription ToSubscription(DataRow row)
		{
			Subscription.SubscriptionType type = Subscription.SubscriptionType.Subscription;
			string typeText = Text(row, "Type");
			// A missing type name, or one unknown when compared case-sensitively, falls back to
			// Subscription.
			if (typeText != null && Enum.IsDefined(typeof(Subscription.SubscriptionType), typeText))
				type = (Subscription.SubscriptionType)Enum.Parse(typeof(Subscription.SubscriptionType), typeText);

			Subscription sub;
			if (type == Subscription.SubscriptionType.MySites)
			{
				Site site = new Site();
				site.SiteURL = Text(row, "SiteURL");
				site.SiteLinkLevel = Int(row, "LinkLevel", 0);
				// DomainFilterOption holds the FILTER_TYPE integer, 0 when missing.
				site.SiteFilterType = (FILTER_TYPE)Int(row, "DomainFilterOption", 0);
				site.SitePageLimit = Int(row, "PageLimit", site.SitePageLimit);
				site.SiteSizeLimit = Long(row, "SizeLimit", site.SiteSizeLimit);
				site.FileTypes = Text(row, "FileTypes");
				site.DisplayUrl = Text(row, "DisplayUrl");
				site.CachedUrl = Text(row, "CachedUrl");
				site.Source = Text(row, "Source");
				DateTime edit;
				// LastEditTime is parsed as date text, unlike the tick columns; a missing or
				// unparsable value leaves the Site's own value.
				if (DateTime.TryParse(Text(row, "LastEditTime"), out edit))
					site.LastEditTime = edit;
				site.UpdateTime = Int(row, "UpdateTime", site.UpdateTime);
				site.FileSize = Int(row, "FileSize", site.FileSize);
				site.Tags = Text(row, "Tags");
				sub = site;
			}
			else
			{
				sub = new Subscription();
				sub.Description = Text(row, "Description");
				sub.UpdateserverUrl = Text(row, "UpdateserverUrl");
				sub.Homepage = Text(row, "Homepage");
				sub.Imageurl = Text(row, "Imageurl");
				sub.Language = Text(row, "Language");
				sub.Maxsize = Long(row, "Maxsize", 0);
				sub.RegistryUrl = Text(row, "RegistryUrl");
				sub.Smallimageurl = Text(row, "Smallimageurl");
				sub.Author = Text(row, "Author");
				sub.Application = Text(row, "Application");
			}
			sub.Type = type;
			sub.Id = Text(row, "id");
			sub.Size = Long(row, "Size", 0);
			sub.Name = Text(row, "Name");
			sub.Categories = Text(row, "Categories");
			// A missing ImageCopyOption counts as true.
			sub.ImageCopyFlag = Bool(row, "ImageCopyOption", true);
			sub.LastUpdatedTime = Ticks(row, "LastUpdateTime");
			sub.AutoUpdateFrequency = Int(row, "AutoUpdateFrequency", sub.AutoUpdateFrequency);
			sub.NextUpdateDueTime = Ticks(row, "NextUpdateDueTime");
			sub.CreatedOn = Ticks(row, "CreatedOn");
			sub.DataPath = Text(row, "DataPath");

			ArrayList stores = new ArrayList();
			// Every child relation of the subscription table is walked, and each child's
			// SubscribedStore_Text is taken as a store Guid. Blank ids are skipped, while a text
			// that is not a Guid makes new Guid throw.
			foreach (DataRelation rel in row.Table.ChildRelations)
			{
				foreach (DataRow child in row.GetChildRows(rel))
				{
					string id = Text(child, "SubscribedStore_Text");
					if (id != null && id.Trim() != string.Empty)
						stores.Add(new Guid(id));
				}
			}
			sub.SubscribedStore = (Guid[])stores.ToArray(typeof(Guid));
			return sub;
		}

		/// <summary>
		/// The subscriptions of the rows that pass the filter; for MySites the array is a Site[].
		/// </summary>
		private Subscription[] ToSubscriptions(DataRow[] rows, Subscription.SubscriptionType type, Guid storeId)
		{
			// Example: type MySites with Guid.Empty keeps every Site, whatever its stores; type
			// Any with a store id keeps any subscription that lists that store.
			ArrayList list = new ArrayList();
			foreach (DataRow row in rows)
			{
				Subscription sub = ToSubscription(row);
				if (type != Subscription.SubscriptionType.Any && sub.Type != type)
					continue;
				if (storeId != Guid.Empty && Array.IndexOf(sub.SubscribedStore, storeId) < 0)
					continue;
				list.Add(sub);
			}
			// The Site[] can be built because ToSubscription returns a Site exactly for MySites
			// rows, and the type filter above let only those through.
			if (type == Subscription.SubscriptionType.MySites)
				return (Site[])list.ToArray(typeof(Site));
			return (Subscription[])list.ToArray(typeof(Subscription));
		}

		public Subscription GetSubscription(string subscriptionId)
		{
			lock (_syncRoot)
			{
				DataRow row = Row(MelsatiaEntity.subscription, "id", subscriptionId);
				return row != null ? ToSubscription(row) : null;
			}
		}

		public Subscription[] GetSubscriptions(Subscription.SubscriptionType type)
		{
			lock (_syncRoot)
			{
				// Guid.Empty means no store filter.
				return ToSubscriptions(Rows(MelsatiaEntity.subscription, null, null), type, Guid.Empty);
			}
		}

		public Subscription[] GetStoreSubscriptions(Guid storeId)
		{
			return GetStoreSubscriptions(storeId, Subscription.SubscriptionType.Any);
		}

		public Subscription[] GetStoreSubscriptions(Guid storeId, Subscription.SubscriptionType type)
		{
			lock (_syncRoot)
			{
				return ToSubscriptions(Rows(MelsatiaEntity.subscription, null, null), type, storeId);
			}
		}

		/// <summary>
		/// The subscriptions of a type that update on their own (a frequency above zero).
		/// </summary>
		public Subscription[] GetAutoUpdateSubscriptons(Subscription.SubscriptionType type)
		{
			// The result is always a Subscription[], even for MySites, so unlike GetSubscriptions
			// it cannot be cast to Site[].
			ArrayList list = new ArrayList();
			foreach (Subscription sub in GetSubscriptions(type))
			{
				if (sub.AutoUpdateFrequency > 0)
					list.Add(sub);
			}
			return (Subscription[])list.ToArray(typeof(Subscription));
		}

		private bool PutSubscription(Subscription subscription, bool replace)
		{
			// A null subscription, or one without an id, is refused with false.
			if (subscription == null || subscription.Id == null)
				return false;
			lock (_syncRoot)
			{
				// GetRow already adds the store rows, so a kept subscription is found first.
				if (!replace && Row(MelsatiaEntity.subscription, "id", subscription.Id) != null)
					return false;
				// Put is told to replace because the keep case was decided above. Replacing
				// deletes the old row together with its store child rows before the new row is
				// added.
				return Put(MelsatiaEntity.subscription, "id", subscription.Id, new SubscriptionDataBaseObject(subscription).GetRow(), true);
			}
		}

		public bool AddSubscription(Subscription subscription)
		{
			return PutSubscription(subscription, false);
		}

		public bool UpdateSubscription(Subscription subscription)
		{
			return PutSubscription(subscription, true);
		}

		public bool DeleteSubscription(string subscriptionId)
		{
			lock (_syncRoot)
			{
				return Delete(Rows(MelsatiaEntity.subscription, "id", subscriptionId));
			}
		}

		/// <summary>
		/// Adds the store to the subscription's stores.
		/// </summary>
		public bool SubscribeStore(Guid storeId, string subscriptionId)
		{
			lock (_syncRoot)
			{
				// GetSubscription and UpdateSubscription take the same lock again. A C# lock is
				// re-entrant on one thread, so the whole read-modify-write runs as one step
				// without deadlocking.
				Subscription sub = GetSubscription(subscriptionId);
				if (sub == null)
					return false;
				ArrayList stores = new ArrayList(sub.SubscribedStore);
				// A store that is already subscribed counts as success and nothing is written.
				if (stores.Contains(storeId))
					return true;
				stores.Add(storeId);
				sub.SubscribedStore = (Guid[])stores.ToArray(typeof(Guid));
				return UpdateSubscription(sub);
			}
		}

		public bool UnsubscribeStore(Guid storeId, string subscriptionId)
		{
			lock (_syncRoot)
			{
				Subscription sub = GetSubscription(subscriptionId);
				if (sub == null)
					return false;
				ArrayList stores = new ArrayList(sub.SubscribedStore);
				// A store not in the list gives false, whereas SubscribeStore returns true for an
				// existing link.
				if (!stores.Contains(storeId))
					return false;
				stores.Remove(storeId);
				sub.SubscribedStore = (Guid[])stores.ToArray(typeof(Guid));
				return UpdateSubscription(sub);
			}
		}

		/// <summary>
		/// The folders the subscriptions keep their data in, and the app's data folder.
		/// </summary>
		public string[] GetAllLocations()
		{
			ArrayList locations = new ArrayList();
			// The settings are read before the lock is taken. The data folder comes first, then
			// each distinct non-blank subscription DataPath in table order. Duplicates are
			// compared case-sensitively, so "C:\A" and "c:\a" both appear.
			string dataPath = GetMelsatiaAppSettings().DataPath;
			if (dataPath != null)
				locations.Add(dataPath);
			lock (_syncRoot)
			{
				foreach (DataRow row in Rows(MelsatiaEntity.subscription, null, null))
				{
					string path = Text(row, "DataPath");
					if (path != null && path.Trim() != string.Empty && !locations.Contains(path))
						locations.Add(path);
				}
			}
			return (string[])locations.ToArray(typeof(string));
		}

		#endregion

		#region Categories

		/// <summary>
		/// Category id (int) to name.
		/// </summary>
		public Hashtable GetCategories()
		{
			Hashtable categories = new Hashtable();
			lock (_syncRoot)
			{
				foreach (DataRow row in Rows(MelsatiaEntity.category, null, null))
				{
					// A row whose id is missing or not a number is stored under
					// Utils.DefaultCategoryId, and a later such row overwrites an earlier one.
					int id = Int(row, "id", Utils.DefaultCategoryId);
					categories[id] = Text(row, "name");
				}
			}
			return categories;
		}

		/// <summary>
		/// Adds the subscription's "id:name" categories that are not stored yet.
		/// </summary>
		public bool AddCategories(Subscription sub)
		{
			if (sub == null)
				return false;
			lock (_syncRoot)
			{
				// Example: "3:News,x:Bad,7" adds category 3 named News, while "x:Bad" fails the
				// int parse and "7" has no name, so both are skipped. For a name containing ':',
				// only the part before the next colon is kept.
				foreach (string pair in sub.Categories.Split(','))
				{
					string[] idName = pair.Split(':');
					int id;
					if (idName.Length < 2 || !int.TryParse(idName[0], out id))
						continue;
					// An id that is already stored keeps its name, and the new name is ignored.
					if (Row(MelsatiaEntity.category, "id", id.ToString()) != null)
						continue;
					DataRow row = db.GetTable(MelsatiaEntity.category).NewRow();
					row["id"] = id.ToString();
					row["name"] = idName[1];
					db.AddRow(row, MelsatiaEntity.category);
				}
			}
			// Returns true even when nothing was added or every pair was skipped.
			return true;
		}

		#endregion

		#region Packages

		/// <summary>
		/// CreationTime is read as a plain number, 0 when missing; packagesubscription is the
		/// owning subscription id that GetPackages(string) filters on.
		/// </summary>
		private static Package ToPackage(DataRow row)
		{
			Package package = new Package();
			package.Number = Text(row, "Number");
			package.DataPath = Text(row, "DataPath");
			package.DependenciesPath = Text(row, "DependenciesPath");
			package.MetadataPath = Text(row, "MetadataPath");
			package.IndexPath = Text(row, "IndexPath");
			package.CreationTime = Long(row, "CreationTime", 0);
			package.PackageSubscription = Text(row, "packagesubscription");
			return package;
		}


		public Package GetPackage(string packageNumber)
		{
			lock (_syncRoot)
			{
				DataRow row = Row(MelsatiaEntity.package, "Number", packageNumber);
				return row != null ? ToPackage(row) : null;
			}
		}

		public Package[] GetPackages(string subscriptionId)
		{
			lock (_syncRoot)
			{
				return Map<Package>(ToPackage, Rows(MelsatiaEntity.package, "packagesubscription", subscriptionId));
			}
		}

		/// <summary>
		/// The packages of the subscriptions subscribed to the store.
		/// </summary>
		public Package[] GetPackages(Guid storeId)
		{
			ArrayList packages = new ArrayList();
			// Packages follow subscription order, and each GetPackages call takes the lock on its
			// own.
			foreach (Subscription sub in GetStoreSubscriptions(storeId))
				packages.AddRange(GetPackages(sub.Id));
			return (Package[])packages.ToArray(typeof(Package));
		}

		/// <summary>
		/// Adds the package, replacing a stored one of the same number.
		/// </summary>
		public bool AddPackage(Package package)
		{
			if (package == null || package.Number == null)
				return false;
			lock (_syncRoot)
			{
				// Package numbers match ignoring case, so "A1" replaces a stored "a1".
				return Put(MelsatiaEntity.package, "Number", package.Number, new PackageDataBaseObject(package).GetRow(), true);
			}
		}

		public bool DeletePackage(string packageNumber)
		{
			lock (_syncRoot)
			{
				return Delete(Rows(MelsatiaEntity.package, "Number", packageNumber));
			}
		}

		/// <summary>
		/// A copy of the package whose relative paths are put under the data folder.
		/// </summary>
		public static Package AppendPathToPackage(Package package)
		{
			// Only the clone is changed, so the stored package keeps its relative paths.
			Package p = (Package)package.Clone();
			string root = DataPath.Instance.GetDataPath();
			p.DataPath = Rooted(root, p.DataPath);
			p.IndexPath = Rooted(root, p.IndexPath);
			p.MetadataPath = Rooted(root, p.MetadataPath);
			p.DependenciesPath = Rooted(root, p.DependenciesPath);
			return p;
		}

		private static string Rooted(string root, string path)
		{
			// Null, blank and already rooted paths are returned unchanged. For example, root
			// "D:\data" with "pkg\1" gives "D:\data\pkg\1", while "C:\x" stays as it is.
			if (path == null || path.Trim() == string.Empty || Path.IsPathRooted(path))
				return path;
			return Path.Combine(root, path);
		}

		#endregion
	}
}
