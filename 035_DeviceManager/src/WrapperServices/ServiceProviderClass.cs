/*
 * Turns messages that a device pushes onto a MessageQueue into calls on the download and delete
 * sync callbacks. HandleRequests drains the queue in a loop, reads an Int32 action code from each
 * buffer and passes control to one handler per action. Each handler keeps reading fields from the
 * same buffer at the shared start offset. The download and delete handlers set in-progress flags
 * and remember the subscription or store name, so that Close can report an operation that never
 * sent its end message. Callbacks are installed with replaceSyncCallbacks and cleared after each
 * end notification or Close, so a caller has to install them again before the next operation.
 */
using System;
using DeviceClientCommunicator;
using log4net;
using Melsatia.Store;

namespace WrapperServices
{
    public class ServiceProviderClass
    {
        protected IConnection provideService;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ServiceProviderClass));
        private int action;
        /// <summary>
        /// Parse state of the message being handled: HandleRequests fills buffer and bytesRead, and
        /// start is the read offset that the action read and then the chosen handler advance in
        /// turn.
        /// </summary>
        private byte[] buffer;
        private int bytesRead;
        private int start;
        /// <summary>
        /// length and temp are scratch arguments handed by ref to the OwnMarshaller reads.
        /// </summary>
        private int length;
        /// <summary>
        /// Subscription name from the last download start or finish message; Close passes it on
        /// when a download is cut off.
        /// </summary>
        private String nameOfSubscription = string.Empty;
        private String remoteId;
        private String temp;
        /// <summary>
        /// Store name from the last delete message, used in delete end callbacks, including the one
        /// Close raises.
        /// </summary>
        private String store = string.Empty;
        /// <summary>
        /// Guards the callback fields so that replaceSyncCallbacks cannot swap them while an end
        /// callback is raised and the callbacks are cleared.
        /// </summary>
        private object lockObject = new object();
        private MessageSwitcher ms;
        private MessageQueue mq;
        
        private Int64 totalSize;
        /// <summary>
        /// These flags tell Close which kind of operation is open; if both are set, only the
        /// download is reported.
        /// </summary>
        private bool downloadInProgress;
        private bool deleteInProgress;
        private DeviceManager.syncStart syncStartCallback;
        private DeviceManager.syncEnd syncEndCallback;
        private DeviceManager.syncProgress syncProgressCallback;

        public String RemoteId{
            get
            {
                return this.remoteId; 
            }
            set
            {
                this.remoteId = value; 
            }
        }

        public ServiceProviderClass(IConnection provideService, MessageSwitcher ms, MessageQueue mq)
        {
            this.provideService = provideService;
            this.mq = mq;
            this.ms = ms;
            length = 0;
            temp = "";

        }

        /// <summary>
        /// Ends the session from the host side. An open download is reported as ended with all
        /// result flags false, and an open delete likewise with the last store name. With nothing
        /// open, a download end with empty names is sent. Callbacks are then cleared, and any
        /// exception, including one thrown by a callback, is swallowed.
        /// </summary>
        public void Close() {
            try {
                lock (lockObject) {
                    if (downloadInProgress) {
                        if (syncEndCallback != null) {
                            syncEndCallback(true, string.Empty, nameOfSubscription, false, false, false, CardType.None);
                        }
                        downloadInProgress = false;
                    } else if (deleteInProgress) {
                        if (syncEndCallback != null) {
                            syncEndCallback(false, store, string.Empty, false, false, false, CardType.None);
                        }
                        deleteInProgress = false;
                    } else {
                        if (syncEndCallback != null) {
                            syncEndCallback(true, string.Empty, string.Empty, false, false, false, CardType.None);
                        }
                    }
                    resetSyncCallbacks();
                }
            } catch { }
        }

        public bool Connected{
            get
            {
                return this.provideService.IsConnected;    
            }
        }

        /// <summary>
        /// Processes requests sent from the device to the host.
        /// </summary>
        public void HandleRequests(object o)
        {
            // Runs until the queue returns no data (a null buffer or fewer than one byte) or the
            // loop breaks on an exception; both paths fall through to Close.
            while (true)
            {
                buffer = mq.musGetData(out bytesRead);
                if(bytesRead<1 || buffer==null){
                    break;
                }
                // Each message is parsed from its beginning, so after the action read start points
                // at the handler's first field.
                start = 0;
                try
                {
                    action = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
                    switch (action)
                    {
                         case (int)NetworkMessages.DEVICE_POLICY_DOWNLOAD_STARTED:
                            doNotifyDownloadStarted();
                            break;
                        case (int)NetworkMessages.DEVICE_POLICY_DOWNLOAD_PROGESS:
                            progressBar();
                            break;
                        case (int)NetworkMessages.DEVICE_POLICY_DOWNLOAD_FINISHED:
                            doNotifyDownloadFinished();
                            break;
                        case (int)NetworkMessages.DEVICE_POLICY_DELETE_STARTED:
                            notifyDeleteStarted();
                            break;
                        case (int)NetworkMessages.DEVICE_POLICY_DELETE_ENDED:
                            notifyDeleteEnded();
                            break;
                        default:
                            Console.WriteLine("Bad request @#$#@. stopping");
                            LOG.Error("Wrong request recvd from device "+action);
                            // An unknown action stops the loop, and Close() then reports any
                            // operation that was still open and drops the callbacks.
                            Close();
                            return;

                    }
                }
                catch (Exception ex)
                {
                    // Every handler catches its own exceptions, so only a failure while reading
                    // the action code reaches this catch.
                    LOG.Error("Some error while handling req from device "+action, ex);
                    Console.WriteLine("Bad request @#$#@. stopping");
                    break;
                }
            }
            Close();
        }

        /// <summary>
        /// Payload: destination (read and discarded), subscription name, Int64 total size, article
        /// list. A parse failure is ignored and the start callback still fires with whatever was
        /// read. For example, if the buffer ends after the subscription name, totalSize keeps its
        /// value from the previous message and the article list stays empty.
        /// </summary>
        public void doNotifyDownloadStarted() {
            string tempDest = "";
            string listOfArticles = "";
            try {
                try {
                    OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempDest);
                    OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref nameOfSubscription);
                    totalSize = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
                    OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref listOfArticles);   
                } catch { }
                downloadInProgress = true;
                if (syncStartCallback != null) {
                    syncStartCallback(true, nameOfSubscription, listOfArticles, totalSize, CardType.None);
                }
            } catch { }
        }

        /// <summary>
        /// Reads the subscription name and a reply string into locals, leaving the field untouched,
        /// and forwards only the Int64 progress value; this callback is raised without taking the
        /// lock.
        /// </summary>
        public void progressBar() {
            string reply = string.Empty;
            string nameOfSubscription = "";

            Int64 progress;
            
            try
            {
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref nameOfSubscription);

                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref reply);
                progress = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
                if (syncProgressCallback != null) {
                    syncProgressCallback(true, progress, CardType.None);
                }
            }
            catch { }

        }

        /// <summary>
        /// Read order is message, subscription, store, then the success, out-of-space and exception flags;
        /// the flags stay false if the read throws, but then no callback is raised at all.
        /// </summary>
        public void doNotifyDownloadFinished()
        {
            bool success = false;
            bool outOfSpace = success;
            bool someException = outOfSpace;
            string resMsg = "";
            string storeName = string.Empty;
            try
            {
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref resMsg);
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref nameOfSubscription);
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref storeName);
                success = OwnMarshaller.getBoolean(buffer, bytesRead, ref start, ref length, ref temp);
                outOfSpace = OwnMarshaller.getBoolean(buffer, bytesRead, ref start, ref length, ref temp);
                someException = OwnMarshaller.getBoolean(buffer, bytesRead, ref start, ref length, ref temp);
                
                // The flag is cleared only once all six fields have parsed; after a failed read
                // Close still treats the download as open.
                downloadInProgress = false;
                lock (lockObject) {
                    if (syncEndCallback != null) {
                        syncEndCallback(true, storeName, nameOfSubscription, success, outOfSpace, someException, CardType.None);
                    }
                    // Callbacks are dropped after the end notice, so later progress or end
                    // messages reach no callback until replaceSyncCallbacks runs again.
                    resetSyncCallbacks();
                }
            }
            catch { }
        }

        /// <summary>
        /// Payload: subscription (discarded), store name, then a value kept in the store field. The
        /// start callback gets false for delete plus those two names. A local int takes the length
        /// slot here instead of the shared field.
        /// </summary>
        public void notifyDeleteStarted() {
            try {
                int temp = 0;
                string sub = "";
                string storeName = "";
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref temp, ref sub);
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref temp, ref storeName);
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref temp, ref this.store);
                deleteInProgress = true;
                if (syncStartCallback != null) {
                    syncStartCallback(false, storeName, store, totalSize, CardType.None);
                }
            } catch {}
        }

        /// <summary>
        /// Payload: subscription (discarded), store name, success flag. The store field is
        /// overwritten before the flag is read, so if the flag read fails, deleteInProgress stays
        /// set and Close reports the new name.
        /// </summary>
        public void notifyDeleteEnded() {
            try {
                string reply = "";
                int temp = 0;
                string sub = "";
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref temp, ref sub);
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref temp, ref this.store);
                bool deleteSucceed = OwnMarshaller.getBoolean(buffer, bytesRead, ref start, ref temp, ref reply);
                deleteInProgress = false;
                lock (lockObject) {
                    if (syncEndCallback != null) {
                        syncEndCallback(false, store, string.Empty, deleteSucceed, false, false, CardType.None);
                    }
                    resetSyncCallbacks();
                }
            } catch {}
        }

        /// <summary>
        /// Installs all three callbacks together under the lock; any of them may be null, and each
        /// place that raises a callback checks for null first.
        /// </summary>
        public void replaceSyncCallbacks(DeviceManager.syncStart start, DeviceManager.syncProgress progress, DeviceManager.syncEnd end) {
            lock (lockObject) {
                this.syncStartCallback = start;
                this.syncProgressCallback = progress;
                this.syncEndCallback = end;
            }
        }

        /// <summary>
        /// Called only with lockObject held, from Close and the two end handlers.
        /// </summary>
        private void resetSyncCallbacks() {
            this.syncEndCallback = null;
            this.syncProgressCallback = null;
            this.syncStartCallback = null;
        }
    }
}
