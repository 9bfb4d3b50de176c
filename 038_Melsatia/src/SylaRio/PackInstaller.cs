/*
 * Moves pre-staged content packs from a folder at the root of the system drive into the
 * application's data folder, then registers the subscriptions and packages listed in a
 * language-specific XML manifest. Install moves each pack directory into the Packages folder,
 * moves the manifest into the Database folder, runs InstallPacks, and then deletes the manifest
 * and the emptied source folder. InstallPacks reads the manifest through GetSubscriptions and
 * GetPackages, groups packages by subscription id, and adds each subscription to the store
 * followed by its packages. The manifest path is shared state: the constructor points it at the
 * system-drive copy, and Install repoints it at the moved copy so InstallPacks reads from there.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using log4net;

using Melsatia;
using Melsatia.Utilities;
using Melsatia.Store;
using Melsatia.Settings;
using Melsatia.Startup;

namespace SylaRio
{
    /// <summary>
    /// Only Install is public; InstallPacks reads whatever file pathToPacksXML names when it runs.
    /// </summary>
    public class PackInstaller
    {
        private static readonly ILog LOG = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by the constructor and rewritten by Install once the manifest has been moved, so it
        /// always names the manifest's current location.
        /// </summary>
        private string pathToPacksXML = String.Empty;
        private string copyPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Melsatia\Cache\Torrent");

        /// <summary>
        /// Root for the DataPath, DependenciesPath and IndexPath that GetPackages builds. It is the
        /// same folder Install moves packs into, so those paths resolve to the moved directories.
        /// </summary>
        private string packPath = Path.Combine(Melsatia.Utilities.DataPath.Instance.GetDataPath(), @"Melsatia\Packages");

        public PackInstaller()
        {
            // For example, a code of "en-US" gives "content-en-US.xml".
            string packFileName = "content-" + Melsatia.LanguageSetting.LanguageOptions.CurrentLanguageCountrtyCode + ".xml";
            // The root of the system drive that the SystemDrive setting names, for example "C:\"
            // from "C:" (unset, the root of the file system).
            pathToPacksXML = System.Environment.GetEnvironmentVariable("SystemDrive") + Path.DirectorySeparatorChar; // C:\ or D:\
            // The manifest sits directly inside the staged content folder, which Install locates
            // again on its own.
            pathToPacksXML = Path.Combine(pathToPacksXML, "Melsatia_e29f1fe6_Content");
            pathToPacksXML = Path.Combine(pathToPacksXML, packFileName);
        }


        // installs pack and returns true if success else returns false
        public bool Install()
        {
            bool status = true;

            string packsPath = Environment.GetEnvironmentVariable("SystemDrive") + Path.DirectorySeparatorChar; // C or D
            packsPath = Path.Combine(packsPath, "Melsatia_e29f1fe6_Content");
            // With no staged content folder there is nothing to install, and nothing is logged.
            if (!(Directory.Exists(packsPath)))
            {
                return false;
            }

            String appDataPath = Path.Combine(Melsatia.Utilities.DataPath.Instance.GetDataPath(), @"Melsatia\Packages");
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            // Only top-level subdirectories are moved here; loose files, including the manifest,
            // stay behind and the manifest is moved separately below.
            String[] dirs = Directory.GetDirectories(packsPath);
            try
            {
                foreach (String sourcePath in dirs)
                {
                    string dirName = Path.GetFileName(sourcePath);
                    if (Directory.Exists(sourcePath))
                    {
                        // Directory.Move throws if the destination already exists or lies on
                        // another volume; the loop then stops, leaving earlier packs moved, and
                        // Install returns false.
                        Directory.Move(sourcePath, Path.Combine(appDataPath, dirName));
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Directory Move failed: " + ex.ToString());
                return false;
            }

            LOG.Info("All data moved to appData successfully...");
            String dataPath = System.IO.Path.Combine(Melsatia.Utilities.DataPath.Instance.GetDataPath(), @"Melsatia\Database");
            string packFileName = "content-" + Melsatia.LanguageSetting.LanguageOptions.CurrentLanguageCountrtyCode + ".xml";
            // The manifest keeps its file name but moves into the Database folder.
            dataPath = System.IO.Path.Combine(dataPath, packFileName);
            try
            {
                // File.Move throws if the destination file already exists, in which case the field
                // keeps the original path.
                File.Move(pathToPacksXML, dataPath);
                pathToPacksXML = dataPath;
            }
            catch (Exception ex)
            {
                // A failed move is only logged, so the code below falls back to the manifest at
                // its original location.
                LOG.Error("Moving file: " + pathToPacksXML + " failed: " + ex.ToString());
            }
            if (File.Exists(pathToPacksXML))
            {
                // Cleanup below runs whatever this returns, and it can only turn the status false,
                // never back to true.
                status = InstallPacks();

                try
                {
                    File.Delete(pathToPacksXML);
                }
                catch (Exception ex)
                {
                    status = false;
                    LOG.Error("Error deleting: " + pathToPacksXML + " : " + ex.ToString());
                }
                try
                {
                    // Non-recursive, so it succeeds only once the folder is empty, that is after
                    // every subdirectory and the manifest are gone.
                    Directory.Delete(packsPath);
                }
                catch (Exception ex)
                {
                    status = false;
                    LOG.Error("Error deleting: " + packsPath + " : " + ex.ToString());
                }
            }
            else
            {
                status = false;
                LOG.Info(pathToPacksXML + " file does not exist...");
            }

            return status;
        }

        private bool InstallPacks()
        {
            // Maps each subscription id to the packages that name it; the list keeps the
            // subscriptions in manifest order.
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Package>> subscriptionMap = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Package>>();
            System.Collections.Generic.List<Melsatia.Subscriptions.Subscription> subscriptions = new System.Collections.Generic.List<Melsatia.Subscriptions.Subscription>();
            bool status = true;
            try
            {
                XmlDocument doc1 = new XmlDocument();
                if (File.Exists(pathToPacksXML))
                {
                    // Malformed XML makes Load throw, which the outer catch turns into a false
                    // result.
                    doc1.Load(pathToPacksXML);
                }
                else
                {
                    LOG.Info("File: " + pathToPacksXML + " not found..");
                    return false;
                }

                // Dictionary.Add throws on a duplicate subscription id, which aborts the whole
                // install through the outer catch.
                foreach (Melsatia.Subscriptions.Subscription subscription in GetSubscriptions(doc1.SelectNodes("/DataStore/subscription")))
                {
                    subscriptions.Add(subscription);
                    subscriptionMap.Add(subscription.Id, new System.Collections.Generic.List<Package>());
                }

                foreach (Package package in GetPackages(doc1.SelectNodes("/DataStore/package")))
                {
                    // A package whose datapath element is empty or missing has a null DataPath,
                    // and Directory.Exists returns false for it, so it is skipped like a missing
                    // folder.
                    if (Directory.Exists(package.DataPath))
                    {
                        // A package naming a subscription absent from the manifest throws
                        // KeyNotFoundException here, stopping all remaining work including
                        // subscriptions not yet added.
                        subscriptionMap[package.PackageSubscription].Add(package);
                    }
                    else
                    {
                        LOG.Info("Directory: " + package.DataPath + " doesnt exist...");
                    }
                }

                // Status is reassigned for each subscription, so the value returned reflects the
                // last subscription processed rather than all of them.
                foreach (var subscription in subscriptions)
                {
                    if (Melsatia.Store.StoreManager.Instance.AddSubscription(subscription))
                    {
                        LOG.Info("Added subscription :" + subscription.Id);
                        status = true;
                    }
                    else
                    {
                        status = false;
                        LOG.Info("Failed to add subscription :" + subscription.Id);
                    }
                    if (status)
                    {
                        // Packages are added only after their subscription was accepted by the
                        // store.
                        foreach (var package in subscriptionMap[subscription.Id])
                        {
                            if (Melsatia.XMLStore.MetaDataStore.Instance.AddPackage(package))
                            {
                                LOG.Info("Added Package :" + package.Number + " for " + subscription.Id);
                            }
                            else
                            {
                                // One failed package marks its subscription as failed, but its
                                // remaining packages are still attempted.
                                status = false;
                                LOG.Info("Failed to add Package :" + package.Number + " for " + subscription.Id);
                            }
                        }
                        // Timing is updated only when every package of the subscription was added.
                        if (status)
                        {
                            // update subscription
                            subscription.LastUpdatedTime = System.DateTime.Now;
                            // With automatic updates off the subscription never falls due; with
                            // them on and a frequency of 24, it falls due 24 hours from now.
                            // Otherwise it keeps the MaxValue set by GetSubscriptions.
                            if (!MelsatiaAppSettings.Instance.AutoUpdates)
                                subscription.NextUpdateDueTime = System.DateTime.MaxValue;
                            else if (subscription.AutoUpdateFrequency > 0)
                                subscription.NextUpdateDueTime = System.DateTime.Now.AddHours(subscription.AutoUpdateFrequency);
                            // A failed update is neither logged nor reflected in the status.
                            if (Melsatia.Store.StoreManager.Instance.UpdateSubscription(subscription))
                            {
                                LOG.Info("Updated subscription :" + subscription.Id);
                            }
                        }
                        else
                            LOG.Info("Could not add any package for subscription :" + subscription.Id);
                    }
                }

            }
            catch (Exception ex)
            {
                status = false;
                LOG.Error("Install Packs Error: " + ex.ToString());
            }
            return status;
        }

        /// <summary>
        /// Builds one Subscription per node, in node order, into an array sized to the node count.
        /// </summary>
        private Melsatia.Subscriptions.Subscription[] GetSubscriptions(XmlNodeList list)
        {
            int i = 0;
            Melsatia.Subscriptions.Subscription[] subscriptions = new Melsatia.Subscriptions.Subscription[list.Count];
            foreach (XmlNode node in list)
            {
                subscriptions[i] = new Melsatia.Subscriptions.Subscription();
                // Defaults to never due; InstallPacks may shorten this.
                subscriptions[i].NextUpdateDueTime = System.DateTime.MaxValue;
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    // Set inside the child loop, so a subscription node with no children keeps the
                    // default type.
                    subscriptions[i].Type = Melsatia.Subscriptions.Subscription.SubscriptionType.Subscription;
                    switch (node1.Name)
                    {
                        // Either element name fills the same field; if both appear, the later one
                        // wins.
                        case "SubscriptionID":
                        case "id":
                            subscriptions[i].Id = node1.InnerText;
                            break;
                        case "Topic":
                        case "Name":
                            subscriptions[i].Name = node1.InnerText;
                            break;
                        case "AutoUpdateFrequency":
                            // int.Parse throws on non-numeric text, and the exception reaches
                            // InstallPacks, which then abandons the whole manifest.
                            subscriptions[i].AutoUpdateFrequency = int.Parse(node1.InnerText);
                            break;
                        case "RegistryUrl":
                            subscriptions[i].RegistryUrl = node1.InnerText;
                            break;
                        case "Author":
                            subscriptions[i].Author = node1.InnerText;
                            break;
                        case "Maxsize":
                            subscriptions[i].Maxsize = long.Parse(node1.InnerText);
                            break;
                        case "Imageurl":
                            subscriptions[i].Imageurl = node1.InnerText;
                            break;
                        case "Smallimageurl":
                            subscriptions[i].Smallimageurl = node1.InnerText;
                            break;
                        case "Homepage":
                            subscriptions[i].Homepage = node1.InnerText;
                            break;
                        case "Language":
                            subscriptions[i].Language = node1.InnerText;
                            break;
                        case "UpdateserverUrl":
                            subscriptions[i].UpdateserverUrl = node1.InnerText;
                            break;
                        case "Application":
                            subscriptions[i].Application = node1.InnerText;
                            break;
                        case "Categories":
                            subscriptions[i].Categories = node1.InnerText;
                            break;
                        case "Size":
                            // Unlike the other numeric fields, an unparsable size quietly becomes
                            // 0.
                            long size = 0;
                            try
                            {
                                size = Int64.Parse(node1.InnerText);
                            }
                            catch { }
                            subscriptions[i].Size = size;
                            break;
                        case "ImageCopyOption":
                            // Reads the first child node, so an empty element throws. The
                            // comparison ignores case: "Yes", "TRUE" and "0" give true, and
                            // anything else gives false.
                            string lcase = node1.FirstChild.InnerText.ToLower();
                            subscriptions[i].ImageCopyFlag = (lcase == "true" || lcase == "yes" || lcase == "0");
                            break;
                        case "Description":
                            // Takes only the first child, such as a single text or CDATA node.
                            string desc = node1.FirstChild.InnerText;
                            subscriptions[i].Description = desc;
                            break;
                        case "CreatedOn":
                            try
                            {
                                // An unparsable or missing date falls back to the current time
                                // instead of failing.
                                subscriptions[i].CreatedOn = System.DateTime.Parse(node1.FirstChild.InnerText);
                            }
                            catch (Exception)
                            {
                                subscriptions[i].CreatedOn = System.DateTime.Now;
                            }
                            break;
                        // Unknown elements are ignored.
                        default:
                            break;
                    }
                }
                i++;
            }
            return subscriptions;
        }

        /// <summary>
        /// Builds one Package per node; the package folder paths come from packPath and the package
        /// number, not from the element text.
        /// </summary>
        private Melsatia.Store.Package[] GetPackages(XmlNodeList list)
        {
            int i = 0;
            Melsatia.Store.Package[] packages = new Package[list.Count];
            foreach (XmlNode node in list)
            {
                packages[i] = new Melsatia.Store.Package();
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    switch (node1.Name)
                    {
                        case "number":
                            packages[i].Number = node1.InnerText;
                            break;
                        case "datapath":
                            // Only whether the text is empty matters. The path needs Number
                            // already set, so a number element placed after datapath leaves it
                            // null and Path.Combine throws. For example, number "1001" gives
                            // packPath\1001\PackageStore.
                            if (node1.InnerText != String.Empty)
                                packages[i].DataPath = Path.Combine(Path.Combine(packPath, packages[i].Number), "PackageStore");
                            break;
                        case "dependenciespath":
                            // Points at the same folder as DataPath.
                            if (node1.InnerText != String.Empty)
                                packages[i].DependenciesPath = Path.Combine(Path.Combine(packPath, packages[i].Number), "PackageStore");
                            break;
                        case "creationtime":
                            packages[i].CreationTime = Int64.Parse(node1.InnerText);
                            break;
                        case "packagesubscription":
                            packages[i].PackageSubscription = node1.InnerText;
                            break;
                        case "metadatapath":
                            // Taken verbatim, unlike the other paths, which are rebuilt under
                            // packPath.
                            packages[i].MetadataPath = node1.InnerText;
                            break;
                        case "indexpath":
                            // Set whenever the element is present, even if empty; for example,
                            // packPath\1001\Index.
                            packages[i].IndexPath = Path.Combine(Path.Combine(packPath, packages[i].Number), "Index");
                            break;
                    }
                }
                i++;
            }
            return packages;
        }
    }
}
