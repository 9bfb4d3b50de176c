/*
 * Buffers tracking messages from a subscription and appends them in batches to a log file on
 * whichever storage card has the most space. UsageMonitor is a lazily created singleton. Once
 * Initialize has run, it subscribes to the tracker event service and passes each received message
 * to an ApplicationStorage under its own lock. ApplicationStorage is a Hashtable keyed by message
 * key, where each entry holds a list of distinct messages and repeats are merged into the stored
 * copy. When the table passes its key threshold or SaveAllLogs is called, the contents are written
 * out, the table is cleared and the file is renamed for reading.
 */
using System;
using System.IO;
using Melsatia.Utilities;

namespace SylaRio
{
    public class UsageMonitor : MessageServiceImpl
    {
        /// <summary>
        /// Lock object for the lazy creation in Instance; it is static because no instance exists
        /// yet when it is taken.
        /// </summary>
        private static object obj = new object();
        private static UsageMonitor usageMonitor = null;
        private string messageFileName;
        private ApplicationStorage messageStorage = null;
        /// <summary>
        /// Set only after both subscription and storage creation succeed, so a failed Initialize
        /// leaves it false and a later call tries again.
        /// </summary>
        private bool isInitialized = false;


        /// <summary>
        /// Private so that Instance is the only way to get the object; the base call registers it
        /// as a subscriber service under its own name.
        /// </summary>
        private UsageMonitor()
            : base("Melsatia.TrackingUsageMonitor", MessageServiceType.Subscriber)
        {
        }

