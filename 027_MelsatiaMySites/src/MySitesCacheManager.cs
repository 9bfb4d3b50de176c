/*
 * Keeps a disk cache of downloaded pages and images. An in-memory map, keyed by request URL,
 * points into two package stores under the data directory's MySites folder: one for
 * GZip-compressed HTML, CSS and script, and one for images. Open loads the map from GHBV.obj and
 * opens both stores. UpdateGlobalHBV stores new downloads, and isGlobalIndexed serves them back
 * while their expiry tick is still in the future. End closes the stores, rebuilds the package
 * directory with only live entries and saves the map, which is thrown away as a whole once its
 * one-day stamp has passed.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using Melsatia.PackageStore;
using Melsatia.PackageUpdate;
using Melsatia.Settings;
using Melsatia.ContentStore;
using Melsatia.Indexing;
using Melsatia.Utilities;
using HTML;
using log4net;
using _HTMLParser;
using Melsatia.LanguageSettings;

namespace Melsatia.MySites
{
	/// <summary>
	///		This class is the only interface to the Cache, GHBV, Url Repository, etc.
	/// </summary>
	public class MySitesCacheManager
	{

		private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Created lazily by Instance; every public entry point then shares the static m_lock,
		/// which is reentrant, so nested calls such as isGlobalIndexed into containsValidGlobalHBV
		/// don't block.
		/// </summary>
		static private MySitesCacheManager _instance = null;

		private string m_strGlobalHBVPath;
		private string m_strMySitesCachePackagesDir;
		private string m_strMySitesDir;
        	private static Object m_lock = new Object();

		/// <summary>
		///  All final (R/O) download savings are here
		///  key = url
		///  value = GlobalHBVObject holding the chunkId in the package store
		/// </summary>
		private Hashtable globalHBV = null;
		/// <summary>
		/// Holds entries that containsValidGlobalHBV found expired, keyed "url:chunkId", so that
		/// cleanPS can recognise their content and leave it out of the rebuilt stores.
		/// </summary>
		private Hashtable globalExpiredHBV = null;
		private PackageStore.PackageStore m_psHTMLGlobal;
		private PackageStore.PackageStore m_psImagesGlobal;


		// Singleton
		public static MySitesCacheManager Instance
		{
			get
			{
				lock (m_lock)
				{
					if (_instance == null)
					{
						_instance = new MySitesCacheManager();
					}
					return _instance;
				}
			}
		}

		// PROTECTED CONSTRUCTOR
		protected MySitesCacheManager()
		{
			string datadir = MelsatiaAppSettings.Instance.AbsDataPath;

			// All paths hang off this folder: GHBV.obj for the map, CachePackages for both stores,
			// and _temp_ during cleanup.
			m_strMySitesDir = datadir + "\\MySites\\";
			// Init Paths
			m_strGlobalHBVPath = m_strMySitesDir + "GHBV.obj";
			m_strMySitesCachePackagesDir = m_strMySitesDir + "CachePackages\\";

			// Make sure dirs exist
			if (!Directory.Exists(m_strMySitesCachePackagesDir))
			{
				Directory.CreateDirectory(m_strMySitesCachePackagesDir);
			}
		}

		public void Open()
		{
			lock (m_lock)
			{
				// A non-null map marks the cache as open, so repeated Open calls do nothing until
				// End sets it back to null.
				if (this.globalHBV == null)
				{
					this.ReadGlobalHBV();
					m_psImagesGlobal = PackageStore.PackageStore.CreatePackageStore(m_strMySitesCachePackagesDir, PackageStore.PackageStore.TYPE.IMAGES, PackageStore.PackageStore.ACCESS.READWRITE);
					// Both stores share one directory and are told apart by TYPE; only the HTML
					// store is compressed.
					m_psHTMLGlobal = PackageStore.PackageStore.CreatePackageStore(m_strMySitesCachePackagesDir, PackageStore.PackageStore.TYPE.HTML, PackageStore.PackageStore.PACKAGETYPE.Compressed, PackageStore.PackageStore.COMPRESSIONTYPE.GZip, PackageStore.PackageStore.ACCESS.READWRITE);
				}
			}
		}
		
		public void End()
		{
			lock (m_lock)
			{
				// The stores are closed before cleanGHBV because it opens its own stores on the
				// same directory and then deletes and replaces it.
				if (m_psImagesGlobal != null) m_psImagesGlobal.close();
				m_psImagesGlobal = null;
				if (m_psHTMLGlobal != null) m_psHTMLGlobal.close();
				m_psHTMLGlobal = null;
				if (globalHBV != null)
				{
					this.cleanGHBV();
					this.WriteGlobalHBV();
					// Nulling the map lets a later Open read the saved file and reopen the stores.
					globalHBV.Clear();
					globalHBV = null;
				}
			}
		}

		public void Close()
		{
			lock (m_lock)
			{
				// Saves the map only; the stores stay open and no expired content is purged.
				this.WriteGlobalHBV();
			}
		}

		public void ReadGlobalHBV()
		{
			long dateTag;

			// The expired list starts empty on every load, so it only covers entries that expire
			// during this session.
			this.globalExpiredHBV = new Hashtable();
			if (File.Exists(m_strGlobalHBVPath))
			{
				BinaryReader br = null;
				try
				{
					// Layout: an Int64 stamp tick, then for each entry the URL, response URL and
					// chunk id strings, an Int16 package type and an Int64 expiry tick, matching
					// WriteGlobalHBV. An empty file leaves the map empty.
					br = new BinaryReader(File.Open(m_strGlobalHBVPath, FileMode.Open, FileAccess.Read, FileShare.Write));
					if (br.PeekChar() != -1)
					{
						dateTag = br.ReadInt64();

						// The stamp is the write time plus 24 hours. A file written at tick T is
						// loaded when read before T plus one day and discarded after that.
						if (dateTag > DateTime.Now.Ticks)
						{
							if (this.globalHBV == null)
							{
								this.globalHBV = new Hashtable();

								while (br.PeekChar() != -1)
								{
									string url = br.ReadString();
									string ResponseUrl = br.ReadString();
									string chunkid = br.ReadString();
									int pctype = br.ReadInt16();
									long expiryTick = br.ReadInt64();
									GlobalHBVObject hbvObject = new GlobalHBVObject(ResponseUrl, chunkid, (PackageStore.PackageStore.TYPE)pctype, expiryTick);
									this.globalHBV.Add(url, hbvObject);
								}
							}
						}
						else
						{
							// Delete all cache, we're over 1 day old
							if (this.globalHBV != null)
							{
								this.globalHBV.Clear();
								// The package directory is wiped only when a map already exists;
								// on a first load the stale file just yields an empty map.
								Directory.Delete(m_strMySitesCachePackagesDir, true);
								Directory.CreateDirectory(m_strMySitesCachePackagesDir);
							}
							else this.globalHBV = new Hashtable();
						}
					}
					else
					{
						this.globalHBV = new Hashtable();
					}

				}
				catch (Exception e)
				{
					LOG.Error("WriteGlobalHBV: Error Reading global HBV Map");
					Console.WriteLine(e.ToString());
				}
				finally
				{
					if (br != null)
					{
						br.Close();
					}
					// Ensures the map is never null after a read, even when the file could not be
					// parsed; partly read entries stay in the map.
					if (this.globalHBV == null) this.globalHBV = new Hashtable();
				}
			}
			else
			{
				if ((this.globalHBV == null))
				{
					this.globalHBV = new Hashtable();
				}
			}
		}

		/// <summary>
		/// Takes no lock itself; Close and End call it while holding m_lock. It returns false when
		/// there is no map or the write fails.
		/// </summary>
		public bool WriteGlobalHBV()
		{
			bool OK = true;

			BinaryWriter bw = null;
			if (this.globalHBV == null)
			{
				return false;
			}
			try
			{
				// FileMode.Create truncates, so the file always holds exactly the current map.
				bw = new BinaryWriter(File.Open(m_strGlobalHBVPath, FileMode.Create, FileAccess.Write, FileShare.None));
				IDictionaryEnumerator e = this.globalHBV.GetEnumerator();

				// add a 1 day timestamp
				bw.Write(DateTime.Now.Add(new TimeSpan(0, 24, 0, 0)).Ticks);

				while (e.MoveNext())
				{
					GlobalHBVObject hbvObject = (GlobalHBVObject)e.Value;

					// write Object for HTTP Header First, then the chunkid
					bw.Write((string)e.Key);
					bw.Write(hbvObject.responseUrl);
					bw.Write(hbvObject.chunkId);
					bw.Write(hbvObject.packageContentType);
					bw.Write(hbvObject.expiryTick);
				}

			}
			catch (Exception e)
			{
				LOG.Error("WriteGlobalHBV: Error writing global HBV Map");
				Console.WriteLine(e.ToString());
				OK = false;
			}
			finally
			{
				if (bw != null)
				{
					bw.Close();
				}
			}
			return OK;
		}

		public void addGlobalHBV(Object key, Object v)
		{
			try
			{
				lock (m_lock)
				{
					// Hashtable.Add throws on a duplicate or null key; the exception is logged and
					// the existing entry is kept.
					this.globalHBV.Add(key, v);
				}
			}
			catch (Exception e)
			{
				MySitesCacheManager.LOG.Error(this.GetType(), e);
			}
		}

		public void updateGlobalHBV(Object key, Object v)
		{
			lock (m_lock)
			{
				// The indexer inserts when the key is missing and replaces the value when it is
				// present.
				this.globalHBV[key] = v;
			}
		}

		public Object getGlobalHBV(Object key)
		{
			Object ret;
			lock (m_lock)
			{
				// The Hashtable indexer returns null for a missing key.
				ret = this.globalHBV[key];
			}
			return ret;
		}

		public bool containsGlobalHBV(Object key)
		{
			bool ret;
			lock (m_lock)
			{
				ret = this.globalHBV.ContainsKey(key);
			}
			return ret;
		}

		/// <summary>
		/// Returns true only for entries whose expiry tick lies in the future. An expired entry is
		/// moved out of the map as a side effect, so the next lookup for that URL misses.
		/// </summary>
		public bool containsValidGlobalHBV(Object key)
		{
			lock (m_lock)
			{
				if (!this.globalHBV.ContainsKey(key))
				{
					return false;
				}
				GlobalHBVObject hbvObject = (GlobalHBVObject)this.globalHBV[key];
				if (hbvObject.expiryTick > DateTime.Now.Ticks)
				{
					return true;
				}
				else
				{
					// move entry to expired list
					this.globalExpiredHBV.Add(key + ":" + hbvObject.chunkId, hbvObject);
					this.globalHBV.Remove(key);
					return false;
				}
			}
		}

		/// <summary>
		/// Returns null, with responseUrl null, when there is no valid entry. Otherwise it reads
		/// the chunk from the image store for IMAGE outlinks and from the HTML store for every
		/// other type.
		/// </summary>
		public PackageStore.PackageStoreContent isGlobalIndexed(FetchObject fObj, out string responseUrl)
		{
			lock (m_lock)
			{
				responseUrl = null;
				PackageStore.PackageStoreContent psContent = null;

				string strUrl = fObj.Url.AbsoluteUri;

				if (fObj.OutlinkObj.Type == OutlinkType.IMAGE)
				{
					if (this.containsValidGlobalHBV(strUrl))
					{
						GlobalHBVObject hbvObject = (GlobalHBVObject)this.getGlobalHBV(strUrl);
						responseUrl = hbvObject.responseUrl;
						psContent = this.GetImageData(m_strMySitesCachePackagesDir, hbvObject.chunkId);
					}
				}
				else
				{
					if (this.containsValidGlobalHBV(strUrl))
					{
						GlobalHBVObject hbvObject = (GlobalHBVObject)this.getGlobalHBV(strUrl);
						responseUrl = hbvObject.responseUrl;
						psContent = this.GetFileData(m_strMySitesCachePackagesDir, hbvObject.chunkId);
					}
				}
				return psContent;
			}
		}

		public PackageStore.PackageStoreContent GetFileData(string packageName, string chunkid)
		{
			PackageStore.PackageStoreContent content;
			lock (m_lock)
			{
				// Looks up the HTML store by chunk id alone; a null result is logged and returned
				// to the caller.
				content = m_psHTMLGlobal.getContent(chunkid);

				if (content == null)
				{
					LOG.Error("Got Null HTML/CSS/JAVASCRIPT");
				}
			}
			return content;
		}


		public PackageStore.PackageStoreContent GetImageData(string packageName, string chunkid)
		{
			PackageStore.PackageStoreContent content;

			lock (m_lock)
			{
				content = m_psImagesGlobal.getContent(chunkid);

				if (content == null)
				{
					Console.WriteLine("Got Null Image");
				}
			}
			return content;
		}

		/// <summary>
		/// Runs with the stores closed and, when called from End, inside m_lock. Live content is
		/// copied into _temp_, and _temp_ then replaces CachePackages, so chunk ids in the map are
		/// rewritten to the new copies.
		/// </summary>
		public void cleanGHBV()
		{
			
				try
				{
					string tmpPath = m_strMySitesDir + "_temp_\\";
					// Create Temp Dir
					if (Directory.Exists(tmpPath)) Directory.Delete(tmpPath, true);
					Directory.CreateDirectory(tmpPath);

					String srcPath = this.m_strMySitesCachePackagesDir;

					// Copy Packages
					cleanPS(srcPath, tmpPath, PackageStore.PackageStore.TYPE.HTML);
					cleanPS(srcPath, tmpPath, PackageStore.PackageStore.TYPE.IMAGES);

					Directory.Delete(srcPath, true);
					Directory.Move(tmpPath, srcPath);

					// Sanity Check Objects in globalExpiredHBV to ensure the didn't exist in globalHBV after all
					if (globalExpiredHBV.Count != 0)
					{
						Console.WriteLine("Error: globalExpiredHBV contains expired entries after cleanup!!!");
					}

					globalExpiredHBV = null;
				}
				catch (Exception e)
				{
					MySitesCacheManager.LOG.Error(this.GetType(), e);
				}
			
		}

		/// <summary>
		/// Content with no URL code, and content whose URL is in neither map, is left out of the
		/// new store. An entry expiring at tick 100 is dropped when the current tick is 150 and
		/// copied when it is 200.
		/// </summary>
		private void cleanPS(string srcPkgName, string destPkgName, PackageStore.PackageStore.TYPE sourcePackageType)
		{
			PackageStore.PackageStore destPackageStore;

			// Open Dest Package
			try
			{
				if (sourcePackageType == PackageStore.PackageStore.TYPE.IMAGES)
				{
					destPackageStore = PackageStore.PackageStore.CreatePackageStore(destPkgName, sourcePackageType, PackageStore.PackageStore.ACCESS.WRITE);
				}
				else
				{
					destPackageStore = PackageStore.PackageStore.CreatePackageStore(destPkgName, sourcePackageType, 
						PackageStore.PackageStore.PACKAGETYPE.Compressed, 
						PackageStore.PackageStore.COMPRESSIONTYPE.GZip, PackageStore.PackageStore.ACCESS.WRITE);
				}
			}
			catch
			{
				LOG.Error("Unable to Create destPkgName package store");
				return;
			}

			// Open Source Package
			PackageStore.PackageStore srcPackageStore;
			try
			{
				srcPackageStore = PackageStore.PackageStore.CreatePackageStore(srcPkgName, sourcePackageType, PackageStore.PackageStore.ACCESS.READ);
			}
			catch
			{
				LOG.Error("Unable to Read source package store");
				return;
			}

			// Enumerate and Copy to Clean Packages
			//keep entry in global HBV and in cache only if the ExpiryTime is valid
			IEnumerator container = srcPackageStore.GetEnumerator();
			long currentTick = DateTime.Now.Ticks;
			while (container.MoveNext())
			{
				PackageStore.PackageStoreContent content = (PackageStore.PackageStoreContent)container.Current;


				string strUrl = content.getUrlCode();
				
				// check if the url exists in globalExpiredHBV
				if (strUrl != null)
				{
					// An expired entry only matches when both URL and chunk id agree, so a newer
					// valid entry for the same URL is still copied.
					GlobalHBVObject hbvObject = (GlobalHBVObject)globalExpiredHBV[strUrl + ":" + content.getId()];
					if(hbvObject != null)
					{
						//Found so remove only the Hashtable entry and continue
						globalExpiredHBV.Remove(strUrl + ":" + content.getId());
					}
					else
					{
						//Not found in globalExpiredHBV so check the value in globalHBV 
						hbvObject = (GlobalHBVObject)this.getGlobalHBV(strUrl);
					
						// Object Exists
						if (hbvObject != null)
						{
							if (hbvObject.expiryTick > currentTick)
							{
								// Actually copy into new packageStore
								String chunkId = destPackageStore.addFile(content.getHeader(), content.getContent());
								hbvObject.chunkId = chunkId;
								updateGlobalHBV(strUrl, hbvObject);
							}
							else //Delete from globalHBV
								globalHBV.Remove(strUrl);
						}
					}
				}
			}

			// Close Dest Package
			try
			{
				destPackageStore.close();
			}
			catch
			{
				LOG.Error("Unable to Close destPkgName package store");
				return;
			}

			// Close Source Package
			try
			{
				srcPackageStore.close();
			}
			catch
			{
				LOG.Error("Unable to Close source package store");
				return;
			}


		}

		public void UpdateGlobalHBV(DownloadedObject dObj, PackageStore.PackageStore.TYPE packageType)
		{
			lock (m_lock)
			{
				// Downloads that carry a Location are not cached.
				if (dObj.Location != null)
				{
					// We don't want to save full text results in DOM cache
					return;
				}
				string strUrl = dObj.FetchObj.Url.AbsoluteUri;

				// We don't want to overwrite existing entries. These define the correct cached version in the global DOM
				if (!this.containsGlobalHBV(strUrl))
				{
					// create metadata string
					string metaData = dObj.ContentType;
					// The metadata is the content type followed by the request URL in url tags,
					// e.g. "text/css<url>U</url>" for URL U.
					metaData = metaData + "<url>" + strUrl + "</url>";
					string chunkid = null;

					if (packageType == PackageStore.PackageStore.TYPE.IMAGES)
					{
						chunkid = m_psImagesGlobal.addFile(metaData, dObj.PageData);
						// When addFile returns this marker value, the failure is logged and no map
						// entry is made.
						if (chunkid == "DEADF00DDEADF00D")
						{
							string msg = string.Format("Failed to add Image {0} to PackageStore", strUrl);
							LOG.Error(msg);
							return;
						}
					}
					else
					{
						chunkid = m_psHTMLGlobal.addFile(metaData, dObj.PageData);
						if (chunkid == "DEADF00DDEADF00D")
						{
							string msg = string.Format("Failed to add CSS/JAVASCRIPT {0} to PackageStore", strUrl);
							LOG.Error(msg);
							return;
						}
					}

					string[] headerArray = dObj.Headers.GetValues("Expires");
					long expiryTick = 0;
					GlobalHBVObject hbvObject = null;
					if (headerArray != null)
					{
						// Only the first Expires value is used. A missing header or a conversion
						// result of 0 selects the constructor without an expiry tick.
						expiryTick = Utils.ConvertFromRFC1123ToTicks(headerArray[0]);
					}
					if (expiryTick != 0)
					{
						hbvObject = new GlobalHBVObject(dObj.ResponseUri.AbsoluteUri, chunkid, packageType, expiryTick);
					}
					else
					{
						hbvObject = new GlobalHBVObject(dObj.ResponseUri.AbsoluteUri, chunkid, packageType);
					}
					// The key is the request URL, while the stored response URL is the one the
					// server actually answered from.
					this.addGlobalHBV(strUrl, hbvObject);
				}
			}
		}
	}
}
