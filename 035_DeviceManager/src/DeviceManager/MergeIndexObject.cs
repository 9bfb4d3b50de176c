/*
 * Builds one combined Lucene index for a subscription and records when it was built. It opens each
 * package's index folder that holds files, adds them all into a fresh index under indexPath, then
 * writes a success file holding the newest package creation time. isOlderMergedIndex later reads
 * that file to decide whether a rebuild is due. mergeDone is reset while a merge runs and set when
 * it ends, and the success flag and IndexPath report the outcome. On failure, a subscription of
 * type Subscription falls back to the first package folder that holds files.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Reflection;

using log4net;

using Melsatia.Store;
using Melsatia.Subscriptions;

namespace DeviceManager
{
    public class MergeIndexObject
    {
        /// <summary>
        /// Stays true while indexPath points at a folder this object built; the failure fallback
        /// sets it false so clearMergedIndices never deletes a package's own index folder.
        /// </summary>
        public bool reallyMergedIndices = true;
        private String subscriptionID;
        private String indexPath;
        /// <summary>
        /// The thread expected to run mergedIndexes; AbortMergingOperation aborts it and
        /// clearMergedIndices refuses to delete while it is alive; it may be null when no merge
        /// thread is used.
        /// </summary>
        private Thread selfThread;
        private static String SUCCESSFILENAME = "success";

        /// <summary>
        /// Constructed in the signalled state, reset at the start of mergedIndexes and set again
        /// after the readers are closed, whether the merge succeeded or failed.
        /// </summary>
        public ManualResetEvent mergeDone;

        private bool success;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MergeIndexObject(String subscriptionID, String indexPath, Thread thread)
        {
            mergeDone = new ManualResetEvent(true);
            this.subscriptionID = subscriptionID;
            this.indexPath = indexPath;
            this.selfThread = thread;
            this.success = false;
        }

        public void mergedIndexes()
        {
            Package[] pkg = null;
            Subscription subscription = null;
            Lucene.Net.Index.IndexWriter writer = null;
            Lucene.Net.Index.IndexReader[] readerArray;
            ArrayList indexReaderList = new ArrayList();
            bool successfulMerge = false;
            try
            {
                this.mergeDone.Reset();

                pkg = StoreManager.Instance.GetPackages(subscriptionID);
                subscription = StoreManager.Instance.GetSubscription(subscriptionID);

                // With a null or empty package list nothing is built and success stays false, yet
                // mergeDone is still set at the end.
                if (pkg != null && pkg.Length > 0)
                {
                    this.clearMergedIndices();
                    System.IO.Directory.CreateDirectory(this.indexPath);
                    AccessLucene.ReadLanguages.ReadLanguage readLanguage = new AccessLucene.ReadLanguages.ReadLanguage(pkg);
                    String language = readLanguage.GetAllLanguages();
                    Lucene.Net.Analysis.Languages.ManageAnalyzers analyzer = new Lucene.Net.Analysis.Languages.ManageAnalyzers();
                    // The true argument makes Lucene create a new index, replacing any index the
                    // folder already held; the analyzer is chosen from the languages read from all
                    // packages.
                    writer = new Lucene.Net.Index.IndexWriter(this.indexPath, analyzer.getAnalyzer(language), true);
                    Lucene.Net.Index.IndexReader inReader = null;
                    for (int i = 0; i < pkg.Length; i++)
                    {

                        // Folders with no top-level files, or that cannot be listed, are skipped;
                        // successfulMerge records that at least one reader was opened.
                        if (!doesNotHaveFilesInIndexFolder(pkg[i].IndexPath))
                        {
                            successfulMerge = true;
                            inReader = Lucene.Net.Index.IndexReader.Open(pkg[i].IndexPath);
                            inReader.PackNumber = pkg[i].Number;
                            indexReaderList.Add(inReader);
                        }
                    }
                    // If no package had files, AddIndexes is skipped, but the empty new index is
                    // still closed, the success file written and success set.
                    if (successfulMerge)
                    {
                        readerArray = ((Lucene.Net.Index.IndexReader[])indexReaderList.ToArray(typeof(Lucene.Net.Index.IndexReader)));
                        writer.AddIndexes(readerArray);
                        writer.Optimize();
                    }
                    writer.Close();

                    // The success file holds the newest package CreationTime, e.g. packages
                    // created at 100 and 250 give 250; isOlderMergedIndex compares later update
                    // times against it.
                    StreamWriter sw = new StreamWriter(Path.Combine(indexPath, SUCCESSFILENAME), false);
                    sw.WriteLine(MergedIndexManager.mostUpdatedPackageTime(pkg));
                    sw.Close();

                    success = true;
                }

            }
            catch (Exception ex)
            {
                // Closes the writer and removes the partial output; errors here are ignored so the
                // fallback and logging below still run.
                try
                {
                    if (writer != null) writer.Close();
                    System.IO.Directory.Delete(this.indexPath, true);
                }
                catch { }
                // if there was an error, currently get the first index folder to use
                if ((pkg != null) && (pkg.Length > 0) && (subscription != null) && (subscription.Type == Subscription.SubscriptionType.Subscription))
                {
                    // Finds the first package whose folder holds files, e.g. with an empty first
                    // folder and a filled second the loop stops at 1; if none has files index ends
                    // equal to pkg.Length and success stays false.
                    int index = 0;
                    for (index = 0; index < pkg.Length; index++)
                    {
                        if (!doesNotHaveFilesInIndexFolder(pkg[index].IndexPath))
                            break;
                    }
                    if (index < pkg.Length)
                    {
                        this.IndexPath = pkg[index].IndexPath;
                        this.reallyMergedIndices = false;
                        this.success = true;
                    }
                }
                log.Error("ERROR IN MERGING indices of " + this.subscriptionID, ex);
            }
            finally
            {
                // Readers are closed only after the writer is done with them; close errors are
                // swallowed so every reader gets its turn.
                foreach (Lucene.Net.Index.IndexReader openedReader in indexReaderList)
                {
                    try
                    {
                        openedReader.Close();
                    }
                    catch { }
                }
            }
            this.mergeDone.Set();
        }

        /// <summary>
        /// Returns true when the folder has no files at its top level or cannot be listed, for
        /// example when it does not exist, so callers treat that package as having no index;
        /// subfolders are not counted.
        /// </summary>
        private bool doesNotHaveFilesInIndexFolder(string folder)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(folder);
                FileInfo[] fi = di.GetFiles();
                if ((fi == null) || (fi.Length == 0))
                {
                    // no files exist in folder
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                log.Error("Error in MergedIndexes, cant enumerate list of Files in " + folder, ex);
            }
            return true;
        }

        public String IndexPath
        {
            set { this.indexPath = value; }
            get { return this.indexPath; }
        }

        /// <summary>
        /// AbortMergingOperation
        /// Abort the thread performing the merge
        /// </summary>
        /// <returns>true if the thread has been aborted pernamently</returns>
        public bool AbortMergingOperation()
        {
            // Returns false when there is no thread or it has already ended; Thread.Abort only
            // requests the abort and does not wait for the thread to finish.
            if (selfThread != null && (selfThread).IsAlive)
            {
                (selfThread).Abort();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// clearIndex
        /// Remove all output of performing a merge
        /// </summary>
        /// <returns>true if directory exists or if clearing process successful, false otherwiser</returns>
        public bool clearMergedIndices()
        {
            // Deletion is refused while the merge thread is alive, and a borrowed package folder
            // (reallyMergedIndices false) is left in place while true is still returned.
            if (selfThread != null && (selfThread).IsAlive)
            {
                return false;
            }
            try
            {
                if (this.reallyMergedIndices && Directory.Exists(this.indexPath))
                {
                    Directory.Delete(this.indexPath, true);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool SuccessfullyCompleted
        {
            set { this.success = value; }
            get { return this.success; }
        }

        /// <summary>
        /// Returns true, meaning a rebuild is due, when the folder or success file is missing, the
        /// file cannot be read or parsed, or lastUpdateTime is newer than the stored time; e.g.
        /// stored 250 with 300 gives true, with 250 gives false.
        /// </summary>
        public bool isOlderMergedIndex(long lastUpdateTime)
        {
            if (Directory.Exists(this.indexPath))
            {
                try
                {
                    if (System.IO.File.Exists(System.IO.Path.Combine(indexPath, SUCCESSFILENAME)))
                    {
                        System.IO.StreamReader sr = new System.IO.StreamReader(System.IO.Path.Combine(indexPath, SUCCESSFILENAME));
                        String prevTime = sr.ReadLine();
                        sr.Close();
                        long prev = Convert.ToInt64(prevTime);
                        if (lastUpdateTime > prev)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                catch { }
            }
            return true;
        }
    }
}
