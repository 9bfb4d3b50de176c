/*
 * Keeps a Melsatia store description for one memory card as an XML file, working on a local copy
 * under the user's roaming application data and writing it back to the card. Each reading or
 * editing method first calls getStore, which takes the instance mutex and copies the card's store
 * file (preferring a readable temporary copy) into the local file. The method then parses or edits
 * that copy with XmlDocument, and after changes copyStore pushes it back through a temp-file swap.
 * The caller's finally block releases the mutex that getStore took. initialize must run before the
 * other members, since it sets the card and the local file name and loads the store header through
 * getInfo.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Threading;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Utilities;
using Melsatia.MySites;

namespace WelraRio
{
    internal partial class _WelraRioStore : IStore
    {
        /// <summary>
        /// Makes sure the local sync folder exists, so later copies from the card have a place to
        /// land; CreateDirectory also builds any missing parent folders.
        /// </summary>
        public _WelraRioStore()
        {
            bool value = Directory.Exists(_WelraRioStore.LOCAL_MELSATIA_SYNC_FOLDER);
            if (!value)
            {
                Directory.CreateDirectory(_WelraRioStore.LOCAL_MELSATIA_SYNC_FOLDER);
            }
        }

        /// <summary>
        /// Binds this store to a card and loads its header. The sync folder check is repeated here.
        /// The local cache path is then set to the sync folder joined with the hash Utils.MD5Hash
        /// gives of the card name, so each card name gets its own cached file. Returns getInfo's
        /// result, which is false when the card has neither store file.
        /// </summary>
        public bool initialize(Cards obj)
        {
            this.card = obj;
            bool value = Directory.Exists(_WelraRioStore.LOCAL_MELSATIA_SYNC_FOLDER);
            if (!value)
            {
                Directory.CreateDirectory(_WelraRioStore.LOCAL_MELSATIA_SYNC_FOLDER);
            }
            this.fileName = Path.Combine(_WelraRioStore.LOCAL_MELSATIA_SYNC_FOLDER, Utils.MD5Hash(this.card.cardName));
            return this.getInfo();
        }

        public Cards getCards()
        {
            return this.card;
        }

        /// <summary>
        /// Creates the index, page and device-profile folders on the card. Returns false when the
        /// device is not connected or when any step throws; every exception is swallowed by the
        /// catch below, including the one raised for a missing Name.
        /// </summary>
        public override bool create()
        {
            try
            {
                // Name is filled by getInfo from the store element's name child; when it is still
                // null, the exception goes straight to the catch and create returns false.
                bool value = Name == null;
                if (value)
                {
                    throw new InitializationException();
                }
                bool flag = !IWelraRio.Instance(this.card.cardType).isDeviceConnected();
                if (flag)
                {
                    return false;
                }
                // Each folder is appended to Name by plain string concatenation with no separator
                // inserted. The three mkDirs calls run in order and stop at the first that throws,
                // leaving any earlier folders in place.
                IWelraRio.Instance(this.card.cardType).mkDirs(this.Name + _WelraRioStore.MELSATIA_INDEX_FOLDER);
                IWelraRio.Instance(this.card.cardType).mkDirs(this.Name + _WelraRioStore.MELSATIA_PAGE_FOLDER);
                IWelraRio.Instance(this.card.cardType).mkDirs(this.Name + _WelraRioStore.MELSATIA_USERPROFILE_FOLDER);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always reports the store as out of date, with no check of the card.
        /// </summary>
        public override bool isStoreOutDated()
        {
            return true;
        }

        /// <summary>
        /// Lists every package element directly under the root of the card's store file. Returns
        /// null when getStore fails and an empty array when the file has no packages. Errors from
        /// XmlDocument.Load or from the number parsing escape to the caller, but the finally block
        /// still releases the mutex.
        /// </summary>
        public override Package[] getPackages()
        {
            Package[] result;
            try
            {
                // getStore takes the mutex on every path, so the finally below must release it
                // even when getStore returns false.
                bool flag2 = getStore();
                if(flag2)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    // With no resolver, Load does not fetch any external DTD or entity named in
                    // the file.
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileName);
                    XmlElement documentElement = xmlDocument.DocumentElement;
                    XmlNodeList childNodes = documentElement.ChildNodes;
                    ArrayList arrayList = new ArrayList();
                    foreach (XmlElement xmlElement in childNodes)
                    {
                        // Only package children are read; other root children such as store or
                        // subscription entries are skipped.
                        bool flag3 = xmlElement.Name.Equals("package");
                        if (flag3)
                        {
                            Package package = new Package();
                            XmlNodeList childNodes2 = xmlElement.ChildNodes;
                            foreach (XmlElement xmlElement2 in childNodes2)
                            {
                                // Child names are matched case-sensitively, and an unknown child
                                // leaves every Package field unchanged.
                                bool flag4 = xmlElement2.Name.Equals("Number");
                                if (flag4)
                                {
                                    package.Number = xmlElement2.InnerText;
                                }
                                else
                                {
                                    // Paths are stored relative to the card and made absolute here
                                    // by joining them with the card name, e.g. card name "E:\" and
                                    // "Melsatia\Root\42" give "E:\Melsatia\Root\42".
                                    bool flag5 = xmlElement2.Name.Equals("datapath");
                                    if (flag5)
                                    {
                                        package.DataPath = System.IO.Path.Combine(this.card.cardName, xmlElement2.InnerText);
                                    }
                                    else
                                    {
                                        bool flag6 = xmlElement2.Name.Equals("dependenciespath");
                                        if (flag6)
                                        {
                                            package.DependenciesPath = System.IO.Path.Combine(this.card.cardName, xmlElement2.InnerText);
                                        }
                                        else
                                        {
                                            bool flag7 = xmlElement2.Name.Equals("indexpath");
                                            if (flag7)
                                            {
                                                package.IndexPath = System.IO.Path.Combine(this.card.cardName, xmlElement2.InnerText);
                                            }
                                            else
                                            {
                                                // creationtime is parsed as a long, and contenttype
                                                // and summarytype as int; a non-numeric value throws
                                                // FormatException out of the method.
                                                bool flag8 = xmlElement2.Name.Equals("creationtime");
                                                if (flag8)
                                                {
                                                    package.CreationTime = long.Parse(xmlElement2.InnerText);
                                                }
                                                else
                                                {
                                                    bool flag9 = xmlElement2.Name.Equals("contenttype");
                                                    if (flag9)
                                                    {
                                                        package.ContentType = int.Parse(xmlElement2.InnerText);
                                                    }
                                                    else
                                                    {
                                                        bool flag10 = xmlElement2.Name.Equals("summarytype");
                                                        if (flag10)
                                                        {
                                                            package.SummaryType = int.Parse(xmlElement2.InnerText);
                                                        }
                                                        else
                                                        {
                                                            bool flag11 = xmlElement2.Name.Equals("subscription");
                                                            if (flag11)
                                                            {
                                                                package.PackageSubscription = xmlElement2.InnerText;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // A package is added even when some of its children were missing.
                            arrayList.Add(package);
                        }
                    }
                    // Copies the ArrayList into a typed array, keeping file order.
                    Package[] array = new Package[arrayList.Count];
                    int num = 0;
                    foreach (Package package2 in arrayList)
                    {
                        array[num] = new Package();
                        array[num++] = package2;
                    }
                    result = array;
                }
                else
                {
                    result = null;
                }
            }
            finally
            {
                storeMutex.ReleaseMutex();
            }
            return result;
        }

        /// <summary>
        /// Parses packages the same way as getPackages, but keeps only those whose subscription
        /// text equals subId by ordinal string comparison. Returns null when getStore fails and an
        /// empty array when nothing matches.
        /// </summary>
        public override Package[] getPackagesBySubscription(string subId)
        {
            Package[] result;
            try
            {
                bool flag2 = getStore();
                if(flag2)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileName);
                    XmlElement documentElement = xmlDocument.DocumentElement;
                    XmlNodeList childNodes = documentElement.ChildNodes;
                    ArrayList arrayList = new ArrayList();
                    foreach (XmlElement xmlElement in childNodes)
                    {
                        bool flag3 = xmlElement.Name.Equals("package");
                        if (flag3)
                        {
                            Package package = new Package();
                            XmlNodeList childNodes2 = xmlElement.ChildNodes;
                            foreach (XmlElement xmlElement2 in childNodes2)
                            {
                                bool flag4 = xmlElement2.Name.Equals("Number");
                                if (flag4)
                                {
                                    package.Number = xmlElement2.InnerText;
                                }
                                else
                                {
                                    bool flag5 = xmlElement2.Name.Equals("datapath");
                                    if (flag5)
                                    {
                                        package.DataPath = System.IO.Path.Combine(this.card.cardName, xmlElement2.InnerText);
                                    }
                                    else
                                    {
                                        bool flag6 = xmlElement2.Name.Equals("dependenciespath");
                                        if (flag6)
                                        {
                                            package.DependenciesPath = System.IO.Path.Combine(this.card.cardName, xmlElement2.InnerText);
                                        }
                                        else
                                        {
                                            bool flag7 = xmlElement2.Name.Equals("indexpath");
                                            if (flag7)
                                            {
                                                package.IndexPath = System.IO.Path.Combine(this.card.cardName, xmlElement2.InnerText);
                                            }
                                            else
                                            {
                                                bool flag8 = xmlElement2.Name.Equals("creationtime");
                                                if (flag8)
                                                {
                                                    package.CreationTime = long.Parse(xmlElement2.InnerText);
                                                }
                                                else
                                                {
                                                    bool flag9 = xmlElement2.Name.Equals("contenttype");
                                                    if (flag9)
                                                    {
                                                        package.ContentType = int.Parse(xmlElement2.InnerText);
                                                    }
                                                    else
                                                    {
                                                        bool flag10 = xmlElement2.Name.Equals("summarytype");
                                                        if (flag10)
                                                        {
                                                            package.SummaryType = int.Parse(xmlElement2.InnerText);
                                                        }
                                                        else
                                                        {
                                                            bool flag11 = xmlElement2.Name.Equals("subscription");
                                                            if (flag11)
                                                            {
                                                                package.PackageSubscription = xmlElement2.InnerText;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // The filter runs after all children are read, so the subscription
                            // child may appear in any position within the package element.
                            bool flag12 = package.PackageSubscription == subId;
                            if (flag12)
                            {
                                arrayList.Add(package);
                            }
                        }
                    }
                    Package[] array = new Package[arrayList.Count];
                    int num = 0;
                    foreach (Package package2 in arrayList)
                    {
                        array[num] = new Package();
                        array[num++] = package2;
                    }
                    result = array;
                }
                else
                {
                    result = null;
                }
            }
            finally
            {
                storeMutex.ReleaseMutex();
            }
            return result;
        }

        /// <summary>
        /// True only after getInfo has fetched a store file from the card.
        /// </summary>
        public override bool isMelsatiaStore()
        {
            return this.bIsMelsatiaStore;
        }

        /// <summary>
        /// Removes the first package element whose first child's text equals package.Number, saves
        /// the local file and pushes it to the card. Matching on Item(0) relies on Number being the
        /// first child, which addPackageInfo always writes first. Returns false when the store
        /// can't be fetched or no package matches; otherwise returns copyStore's result.
        /// </summary>
        private bool deletePackageInfo(Package package)
        {
            bool result;
            try
            {
                bool flag2 = getStore();
                if(flag2)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileName);
                    XmlElement documentElement = xmlDocument.DocumentElement;
                    XmlNodeList childNodes = documentElement.ChildNodes;
                    foreach (XmlNode xmlNode in childNodes)
                    {
                        bool flag3 = xmlNode.Name.Equals("package") && xmlNode.ChildNodes.Item(0).InnerText == package.Number.ToString();
                        if (flag3)
                        {
                            // The method returns right after removing the node, so the foreach
                            // over the live child list never continues past a changed collection.
                            xmlNode.RemoveAll();
                            xmlNode.ParentNode.RemoveChild(xmlNode);
                            xmlDocument.Save(fileName);
                            bool flag4 = copyStore();
                            result = flag4;
                            return result;
                        }
                    }
                    result = false;
                }
                else
                {
                    result = false;
                }
            }
            finally
            {
                storeMutex.ReleaseMutex();
            }
            return result;
        }

        /// <summary>
        /// Adds a package element built from the Package and pushes the store back to the card.
        /// Number is written first so deletePackageInfo can match on the first child. Paths are
        /// written relative to the card root, e.g. Number 42 gives datapath and dependenciespath
        /// "Melsatia\Root\42" and indexpath "Melsatia\Index\42"; getPackages later joins them with
        /// the card name.
        /// </summary>
        private bool addPackageInfo(Package package)
        {
            bool result;
            try
            {
                bool flag2 = getStore();
                if(flag2)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileName);
                    XmlNode xmlNode = xmlDocument.CreateNode(XmlNodeType.Element, "package", "");
                    XmlElement documentElement = xmlDocument.DocumentElement;
                    // Only the first DataStore element found anywhere in the document receives the
                    // new entry.
                    XmlNodeList elementsByTagName = xmlDocument.GetElementsByTagName("DataStore");
                    XmlNode xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "Number", "");
                    xmlNode2.InnerText = package.Number.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "contenttype", "");
                    xmlNode2.InnerText = package.ContentType.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "datapath", "");
                    xmlNode2.InnerText = MELSATIA_PAGE_FOLDER + "\\" + package.Number.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "dependenciespath", "");
                    xmlNode2.InnerText = MELSATIA_PAGE_FOLDER + "\\" + package.Number.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "indexpath", "");
                    xmlNode2.InnerText = MELSATIA_INDEX_FOLDER + "\\" + package.Number.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "creationtime", "");
                    xmlNode2.InnerText = package.CreationTime.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "summarytype", "");
                    xmlNode2.InnerText = package.SummaryType.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "subscription", "");
                    // The subscription text is written as given; getPackagesBySubscription
                    // compares against this value.
                    xmlNode2.InnerText = package.PackageSubscription;
                    xmlNode.AppendChild(xmlNode2);
                    // The new package goes right after the second child of DataStore. When
                    // DataStore has just one child, ChildNodes[1] is null, and InsertAfter then
                    // puts the node first.
                    elementsByTagName[0].InsertAfter(xmlNode, elementsByTagName[0].ChildNodes[1]);
                    xmlDocument.Save(fileName);
                    bool flag3 = copyStore();
                    result = flag3;
                }
                else
                {
                    result = false;
                }
            }
            finally
            {
                storeMutex.ReleaseMutex();
            }
            return result;
        }

        /// <summary>
        /// Refreshes the storage figures on the card before adding the entry. The two steps each
        /// take and release the mutex separately, so another call on this instance can run between
        /// them; addPackageInfo's result is dropped.
        /// </summary>
        public override void addPackage(Package package)
        {
            this.updateStore();
            this.addPackageInfo(package);
        }

        /// <summary>
        /// Runs the same two steps as addPackage, and returns true even when no matching package
        /// was removed or the copy to the card failed.
        /// </summary>
        public override bool deletePackage(Package package)
        {
            this.updateStore();
            this.deletePackageInfo(package);
            return true;
        }

        /// <summary>
        /// Loads the store header fields from the first store element only; the break stops after
        /// it. Sets bIsMelsatiaStore as soon as the file can be fetched, even if no store element
        /// exists.
        /// </summary>
        private bool getInfo()
        {
            bool result;
            try
            {
                bool flag2 = getStore();
                if(flag2)
                {
                    this.bIsMelsatiaStore = true;
                    // The list is created once and kept across later getInfo calls.
                    if (this.packages == null)
                    {
                        this.packages = new ArrayList();
                    }
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileName);
                    XmlElement documentElement = xmlDocument.DocumentElement;
                    XmlNodeList childNodes = documentElement.ChildNodes;
                    foreach (XmlNode xmlNode in childNodes)
                    {
                        bool flag3 = xmlNode.Name.Equals("store");
                        if (flag3)
                        {
                            XmlNodeList childNodes2 = xmlNode.ChildNodes;
                            foreach (XmlNode xmlNode2 in childNodes2)
                            {
                                bool flag4 = xmlNode2.Name.Equals("name");
                                if (flag4)
                                {
                                    base.Name = xmlNode2.InnerText;
                                }
                                else
                                {
                                    bool flag5 = xmlNode2.Name.Equals("lastupdatetime");
                                    if (flag5)
                                    {
                                        // lastupdatetime holds a tick count, e.g. 0 gives
                                        // DateTime.MinValue; a non-numeric value throws out of the
                                        // method after the mutex is released.
                                        base.LastUpdateTime = new DateTime(long.Parse(xmlNode2.InnerText));
                                    }
                                    else
                                    {
                                        bool flag6 = xmlNode2.Name.Equals("rootpath");
                                        if (flag6)
                                        {
                                            // Root path is card name plus stored relative path,
                                            // e.g. card "E:" and "Melsatia" give "E:\Melsatia".
                                            base.RootPath = this.card.cardName + "\\" + xmlNode2.InnerText;
                                        }
                                        else
                                        {
                                            bool flag7 = xmlNode2.Name.Equals("availablestorage");
                                            if (flag7)
                                            {
                                                base.AvailableStorage = long.Parse(xmlNode2.InnerText);
                                            }
                                            else
                                            {
                                                bool flag8 = xmlNode2.Name.Equals("allocatedstorage");
                                                if (flag8)
                                                {
                                                    base.AllocatedStorage = long.Parse(xmlNode2.InnerText);
                                                }
                                                else
                                                {
                                                    bool flag9 = xmlNode2.Name.Equals("totalstorage");
                                                    if (flag9)
                                                    {
                                                        base.TotalStorage = long.Parse(xmlNode2.InnerText);
                                                    }
                                                    else
                                                    {
                                                        bool flag10 = xmlNode2.Name.Equals("id");
                                                        if (flag10)
                                                        {
                                                            // id must be in a format the Guid constructor
                                                            // accepts, otherwise a FormatException escapes.
                                                            base.Id = new Guid(xmlNode2.InnerText);
                                                        }
                                                        else
                                                        {
                                                            bool flag11 = xmlNode2.Name.Equals("metadatapath");
                                                            if (flag11)
                                                            {
                                                                base.MetaDataPath = xmlNode2.InnerText;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    }
                    // Returns true once the file was fetched and parsed, even when no store
                    // element was found.
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            finally
            {
                storeMutex.ReleaseMutex();
            }
            return result;
        }

        /// <summary>
        /// Rewrites the availablestorage and allocatedstorage children of the store entries with
        /// live figures from QuaraNix's card info, mirrors them into the base properties, then
        /// saves and pushes the file to the card. Nothing happens when getStore fails, and
        /// copyStore's result is ignored.
        /// </summary>
        public override void updateStore()
        {
            try
            {
                bool flag = getStore();
                if (flag)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileName);
                    XmlElement documentElement = xmlDocument.DocumentElement;
                    XmlNodeList childNodes = documentElement.ChildNodes;
                    // Card info is fetched once, before the loop, and reused for both figures.
                    WelraRio.CardInfo cardInfo = QuaraNix.Instance().GetCardInfo(this.card);
                    foreach (XmlNode xmlNode in childNodes)
                    {
                        // Unlike getInfo there is no break, so every store element under the root
                        // is updated.
                        bool flag2 = xmlNode.Name.Equals("store");
                        if (flag2)
                        {
                            XmlNodeList childNodes2 = xmlNode.ChildNodes;
                            foreach (XmlNode xmlNode2 in childNodes2)
                            {
                                bool flag3 = xmlNode2.Name.Equals("availablestorage");
                                if (flag3)
                                {
                                    base.AvailableStorage = cardInfo.getFreeSpaceOnStorage();
                                    xmlNode2.InnerText = base.AvailableStorage.ToString();
                                }
                                else
                                {
                                    bool flag4 = xmlNode2.Name.Equals("allocatedstorage");
                                    if (flag4)
                                    {
                                        // Allocated space is total minus free, e.g. 8000 total and
                                        // 3000 free give 5000.
                                        base.AllocatedStorage = cardInfo.getTotalSpaceOnStorage() - cardInfo.getFreeSpaceOnStorage();
                                        xmlNode2.InnerText = base.AllocatedStorage.ToString();
                                    }
                                }
                            }
                        }
                    }
                    xmlDocument.Save(fileName);
                    this.copyStore();
                }
            }
            finally
            {
                storeMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Writes a subscription element unless one with the same Id already exists, in which case
        /// it returns true without touching the file. The entry layout is shared with
        /// removeSubscription and UpdateSubscription, which match on the first child and look for
        /// LastUpdateTime by name. Returns false when the store can't be fetched; otherwise returns
        /// copyStore's result.
        /// </summary>
        public override bool addSubscription(Subscription subscription)
        {
            bool result;
            try
            {
                bool flag2 = getStore();
                if(flag2)
                {
                    // getSubscriptions is called while this thread already holds the mutex from
                    // getStore; a Mutex can be re-entered by the thread that owns it.
                    Subscription[] subscriptions = getSubscriptions();
                    foreach (Subscription subscription2 in subscriptions)
                    {
                        // An early return here still passes through the finally block that
                        // releases the mutex.
                        bool flag3 = subscription2.Id == subscription.Id;
                        if (flag3)
                        {
                            result = true;
                            return result;
                        }
                    }
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileName);
                    XmlNode xmlNode = xmlDocument.CreateNode(XmlNodeType.Element, "subscription", "");
                    XmlElement documentElement = xmlDocument.DocumentElement;
                    XmlNodeList elementsByTagName = xmlDocument.GetElementsByTagName("DataStore");
                    // id is written first so the other subscription methods can find the entry
                    // through ChildNodes.Item(0).
                    XmlNode xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "id", "");
                    xmlNode2.InnerText = subscription.Id;
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "Type", "");
                    int num = (int)subscription.Type;
                    xmlNode2.InnerText = num.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "Name", "");
                    xmlNode2.InnerText = subscription.Name;
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "ImageCopyOption", "");
                    xmlNode2.InnerText = subscription.ImageCopyFlag.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "ChannelID", "");
                    xmlNode2.InnerText = subscription.ChannelID.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "SubChannelID", "");
                    xmlNode2.InnerText = subscription.SubChannelID.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "Size", "");
                    xmlNode2.InnerText = subscription.Size.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "LastUpdateTime", "");
                    // A new subscription starts with LastUpdateTime set to the ticks of
                    // DateTime.MinValue, which is 0; UpdateSubscription later overwrites it.
                    xmlNode2.InnerText = DateTime.MinValue.Ticks.ToString();
                    xmlNode.AppendChild(xmlNode2);
                    // Site subscriptions are cast to Site for their URL, link level and filter;
                    // DomainFilterOption is "0" for FILTER_WITHIN_DOMAINS and "1" for any other
                    // filter type. Other types store a description and a channel name instead.
                    bool flag4 = subscription.Type == Subscription.SubscriptionType.SUBSCRIPTION_TYPE_SITE;
                    if (flag4)
                    {
                        xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "SiteURL", "");
                        xmlNode2.InnerText = ((Site)subscription).SiteURL;
                        xmlNode.AppendChild(xmlNode2);
                        xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "LinkLevel", "");
                        num = ((Site)subscription).SiteLinkLevel;
                        xmlNode2.InnerText = num.ToString();
                        xmlNode.AppendChild(xmlNode2);
                        xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "DomainFilterOption", "");
                        xmlNode2.InnerText = ((((Site)subscription).SiteFilterType == FILTER_TYPE.FILTER_WITHIN_DOMAINS) ? "0" : "1");
                        xmlNode.AppendChild(xmlNode2);
                    }
                    else
                    {
                        xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "Description", "");
                        xmlNode2.InnerText = subscription.Description;
                        xmlNode.AppendChild(xmlNode2);
                        xmlNode2 = xmlDocument.CreateNode(XmlNodeType.Element, "ChannelName", "");
                        xmlNode2.InnerText = subscription.ChannelName;
                        xmlNode.AppendChild(xmlNode2);
                    }
                    // The entry is placed after DataStore's second child, the same position
                    // addPackageInfo uses.
                    elementsByTagName[0].InsertAfter(xmlNode, elementsByTagName[0].ChildNodes[1]);
                    xmlDocument.Save(fileName);
                    bool flag5 = copyStore();
                    result = flag5;
                }
                else
                {
                    result = false;
                }
            }
            finally
            {
                storeMutex.ReleaseMutex();
            }
            return result;
        }

        /// <summary>
        /// Deletes the first subscription element whose first child equals subscription.Id and
        /// pushes the file to the card. Returns true when no entry matches, treating an absent
        /// subscription as already removed. Returns false only when the store can't be fetched or
        /// copyStore fails.
        /// </summary>
        public override bool removeSubscription(Subscription subscription)
        {
            bool result;
            try
            {
                bool flag2 = getStore();
                if(flag2)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileName);
                    XmlElement documentElement = xmlDocument.DocumentElement;
                    XmlNodeList childNodes = documentElement.ChildNodes;
                    foreach (XmlNode xmlNode in childNodes)
                    {
                        bool flag3 = xmlNode.Name.Equals("subscription") && xmlNode.ChildNodes.Item(0).InnerText == subscription.Id;
                        if (flag3)
                        {
                            xmlNode.RemoveAll();
                            xmlNode.ParentNode.RemoveChild(xmlNode);
                            xmlDocument.Save(fileName);
                            bool flag4 = copyStore();
                            result = flag4;
                            return result;
                        }
                    }
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            finally
            {
                storeMutex.ReleaseMutex();
            }
            return result;
        }

        /// <summary>
        /// Changes only the LastUpdateTime child of the matching entry, setting it to the ticks of
        /// the subscription's LastUpdatedTime; other fields keep their stored values. As in
        /// removeSubscription, a missing entry yields true and the file is not saved.
        /// </summary>
        public override bool UpdateSubscription(Subscription subscription)
        {
            bool result;
            try
            {
                bool flag2 = getStore();
                if(flag2)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(fileName);
                    XmlElement documentElement = xmlDocument.DocumentElement;
                    XmlNodeList childNodes = documentElement.ChildNodes;
                    foreach (XmlNode xmlNode in childNodes)
                    {
                        bool flag3 = xmlNode.Name.Equals("subscription") && xmlNode.ChildNodes.Item(0).InnerText == subscription.Id;
                        if (flag3)
                        {
                            XmlNodeList childNodes2 = xmlNode.ChildNodes;
                            foreach (XmlElement xmlElement in childNodes2)
                            {
                                bool flag4 = xmlElement.Name.Equals("LastUpdateTime");
                                if (flag4)
                                {
                                    xmlElement.InnerText = subscription.LastUpdatedTime.Ticks.ToString();
                                }
                            }
                            xmlDocument.Save(fileName);
                            bool flag5 = copyStore();
                            result = flag5;
                            return result;
                        }
                    }
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            finally
            {
                storeMutex.ReleaseMutex();
            }
            return result;
        }

        /// <summary>
        /// Takes the instance mutex and fills the local cache file from the card. The temporary
        /// Store1.xml is tried first and used only when it both copies over and loads as XML;
        /// otherwise the main Store.xml is copied. Returns false when neither can be used. The
        /// mutex stays held on every return path, including false, so each caller must release it
        /// exactly once, as they do in their finally blocks.
        /// </summary>
        private bool getStore()
        {
            storeMutex.WaitOne();
            bool flag = IWelraRio.Instance(this.card.cardType).fileExists(Path.Combine(this.card.cardName, _WelraRioStore.MELSATIA_INFO_TMP));
            if (flag)
            {
                bool flag2 = IWelraRio.Instance(this.card.cardType).copyFileFrom(this.fileName, Path.Combine(this.card.cardName, _WelraRioStore.MELSATIA_INFO_TMP), true);
                if (flag2)
                {
                    // A temporary copy that fails to load falls through to the main file below.
                    bool flag3 = validateXml();
                    if (flag3)
                    {
                        return true;
                    }
                }
            }
            bool flag4 = IWelraRio.Instance(this.card.cardType).fileExists(Path.Combine(this.card.cardName, _WelraRioStore.MELSATIA_INFO));
            bool result;
            if (flag4)
            {
                // Store.xml is copied without validation; a malformed file surfaces later as an
                // exception from XmlDocument.Load in the caller.
                result = IWelraRio.Instance(this.card.cardType).copyFileFrom(this.fileName, Path.Combine(this.card.cardName, _WelraRioStore.MELSATIA_INFO), true);
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Checks only that the local cache file loads as XML; any exception, including one for a
        /// missing file, gives false.
        /// </summary>
        private bool validateXml()
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(fileName);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pushes the local cache file to the card in four steps: copy it to store1.xml, delete
        /// store.xml, move store1.xml to store.xml, then delete store1.xml. The &amp;&amp; chain
        /// stops at the first step that fails. Returns true only when every step reports success.
        /// </summary>
        private bool copyStore()
        {
            bool flag = IWelraRio.Instance(this.card.cardType).copyFile(this.fileName, Path.Combine(this.card.cardName, Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "store1.xml")));
            bool result;
            if (!flag)
            {
                // When the copy fails, any store1.xml is deleted and store.xml is left as it was.
                IWelraRio.Instance(this.card.cardType).deleteFile(Path.Combine(this.card.cardName, Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "store1.xml")));
                result = false;
            }
            else
            {
                flag = (flag && IWelraRio.Instance(this.card.cardType).deleteFile(Path.Combine(this.card.cardName, Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "store.xml"))) && IWelraRio.Instance(this.card.cardType).MoveFile(Path.Combine(this.card.cardName, Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "store1.xml")), Path.Combine(this.card.cardName, Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "store.xml"))));
                flag = (flag && IWelraRio.Instance(this.card.cardType).deleteFile(Path.Combine(this.card.cardName, Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "store1.xml"))));
                result = flag;
            }
            return result;
        }

        /// <summary>
        /// Reads the library size from QuaraNix's card info for this card; the store file is not
        /// touched and the mutex is not taken.
        /// </summary>
        public override long getLibrarySize()
        {
            var cardInfo = QuaraNix.Instance().GetCardInfo(card);
            return cardInfo.librarysize;
        }

        /// <summary>
        /// The card-side paths below are relative to the card root and built under this folder,
        /// e.g. MELSATIA_INDEX_FOLDER is "Melsatia\Index" on Windows.
        /// </summary>
        private static readonly string MELSATIA_ROOT_FOLDER = "Melsatia";

        private static readonly string MELSATIA_INDEX_FOLDER = Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "Index");

        /// <summary>
        /// Page folder, used for both the datapath and the dependenciespath entries.
        /// </summary>
        private static readonly string MELSATIA_PAGE_FOLDER = Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "Root");

        private static readonly string MELSATIA_USERPROFILE_FOLDER = Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "DeviceProfile");

        private static readonly string MELSATIA_HOME_FOLDER = Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "Home");

        private static readonly string MELSATIA_LOG_FILE = Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "Log.txt");

        /// <summary>
        /// Main store file on the card; getStore falls back to it when the temporary copy is
        /// missing or unreadable.
        /// </summary>
        private static readonly string MELSATIA_INFO = Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "Store.xml");

        /// <summary>
        /// Temporary store file, which getStore tries first.
        /// </summary>
        private static readonly string MELSATIA_INFO_TMP = Path.Combine(_WelraRioStore.MELSATIA_ROOT_FOLDER, "Store1.xml");

        /// <summary>
        /// Local folder for cached store files, under the user's roaming application data.
        /// </summary>
        private static readonly string LOCAL_MELSATIA_SYNC_FOLDER = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia"), "Sync");

        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created empty by getInfo when null.
        /// </summary>
        private ArrayList packages;

        /// <summary>
        /// Set by initialize. Its cardType picks the IWelraRio instance for every device call and
        /// its cardName roots every card path, so initialize must run before the other members.
        /// </summary>
        private Cards card;

        /// <summary>
        /// Local cache path set by initialize; getStore overwrites this file from the card and
        /// copyStore sends it back.
        /// </summary>
        private string fileName;

        /// <summary>
        /// Set to true by getInfo once the card's store file has been fetched.
        /// </summary>
        private bool bIsMelsatiaStore = false;

        /// <summary>
        /// Unnamed, so it orders calls on this instance only, not on other instances or in other
        /// processes. A Mutex belongs to the thread that acquired it, so getStore and the matching
        /// ReleaseMutex must run on the same thread.
        /// </summary>
        private Mutex storeMutex = new Mutex();
    }
}
