/*
 * Turns the latest editor's pick results for one pack into UpdateMessage objects. GetNewsMessages
 * asks Search.GetSearchResultsForEP for results start to start+numMessages-1, with the last
 * argument set to true, and keeps the list in newsList and the total in totalHits. It then maps
 * each result through GetUpdateMessage. Each message takes its title from the subscription name
 * and its snippet and link text from the result, and it holds two local-server links: one to the
 * pack's topics page and one to the result's page. ShowAlerts does the same work and throws the
 * list away.
 */
using System.Collections;
using System.Collections.Generic;

using AccessLucene;
using Melsatia.Utilities;

using Melsatia.Subscriptions;
using Melsatia.Store;
using Melsatia.WebServer;

namespace SylaRio
{
    public class GenarateAlert
    {
        /// <summary>
        /// With start at 1, the range requested is results 1 to 5.
        /// </summary>
        protected const int numMessages = 5;

        protected Search objSearch = new Search();
        protected int totalHits;
        protected ArrayList newsList;
        protected int start = 1;

        public void ShowAlerts(string searcherid)
        {
            GetNewsMessages(searcherid);
        }

        /// <summary>
        /// Returns the Alerts for a given pack
        /// </summary>
        /// <param name="searcherid"></param>
        /// <returns></returns>
        private ArrayList GetNewAlertsForPack(string searcherid)
        {
            // The range is inclusive. totalHits is filled through ref.
            return objSearch.GetSearchResultsForEP(start, start + numMessages - 1, ref totalHits, searcherid, true);
        }    

        /// <summary>
        /// Returns a list of UpdateMessage objects for the given pack.
        /// </summary>
        /// <returns></returns>
        public List<Melsatia.Utilities.UpdateMessage> GetNewsMessages(string searcherid)
        {
            List<Melsatia.Utilities.UpdateMessage> messageList = new List<Melsatia.Utilities.UpdateMessage>();
            Melsatia.Utilities.UpdateMessage message;

            //Do normal search
            newsList = GetNewAlertsForPack(searcherid);

            for (int i = 0; i < newsList.Count; i++)
            {
                AccessLucene.Result localResult = (AccessLucene.Result)newsList[i];
                message = GetUpdateMessage(localResult, searcherid);
                // IDs are list positions as strings, "0", "1" and so on, and they start again at
                // "0" on each call.
                message.ID = (i).ToString();
                messageList.Add(message);
            }
            return messageList;
        }

        private Melsatia.Utilities.UpdateMessage GetUpdateMessage(Result result, string searcherid)
        {
            Melsatia.Utilities.UpdateMessage message = new Melsatia.Utilities.UpdateMessage();
            // The subscription is looked up once per result. Its first category id becomes the
            // channel id in the pack link.
            Subscription subscription = StoreManager.Instance.GetSubscription(searcherid);
            string channelid = subscription.CategoryIds[0].ToString();

            message.PackUrl = "http://"
                   + Melsatia.Utilities.Utils.GetLocalhost() + ":" +  Melsatia.Utilities.Utils.MelsatiaPort +
                   Melsatia.Utilities.Utils.MELSATIA_TOKEN + "/search#" + Melsatia.WebServer.WebServer.MELSATIA_TOKEN +
                   "/topics?searcherid=" + UrlUtility.DoubleEncode(searcherid) +
                   "&channelid=" + channelid;
             
            message.Title = subscription.Name;
            message.TextSnippet = result.Excerpt;
            message.LinkText = result.Title;

            // Links to the result's own page. The result url is double-encoded, and the summary
            // name, searcher id and location are used as they are.
            message.LinkUrls = "http://"
                   + Melsatia.Utilities.Utils.GetLocalhost()
                   + ":" +  Melsatia.Utilities.Utils.MelsatiaPort
                   + Melsatia.Utilities.Utils.MELSATIA_TOKEN
                   + "/page?name=" + result.SummaryName
                   + "&searcherid=" + searcherid
                   + "&chunkid=" + result.Location
                   + "&url=" + UrlUtility.DoubleEncode(result.Url);

            return message;
        }
    }
}
