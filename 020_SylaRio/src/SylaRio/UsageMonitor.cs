/*
 * Collects tracking messages from several publisher services and turns them into text logs.
 * UsageMonitor is a singleton subscriber that, once Initialize has run, hands each received
 * message to an ApplicationStorage table keyed by message key. The table is appended,
 * binary-serialized, to an isolated-storage file when it grows too large or SaveAllLogs is called.
 * ProcessEarlierLogs reads those tables back one by one and writes them as lines of
 * ClientLogWrite.txt under LogFilePath, later renamed to ClientLogRead.txt.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;


using Melsatia.Utilities;
using log4net;

namespace SylaRio {
    #region UsageMonitor
    public class UsageMonitor : MessageServiceImpl {
      private static readonly log4net.ILog LOG =log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
      private static object obj = new object();
      private static UsageMonitor usageMonitor = null;
      
      string messageFileName;
      ApplicationStorage messageStorage;
      /// <summary>
      /// Guards Initialize so setup runs once; the other members use messageStorage, which stays
      /// null until Initialize succeeds.
      /// </summary>
      bool isInitialized = false;

      /// <summary>
      /// Subscriber type makes the inherited Send throw, so messages only arrive through Receive.
      /// </summary>
      private UsageMonitor():base("Melsatia.TrackingUsageMonitor", MessageServiceType.Subscriber) {
      }

      public void Initialize() {
        lock(this) {
          try {
            if(!isInitialized) {
              // Named after the entry assembly, so each application keeps its own saved tables.
              messageFileName = Assembly.GetEntryAssembly().GetName().Name + ".dat";
              // GetMessageService returns null for a service not yet registered, and Subscribe
              // then returns false, so that service is skipped; publishers must be registered
              // before this runs.
              IMessageService pumService = MessageController.Instance.GetMessageService("Melsatia.PackUpdateManager");
              MessageController.Instance.Subscribe(this, pumService, MessageCategory.Tracking);

              IMessageService sumService = MessageController.Instance.GetMessageService("Melsatia.SiteUpdateManager");
              MessageController.Instance.Subscribe(this, sumService, MessageCategory.Tracking);

              IMessageService syncService = MessageController.Instance.GetMessageService("Melsatia.Sync");
              MessageController.Instance.Subscribe(this, syncService, MessageCategory.Tracking);

              IMessageService misctrackerService = MessageController.Instance.GetMessageService("Melsatia.MiscTrackerEvent");
              MessageController.Instance.Subscribe(this, misctrackerService, MessageCategory.Tracking);

              // Set only after every step succeeds; if one throws, it is logged and a later call
              // repeats all steps.
              messageStorage = new ApplicationStorage(messageFileName);
              isInitialized = true;
            }
          }
          catch(Exception ex) {
            LOG.Error("Could not initialize usage monitor", ex);
          }
        }

      }

      public static UsageMonitor Instance {
        get {
          lock(obj) {
            if(usageMonitor == null)
              usageMonitor = new UsageMonitor();
          }
          return usageMonitor;
        }
      }

      /// <summary>
      /// Must be set before ProcessEarlierLogs, since the result files go in this directory.
      /// </summary>
      public void SetLogFilePath(string filepath) {
        lock(this) {
          messageStorage.LogFilePath = filepath;
        }
      }

      public void ProcessEarlierLogs() {
        lock(this) {
          messageStorage.LoadAndProcessLogs();
        }
      }

      public void SaveAllLogs() {
        lock(this) {
          messageStorage.SaveAllLogs();
        }
      }

      public override bool Receive(IMessage message) {
        lock(this) {
          messageStorage.StoreLogMessage(message);
        }
        return true;
      }
    }
    #endregion

    [Serializable()]
    internal class ApplicationStorage : System.Collections.Hashtable {
      internal string isofileName = "";
      internal int lowermaxNum;
      internal int uppermaxNum;
      private static readonly log4net.ILog LOG =log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
      internal Hashtable logResult;

      internal string logfilepath;

      internal object obj_this;
      internal object obj_logresult;
      internal ApplicationStorage() {
      }

      internal ApplicationStorage(String fileName)  {
        this.isofileName = fileName;

        if(logResult == null)
          logResult = new Hashtable();

        if(obj_this == null)
          obj_this = new Object();

        if(this.obj_logresult == null)
          this.obj_logresult = new Object();

        uppermaxNum = 500;
        this.lowermaxNum = 450;
      }

      internal String Filename {
        get {
          return this.isofileName;
        }
      }

      internal string LogFilePath {
        get {
          return this.logfilepath;
        }
        set {
          this.logfilepath = value;
        }
      }

      /// <summary>
      /// Used by BinaryFormatter when a saved table is read back; LoadAndProcessLogs treats the
      /// result only as a plain Hashtable.
      /// </summary>
      protected ApplicationStorage(SerializationInfo info, StreamingContext context) : base(info, context) {
      }

      internal void LoadAndProcessLogs() {
        IsolatedStorageFile isostore = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null);

        if(isostore.GetFileNames(isofileName).Length == 0)
          return;

        Stream isostream = (Stream) new IsolatedStorageFileStream(isofileName, FileMode.OpenOrCreate, isostore);

        // The file holds one serialized table per SaveAllLogs call, back to back; each pass reads
        // the next, merges it into logResult and writes it out. The loop ends only through the
        // catch: once no table is left, Deserialize throws, and the file is closed and deleted so
        // its tables are not processed again.
        while(true) {
          if(isostream == null)
            return;

          try {
            IFormatter formatter = new BinaryFormatter();
            
            Hashtable result = (Hashtable)formatter.Deserialize(isostream);

            System.Collections.IDictionaryEnumerator Iterator = result.GetEnumerator();
                        
            lock (this.obj_logresult) {
              while (Iterator.MoveNext())
                logResult[Iterator.Key] = Iterator.Value;
            }
            
            AnalyzeAndWriteLogData();

          }
          catch (Exception ex) {
            isostream.Close();
            isostore.DeleteFile(isofileName);
            LOG.Error("LoadLogs", ex);
            break;
          }
        }
      }

      internal void SaveAllLogs() {
        try {
          IsolatedStorageFile isostore = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null);
          // Append places this table after those already saved, the layout LoadAndProcessLogs
          // reads back.
          Stream isostream = new IsolatedStorageFileStream(this.isofileName, FileMode.Append,
            FileAccess.Write, isostore);
          
          if(isostream != null) {
            try {
              lock(this.obj_this) {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(isostream, this);
              }
            }
            finally {
              isostream.Close();
            }
          }

          // Entries are dropped only after a successful write; if Serialize throws, the catch is
          // reached first and they stay in memory.
          this.Clear();
        }
        catch(Exception ex) {
          LOG.Error(ex.Message);
        }
      }

      /// <summary>
      /// Messages are grouped per Key; within a group IndexOf matches by Equals, so a repeat is
      /// merged into the stored message through Process instead of being added.
      /// </summary>
      internal void StoreLogMessage(IMessage message) {
        try {
          lock(this.obj_this) {
            if(this.Contains(message.Key)) {
              ArrayList temp0 = this[message.Key] as ArrayList;
              if(temp0 == null) {
                temp0 = new ArrayList();
                temp0.Add(message);
                this[message.Key] = temp0;
              } else {
                int index = temp0.IndexOf(message);
                if(index<0) {
                  temp0.Add(message);
                } else {
                  IMessage y = temp0[index] as IMessage;
                  y.Process(message);
                  temp0[index] = y;
                }
                this[message.Key] = temp0;
              }
            }
            else {
              // A new key arriving while more than 450 keys are held flushes and clears the table
              // first, so with 451 keys the new one becomes the only entry.
              if(this.Count>this.lowermaxNum) {
                // SaveAllLogs locks obj_this again; Monitor locks are reentrant, so this nested
                // call does not block.
                SaveAllLogs();
              }

              ArrayList temp = new ArrayList();
              temp.Add(message);
              this[message.Key] = temp;
            }
          }

          // Second limit, checked after every store: more than 500 held keys triggers a flush.
          if(this.Count>this.uppermaxNum)
            SaveAllLogs();
        }
        catch(Exception ex) {
          LOG.Error(ex.Message);
        }
      }
      
      internal void AnalyzeAndWriteLogData() {
        string resultfile = null;
        string startMessageKey = Melsatia.Utilities.Utils.StartMessageKey;
        string stopMessageKey = Melsatia.Utilities.Utils.StopMessageKey;
        
        resultfile = Path.Combine(this.logfilepath, "ClientLogWrite.txt");

        Hashtable localLogResult = this.logResult;
        object localObject = this.obj_logresult;
        FileStream plogreadwrite = null;
        StreamWriter sw = null;

        bool failed = false;

        try {
          IMessage startMessage = null;
          IMessage stopMessage = null;

          ArrayList temp;
          // Start and stop messages are taken out by their fixed keys so they can be written first
          // and last around the other entries; only the first message under each key is used.
          if (localLogResult.ContainsKey(startMessageKey)) {
            temp = localLogResult[startMessageKey] as ArrayList;
            startMessage = temp[0] as IMessage;
            localLogResult.Remove(startMessageKey);
          }
          if (localLogResult.ContainsKey(stopMessageKey)) {
            temp = localLogResult[stopMessageKey] as ArrayList;
            stopMessage = temp[0] as IMessage;
            localLogResult.Remove(stopMessageKey);
          }

          plogreadwrite = new FileStream(resultfile, FileMode.Append, FileAccess.Write);
          sw = new StreamWriter(plogreadwrite);

          if (startMessage != null)
            sw.WriteLine(startMessage.ToString());

          lock (localObject) {
            IDictionaryEnumerator myEnum = localLogResult.GetEnumerator();
            // Each remaining key becomes one line: the ToString of every message in its list,
            // joined with no separator; keys whose messages print nothing are skipped.
            while (myEnum.MoveNext()) {
              DictionaryEntry tempEntry = (DictionaryEntry)myEnum.Current;
              ArrayList temp0 = localLogResult[tempEntry.Key] as ArrayList;
              string messagewrite = string.Empty;
              foreach (object msg in temp0) {
                IMessage tempmess = msg as IMessage;
                messagewrite += tempmess.ToString();

              }
              if (messagewrite != null && messagewrite != String.Empty)
                sw.WriteLine(messagewrite);
            }
          }
          if (stopMessage != null)
            sw.WriteLine(stopMessage.ToString());
        } catch (Exception ex) {
          failed = true;
          LOG.Error("Could not write log data", ex);
        } finally {
          // Cleared whether or not writing succeeded, so a table read from storage is written at
          // most once.
          localLogResult.Clear();
          if (sw != null)
            sw.Close();

          if (plogreadwrite != null)
            plogreadwrite.Close();
        }

        if (failed)
          return;

        // move the written log aside for reading
        try {
          string srcFile=resultfile;
          string dstFile = Path.Combine(this.logfilepath, "ClientLogRead.txt");

          // to move a file or folder to a new location: 
          if(System.IO.File.Exists(srcFile)) {
            // The write file is renamed only when no read file exists; otherwise it keeps growing
            // through FileMode.Append on later calls.
            if(!System.IO.File.Exists(dstFile)) {
              System.IO.File.Move(srcFile, dstFile);
              System.IO.File.Delete(srcFile);
            }
          }
        }
        catch(Exception ex) {
          LOG.Error(ex.Message);
        }
      }
    }
}
