namespace DeviceManager
{
    public delegate void DeviceRemovedFromCradleDelegate();
    public delegate void ConnectedDelegate(IDevice d);
    public delegate void ConnectingDelegate(bool waitForMoreTime, int param1, int param2);
    public delegate void UpgradeDelegate(IDevice d);
    public delegate void DisconnectedDelegate(IDevice d);

    /// <summary>
    /// The add flag tells whether the transfer is an add or a removal; totalSize is the byte count
    /// that completed values in syncProgress move toward.
    /// </summary>
    public delegate void syncStart(bool add, string nameOfSubscription, string driveName, long totalSize, Melsatia.Store.CardType cardType);
    public delegate void syncProgress(bool add, long completed, Melsatia.Store.CardType cardType);
    public delegate void syncEnd(bool add,string driveName, string nameOfSubscription, bool success,bool outOfSpace, bool someException, Melsatia.Store.CardType cardType);

	/// <summary>
	/// Summary description for IDevice.
	/// </summary>
	public interface IDevice
    {
        bool isConnected { get;}
        /// <summary>
        /// Holds the data number of the device folder.
        /// </summary>
        string ID { get; set; } // this is currently the datanum of the device folder
        bool isDevice { get; set; }
        bool isMelsatiaInstalled { get; set; } // is melsatia installed on the device
        bool isconnectedByRapi { get; }

        CardInfo[] getCardInfo { get; }

        void Subscribe(DisconnectedDelegate callback);

        // Gets information about a sinle card 
        CardInfo GetCardInfo(Melsatia.Store.Cards card);
        void Stop();
        bool ClearLogs();
        // uses Getfolder path to fidn out the appdata folder path and stops melsatia processes and deletes & creates the melsatia folder
        bool StopMelsatia(bool deleteContent);
        string getFolderPath(string folderEnum);

        CardInfo[] getStorageCardsInfo();
        bool addSubscriptionToMobileStore(string SubscriptionId, string storeId);
        /// <summary>
        /// When this returns false, subscriptionBusy tells whether the subscription was in use.
        /// </summary>
        bool removeAndDeleteSubscription(string SubscriptionId, string storeId, out bool subscriptionBusy, syncStart start, syncProgress progress, syncEnd end);
        bool SyncSubscription(string[] subscriptionIds, string storeId, syncStart start, syncProgress progress, syncEnd end);
        bool isNewerVersion();

        /// <summary>
        /// Reads length bytes of the card's log starting at offset start.
        /// </summary>
        CardLogs getLogFile (long start, int length , CardInfo inf);
        bool deleteLogFile(string id);

        void killAllMelsatia();
        Melsatia.Subscriptions.Subscription[] populateSubscriptions(string storeId);
        long getSubscriptionSize(string subId, string storeId);
	}
}
