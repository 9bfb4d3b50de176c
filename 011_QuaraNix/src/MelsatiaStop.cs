/*
 * Handles the stop command: it asks the local Melsatia web server to shut down over HTTP, waits
 * for the process to exit, optionally wipes the Melsatia root folder from every store, and returns
 * a marshalled reply. ProcessRequest calls deleteContent only after the wait loop, so folders are
 * removed once the server has stopped or the wait has run out.
 */
using Melsatia.Utilities;
using WrapperServices;
using System.Net;
using System.Threading;
using Melsatia.Store;
using System.IO;
using System.Text;

namespace QuaraNix
{
    /// <summary>
    /// This class is responsible for shuting down the melsatia
    /// </summary>
    public class MelsatiaStop
    {
        #region Constructor
        /// <summary>
        /// dummy constructor.
        /// </summary>
        public MelsatiaStop()
        {
        }
        #endregion
        #region Methods
        /// <summary>
        /// Processes stop service request.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="bytesRead">The bytes read.</param>
        /// <param name="start">The start.</param>
        /// <returns>Response String</returns>
        public string ProcessRequest(byte[] buffer, int bytesRead, int start)
        {
            int bufferLen = 0;
            string temp = string.Empty;
            // The single request field says whether stored content should also be removed; start
            // advances past it.
            bool packageSpace = OwnMarshaller.getBoolean(buffer, bytesRead, ref start, ref bufferLen, ref temp);

            bool retVal = false;

            WebResponse response = null;

            try
            {
                // Any failure to reach the server, such as a refused connection, is swallowed and
                // leaves retVal false.
                System.Net.WebRequest request = System.Net.WebRequest.Create("http://127.0.0.1:" + Utils.GetMelsatiaPort() + DeviceMelsatiaInfo.MELSATIA_TOKEN + "/shutdown?ops=remove");
                response = request.GetResponse();
                retVal = true;
            }
            catch
            {
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            int noOfTrials;
            // Polls once a second for at most 120 tries, so the wait is capped near two minutes;
            // it runs even when the shutdown call failed.
            for (noOfTrials = 120; Utils.CheckIfMelsatiaRunning(true) && noOfTrials > 0; noOfTrials--)
            {
                Thread.Sleep(1000);
            }

            if (packageSpace)
            {
                // When a wipe is asked for, the reply reports the wipe's outcome in place of the
                // shutdown call's.
                retVal = deleteContent();
            }

            StringBuilder responseString = new StringBuilder();
            // Reply format: code 3, delimiter, True or False, delimiter.
            responseString.Append(3);
            responseString.Append(OwnMarshaller.DELIMITER);
            responseString.Append(retVal);
            responseString.Append(OwnMarshaller.DELIMITER);

            return responseString.ToString();
        }

        /// <summary>
        /// Removing all the contents of the store from all the storage cards
        /// </summary>
        /// <returns>
        /// True if content is deleted
        /// </returns>
        public bool deleteContent()
        {
            IStore[] stores = Melsatia.Store.DeviceStoreManager.Instance.Stores;
            bool retVal = true;
            
            if (stores != null)
            {
                foreach (IStore myStore in stores)
                {
                    try
                    {
                        // Deletes each store's Melsatia root folder recursively; a failure on one
                        // store makes the result false, but the loop still tries the rest.
                        Directory.Delete(Path.Combine(myStore.Name, DeviceConstants.MELSATIA_ROOT_FOLDER), true);
                    }
                    catch
                    {
                        retVal = false;
                    }
                   
                }
            }
            // True when there are no stores or every delete succeeded.
            return retVal;
        }
        #endregion Methods
    }
}
