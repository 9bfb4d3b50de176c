using WrapperServices;
using Melsatia.Store;
using System.Text;

namespace QuaraNix
{
    using Package = Melsatia.Store.Package;
    /// <summary>
    /// This class will be responsible for computing the size of the physical storage eaten by given subscription.
    /// </summary>
    public class PackageSize
    {
        #region Member Variables
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(PackageSize));
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor to initilize all fields
        /// </summary>
        public PackageSize()
        {
            //Empty constructor.
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the size of all packages in this subscription in number of bytes.
        /// </summary>
        /// <param name="buffer">byte [] containing data.</param>
        /// <param name="bytesRead">actual number of bytes in the above buffer</param>
        /// <param name="start">byte in the above buffer from where useful data starts</param>
        /// <returns>the size of all packages in this subscription in number of bytes as marshalled string.</returns>
        public string getSubscriptionSize(byte[] buffer, int bytesRead, int start)
        {
            long size = 0;
            string subId = "";
            string storeId = "";
            int bufferLen = 0;
            // Wire order is the subscription id, then the store id; the store is looked up by id
            // first and then by name.
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref subId);
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref storeId);
            Melsatia.Store.DeviceStore store = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, true);
            if (store == null)
            {
                store = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, false);
            }
            // An empty subscription id or a store that was not found gives size 0, not an error.
            if (subId.Length > 0 && store != null)
            {

                Package[] myPackArray = store.getPackagesBySubscription(subId);
                // Only completed packages are counted; incomplete packages are not included.
                size = Package.getPackageSize(myPackArray);
            }
            StringBuilder stringToReturn = new StringBuilder();
            // Response code 16, then the total size in bytes.
            stringToReturn.Append(16);
            stringToReturn.Append(OwnMarshaller.DELIMITER);
            stringToReturn.Append(size);
            stringToReturn.Append(OwnMarshaller.DELIMITER);
            return stringToReturn.ToString();
        }

        #endregion Methods
    }
}