        public void Initialize()
        {
            lock (this)
            {
                // Any failure while looking up the event service, subscribing or creating the
                // storage is swallowed, and the monitor then stays uninitialized with
                // messageStorage null.
                try
                {
                    // Keeps repeated Initialize calls from subscribing more than once.
                    if (!isInitialized)
                    {
                        messageFileName = "DeviceLog.txt";
                        IMessageService eventService = MessageController.Instance.GetMessageService("Melsatia.MiscTrackerEvent");
                        MessageController.Instance.Subscribe(this, eventService, MessageCategory.Tracking);

                        messageStorage = new ApplicationStorage(messageFileName);
                        isInitialized = true;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Get the UsageMonitor Instance.
        /// This Method is not guranteed but should get you the Object
        /// </summary>
        public static UsageMonitor Instance
        {
            get
            {
                lock (obj)
                {
                    // Only constructs the object and never calls Initialize, so messageStorage
                    // stays null until the caller runs Initialize.
                    if (usageMonitor == null)
                    {
                        usageMonitor = new UsageMonitor();

                        //make sure you call Initialize before trying to use it.. otherwise it will have issues
                    }
                }
                return usageMonitor;
            }
        }

        public void ProcessEarlierLogs()
        {
            // Takes the same lock as Receive and SaveAllLogs, so it never runs while a message is
            // being stored or flushed.
            lock (this)
            {
                messageStorage.LoadAndProcessLogs();
            }
        }

        public void SaveAllLogs()
        {
            // Holding the instance lock keeps Receive from adding messages while the buffer is
            // being written and cleared.
            lock (this)
            {
                messageStorage.SaveAllLogs();
            }
        }

        /// <summary>
        /// Called by the message controller for each Tracking message. It returns true even when
        /// storing failed, because StoreLogMessage swallows its exceptions.
        /// </summary>
        public override bool Receive(IMessage message)
        {
            lock (this)
            {
                messageStorage.StoreLogMessage(message);
            }
            return true;
        }
    }
   /// <summary>
   /// Inherits Hashtable so the buffer is the table itself: each key maps to an ArrayList of
   /// messages that are unequal by Equals.
   /// </summary>
   internal class ApplicationStorage : System.Collections.Hashtable
    {
        internal string isofileName = string.Empty;
        /// <summary>
        /// Key-count thresholds, set to 30 and 60 by the constructor below.
        /// </summary>
        internal int lowermaxNum;
        internal int uppermaxNum;
        internal System.Collections.Hashtable logResult;
        internal string logfilepath;
        /// <summary>
        /// obj_this guards the table's contents while messages are stored and written.
        /// </summary>
        internal object obj_this;
        internal object obj_logresult;
        internal ApplicationStorage()
        {
        }

        internal ApplicationStorage(string fileName)
        {
            isofileName = fileName;
            
            if (logResult == null)
            {
                logResult = new System.Collections.Hashtable();
            }

            if (obj_this == null)
            {
                obj_this = new object();
            }

            if (obj_logresult == null)
            {
                obj_logresult = new object();
            }

            uppermaxNum = 60;
            lowermaxNum = 30;
        }

        internal string Filename
        {
            get
            {
                return isofileName;
            }
        }

        internal void LoadAndProcessLogs()
        {
        }
        internal void SaveAllLogs()
        {
            AnalyzeAndWriteLogData();
        }
        internal void StoreLogMessage(IMessage message)
        {
            // Errors are swallowed so a failed store or flush never reaches the sender; the
            // message is then lost.
            try
            {
                lock (obj_this)
                {
                    // Existing key: the message is either appended to the key's list or merged
                    // into the equal message already stored there.
                    if (this.Contains(message.Key))
                    {
                        System.Collections.ArrayList uniqueMsgList = this[message.Key] as System.Collections.ArrayList;
                        // Handles an entry whose value is not an ArrayList: the as cast gives
                        // null, and the entry is replaced by a new one-element list.
                        if (uniqueMsgList == null)
                        {
                            uniqueMsgList = new System.Collections.ArrayList();
                            uniqueMsgList.Add(message);
                            this[message.Key] = uniqueMsgList;
                        }
                        else
                        {
                            // IndexOf compares with the message's Equals, so a match means an
                            // equal message is already stored. Process on the stored copy then
                            // folds the new one in instead of adding a duplicate.
                            int position = uniqueMsgList.IndexOf(message);
                            if (position < 0)
                            {
                                uniqueMsgList.Add(message);
                            }
                            else
                            {
                                IMessage storedMessage = uniqueMsgList[position] as IMessage;
                                storedMessage.Process(message);
                                uniqueMsgList[position] = storedMessage;
                            }
                            this[message.Key] = uniqueMsgList;
                        }
                    }
                    else
                    {
                        // New key: if more than lowermaxNum keys are held, the buffer is flushed
                        // and cleared before the key is added. For example, with 31 keys held, 31
                        // > 30, so a flush runs and the new key becomes the only entry; with 30
                        // held it is simply added, making 31. The flush can run while obj_this is
                        // held because Monitor locks are reentrant and AnalyzeAndWriteLogData
                        // takes the same lock.
                        if (this.Count > lowermaxNum)//Do a bit before
                        {
                            SaveAllLogs();
                        }
                        System.Collections.ArrayList msglist = new System.Collections.ArrayList();
                        msglist.Add(message);
                        this[message.Key] = msglist;
                    }

                }
                if (this.Count > uppermaxNum)
                {
                    SaveAllLogs();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Appends to the chosen card file in three parts: the start message first, then one line
        /// per remaining key with that key's messages concatenated, then the stop message.
        /// </summary>
        internal void AnalyzeAndWriteLogData()
        {
            string fileName = null;
            try
            {
                fileName = GetCurrentLogFile();
            }
            catch
            {
            }
            // No card qualified, or the lookup threw, so nothing is written and the buffer is kept
            // for a later attempt.
            if (fileName == null || fileName == string.Empty)
            {
                return;
            }
            string startKey = Utils.StartMessageKey;
            string endKey = Utils.StopMessageKey;
            IMessage startMessage = null;
            IMessage endMessage = null;
            bool doNothing = false;
            System.IO.FileStream fileStream = null;
            System.IO.StreamWriter sw = null;
            try
            {
                // The start and stop entries are removed from the table so the loop below does not
                // write them again; only the first message in each list is used.
                if (this.ContainsKey(startKey))
                {
                    System.Collections.ArrayList msgList = this[startKey] as System.Collections.ArrayList;
                    startMessage = msgList[0] as IMessage;
                    this.Remove(startKey);
                }
                if (this.ContainsKey(endKey))
                {
                    System.Collections.ArrayList msgList = this[endKey] as System.Collections.ArrayList;
                    endMessage = msgList[0] as IMessage;
                    this.Remove(endKey);
                }
                // Append mode creates the file if it is missing and keeps earlier batches.
                fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                sw = new StreamWriter(fileStream);
                if (startMessage != null)
                {
                    sw.WriteLine(startMessage.ToString());
                }
                lock (obj_this)
                {
                    foreach (System.Collections.DictionaryEntry de in this)
                    {
                        System.Collections.ArrayList msgList = this[de.Key] as System.Collections.ArrayList;
                        string outStr = string.Empty;
                        foreach (object o in msgList)
                        {
                            IMessage m = o as IMessage;
                            outStr += m.ToString();
                        }
                        if ((outStr != null) || (outStr != string.Empty))
                        {
                            sw.WriteLine(outStr);
                            outStr = string.Empty;
                        }
                    }
                }

                if (endMessage != null)
                {
                    sw.WriteLine(endMessage.ToString());
                }
            }
            catch (Exception)
            {
                doNothing = true;
                //no worries
            }
            finally
            {
                // Clear runs even when writing failed, so buffered messages are dropped rather
                // than retried.
                this.Clear();
                if (sw != null)
                {
                    sw.Close();
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            // After a failed write, the rename step is skipped.
            if (doNothing)
            {
                return;
            }
            try
            {
                string oldfileName = fileName;
                // If the path contains DeviceLogWrite.txt, this gives the matching
                // DeviceLogRead.txt path. Otherwise Replace returns the same string; the target
                // then already exists, so nothing is moved. The move also happens only when no
                // read file is present, so an existing read file is never overwritten.
                fileName = fileName.Replace("DeviceLogWrite.txt", "DeviceLogRead.txt");

                if (System.IO.File.Exists(oldfileName) && !System.IO.File.Exists(fileName))
                {
                    System.IO.File.Move(oldfileName, fileName);
                    System.IO.File.Delete(oldfileName);
                }
            }
            catch (Exception)
            { }
        }
        #region LOCAL CARD USAGE
        /// <summary>
        /// Picks the log file path across all storage cards from CardUtils, and creates the user
        /// folder on cards that lack the file.
        /// </summary>
        private string GetCurrentLogFile()
        {
            long maxTotalSpace = 0;
            long maxFreeSpace = 0;
            long totalSpace = 0;
            long freeSpace = 0;
            long usedSpace = 0;
            string maxFileName = null;
            bool fileExists = false;
            string fileName = DeviceConstants.MELSATIA_DEVICEWRITE_FILE;
            string melsatiaUserFolder = DeviceConstants.MELSATIA_USERPROFILE_FOLDER;

            DirectoryInfo[] cardInfo = CardUtils.GetMelsatiaStorageCards();

            foreach (DirectoryInfo dir in cardInfo)
            {
                dir.GetDirectories();
                totalSpace = CardUtils.GetTotalSpace(dir.FullName);
                freeSpace = CardUtils.GetFreeSpace(dir.FullName);

                fileExists = false;
                //check if file exists
                fileExists = System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, fileName));

                if (fileExists)
                {
                    System.IO.FileInfo usageLogFile = new System.IO.FileInfo(System.IO.Path.Combine(dir.FullName, fileName));
                    long fileSize = usageLogFile.Length;

                    // A card with an existing file wins only if both its total and free space
                    // exceed the best so far. Card order matters: a later card with more free
                    // space but less total space does not replace the current choice.
                    if (totalSpace > maxTotalSpace && freeSpace > maxFreeSpace && (freeSpace > .01 * totalSpace || usedSpace < .01 * totalSpace))
                    {
                        maxFileName = usageLogFile.FullName;
                        maxTotalSpace = totalSpace;
                        maxFreeSpace = freeSpace;
                        fileExists = true;
                    }
                }
                else
                {
                    //create Melsatia folder
                    bool melsatiaUserFolderExists = System.IO.Directory.Exists(System.IO.Path.Combine(dir.FullName, melsatiaUserFolder));

                    if (!melsatiaUserFolderExists)
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir.FullName, melsatiaUserFolder));
                    }

                    //no log file was found on it. but if it has enough free space, create one. otherwise, web view will offer an error. so it's a moot point, and should be moot
                    if (freeSpace > .01 * totalSpace)
                    {
                        if (totalSpace > maxTotalSpace && freeSpace > maxFreeSpace)
                        {
                            maxFileName = System.IO.Path.Combine(dir.FullName, fileName);
                            maxTotalSpace = totalSpace;
                            maxFreeSpace = freeSpace;
                        }
                    }
                }
            }

            // Null when no card qualified, including when there are no cards at all.
            return maxFileName;

        }
    }
    #endregion
}
