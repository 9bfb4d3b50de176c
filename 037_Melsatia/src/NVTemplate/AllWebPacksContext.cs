/*
 * Fills the template context for the all-web-packs page. After the wrapped base state loads, it
 * fetches one page of packs, optionally filtered by channel and sorted by a chosen field. It then
 * stores the packs, the channel list, the paging links, a numbered title and many localized
 * strings under named keys. The constructor turns the raw request strings into numbers with
 * defaults, and LoadContextState reads only those fields, so the request is fully parsed at
 * construction time.
 */
namespace Melsatia.NVTemplate
{
    using System;
    using System.Collections;
    using System.Text;

    using Melsatia.Globalization;
    using Melsatia.Utilities;
    using Melsatia.NVContextData;
    using Melsatia.Store;
    using Melsatia.Subscriptions;
    using Melsatia.WebServer;
    using Melsatia.WebServer.Requests.Handler;

    internal class AllWebPacksContext : NVContextStateImpl
    {
        private INVContextState baseContextState = null;
        private Resource rm = Resource.Instance.GetResource();
        private NVContentHelper content = null;
        private int webpackStartIndex = 0;
        private int numWebpacks = 0;
        private int packColumns = 0;
        private int filterByChannel = 0;
        private SubscriptionCompareField sortPacksBy;

        /// <summary>
        /// Each string argument falls back to its default when UIHelper cannot parse it: start
        /// index 0, the configured pack count and column count, channel 0 (no filter), and sort by
        /// name.
        /// </summary>
        public AllWebPacksContext(INVContextState ctxStateImpl, string packStartIndex, string noOfPacksToDisplay, string noOfPackColumns, string filterByChannel, string sortPacksBy)
            : base(ctxStateImpl.Context)
        {
            this.baseContextState = ctxStateImpl;
            this.content = new NVContentHelper();

            this.webpackStartIndex = UIHelper.GetStartIndex(packStartIndex, 0);
            this.numWebpacks = UIHelper.GetNumber(noOfPacksToDisplay, Utils.NO_OF_PACKS_TO_DISPLAY_ALLWEBPACKS);
            this.packColumns = UIHelper.GetNumber(noOfPackColumns, Utils.NO_OF_PACK_COLUMNS_TO_DISPLAY_ALLWEBPACKS);
            this.filterByChannel = UIHelper.GetNumber(filterByChannel, 0);
            this.sortPacksBy = UIHelper.GetFieldToSortBy(sortPacksBy, SubscriptionCompareField.Name);
        }

        public override bool LoadContextState()
        {
            if (this.baseContextState != null)
            {
                // The wrapped base state is loaded first; its result is ignored, and this method
                // always returns true.
                this.baseContextState.LoadContextState();
            }

            ArrayList pcl = this.content.GetWebpackCollection(this.filterByChannel, this.sortPacksBy, this.webpackStartIndex, this.numWebpacks);
            // Stays 1 when the page is empty, so NVPackStartNo below becomes 0.
            int packStartNo = 1;
            int totalPacks = this.content.GetTotalSubs(Subscription.SubscriptionType.Subscription);

            if (pcl.Count > 0)
            {
                int totalMatches = 0;
                ArrayList channels = this.content.GetAllPackChannels(this.filterByChannel, ref totalMatches);

                this.nvContext.Put("ChannelsCollection", channels);

                int currentPage = 0;
                // Paging links carry the start index as psi, with {0} left for GetPageCollection,
                // which receives this format; cat is appended only for a real channel so the
                // filter is kept across page changes.
                string format = Utils.MELSATIA_TOKEN + "/allwebpacks?psi={0}";
                string channelName = null;
                if (this.filterByChannel != 0)
                {
                    format = format + "&cat=" + this.filterByChannel;
                    channelName = StoreManager.Instance.GetCategory(this.filterByChannel);
                    // A channel id the store cannot name, or names only with blanks, is shown as
                    // the localized "Unknown".
                    if (channelName == null || channelName.Trim() == string.Empty)
                    {
                        channelName = this.rm.GetString("Unknown", Resource.Instance.CurrentCulture);
                    }
                }
                else
                {
                    channelName = this.rm.GetString("AllChannel", Resource.Instance.CurrentCulture);
                }
                // The start index, page size, total match count and the value 3 go in, and
                // currentPage comes back by reference to drive the numbering below.
                ArrayList pageCollection = this.content.GetPageCollection(this.webpackStartIndex, this.numWebpacks, totalMatches, 3, format, ref currentPage);
                // For example currentPage 2 with 20 packs per page gives packStartNo 41, and 20
                // packs on the page give packEndNo 60.
                packStartNo = (currentPage * this.numWebpacks) + 1;
                int packEndNo = packStartNo + pcl.Count - 1;

                string title = string.Format(
                                             this.rm.GetString("PackPageCollectionTitle", Resource.Instance.CurrentCulture),
                                             packStartNo,
                                             packEndNo,
                                             totalMatches,
                                             Utils.TruncateString(channelName, 50));

                this.nvContext.Put("PageCollection", pageCollection);
                this.nvContext.Put("NVPageCollectionTitle", title);
                this.nvContext.Put("PackColumns", this.packColumns);
            }

            this.nvContext.Put("NVPackStartNo", packStartNo - 1);

            // Only an empty page in a store with no subscription packs at all replaces the channel
            // list with a single placeholder channel (id 0, "NoPacks" text); in every other case
            // the invalid-request heading and message keys are filled.
            if (pcl.Count == 0 && totalPacks == 0)
            {
                ArrayList channels = new ArrayList(1);
                channels.Add(new NVChannel(0, this.rm.GetString("NoPacks", Resource.Instance.CurrentCulture), string.Empty, 0));
                this.nvContext.Put("ChannelsCollection", channels);
            }
            else
            {
                string heading = this.rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture);
                string message = this.rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture);

                this.nvContext.Put("NVErrorTitle", heading);
                this.nvContext.Put("NVErrorDescription", message);
            }

            // These keys are set on every path, so they exist even when the page has no packs.
            this.nvContext.Put("WebpackCollection", pcl);
            this.nvContext.Put("NVTotalPacks", totalPacks);

            this.nvContext.Put("NVNoPacksMessage1", this.rm.GetString("NoPacksMessage1", Resource.Instance.CurrentCulture));
            this.nvContext.Put("NVLearnAbtWpkMessage1", this.rm.GetString("NVLearnAbtWpkMessage1", Resource.Instance.CurrentCulture));
            this.nvContext.Put("NVLearnAbtWpkMessage2", this.rm.GetString("NVLearnAbtWpkMessage2", Resource.Instance.CurrentCulture));

            this.nvContext.Put("CurrentChannelId", this.filterByChannel);
            this.nvContext.Put("NVCategories", this.rm.GetString("NVCategories", Resource.Instance.CurrentCulture));
            this.nvContext.Put("CurrentHeaderMenu", this.rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
            this.nvContext.Put("NVSearcherId", "0");

            string breadCrumb = this.content.GetBreadCrumb("0");
            this.nvContext.Put("BreadCrumb", breadCrumb);
            this.nvContext.Put("ShowBreadCrumb", true);
            this.nvContext.Put("NVCreatePackWidget", this.rm.GetString("CreatePackWidget", Resource.Instance.CurrentCulture));
            this.nvContext.Put("NVCreatePackWidgetHeading", this.rm.GetString("CreatePackWidgetHeading", Resource.Instance.CurrentCulture));
            return true;
        }
    }
}
